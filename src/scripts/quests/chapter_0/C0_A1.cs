/*
 * Quest that plays its timeline immediately when initialised.
 */
using IslandOfCalrator.Quest;

namespace IslandOfCalrator.Quest.Chapter_0;

public partial class C0_A1 : BaseQuest
{
    public override string Timeline => "C0_A1";

    // Init quest
    public override void Init()
    {
        StartTimeline();
    }
}
