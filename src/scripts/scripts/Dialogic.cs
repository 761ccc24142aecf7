/*
 * Wraps the dialogue node at /root/Dialogic and forwards each call by name through Call or Get.
 */
using Godot;
using System;

namespace IslandOfCalrator;

public class Dialogic
{
	public readonly Node DialogicNode;
	public Dialogic(Node n) => DialogicNode = n;
	public static Node Instance(Node n) => n.GetNode("/root/Dialogic");

	/// <summary>
	/// Each call looks the node up again and returns a new wrapper around it.
	/// </summary>
	public static Dialogic Get(Node n) => new(Instance(n));

	public Variant CurrentTimeline => DialogicNode.Get("current_timeline");

	public void Clear() => DialogicNode.Call("clear", 1);
	public void ConnectSignal(String signal, Callable callback) => DialogicNode.Call("connect", signal, callback);
	public void DisconnectSignal(String signal, Callable callback) => DialogicNode.Call("disconnect", signal, callback);
	public void StartTimeline(String questId) => DialogicNode.Call("start_timeline", questId);
	/// <summary>
	/// Loads the style named VisualNovel_Style into parent, using the node's Styles member.
	/// </summary>
	public void LoadLayoutScene(Node parent) => DialogicNode.Get("Styles").As<Node>().Call("load_style", "VisualNovel_Style", parent);
}
