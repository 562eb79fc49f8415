// Part of a stand-in of the game's host, written for this mod: not the game's code.
// The game's own block behaviours that the JSON (the host's game blocks and the mod's blocks) names, as far as the
// host needs them: "HeatSource", "HorizontalOrientable" and "Unplaceable". ClassRegistry registers them by those names.
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Host;

/// <summary>"HeatSource": a block that warms what is around it, with its "heatStrength".</summary>
public class HostBlockBehaviorHeatSource : BlockBehavior, IHeatSource
{
    public float HeatStrength = 10f;

    public HostBlockBehaviorHeatSource(Block block) : base(block) { }

    public void Initialize(JsonObject properties)
    {
        if (properties?["heatStrength"].Token is JValue v && v.Type is JTokenType.Float or JTokenType.Integer) HeatStrength = (float)v;
    }

    public float GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos) => HeatStrength;
}

/// <summary>"HorizontalOrientable": a block whose last code part is its side, picked as its "dropBlockFace" variant.</summary>
public class HostBlockBehaviorHorizontalOrientable : BlockBehavior
{
    public string DropBlockFace = "north";

    public HostBlockBehaviorHorizontalOrientable(Block block) : base(block) { }

    public void Initialize(JsonObject properties)
    {
        if (properties?["dropBlockFace"].Token is JValue v && v.Type == JTokenType.String) DropBlockFace = (string)v;
    }

    /// <summary>This block's code facing the given side (the host's placement asks it).</summary>
    public AssetLocation CodeFacing(string side)
        => new AssetLocation(block.Code.Domain, Regex.Replace(block.Code.Path, "-[^-]*$", "-" + side));

    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos, ref EnumHandling handling)
    {
        Block drop = world.GetBlock(CodeFacing(DropBlockFace));
        if (drop == null) return null;
        handling = EnumHandling.PreventDefault;
        return new ItemStack(drop);
    }
}

/// <summary>"Unplaceable": a block that exists as an item only: the host's placement leaves it in the hand.</summary>
public class HostBlockBehaviorUnplaceable : BlockBehavior
{
    public HostBlockBehaviorUnplaceable(Block block) : base(block) { }
}
