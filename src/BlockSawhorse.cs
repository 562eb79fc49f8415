/*
 * Block side of a sawhorse. On load it reads the collision and selection boxes for each half from
 * block attributes, and on the client only it gathers the tool and material stacks used in
 * interaction help. Every interaction, help lookup and box query fetches the BlockEntitySawhorse
 * at the position and hands the work to it, falling back to base Block behaviour when no such
 * entity is there. A right-click hold runs Start, then repeated Step calls, then Stop or Cancel.
 * Start chooses between debarking, sawing, putting on a log or a build step, Step advances
 * whichever action the entity keeps accepting, and Stop and Cancel end both actions and clear the
 * player's work animations.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace ImmersiveWoodworking;

/// <summary>
/// A sawhorse block that is built up in stages and, once paired with another, carries a log to be debarked or
/// sawn by hand. The placed block entity holds the state; this block routes interactions, help and boxes to it.
/// </summary>
public class BlockSawhorse : Block
{
    /// <summary>
    /// Animation code started while sawing; it is also the base for its "-fp" first-person variant
    /// in the work animation lists.
    /// </summary>
    private const string SawAnim = "sawing";

    // World interactions shared by several states, built once when the block is loaded.
    private WorldInteraction takeInteraction = null!;
    private WorldInteraction discardInteraction = null!;
    private WorldInteraction debarkAxeHammerInteraction = null!;
    /// <summary>
    /// Looked up on load on both sides, yet SawToolStacks and DebarkSingleHandStacks still treat a
    /// null value as config off.
    /// </summary>
    private ImmersiveWoodworkingModSystem modSystem = null!;

    /// <summary>
    /// These help arrays and the tool stack arrays below are filled only on the client in OnLoaded;
    /// on a server they keep these empty defaults.
    /// </summary>
    private WorldInteraction[] addStickInteractions = Array.Empty<WorldInteraction>();
    private WorldInteraction[] addRopeInteractions = Array.Empty<WorldInteraction>();
    private WorldInteraction[] putLogInteractions = Array.Empty<WorldInteraction>();
    /// <summary>
    /// Tool stacks are cached through ObjectCacheUtil under fixed keys, so later loads against the
    /// same API reuse one set instead of scanning every collectible again.
    /// </summary>
    private ItemStack[] pitSawStacks = Array.Empty<ItemStack>();
    private ItemStack[] otherSawStacks = Array.Empty<ItemStack>();
    private ItemStack[] barkSpudStacks = Array.Empty<ItemStack>();
    private ItemStack[] axeStacks = Array.Empty<ItemStack>();
    private ItemStack[] knifeStacks = Array.Empty<ItemStack>();

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);

        modSystem = api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>();

        // The boxes are parsed before the client-only return, so server and client hold the same
        // boxes; each one falls back to the entity's default when its attribute is missing or
        // yields null.
        TrestleCollBox = ParseBox("collisionBoxes", "trestle", BlockEntitySawhorse.DefaultTrestleBox);
        LogCollBox = ParseBox("collisionBoxes", "log", BlockEntitySawhorse.DefaultLogBox);
        TrestleSelBox = ParseBox("selectionBoxes", "trestle", BlockEntitySawhorse.DefaultTrestleBox);
        LogSelBox = ParseBox("selectionBoxes", "log", BlockEntitySawhorse.DefaultLogBox);

        // The handbook stacks and interaction help need the client API.
        if (api is not ICoreClientAPI capi) return;

        // The log stacks shown in the put-log help come from the entity's shared cache, not from a
        // scan in this class.
        var logStacks = BlockEntitySawhorse.GetOrCreateSawableStacks(api, capi);
        // Pit saws are matched by the first part of the code and the other saws by tool type minus
        // that code part, so the two lists never share a collectible.
        pitSawStacks = ObjectCacheUtil.GetOrCreate(api, "iwSawhorsePitSawStacks",
            () => ToolStacks(api, capi, o => o.FirstCodePart() == "pitsaw"));
        otherSawStacks = ObjectCacheUtil.GetOrCreate(api, "iwSawhorseOtherSawStacks",
            () => ToolStacks(api, capi, o => o.Tool == EnumTool.Saw && o.FirstCodePart() != "pitsaw"));
        barkSpudStacks = ObjectCacheUtil.GetOrCreate(api, "iwSawhorseBarkSpudStacks",
            () => ToolStacks(api, capi, o => o.FirstCodePart() == "barkspud"));
        axeStacks = ObjectCacheUtil.GetOrCreate(api, "iwSawhorseAxeStacks",
            () => ToolStacks(api, capi, o => o.Tool == EnumTool.Axe));
        knifeStacks = ObjectCacheUtil.GetOrCreate(api, "iwSawhorseKnifeStacks",
            () => ToolStacks(api, capi, o => o.Tool == EnumTool.Knife));

        // Stick and rope are looked up in the "game" domain; if either item is missing, its help
        // entry is still built, just with no stack attached.
        var stickStack = StackOf(api, "stick");
        var ropeStack = StackOf(api, "rope");

        addStickInteractions = new[]
        {
            new WorldInteraction
            {
                ActionLangCode = "immersivewoodworking:blockhelp-sawhorse-addstick",
                MouseButton = EnumMouseButton.Right,
                Itemstacks = stickStack != null ? new[] { stickStack } : null
            }
        };
        addRopeInteractions = new[]
        {
            new WorldInteraction
            {
                ActionLangCode = "immersivewoodworking:blockhelp-sawhorse-addrope",
                MouseButton = EnumMouseButton.Right,
                Itemstacks = ropeStack != null ? new[] { ropeStack } : null
            }
        };
        putLogInteractions = new[]
        {
            new WorldInteraction
            {
                ActionLangCode = "immersivewoodworking:blockhelp-sawhorse-putlog",
                MouseButton = EnumMouseButton.Right,
                Itemstacks = logStacks
            }
        };

        // Take and discard share ctrl plus right-click; SelectInteractions shows exactly one of
        // them, depending on whether the log is recoverable.
        takeInteraction = new WorldInteraction
        {
            ActionLangCode = "immersivewoodworking:blockhelp-sawhorse-take",
            HotKeyCode = "ctrl",
            MouseButton = EnumMouseButton.Right
        };
        discardInteraction = new WorldInteraction
        {
            ActionLangCode = "immersivewoodworking:blockhelp-sawhorse-discard",
            HotKeyCode = "ctrl",
            MouseButton = EnumMouseButton.Right
        };
        debarkAxeHammerInteraction = new WorldInteraction
        {
            ActionLangCode = "immersivewoodworking:blockhelp-sawhorse-debark-axehammer",
            MouseButton = EnumMouseButton.Right,
            Itemstacks = axeStacks
        };
    }

    /// <summary>Every handbook stack offered by the collectibles that match; collectibles that fail to produce
    /// their handbook stacks are skipped.</summary>
    private static ItemStack[] ToolStacks(ICoreAPI api, ICoreClientAPI capi, Func<CollectibleObject, bool> match)
    {
        var stacks = new List<ItemStack>();

        // Collectibles with no code are skipped before the predicate runs, so the match lambdas
        // never see a code-less collectible.
        foreach (var collectible in api.World.Collectibles)
        {
            if (collectible?.Code == null || !match(collectible)) continue;

            List<ItemStack>? produced;
            // A collectible that throws is dropped on its own; stacks already gathered from
            // earlier collectibles are kept.
            try { produced = collectible.GetHandBookStacks(capi); }
            catch { continue; }

            if (produced != null) stacks.AddRange(produced);
        }

        return stacks.ToArray();
    }

    private static ItemStack? StackOf(ICoreAPI api, string code)
    {
        var item = api.World.GetItem(new AssetLocation("game", code));
        // A count of one is enough here, since these stacks only serve as help icons.
        return item == null ? null : new ItemStack(item, 1);
    }

    /// <summary>Collision / selection box of one half, read from its "collisionBoxes" / "selectionBoxes"
    /// block attribute, or the fallback when absent.</summary>
    private Cuboidf ParseBox(string group, string key, Cuboidf fallback)
    {
        // Each missing level returns the fallback on its own. For example, a block with
        // "collisionBoxes" holding only a "trestle" key gets that trestle box but keeps
        // DefaultLogBox for LogCollBox.
        if (Attributes == null) return fallback;

        var groupObj = Attributes[group];
        if (groupObj == null || !groupObj.Exists) return fallback;

        var box = groupObj[key];
        if (box == null || !box.Exists) return fallback;

        return box.AsObject<Cuboidf>() ?? fallback;
    }

    public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
    {
        // The sawhorse-specific entries come first, followed by whatever the base block and its
        // behaviours add.
        return SelectInteractions(world, selection)
            .Append(base.GetPlacedBlockInteractionHelp(world, selection, forPlayer));
    }

    private WorldInteraction[] SelectInteractions(IWorldAccessor world, BlockSelection? selection)
    {
        // With no selection, or no sawhorse entity at the position, no sawhorse help is given at
        // all.
        if (selection == null || world.BlockAccessor.GetBlockEntity(selection.Position) is not BlockEntitySawhorse saw)
        {
            return Array.Empty<WorldInteraction>();
        }

        // Stages 1 and 2 only offer the next build material; any other stage falls through to the
        // pairing and log checks below.
        switch (saw.Stage)
        {
            case SawhorseStage.Stage1:
                return addStickInteractions;
            case SawhorseStage.Stage2:
                return addRopeInteractions;
        }

        // An unpaired sawhorse offers nothing of its own, and a paired one without a log offers
        // only putting a log on.
        if (!saw.InPair) return Array.Empty<WorldInteraction>();
        if (!saw.HasLog) return putLogInteractions;

        // Sawing is offered while debarking hasn't begun, debarking while bark remains and sawing hasn't begun.
        var help = new List<WorldInteraction>(4);
        // Each work entry also needs the entity's product check to pass, so a log whose output
        // doesn't resolve shows no sawing or debarking help.
        if (!saw.BarkStarted && saw.CanProduceAnySaw())
        {
            help.Add(new WorldInteraction
            {
                ActionLangCode = "immersivewoodworking:blockhelp-sawhorse-saw",
                MouseButton = EnumMouseButton.Right,
                Itemstacks = SawToolStacks()
            });
        }

        if (saw.HasBark && !saw.SawStarted && saw.DebarkProductResolves())
        {
            help.Add(new WorldInteraction
            {
                ActionLangCode = "immersivewoodworking:blockhelp-sawhorse-debark",
                MouseButton = EnumMouseButton.Right,
                Itemstacks = DebarkSingleHandStacks()
            });
            if (debarkAxeHammerInteraction != null)
            {
                help.Add(debarkAxeHammerInteraction);
            }
        }

        // A take or discard entry is always appended last, matching the ctrl branch in
        // OnBlockInteractStart, which tries to take the log and discards it on failure.
        help.Add(saw.LogRecoverable ? takeInteraction : discardInteraction);
        return help.ToArray();
    }

    /// <summary>The tool stacks offered for sawing, honouring config: the pit saws, or with removePitSaw the
    /// other saws, or with allowVanillaSaw both — pit saws first.</summary>
    private ItemStack[] SawToolStacks()
    {
        // RemovePitSaw wins over AllowVanillaSaw. With AllowVanillaSaw set, 3 pit-saw stacks and 2
        // other stacks give a 5-entry array: pit saws at 0–2, others at 3–4. A missing mod system
        // falls through to pit saws only.
        if (modSystem != null && modSystem.Config.RemovePitSaw) return otherSawStacks;
        if (modSystem == null || !modSystem.Config.AllowVanillaSaw || otherSawStacks.Length == 0) return pitSawStacks;
        if (pitSawStacks.Length == 0) return otherSawStacks;

        var stacks = new ItemStack[pitSawStacks.Length + otherSawStacks.Length];
        pitSawStacks.CopyTo(stacks, 0);
        otherSawStacks.CopyTo(stacks, pitSawStacks.Length);
        return stacks;
    }

    /// <summary>The bark-spud stacks for single-hand debarking, plus (when allowKnifeDebark) the knife stacks.
    /// Axe/hammer debarking stays a separate action.</summary>
    private ItemStack[] DebarkSingleHandStacks()
    {
        // With knife debarking off, no knife stacks or no mod system, only bark spuds are listed;
        // when knives are allowed but there are no bark spuds, the knife array itself is returned
        // without a copy.
        if (modSystem == null || !modSystem.Config.AllowKnifeDebark || knifeStacks.Length == 0) return barkSpudStacks;
        if (barkSpudStacks.Length == 0) return knifeStacks;

        var stacks = new ItemStack[barkSpudStacks.Length + knifeStacks.Length];
        barkSpudStacks.CopyTo(stacks, 0);
        knifeStacks.CopyTo(stacks, barkSpudStacks.Length);
        return stacks;
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntitySawhorse saw)
        {
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        // A fresh hold starts without any refusal remembered from a previous one.
        if (world.Side == EnumAppSide.Client) saw.ClearHoldRefusal();

        var controls = byPlayer.Entity.Controls;
        var activeSlot = byPlayer.InventoryManager.ActiveHotbarSlot;

        // Shift-click skips all sawhorse handling and goes straight to the base block.
        if (controls.ShiftKey)
        {
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        // With ctrl held, a present log is always taken or discarded and the click counts as
        // handled; without a log, ctrl falls through to the base block.
        if (controls.CtrlKey)
        {
            if (saw.HasLog)
            {
                // Take the log back if it can be recovered, otherwise discard it.
                if (!saw.TryTakeLog(byPlayer))
                {
                    saw.DiscardLog(byPlayer);
                }
                return true;
            }

            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        // With a log on, debarking is tried before sawing, so a tool that both accept starts
        // debarking. The method returns true even when neither action starts, so the click is
        // never passed on to the base block.
        if (saw.HasLog)
        {
            if (saw.TryStartDebarking(byPlayer, activeSlot, blockSel.FullPosition))
            {
                // The debark animation depends on both the right-hand and the left-hand stacks; a
                // null code means no animation is started for that pair.
                string? debarkAnim = BlockEntitySawhorse.DebarkAnimFor(
                    activeSlot?.Itemstack, byPlayer.Entity.LeftHandItemSlot?.Itemstack);
                if (debarkAnim != null) StartHeldWorkAnim(byPlayer, debarkAnim);
            }
            else if (saw.TryStartSawing(byPlayer, activeSlot, blockSel.FullPosition))
            {
                StartHeldWorkAnim(byPlayer, SawAnim);
            }
            // otherwise nothing usable is in hand — say why.
            else saw.NotifyInteractBlocked(byPlayer, activeSlot);
            return true;
        }

        // Without a log, putting one on from the active slot is tried first. A successful
        // placement returns at once, so it never also runs a build step.
        if (saw.TryPutLog(activeSlot, byPlayer))
        {
            return true;
        }

        // When placement fails, the entity reports why and a build step is attempted with the same
        // click.
        saw.NotifyPutBlocked(activeSlot);
        saw.TryBuildStep(byPlayer);

        return true;
    }

    public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // Returning false when the entity is gone ends the hold.
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntitySawhorse saw)
        {
            return false;
        }

        // This side already refused this hold: keep the hold going without doing any work.
        if (world.Side == EnumAppSide.Client && saw.HoldRefusedLocally) return true;

        // The raw hold time is replaced by HonestHoldSeconds here and in Stop and Cancel, so
        // progress and the final stop calls use the same measure.
        secondsUsed = ImmersiveWoodworkingModSystem.HonestHoldSeconds(world, byPlayer, secondsUsed);

        // Debarking is checked first. While it continues, the client spawns chips and updates the
        // loop sound, the server broadcasts the effects, and sawing is left untouched on that
        // tick.
        if (saw.ContinueDebarking(byPlayer, byPlayer.InventoryManager.ActiveHotbarSlot, secondsUsed))
        {
            if (world.Side == EnumAppSide.Client)
            {
                saw.SpawnBarkChips(byPlayer, secondsUsed);
                saw.UpdateDebarkSound(byPlayer);
            }
            else
            {
                saw.BroadcastDebarkFx(byPlayer);
            }
            return true;
        }

        // Once debarking no longer continues, its sound is stopped on the client before sawing is
        // tried.
        if (world.Side == EnumAppSide.Client) saw.StopDebarkSound();

        bool sawing = saw.ContinueSawing(byPlayer, byPlayer.InventoryManager.ActiveHotbarSlot, secondsUsed);
        if (sawing)
        {
            if (world.Side == EnumAppSide.Client)
            {
                saw.SpawnSawDust(byPlayer, secondsUsed);
            }
            else
            {
                saw.BroadcastSawDust(byPlayer);
            }
        }

        // When neither debarking nor sawing continues, returning false ends the hold.
        return sawing;
    }

    public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // The animations are stopped before the entity lookup, so they still end if the block
        // entity is already gone.
        byPlayer.Entity.StopAnimation(SawAnim);
        foreach (var debarkAnim in BlockEntitySawhorse.DebarkAnimCodes)
        {
            byPlayer.Entity.StopAnimation(debarkAnim);
        }

        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntitySawhorse saw)
        {
            return;
        }

        secondsUsed = ImmersiveWoodworkingModSystem.HonestHoldSeconds(world, byPlayer, secondsUsed);
        // Both stop calls run whichever action was active, each given the adjusted seconds.
        saw.StopSawing(byPlayer, secondsUsed);
        saw.StopDebarking(byPlayer, secondsUsed);
        if (world.Side == EnumAppSide.Client) saw.StopDebarkSound();
    }

    public override bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason)
    {
        byPlayer.Entity.StopAnimation(SawAnim);
        foreach (var debarkAnim in BlockEntitySawhorse.DebarkAnimCodes)
        {
            byPlayer.Entity.StopAnimation(debarkAnim);
        }

        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntitySawhorse saw)
        {
            // Cancel mirrors Stop for the entity, but passes the raw secondsUsed on to the base
            // handler.
            var honest = ImmersiveWoodworkingModSystem.HonestHoldSeconds(world, byPlayer, secondsUsed);
            saw.StopSawing(byPlayer, honest);
            saw.StopDebarking(byPlayer, honest);
            if (world.Side == EnumAppSide.Client) saw.StopDebarkSound();
        }

        return base.OnBlockInteractCancel(secondsUsed, world, byPlayer, blockSel, cancelReason);
    }

    /// <summary>A work animation code and its first-person variant.</summary>
    private static string[] WorkAnimVariants(string baseCode) => new[] { baseCode, baseCode + "-fp" };

    /// <summary>Starts the held work pose, clears its played-sound marker so the sound fires again, and when the
    /// held tool's ready animation had to be cancelled, brings the work pose to full weight at once.</summary>
    private static void StartHeldWorkAnim(IPlayer byPlayer, string baseCode)
    {
        // The sound marker is reset on the third-person animator's state, while the easing change
        // below goes through AnimManager's animator for both the base code and its "-fp" variant.
        byPlayer.Entity.StartAnimation(baseCode);

        bool readyCancelled = CancelHeldReadyAnim(byPlayer);
        var workAnimState = byPlayer.Entity.TpAnimManager?.Animator?.GetAnimationState(baseCode);
        if (workAnimState != null) workAnimState.SoundPlayedAtIteration = null;

        if (!readyCancelled) return;

        var animator = byPlayer.Entity.AnimManager?.Animator;
        if (animator == null) return;

        foreach (var variant in WorkAnimVariants(baseCode))
        {
            var state = animator.GetAnimationState(variant);
            if (state != null) state.EasingFactor = 1f;
        }
    }

    /// <summary>Stops every work animation, including the first-person variants.</summary>
    internal static void CancelWorkAnim(IPlayer byPlayer)
    {
        // StopAnimation covers the base codes; the animator pass then stops every state directly,
        // including the "-fp" variants that StopAnimation is never called with.
        byPlayer.Entity.StopAnimation(SawAnim);
        foreach (var d in BlockEntitySawhorse.DebarkAnimCodes) byPlayer.Entity.StopAnimation(d);

        var animator = byPlayer.Entity.AnimManager?.Animator;
        if (animator == null) return;
        foreach (var a in AllWorkAnimVariants) animator.GetAnimationState(a)?.Stop();
    }

    /// <summary>
    /// Computed once when the type initializes. With two debark codes, for example, it holds six
    /// entries: sawing, sawing-fp, then each debark code followed by its "-fp" form.
    /// </summary>
    private static readonly string[] AllWorkAnimVariants = BuildAllWorkAnimVariants();

    /// <summary>The sawing and every debark animation code, each with its first-person variant.</summary>
    private static string[] BuildAllWorkAnimVariants()
    {
        // Index 0 holds the sawing code, followed by the debark codes in their declared order.
        var codes = new string[1 + BlockEntitySawhorse.DebarkAnimCodes.Length];
        codes[0] = SawAnim;
        BlockEntitySawhorse.DebarkAnimCodes.CopyTo(codes, 1);

        // Each code i lands at index 2i and its first-person form at 2i+1, so the array is twice
        // the length of codes.
        var all = new string[codes.Length * 2];
        for (int i = 0; i < codes.Length; i++)
        {
            all[i * 2] = codes[i];
            all[i * 2 + 1] = codes[i] + "-fp";
        }
        return all;
    }

    /// <summary>Stops the held tool's ready animation; true if it was actually playing. A tool with no ready
    /// animation returns false untouched.</summary>
    private static bool CancelHeldReadyAnim(IPlayer byPlayer)
    {
        var held = byPlayer.InventoryManager.ActiveHotbarSlot;
        // The ready animation is asked for the right hand only; a held item with no ready
        // animation leaves the animator untouched.
        var readyAnim = held?.Itemstack?.Collectible?.GetHeldReadyAnimation(held, byPlayer.Entity, EnumHand.Right);
        if (readyAnim == null) return false;

        var anim = byPlayer.Entity.AnimManager?.Animator?.GetAnimationState(readyAnim);
        if (anim == null) return false;

        // The animation counts as playing only when it is running with easing above 0.1, so one
        // that is fading out is still stopped but reported as not playing.
        bool wasPlaying = anim.Running && anim.EasingFactor > 0.1f;
        anim.Stop();
        return wasPlaying;
    }

    public override void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack? byItemStack = null)
    {
        base.OnBlockPlaced(world, blockPos, byItemStack);

        // Completing a placed half is done only on the server.
        if (world.Side != EnumAppSide.Server) return;
        // Only an item placement hands the sawhorse over as a complete half; the build steps place the bare block.
        if (byItemStack == null) return;

        if (world.BlockAccessor.GetBlockEntity(blockPos) is BlockEntitySawhorse saw)
        {
            saw.OnPlacedAsCompleteFromItem();
        }
    }

    public override ItemStack? OnPickBlock(IWorldAccessor world, BlockPos pos)
    {
        // Picking this block gives the player no stack.
        return null;
    }

    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
    {
        // The name starts from this block's own stack name and lets each block behaviour append to
        // it; trailing whitespace they leave is trimmed.
        var sb = new StringBuilder(new ItemStack(this).GetName());

        foreach (var behavior in BlockBehaviors)
        {
            behavior.GetPlacedBlockName(sb, world, pos);
        }

        return sb.ToString().TrimEnd();
    }

    // Collision box of one half, from the block attribute.
    internal Cuboidf TrestleCollBox { get; private set; } = BlockEntitySawhorse.DefaultTrestleBox;
    internal Cuboidf LogCollBox { get; private set; } = BlockEntitySawhorse.DefaultLogBox;

    // Selection box of one half, from the block attribute.
    internal Cuboidf TrestleSelBox { get; private set; } = BlockEntitySawhorse.DefaultTrestleBox;
    internal Cuboidf LogSelBox { get; private set; } = BlockEntitySawhorse.DefaultLogBox;

    public override Cuboidf[]? GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
    {
        // When there is no entity, or the entity returns no pair boxes, the base block's boxes are
        // used instead.
        var boxes = (blockAccessor.GetBlockEntity(pos) as BlockEntitySawhorse)?.GetPairCollisionBoxes();
        return boxes ?? base.GetCollisionBoxes(blockAccessor, pos);
    }

    public override Cuboidf[]? GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
    {
        var boxes = (blockAccessor.GetBlockEntity(pos) as BlockEntitySawhorse)?.GetPairSelectionBoxes();
        return boxes ?? base.GetSelectionBoxes(blockAccessor, pos);
    }

    public override Cuboidf[]? GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
    {
        // Unlike the collision and selection queries, the entity's particle boxes are returned as
        // they are, with no fallback to the base boxes.
        if (blockAccessor.GetBlockEntity(pos) is BlockEntitySawhorse saw)
        {
            return saw.GetParticleCollisionBoxes();
        }
        return base.GetParticleCollisionBoxes(blockAccessor, pos);
    }
}
