/*
 * The block class is the anchor cell of a multi-cell chopping machine, and the ghost classes fill
 * the other cells of its footprint. At placement, BlockChopper checks every footprint cell, then
 * asks its BlockEntityChopper to put down the ghosts. It removes them again before breaking or on
 * removal, and it hands interaction, boxes and drops to that entity. Each ghost holds a
 * BEMultiblockChopper whose Principal points back at the anchor, and it forwards breaking,
 * interaction, help, names, particles and picking to the block found there. It falls back to plain
 * ghost behaviour when Principal is null or no chopper stands there any more. On the client, the
 * anchor also builds hint stacks from the machine's assembly state, and the power ghost exposes a
 * single mechanical connector face chosen from the side variant.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace ImmersiveWoodworking
{
    /// <summary>
    /// Most per-machine state lives in BlockEntityChopper at the anchor position; every override
    /// here uses base behaviour when no such entity is found.
    /// </summary>
    public class BlockChopper : Block
    {
        // Item codes whose unit stacks feed the install hints. "choppingblock" is a block (the removable
        // main body) so it's resolved as a block below; the drive/arm are items. The head list is built
        // from the chopperhead item variants.
        static readonly string[] PartHintItemCodes = ["chopperdrive", "chopperarm"];

        /// <summary>
        /// Keyed by item or block code and filled only on the client in OnLoaded; StacksFor looks
        /// codes up here, so a code that never resolved just contributes no stack.
        /// </summary>
        readonly Dictionary<string, ItemStack> partStacks = new();
        /// <summary>
        /// Stays empty on the server; on the client it holds the shared cached array, so every
        /// chopper variant reuses one enumeration.
        /// </summary>
        ItemStack[] headStacks = Array.Empty<ItemStack>();
        /// <summary>
        /// Null until ChoppableStacks first runs on the client, then holds the cached result for
        /// this block instance.
        /// </summary>
        ItemStack[]? choppableStacks;

        /// <summary>
        /// Built once in OnLoaded on the client; they stay null on the server, which is why
        /// SelectInteractions checks them before use.
        /// </summary>
        WorldInteraction? takeLogInteraction;
        WorldInteraction? discardLogInteraction;
        WorldInteraction? removeInteraction;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            // Returning here leaves the part stacks, head stacks and interactions unset on the
            // server.
            if (api is not ICoreClientAPI capi) return; // handbook/interaction lists are client-side

            foreach (var code in PartHintItemCodes)
            {
                var item = api.World.GetItem(new AssetLocation("immersivewoodworking", code));
                if (item != null) partStacks[code] = new ItemStack(item, 1);
            }
            var body = api.World.GetBlock(new AssetLocation("immersivewoodworking", "choppingblock"));
            if (body != null) partStacks["choppingblock"] = new ItemStack(body, 1);

            // Enumerate the "chopperhead" variants once and cache the flat list on the ICoreAPI.
            headStacks = ObjectCacheUtil.GetOrCreate(api, "iwChopperHeadStacks", () =>
            {
                var list = new List<ItemStack>();
                foreach (var obj in api.World.Collectibles)
                {
                    // FirstCodePart takes the code path up to the first dash, so any code of the
                    // form chopperhead-<variant> matches.
                    if (obj?.Code == null || obj.FirstCodePart() != "chopperhead") continue;
                    List<ItemStack>? stacks;
                    try { stacks = obj.GetHandBookStacks(capi); }
                    // a variant that fails to produce handbook stacks is skipped instead of killing the whole enumeration
                    catch { continue; }
                    if (stacks != null) list.AddRange(stacks);
                }
                return list.ToArray();
            });

            // All three share ctrl+right-click, and SelectInteractions adds at most one of them
            // for a given machine state.
            takeLogInteraction = new WorldInteraction { ActionLangCode = "immersivewoodworking:blockhelp-chopper-takelog", HotKeyCode = "ctrl", MouseButton = EnumMouseButton.Right };
            discardLogInteraction = new WorldInteraction { ActionLangCode = "immersivewoodworking:blockhelp-chopper-discardlog", HotKeyCode = "ctrl", MouseButton = EnumMouseButton.Right };
            removeInteraction = new WorldInteraction { ActionLangCode = "immersivewoodworking:blockhelp-chopper-removehead", HotKeyCode = "ctrl", MouseButton = EnumMouseButton.Right };
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer? forPlayer)
        {
            // The chopper-specific hints come first, followed by the base block's hints.
            return SelectInteractions(world, selection).Append(base.GetPlacedBlockInteractionHelp(world, selection, forPlayer));
        }

        /// <summary>
        /// First chooses by assembly stage: missing mandatory parts, then a missing head, then an
        /// empty input on a complete machine. After that it adds take/discard for a loaded log, or
        /// head removal for an empty machine with a head. For example, a complete, empty machine
        /// with a head yields "put log" plus "remove head"; an incomplete one with no missing parts
        /// but a head yields only "remove head".
        /// </summary>
        WorldInteraction[] SelectInteractions(IWorldAccessor world, BlockSelection? selection)
        {
            if (selection is null || world.BlockAccessor.GetBlockEntity(selection.Position) is not BlockEntityChopper chopper)
                return Array.Empty<WorldInteraction>();

            var list = new List<WorldInteraction>();
            if (!chopper.IsComplete)
            {
                var missing = chopper.MissingMandatoryParts();
                if (missing.Length > 0)
                    list.Add(new WorldInteraction { ActionLangCode = "immersivewoodworking:blockhelp-chopper-installpart", MouseButton = EnumMouseButton.Right, Itemstacks = StacksFor(missing) });
                else if (!chopper.HasHead)
                    list.Add(new WorldInteraction { ActionLangCode = "immersivewoodworking:blockhelp-chopper-installhead", MouseButton = EnumMouseButton.Right, Itemstacks = headStacks });
            }
            else if (chopper.InputEmpty)
            {
                // Uses the lazily built list of every handbook stack the config allows.
                list.Add(new WorldInteraction { ActionLangCode = "immersivewoodworking:blockhelp-chopper-putlog", MouseButton = EnumMouseButton.Right, Itemstacks = ChoppableStacks() });
            }

            // Whether the log can be taken or only discarded comes from LogRecoverable on the
            // entity.
            if (!chopper.InputEmpty && takeLogInteraction is not null && discardLogInteraction is not null)
                list.Add(chopper.LogRecoverable ? takeLogInteraction : discardLogInteraction);
            else if (chopper.InputEmpty && chopper.HasHead && removeInteraction is not null)
                list.Add(removeInteraction);

            return list.ToArray();
        }

        /// <summary>
        /// Every handbook stack the machine can chop, per the config. Built once on the client and
        /// cached in the ICoreAPI object cache.
        /// </summary>
        ItemStack[] ChoppableStacks()
        {
            // Fast path for repeat calls on this instance; the ObjectCacheUtil key also shares the
            // array across instances.
            if (choppableStacks is not null) return choppableStacks;
            // On the server nothing is cached and an empty array comes back each time.
            if (api is not ICoreClientAPI capi) return Array.Empty<ItemStack>();
            return choppableStacks = ObjectCacheUtil.GetOrCreate(api, "iwChopperChoppableStacks", () =>
            {
                // The config is read once, when the cache entry is built; the cached array does
                // not follow later config changes.
                var config = api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true).Config;
                var list = new List<ItemStack>();
                foreach (var obj in api.World.Collectibles)
                {
                    // never feed chopping blocks themselves into the machine
                    if (obj is BlockChoppingBlock) continue;
                    // CouldBeChoppable filters whole collectibles before their handbook stacks are
                    // built; IsChoppable then tests each stack against the config.
                    if (!BlockEntityChoppingBlock.CouldBeChoppable(obj)) continue;
                    List<ItemStack>? stacks;
                    try { stacks = obj.GetHandBookStacks(capi); }
                    catch { continue; }
                    if (stacks is null) continue;
                    foreach (var s in stacks)
                        if (BlockEntityChoppingBlock.IsChoppable(s, config)) list.Add(s);
                }
                return list.ToArray();
            });
        }

        /// <summary>
        /// Stacks for the "what installs where" hint: the `chopperdrive` / `chopperarm` items and
        /// the removable `choppingblock` body. Missing codes are just skipped.
        /// </summary>
        ItemStack[] StacksFor(string[] codes)
        {
            // Output order follows codes, and a code listed twice yields its stack twice.
            var stacks = new List<ItemStack>();
            foreach (var code in codes)
                if (partStacks.TryGetValue(code, out var stack))
                    stacks.Add(stack);
            return stacks.ToArray();
        }

        public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
        {
            // Only a complete machine gets the machine name; a partly assembled one keeps the base
            // name.
            if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityChopper chopper && chopper.IsComplete)
                return Lang.Get("immersivewoodworking:block-chopper"); // "Chopping Machine", not "Removable chopping block"
            return base.GetPlacedBlockName(world, pos);
        }

        public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        {
            var info = base.GetPlacedBlockInfo(world, pos, forPlayer);
            if (Code == null) return info;
            // The key is domain, lower-cased item class, "desc-", then path; e.g. a block with
            // domain immersivewoodworking and path chopper-frame-north gives
            // "immersivewoodworking:blockdesc-chopper-frame-north".
            var descKey = Code.Domain + ":" + ItemClass.ToString().ToLowerInvariant() + "desc-" + Code.Path;
            var desc = Lang.GetMatching(descKey);
            // Lang.GetMatching returns the key itself when no translation exists, so this only
            // acts on a real, non-empty description.
            if (desc != descKey && desc.Length > 0)
            {
                // Removes the last occurrence of that description text from the info and trims the
                // whitespace left at the end.
                var idx = info.LastIndexOf(desc, StringComparison.Ordinal);
                if (idx >= 0) info = info.Remove(idx, desc.Length).TrimEnd();
            }
            return info;
        }

        /// <summary>
        /// The machine occupies several cells, so every footprint cell besides the anchor must pass
        /// the regular placement check as well.
        /// </summary>
        public override bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
        {
            if (!base.CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;
            // An absent or unknown side code falls back to north.
            var side = BlockFacing.FromCode(Variant["side"]) ?? BlockFacing.NORTH;
            var cells = BlockEntityChopper.GetCells(blockSel.Position, side);
            // Starts at 1 because the first check already covered blockSel.Position, which relies
            // on GetCells putting the anchor at index 0.
            for (var i = 1; i < cells.Length; i++)
            {
                // Cloned so the caller's selection keeps the anchor position.
                var sel = blockSel.Clone();
                sel.Position = cells[i];
                if (!base.CanPlaceBlock(world, byPlayer, sel, ref failureCode)) return false; // failureCode already set
            }
            return true;
        }

        public override void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack? byItemStack = null)
        {
            base.OnBlockPlaced(world, blockPos, byItemStack);
            // Runs after base placement, once the block entity exists at the anchor.
            if (world.BlockAccessor.GetBlockEntity(blockPos) is BlockEntityChopper chopper) chopper.PlaceFootprintGhosts();
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // The entity decides the outcome of the interaction; base handling is used only when
            // none is present.
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityChopper chopper)
                return chopper.OnInteract(byPlayer, blockSel);
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            if (blockAccessor.GetBlockEntity(pos) is BlockEntityChopper chopper)
            {
                // A null result from the entity means the block's own static boxes are used.
                var cells = chopper.GetCellCollisionBoxes(pos);
                if (cells is not null) return cells;
            }
            return base.GetCollisionBoxes(blockAccessor, pos);
        }

        public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            if (blockAccessor.GetBlockEntity(pos) is BlockEntityChopper chopper)
            {
                var cells = chopper.GetCellSelectionBoxes(pos);
                if (cells is not null) return cells;
            }
            return base.GetSelectionBoxes(blockAccessor, pos);
        }

        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer? byPlayer, float dropQuantityMultiplier = 1)
        {
            // remove the footprint ghosts BEFORE the block entity is destroyed
            if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityChopper broken)
                broken.RemoveFootprintGhosts();
            // Runs after the ghosts are gone, so base breaking and drops happen on the anchor
            // alone.
            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
        }

        public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            // fallback: if removed without OnBlockBroken (e.g. programmatic removal) the BE is still alive here.
            if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityChopper removed)
                removed.RemoveFootprintGhosts();
            base.OnBlockRemoved(world, pos);
        }

        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer? byPlayer, float dropQuantityMultiplier = 1)
        {
            // Base drops come first, and the entity appends the body and installed parts to them.
            var drops = base.GetDrops(world, pos, byPlayer, dropQuantityMultiplier);
            // the body + each installed part
            if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityChopper chopper)
                return chopper.AppendPartDrops(drops);
            return drops;
        }
    }

    /// <summary>
    /// Footprint ghost cells of the chopper: breaking, interaction, names, particles and picking are
    /// routed onto the principal block.
    /// </summary>
    public class BlockChopperGhost : Block
    {
        /// <summary>
        /// Breaking any ghost cell advances the break of the principal chopper, so the whole
        /// machine breaks as one block at its speed.
        /// </summary>
        public override float OnGettingBroken(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter)
        {
            var world = player?.Entity?.World ?? api.World;
            // A ghost with no principal breaks at normal speed and falls back to plain ghost
            // behaviour.
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BEMultiblockChopper ghost || ghost.Principal == null) return base.OnGettingBroken(player, blockSel, itemslot, remainingResistance, dt, counter);
            // Reads the solid layer at the principal to make sure a chopper still stands there
            // before forwarding.
            var blockAtPrincipal = world.BlockAccessor.GetBlock(ghost.Principal, BlockLayersAccess.Solid);
            if (blockAtPrincipal is not BlockChopper) return base.OnGettingBroken(player, blockSel, itemslot, remainingResistance, dt, counter);

            // The first tick (counter 0) goes through TryAccess and later ticks only test access;
            // when access is denied, 1 is returned instead of the principal's progress.
            if (player != null && !(counter == 0
                    ? world.Claims.TryAccess(player, ghost.Principal, EnumBlockAccessFlags.BuildOrBreak)
                    : world.Claims.TestAccess(player, ghost.Principal, EnumBlockAccessFlags.BuildOrBreak) == EnumWorldAccessResponse.Granted)) return 1f;

            // The selection is moved to the principal so the chopper's break logic sees its own
            // position.
            var reportSel = blockSel.Clone();
            reportSel.Position = ghost.Principal;
            return blockAtPrincipal.OnGettingBroken(player, reportSel, itemslot, remainingResistance, dt, counter);
        }

        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer? byPlayer, float dropQuantityMultiplier = 1)
        {
            if (world.BlockAccessor.GetBlockEntity(pos) is not BEMultiblockChopper ghost || ghost.Principal == null)
            {
                base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
                return;
            }
            var principal = ghost.Principal;
            var blockAtPrincipal = world.BlockAccessor.GetBlock(principal, BlockLayersAccess.Solid);
            if (blockAtPrincipal is not BlockChopper) // ghost outlived its chopper: vanilla ghost cleanup
            { base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier); return; }

            // With claim access denied, nothing is broken, neither this ghost nor the chopper.
            if (byPlayer != null && !world.Claims.TryAccess(byPlayer, principal, EnumBlockAccessFlags.BuildOrBreak)) return;
            // Breaking the chopper runs BlockChopper.OnBlockBroken, which removes every footprint
            // ghost including this one.
            blockAtPrincipal.OnBlockBroken(world, principal, byPlayer, dropQuantityMultiplier);
            // notify the blocks around the principal
            if (api.Side == EnumAppSide.Client)
                foreach (var face in BlockFacing.HORIZONTALS)
                {
                    var npos = principal.AddCopy(face);
                    world.BlockAccessor.GetBlock(npos).OnNeighbourBlockChange(world, npos, principal);
                }
        }

        public override Cuboidf GetParticleBreakBox(IBlockAccessor blockAccess, BlockPos pos, BlockFacing facing)
        {
            // Break particles use the principal block's box and colours rather than the ghost's.
            if (blockAccess.GetBlockEntity(pos) is BEMultiblockChopper ghost && ghost.Principal != null)
                return blockAccess.GetBlock(ghost.Principal).GetParticleBreakBox(blockAccess, ghost.Principal, facing);
            return base.GetParticleBreakBox(blockAccess, pos, facing);
        }

        public override int GetRandomColor(ICoreClientAPI capi, BlockPos pos, BlockFacing facing, int rndIndex = -1)
        {
            if (capi.World.BlockAccessor.GetBlockEntity(pos) is BEMultiblockChopper ghost && ghost.Principal != null)
                return capi.World.BlockAccessor.GetBlock(ghost.Principal).GetRandomColor(capi, ghost.Principal, facing, rndIndex);
            // A ghost with no principal yields colour 0.
            return 0;
        }

        // right-click on a footprint ghost is handled by the chopper
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // The chopper receives the original selection, so OnInteract can tell which cell was
            // clicked.
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BEMultiblockChopper { Principal: not null } ghost
                && world.BlockAccessor.GetBlockEntity(ghost.Principal) is BlockEntityChopper chopper)
                return chopper.OnInteract(byPlayer, blockSel);
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer? forPlayer)
        {
            if (world.BlockAccessor.GetBlockEntity(selection.Position) is BEMultiblockChopper { Principal: not null } ghost
                && world.BlockAccessor.GetBlock(ghost.Principal) is BlockChopper chopperBlock)
            {
                // The position is moved to the principal because BlockChopper.SelectInteractions
                // looks up its entity at selection.Position.
                var clone = selection.Clone();
                clone.Position = ghost.Principal;
                return chopperBlock.GetPlacedBlockInteractionHelp(world, clone, forPlayer);
            }
            return base.GetPlacedBlockInteractionHelp(world, selection, forPlayer);
        }

        public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
        {
            if (world.BlockAccessor.GetBlockEntity(pos) is BEMultiblockChopper { Principal: not null } ghost
                && world.BlockAccessor.GetBlock(ghost.Principal) is BlockChopper chopperBlock)
                return chopperBlock.GetPlacedBlockName(world, ghost.Principal);
            return base.GetPlacedBlockName(world, pos);
        }

        public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            if (blockAccessor.GetBlockEntity(pos) is BEMultiblockChopper ghost)
            {
                // The ghost entity supplies boxes for its own cell; null falls back to the ghost
                // block's own boxes.
                var boxes = ghost.CellBoxes(blockAccessor);
                if (boxes is not null) return boxes;
            }
            return base.GetCollisionBoxes(blockAccessor, pos);
        }

        public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            if (blockAccessor.GetBlockEntity(pos) is BEMultiblockChopper ghost)
            {
                var boxes = ghost.CellBoxes(blockAccessor);
                if (boxes is not null) return boxes;
            }
            return base.GetSelectionBoxes(blockAccessor, pos);
        }

        public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
        {
            if (world.BlockAccessor.GetBlockEntity(pos) is BEMultiblockChopper { Principal: not null } ghost)
                return world.BlockAccessor.GetBlock(ghost.Principal).OnPickBlock(world, ghost.Principal);
            // Without a principal, picking yields a stack of the north-facing chopper frame block.
            return new ItemStack(world.GetBlock(new AssetLocation("immersivewoodworking", "chopper-frame-north")));
        }
    }

    /// <summary>
    /// The chopper's power cell: mechanical power connects on the input face for the block's side.
    /// </summary>
    public class BlockChopperGhostPower : BlockChopperGhost, IMechanicalPowerBlock
    {
        /// <summary>
        /// Default until OnLoaded replaces it from the side variant.
        /// </summary>
        BlockFacing inputFace = BlockFacing.WEST;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            var side = BlockFacing.FromCode(Variant["side"]) ?? BlockFacing.NORTH;
            // InputFaceFor maps the machine's side to the face that takes mechanical power.
            this.inputFace = BlockEntityChopper.InputFaceFor(side);
        }

        /// <summary>
        /// Only that one face reports a connector, whatever the position or the connecting block.
        /// </summary>
        public bool HasMechPowerConnectorAt(IWorldAccessor world, BlockPos pos, BlockFacing face, BlockMPBase forBlock) => face == inputFace;

        /// <summary>
        /// The network is read from the mechanical power behaviour on this cell's block entity; it
        /// is null if either is missing.
        /// </summary>
        public MechanicalNetwork? GetNetwork(IWorldAccessor world, BlockPos pos)
            => world.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<BEBehaviorMPBase>()?.Network;

        /// <summary>
        /// Nothing needs to happen when a connection is made.
        /// </summary>
        public void DidConnectAt(IWorldAccessor world, BlockPos pos, BlockFacing face) { }
    }
}
