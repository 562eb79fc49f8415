using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;

namespace ImmersiveWoodworking;

/// <summary>
/// The mechanism cell of a sawmill: a footprint cell that also accepts
/// mechanical power on one input face, derived from the block's side variant.
/// </summary>
public class BlockSawmillGhostPower : BlockSawmillGhost, IMechanicalPowerBlock
{
    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        // Resolved once at load from the side variant; an unknown side falls back to north.
        var facing = BlockFacing.FromCode(Variant["side"]) ?? BlockFacing.NORTH;
        inputFace = BlockEntitySawmill.InputFaceFor(facing);
    }

    // Connects only on the input face.
    public bool HasMechPowerConnectorAt(IWorldAccessor world, BlockPos pos,
        BlockFacing face, BlockMPBase forBlock) => face == inputFace;

    public MechanicalNetwork GetNetwork(IWorldAccessor world, BlockPos pos) =>
        world.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<BEBehaviorMPBase>()?.Network;

    /// <summary>
    /// Intentionally does nothing; connection state lives in the block entity's behaviour.
    /// </summary>
    public void DidConnectAt(IWorldAccessor world, BlockPos pos, BlockFacing face)
    {
    }

    /// <summary>
    /// Default until OnLoaded computes the real face.
    /// </summary>
    private BlockFacing inputFace = BlockFacing.WEST;
}
