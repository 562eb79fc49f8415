/*
 * Runs the principal block of a multiblock sawmill and hands placement, interaction, naming, boxes
 * and drops to its BlockEntitySawmill. On the client, OnLoaded builds hint stacks for parts,
 * blades and sawable logs, plus three fixed ctrl+right-click interactions. SelectInteractions then
 * chooses from these by the entity's completion, input and blade state. Placement checks every
 * footprint cell, and OnBlockPlaced has the entity fill the other cells. Breaking or removal has
 * the entity clear those cells before the base handler runs.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace ImmersiveWoodworking;

/// <summary>
/// Principal block of the multiblock sawmill. Placing it claims the footprint
/// cells; interaction, naming, boxes and drops go through its block entity, and
/// the context help lists the next step (parts, blades, logs, cut modes).
/// </summary>
public class BlockSawmill : Block
{
    /// <summary>
    /// Keyed by part item code. Only codes whose item resolves get an entry, so StacksFor silently
    /// drops the rest. Filled only on the client.
    /// </summary>
    private readonly Dictionary<string, ItemStack> partStacks = new();
    /// <summary>
    /// Starts empty so the server, which never fills it, hands out an empty array rather than null.
    /// </summary>
    private ItemStack[] bladeStacks = Array.Empty<ItemStack>();
    private ItemStack[] sawableStacks = Array.Empty<ItemStack>();

    /// <summary>
    /// Each code is looked up in the immersivewoodworking domain in OnLoaded to build partStacks.
    /// </summary>
    private static readonly string[] PartHintCodes =
        { "sawmillsash", "sawmillcrankshaft", "sawmilllevers", "sawmillcarriage" };

    /// <summary>
    /// These three stay null on the server because OnLoaded returns before creating them.
    /// SelectInteractions checks for null before using them.
    /// </summary>
    private WorldInteraction takeLogInteraction;
    private WorldInteraction discardLogInteraction;
    private WorldInteraction removeInteraction;

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        // On the server nothing below runs. Hint stacks and help interactions are client display
        // data only.
        if (api is not ICoreClientAPI capi) return;

        foreach (var code in PartHintCodes)
        {
            var item = api.World.GetItem(new AssetLocation("immersivewoodworking", code));
            if (item != null) partStacks[code] = new ItemStack(item, 1);
        }

        // Blade hint stacks: the handbook stacks of every sawmillblade collectible.
        bladeStacks = ObjectCacheUtil.GetOrCreate(api, "iwSawmillBladeStacks",
            () =>
            {
                // ObjectCacheUtil stores the result under the cache key, so this scan of all
                // collectibles runs once per API and later loads reuse the array.
                var list = new List<ItemStack>();
                foreach (var obj in api.World.Collectibles)
                {
                    // Matches on the first part of the code only, so every variant whose code
                    // starts with that part contributes its stacks.
                    if (obj?.Code == null || obj.FirstCodePart() != "sawmillblade") continue;
                    List<ItemStack> handbookStacks;
                    // A collectible whose handbook stack lookup throws is skipped instead of
                    // aborting the whole scan.
                    try { handbookStacks = obj.GetHandBookStacks(capi); } catch { continue; }
                    if (handbookStacks != null) list.AddRange(handbookStacks);
                }
                return list.ToArray();
            });

        // Reuses the sawhorse's list of sawable stacks for the put-log hint.
        sawableStacks = BlockEntitySawhorse.GetOrCreateSawableStacks(api, capi);

        // All three share ctrl+right-click. SelectInteractions adds at most one of them at a time,
        // so they never show together.
        takeLogInteraction = new WorldInteraction
        {
            ActionLangCode = "immersivewoodworking:blockhelp-sawmill-takelog",
            HotKeyCode = "ctrl",
            MouseButton = EnumMouseButton.Right
        };
        discardLogInteraction = new WorldInteraction
        {
            ActionLangCode = "immersivewoodworking:blockhelp-sawmill-discardlog",
            HotKeyCode = "ctrl",
            MouseButton = EnumMouseButton.Right
        };
        removeInteraction = new WorldInteraction
        {
            ActionLangCode = "immersivewoodworking:blockhelp-sawmill-removeblades",
            HotKeyCode = "ctrl",
            MouseButton = EnumMouseButton.Right
        };
    }

    public override WorldInteraction[] GetPlacedBlockInteractionHelp(
        IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
    {
        var baseHelp = base.GetPlacedBlockInteractionHelp(world, selection, forPlayer);
        // Contextual hints come first, followed by the base block help.
        return SelectInteractions(world, selection).Append(baseHelp);
    }

    /// <summary>
    /// Contextual help: missing parts, else the blade install while incomplete;
    /// an empty complete sawmill takes a sawable log; a loaded log can be taken or
    /// discarded, an empty one can have its blades removed; shift = cut mode.
    /// </summary>
    private WorldInteraction[] SelectInteractions(IWorldAccessor world, BlockSelection selection)
    {
        // A null selection, or a position without a sawmill entity, yields no contextual hints,
        // leaving only base help.
        var be = selection == null ? null : world.BlockAccessor.GetBlockEntity(selection.Position) as BlockEntitySawmill;
        if (be == null) return Array.Empty<WorldInteraction>();

        var list = new List<WorldInteraction>();
        // While incomplete, missing parts take priority over blades. If no parts are missing and a
        // blade kit is present, no install hint is added.
        if (!be.IsComplete)
        {
            var missing = be.MissingMandatoryParts();
            if (missing.Length > 0)
                list.Add(new WorldInteraction
                {
                    ActionLangCode = "immersivewoodworking:blockhelp-sawmill-installpart",
                    MouseButton = EnumMouseButton.Right,
                    Itemstacks = StacksFor(missing)
                });
            else if (!be.HasBladeKit)
                list.Add(new WorldInteraction
                {
                    ActionLangCode = "immersivewoodworking:blockhelp-sawmill-installblades",
                    MouseButton = EnumMouseButton.Right,
                    Itemstacks = bladeStacks
                });
        }
        else if (be.InputEmpty)
        {
            list.Add(new WorldInteraction
            {
                ActionLangCode = "immersivewoodworking:blockhelp-sawmill-putlog",
                MouseButton = EnumMouseButton.Right,
                Itemstacks = sawableStacks
            });
        }

        // Runs whether or not the sawmill is complete. A loaded log shows take or discard
        // depending on LogRecoverable, and an empty input with blades shows blade removal.
        if (!be.InputEmpty && takeLogInteraction != null && discardLogInteraction != null)
            list.Add(be.LogRecoverable ? takeLogInteraction : discardLogInteraction);
        else if (be.InputEmpty && be.HasBladeKit && removeInteraction != null)
            list.Add(removeInteraction);

        // The shift cut-mode hint is added last, and only on a complete sawmill.
        if (be.IsComplete)
            list.Add(new WorldInteraction
            {
                ActionLangCode = "immersivewoodworking:blockhelp-sawmill-cutmode",
                MouseButton = EnumMouseButton.Right,
                HotKeyCode = "shift"
            });
        return list.ToArray();
    }

    /// <summary>
    /// Output follows the order of codes. Codes with no resolved stack are skipped, so the
    /// install-part hint can end up with an empty stack list.
    /// </summary>
    private ItemStack[] StacksFor(string[] codes)
    {
        var list = new List<ItemStack>();
        foreach (var code in codes)
            if (partStacks.TryGetValue(code, out var stack)) list.Add(stack);
        return list.ToArray();
    }

    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
    {
        // The sawmill name appears only once complete. Otherwise the base name of the current
        // block variant is used.
        if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntitySawmill be && be.IsComplete)
            return Lang.Get("immersivewoodworking:block-sawmill");
        return base.GetPlacedBlockName(world, pos);
    }

    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
    {
        var info = base.GetPlacedBlockInfo(world, pos, forPlayer);
        // Without a code no description key can be built, so the base info is returned unchanged.
        if (Code == null) return info;
        // Strip the block description the base appends to the info text.
        var descKey = Code.Domain + ":" + ItemClass.ToString().ToLowerInvariant() + "desc-" + Code.Path;
        var descText = Lang.GetMatching(descKey);
        // A result equal to the key itself, or an empty text, means there is nothing to strip.
        if (descText != descKey && descText.Length > 0)
        {
            // Removes only the last occurrence of the description, then trims whitespace left at
            // the end.
            var idx = info.LastIndexOf(descText, StringComparison.Ordinal);
            if (idx >= 0) info = info.Remove(idx, descText.Length).TrimEnd();
        }
        return info;
    }

    public override bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
    {
        if (!base.CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;
        // Every footprint cell besides the principal must be placeable too.
        var facing = BlockFacing.FromCode(Variant["side"]) ?? BlockFacing.NORTH;
        var cells = BlockEntitySawmill.GetCells(blockSel.Position, facing);
        // Starts at index 1, so the first cell GetCells returns is not checked again here.
        for (int i = 1; i < cells.Length; i++)
        {
            // Cloned so the caller's selection keeps its position. The failure code from the first
            // blocked cell is what the caller sees.
            var sel = blockSel.Clone();
            sel.Position = cells[i];
            if (!base.CanPlaceBlock(world, byPlayer, sel, ref failureCode)) return false;
        }
        return true;
    }

    public override void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack = null)
    {
        base.OnBlockPlaced(world, blockPos, byItemStack);
        // The base call runs first so the block entity exists before the footprint cells are
        // placed.
        if (world.BlockAccessor.GetBlockEntity(blockPos) is BlockEntitySawmill be)
            be.PlaceFootprintGhosts();
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntitySawmill be)
            return be.OnInteract(byPlayer, blockSel);
        return base.OnBlockInteractStart(world, byPlayer, blockSel);
    }

    /// <summary>
    /// The return value decides whether the held interaction continues. With no sawmill entity it
    /// stops at once.
    /// </summary>
    public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntitySawmill be)
            return be.IsCutModeGesture(byPlayer);
        return false;
    }

    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
    {
        if (blockAccessor.GetBlockEntity(pos) is BlockEntitySawmill be)
        {
            // A null result means the entity has no boxes of its own, and the block's default
            // boxes are used.
            var boxes = be.GetCellCollisionBoxes(pos);
            if (boxes != null) return boxes;
        }
        return base.GetCollisionBoxes(blockAccessor, pos);
    }

    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
    {
        if (blockAccessor.GetBlockEntity(pos) is BlockEntitySawmill be)
        {
            var boxes = be.GetCellSelectionBoxes(pos);
            if (boxes != null) return boxes;
        }
        return base.GetSelectionBoxes(blockAccessor, pos);
    }

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        // The footprint cells are cleared while the block entity still exists, before the base
        // call removes it.
        if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntitySawmill be)
            be.RemoveFootprintGhosts();
        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }

    public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
    {
        // Same clearing for removal that does not go through breaking.
        if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntitySawmill be)
            be.RemoveFootprintGhosts();
        base.OnBlockRemoved(world, pos);
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        // Base drops are computed first and passed to the entity to extend.
        var drops = base.GetDrops(world, pos, byPlayer, dropQuantityMultiplier);
        // The block entity adds its installed parts to the drops.
        if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntitySawmill be)
            return be.AppendPartDrops(drops);
        return drops;
    }
}
