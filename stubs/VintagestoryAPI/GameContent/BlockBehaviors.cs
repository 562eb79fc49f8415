// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent;

// The stand-in has no block reinforcement, so nothing ever stops a right-click pickup.
public class BlockBehaviorReinforcable : BlockBehavior
{
    public BlockBehaviorReinforcable(Block block) : base(block) { }
    public static bool AllowRightClickPickup(IWorldAccessor world, BlockPos pos, IPlayer byPlayer) => true;
}
