/*
 * Base class for map scenes: on ready it sizes the map to the project resolution, feeds the
 * player's shadow shader and camera limits from the same scale, and subscribes the gate area to
 * the subclass's GateHandle. MapScale is recomputed from the sprite on every read, so MapSprite,
 * Player and the materials must be assigned before _Ready runs. Entering a map later goes through
 * MapChange, which places the player from a gate string. Interaction handlers record which
 * interaction shape the player is inside and switch the World's interaction buttons.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IslandOfCalrator.Map;

[GlobalClass]
public abstract partial class BaseMap : Node2D
{
#pragma warning disable CS8618
#pragma warning disable CA2211
    [Export] public string MusicClipName;

    [Export]
    public bool ScaleOnX = true;

    [Export] public Sprite2D MapSprite;

    [Export] public Area2D MapGateNode;

    [Export] public Player.Player Player;

    [Export] public Resource ShadowMask;

    [Export] public ShaderMaterial PolygonMaskMaterial;

#pragma warning restore CA2211
#pragma warning restore CS8618

    /// <summary>
    /// Local shape index of the interaction area the player is inside, or -1 when outside any.
    /// </summary>
    public int InteractionBodyIndex = -1;

    /// <summary>
    /// Factor that stretches the sprite to the project's default width (or height when ScaleOnX is
    /// false); e.g. width 1920, texture 960 px, sprite scale 1 gives 2.
    /// </summary>
    public float MapScale =>
        ScaleOnX
            ? Globals.Instance.ProjectDefaultWidth / MapSprite.Texture.GetSize().X * MapSprite.Scale.X
            : Globals.Instance.ProjectDefaultHeight / MapSprite.Texture.GetSize().Y * MapSprite.Scale.Y;

    public override void _Ready()
    {
        base._Ready();

        SetShadowMask();
        SetCameraLimit();
        SetSizeInWorld();

        // map gate area 2d body collision
        MapGateNode.BodyShapeEntered += GateHandle; //  Handle when player is colliding with map gate
    }

    public void SetShadowMask()
    {
        // Shader "map_scale" is the same factor applied to the node in SetSizeInWorld, so the
        // shadow mask lines up with the scaled map.
        var shaderMat = Player.Shadow.Material as ShaderMaterial;
        shaderMat.SetShaderParameter("mask", ShadowMask);
        shaderMat.SetShaderParameter("map_scale", new Vector2(MapScale, MapScale));
    }

    public void SetCameraLimit()
    {
        Player.Camera.LimitLeft = 0;
        Player.Camera.LimitTop = 0;
        // Texture size times sprite scale times MapScale is the map's on-screen extent, e.g. 960 *
        // 1 * 2 = 1920, keeping the camera inside the map.
        Player.Camera.LimitRight = (int)(MapSprite.Texture.GetSize().X * MapSprite.Scale.X * MapScale);
        Player.Camera.LimitBottom = (int)(MapSprite.Texture.GetSize().Y * MapSprite.Scale.Y * MapScale);
    }

    public void SetSizeInWorld()
    {
        Scale = new Vector2(MapScale, MapScale);
        PolygonMaskMaterial.SetShaderParameter("map_scale", new Vector2(MapScale, MapScale));
    }

    public void InteractionEnterHandle(Rid _body_rid, Node2D body, long _body_shape_index, long local_shape_index)
    {
        if (!body.IsInGroup("Player")) return;
        InteractionBodyIndex = (int)local_shape_index;

        World.World.Instance.HideInteractionButtons();
        World.World.Instance.EnvInteractionButton.Show();
    }

    public void InteractionExitHandle(Node2D body)
    {
        if (!body.IsInGroup("Player")) return;

        InteractionBodyIndex = -1;

        World.World.Instance.HideInteractionButtons();
        // Hiding every button can also hide the quest button, so it is shown again if the quest
        // scene still reports the player inside its interaction body.
        if (
            World.World.Instance.QuestSceneNode != null
            && World.World.Instance.QuestSceneNode.InteractionBodyIndex != -1
        )
        {
            World.World.Instance.QuestInteractionButton.Show();
        }
    }

    public virtual void MapChange(string gate)
    {
        // Custom gates carry their own coordinates; named gates are left to subclasses, which call
        // this first.
        if (MapGate.IsCustom(gate))
        {
            Player.Position = MapGate.ParseCustom(gate);
        }
    }

    public virtual void InteractionAcceptHandle() { }

    public virtual void InteractionCloseHandle() { }

    public abstract void GateHandle(Rid body_rid, Node2D body, long body_shape_index, long local_shape_index);

    public struct MapGate
    {
        public const string Default = "default";
        public const string CustomPrefix = "custom";

        public static bool IsCustom(string gate)
        {
            return gate.StartsWith(CustomPrefix);
        }

        public static Vector2 ParseCustom(string gate)
        {
            // Everything after the first "_" is read as coordinates, e.g. "custom_12.5_40" gives
            // (12.5, 40); a missing part becomes 0.
            List<float> customPositions = gate.Split("_").Skip(1).Select(float.Parse).ToList();
            return new Vector2(customPositions.Count > 0 ? customPositions[0] : 0, customPositions.Count > 1 ? customPositions[1] : 0);
        }

        public static string GenerateCustom(Vector2 position)
        {
            return $"{CustomPrefix}_{position.X}_{position.Y}";
        }
    }
}
