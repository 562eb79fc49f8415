/*
 * Makes each non-principal footprint cell stand in for the whole sawmill. The cell's
 * BEMultiblockSawmill holds the Principal position, and most overrides forward the call to the
 * principal block or its BlockEntitySawmill with the selection position swapped. When Principal is
 * null, or that position no longer holds a BlockSawmill, the cell falls back to plain Block
 * behaviour. Breaking checks land-claim access against the principal's position rather than the
 * cell's. Collision and selection boxes come from the cell's own entity.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ImmersiveWoodworking;

/// <summary>
/// Footprint cell of a <see cref="BlockSawmill"/> other than the principal;
/// breaking, interacting, naming and picking a cell act on the whole unit via
/// its principal.
/// </summary>
public class BlockSawmillGhost : Block
{
    /// <summary>
    /// Forwards mining progress so that hitting any cell mines the principal.
    /// </summary>
    public override float OnGettingBroken(IPlayer player, BlockSelection blockSel, ItemSlot itemslot,
        float remainingResistance, float dt, int counter)
    {
        // The player or its entity may be null, in which case the block's own API world is used.
        var world = player?.Entity?.World ?? api.World;
        // An orphaned cell breaks as a plain block.
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BEMultiblockSawmill be || be.Principal == null) return base.OnGettingBroken(player, blockSel, itemslot, remainingResistance, dt, counter);
        // Reads the solid layer, so only a solid BlockSawmill at the principal counts.
        var block = world.BlockAccessor.GetBlock(be.Principal, BlockLayersAccess.Solid);
        if (block is not BlockSawmill) return base.OnGettingBroken(player, blockSel, itemslot, remainingResistance, dt, counter);
        if (player != null)
        {
            // The first tick (counter 0) uses TryAccess. Later ticks of the same break only test
            // access.
            var granted = counter == 0
                ? world.Claims.TryAccess(player, be.Principal, EnumBlockAccessFlags.BuildOrBreak)
                : world.Claims.TestAccess(player, be.Principal, EnumBlockAccessFlags.BuildOrBreak) == EnumWorldAccessResponse.Granted;
            // When access is denied, returning a fixed 1f instead of forwarding keeps the
            // remaining resistance above zero, so the cell never breaks.
            if (!granted) return 1f;
        }
        // Cloned so the caller's selection still points at the cell.
        var sel = blockSel.Clone();
        sel.Position = be.Principal;
        return block.OnGettingBroken(player, sel, itemslot, remainingResistance, dt, counter);
    }

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        if (world.BlockAccessor.GetBlockEntity(pos) is not BEMultiblockSawmill be || be.Principal == null)
        {
            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
            return;
        }

        var principal = be.Principal;
        var block = world.BlockAccessor.GetBlock(principal, BlockLayersAccess.Solid);
        if (block is not BlockSawmill)
        {
            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
            return;
        }

        // If access is denied, nothing breaks, including this cell.
        if (byPlayer != null && !world.Claims.TryAccess(byPlayer, principal, EnumBlockAccessFlags.BuildOrBreak)) return;
        // Breaking the principal makes its entity clear every footprint cell, this one included.
        block.OnBlockBroken(world, principal, byPlayer, dropQuantityMultiplier);

        // On the client, the four horizontal neighbours of the principal are told it changed.
        if (api.Side == EnumAppSide.Client)
        {
            foreach (var facing in BlockFacing.HORIZONTALS)
            {
                var npos = principal.AddCopy(facing);
                world.BlockAccessor.GetBlock(npos).OnNeighbourBlockChange(world, npos, principal);
            }
        }
    }

    public override Cuboidf GetParticleBreakBox(IBlockAccessor blockAccess, BlockPos pos, BlockFacing facing)
    {
        if (blockAccess.GetBlockEntity(pos) is not BEMultiblockSawmill be || be.Principal == null) return base.GetParticleBreakBox(blockAccess, pos, facing);
        return blockAccess.GetBlock(be.Principal).GetParticleBreakBox(blockAccess, be.Principal, facing);
    }

    public override int GetRandomColor(ICoreClientAPI capi, BlockPos pos, BlockFacing facing, int rndIndex = -1)
    {
        // An orphaned cell returns colour 0 rather than asking any block.
        if (capi.World.BlockAccessor.GetBlockEntity(pos) is not BEMultiblockSawmill be || be.Principal == null) return 0;
        return capi.World.BlockAccessor.GetBlock(be.Principal).GetRandomColor(capi, be.Principal, facing, rndIndex);
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // Both the cell's entity and a BlockEntitySawmill at the principal are needed. Otherwise
        // base handling applies.
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BEMultiblockSawmill ghost && ghost.Principal != null
            && world.BlockAccessor.GetBlockEntity(ghost.Principal) is BlockEntitySawmill be)
            return be.OnInteract(byPlayer, blockSel);
        return base.OnBlockInteractStart(world, byPlayer, blockSel);
    }

    // Holding interact on any cell drives the principal's cut-mode gesture.
    public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer,
        BlockSelection blockSel)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BEMultiblockSawmill ghost && ghost.Principal != null
            && world.BlockAccessor.GetBlockEntity(ghost.Principal) is BlockEntitySawmill be)
            return be.IsCutModeGesture(byPlayer);
        return base.OnBlockInteractStep(secondsUsed, world, byPlayer, blockSel);
    }

    public override WorldInteraction[] GetPlacedBlockInteractionHelp(
        IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
    {
        // Shows the principal's contextual help, with the selection moved onto the principal.
        if (world.BlockAccessor.GetBlockEntity(selection.Position) is BEMultiblockSawmill be
            && be.Principal != null
            && world.BlockAccessor.GetBlock(be.Principal) is BlockSawmill principalBlock)
        {
            var proxiedSelection = selection.Clone();
            proxiedSelection.Position = be.Principal;
            return principalBlock.GetPlacedBlockInteractionHelp(world, proxiedSelection, forPlayer);
        }

        return base.GetPlacedBlockInteractionHelp(world, selection, forPlayer);
    }

    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
    {
        if (world.BlockAccessor.GetBlockEntity(pos) is BEMultiblockSawmill be
            && be.Principal != null
            && world.BlockAccessor.GetBlock(be.Principal) is BlockSawmill principalBlock)
        {
            return principalBlock.GetPlacedBlockName(world, be.Principal);
        }

        return base.GetPlacedBlockName(world, pos);
    }

    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
    {
        if (blockAccessor.GetBlockEntity(pos) is BEMultiblockSawmill be)
        {
            // The boxes come from the cell's own entity. A null result falls back to the default
            // boxes.
            var boxes = be.CellBoxes(blockAccessor);
            if (boxes != null)
            {
                return boxes;
            }
        }
        return base.GetCollisionBoxes(blockAccessor, pos);
    }

    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
    {
        if (blockAccessor.GetBlockEntity(pos) is BEMultiblockSawmill be)
        {
            var boxes = be.CellBoxes(blockAccessor);
            if (boxes != null)
            {
                return boxes;
            }
        }
        return base.GetSelectionBoxes(blockAccessor, pos);
    }

    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
    {
        // Without a principal the cell picks as the north-facing sawmill frame.
        if (world.BlockAccessor.GetBlockEntity(pos) is not BEMultiblockSawmill be || be.Principal == null)
            return new ItemStack(world.GetBlock(new AssetLocation("immersivewoodworking", "sawmill-frame-north")));
        // A linked cell picks whatever the principal block picks at its own position.
        return world.BlockAccessor.GetBlock(be.Principal).OnPickBlock(world, be.Principal);
    }
}
