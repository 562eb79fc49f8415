using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Util;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace ImmersiveWoodworking
{
    /// <summary>
    /// A chopping block whose wood species is stored on its stack and block
    /// entity; logs placed on it are chopped with a held axe.
    /// </summary>
    public class BlockChoppingBlock : Block
    {
        const string ChopAnimCode = "woodchop";

        /// <summary>Fallback impact frame — see GetImpactFrame.</summary>
        const int FallbackImpactFrame = 19;

        private ImmersiveWoodworkingModSystem modSystem;
        float ChopSeconds => modSystem.Config.ChopSeconds;
        float ChopRestockDelaySeconds => modSystem.Config.ChopRestockDelaySeconds;

        /// <summary>
        /// Frame of the chop animation at which the axe hits — the highest
        /// keyframe, found in GetImpactFrame; FallbackImpactFrame when the
        /// keyframes can't be read.
        /// </summary>
        int impactFrame = -1;

        // Interaction help is built once and cached:
        //   contentInteractions — the block carries content;
        //   toolInteractions — an axe is stuck in the block.
        WorldInteraction[] contentInteractions = System.Array.Empty<WorldInteraction>();
        WorldInteraction[] toolInteractions = System.Array.Empty<WorldInteraction>();
        /// <summary>All axes in the game, for the interactions' handbook cycling.</summary>
        ItemStack[] axeStacks = System.Array.Empty<ItemStack>();

        // Help for an empty block: putting a choppable item on, and sticking an axe in.
        WorldInteraction[] emptyInteractions;

        const string HeldMeshCacheKey = "iwChoppingBlockHeldMeshes";

        /// <inheritdoc/>
        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);

            modSystem = api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>()!;
            BuildCreativeStacks(api);

            if (api is not ICoreClientAPI capi) return;

            axeStacks = ObjectCacheUtil.GetOrCreate(api, "iwChoppingBlockAxes", () =>
            {
                var axes = new List<ItemStack>();
                foreach (var collectible in api.World.Collectibles)
                {
                    if (collectible.Tool != EnumTool.Axe) continue;
                    List<ItemStack>? stacks;
                    // A collectible that throws while listing handbook stacks is skipped instead
                    // of failing the whole list.
                    try { stacks = collectible.GetHandBookStacks(capi); }
                    catch { continue; }
                    if (stacks != null) axes.AddRange(stacks);
                }
                return axes.ToArray();
            });

            contentInteractions = ObjectCacheUtil.GetOrCreate(api,
                "iwChoppingBlockContentInteractions", () => new[]
                {
                    new WorldInteraction
                    {
                        ActionLangCode = "immersivewoodworking:blockhelp-choppingblock-chop",
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = axeStacks
                    },
                    new WorldInteraction
                    {
                        ActionLangCode = "immersivewoodworking:blockhelp-choppingblock-take",
                        HotKeyCode = "ctrl",
                        MouseButton = EnumMouseButton.Right
                    }
                });
            toolInteractions = ObjectCacheUtil.GetOrCreate(api,
                "iwChoppingBlockToolInteractions", () => new[]
                {
                    new WorldInteraction
                    {
                        ActionLangCode = "immersivewoodworking:blockhelp-choppingblock-take-axe",
                        HotKeyCode = "ctrl",
                        MouseButton = EnumMouseButton.Right
                    }
                });
        }

        /// <inheritdoc/>
        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world,
            BlockSelection selection, IPlayer forPlayer)
        {
            var be = GetBE(world, selection);
            // A stuck tool outranks content, matching the order in which OnBlockInteractStart
            // handles ctrl.
            var help =
                be != null && be.HasTool ? toolInteractions :
                be != null && be.HasContent ? contentInteractions :
                EmptyInteractions();

            return help.Append(base.GetPlacedBlockInteractionHelp(world, selection, forPlayer));
        }

        /// <summary>
        /// Help lines for an empty block: putting a choppable item on, and
        /// sticking an axe in.
        /// </summary>
        WorldInteraction[] EmptyInteractions()
        {
            // Cached in a field on first use; on the server it stays unset and an empty array is
            // returned.
            if (emptyInteractions != null) return emptyInteractions;

            var capi = api as ICoreClientAPI;
            if (capi == null) return System.Array.Empty<WorldInteraction>();

            return emptyInteractions = ObjectCacheUtil.GetOrCreate(api,
                "iwChoppingBlockEmptyInteractions", () =>
                {
                    var config = modSystem.Config;

                    // Derived from the config, exactly as IsChoppable does, so
                    // the hint and the put behaviour cannot disagree.
                    var choppables = new List<ItemStack>();
                    foreach (var collectible in api.World.Collectibles)
                    {
                        // Excluded, so a chopping block never appears as its own content in the
                        // hint.
                        if (collectible is BlockChoppingBlock) continue;
                        if (!BlockEntityChoppingBlock.CouldBeChoppable(collectible)) continue;

                        List<ItemStack>? stacks;
                        try { stacks = collectible.GetHandBookStacks(capi); }
                        catch { continue; }
                        if (stacks == null) continue;

                        foreach (var stack in stacks)
                            if (BlockEntityChoppingBlock.IsChoppable(stack, config)) choppables.Add(stack);
                    }

                    return new[]
                    {
                        new WorldInteraction
                        {
                            ActionLangCode = "immersivewoodworking:blockhelp-choppingblock-put",
                            MouseButton = EnumMouseButton.Right,
                            Itemstacks = choppables.ToArray()
                        },
                        new WorldInteraction
                        {
                            ActionLangCode = "immersivewoodworking:blockhelp-choppingblock-stick-axe",
                            HotKeyCode = "shift",
                            MouseButton = EnumMouseButton.Right,
                            Itemstacks = axeStacks
                        }
                    };
                });
        }

        /// <summary>Renders a stack with the mesh of its wood species.</summary>
        public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack,
            EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
        {
            base.OnBeforeRender(capi, itemstack, target, ref renderinfo);

            var wood = itemstack.Attributes.GetString("wood");
            if (wood == null) return;

            // A stack without a domain is treated as the "game" domain, here and in the name.
            var woodDomain = itemstack.Attributes.GetString("woodDomain", "game");
            var key = woodDomain + ":" + wood;

            // One mesh per domain-qualified species, uploaded on first render and disposed in
            // OnUnloaded.
            var meshes = ObjectCacheUtil.GetOrCreate(capi, HeldMeshCacheKey,
                () => new Dictionary<string, MultiTextureMeshRef>());
            if (!meshes.TryGetValue(key, out var meshRef))
            {
                var data = BlockEntityChoppingBlock.BuildStandMesh(capi, wood, woodDomain);
                // With no mesh data the base model ref set above is kept.
                if (data == null) return;
                meshRef = capi.Render.UploadMultiTextureMesh(data);
                meshes[key] = meshRef;
            }

            renderinfo.ModelRef = meshRef;
        }

        /// <summary>Placed blocks carry their own wood — the colour comes from its bark.</summary>
        public override int GetRandomColor(ICoreClientAPI capi, BlockPos pos,
            BlockFacing facing, int rndIndex = -1)
        {
            if (capi.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityChoppingBlock be
                && be.Wood != null)
            {
                return SpeciesColor(capi, be.Wood, be.WoodDomain, rndIndex);
            }

            return base.GetRandomColor(capi, pos, facing, rndIndex);
        }

        /// <inheritdoc/>
        public override int GetRandomColor(ICoreClientAPI capi, ItemStack stack)
        {
            var species = BlockEntityChoppingBlock.StackSpecies(stack);
            if (species.HasValue)
                return SpeciesColor(capi, species.Value.wood, species.Value.domain, -1);

            return base.GetRandomColor(capi, stack);
        }

        static int SpeciesColor(ICoreClientAPI capi, string wood, string woodDomain, int rndIndex)
        {
            var bark = ChoppingBlockTexSource.GetOrCreate(capi,
                BlockEntityChoppingBlock.BarkTex(capi, wood, woodDomain), woodDomain + ":" + wood);
            return capi.BlockTextureAtlas.GetRandomColor(bark, rndIndex);
        }

        /// <inheritdoc/>
        public override void OnUnloaded(ICoreAPI api)
        {
            base.OnUnloaded(api);
            if (api is not ICoreClientAPI capi) return;

            // A dictionary, not a single ref: one per species in use.
            var meshes = ObjectCacheUtil.TryGet<Dictionary<string, MultiTextureMeshRef>>(capi, HeldMeshCacheKey);
            if (meshes != null)
            {
                // Every uploaded mesh is disposed before the cache entry is dropped, so a reload
                // rebuilds them.
                foreach (var meshRef in meshes.Values) meshRef.Dispose();
                ObjectCacheUtil.Delete(capi, HeldMeshCacheKey);
            }
        }

        /// <inheritdoc/>
        public override string GetHeldItemName(ItemStack itemStack)
        {
            var wood = itemStack.Attributes.GetString("wood");
            if (wood == null) return Lang.Get("immersivewoodworking:block-choppingblock");

            return ChoppingBlockName(wood, itemStack.Attributes.GetString("woodDomain", "game"));
        }

        /// <summary>"{wood} Chopping Block".</summary>
        static string ChoppingBlockName(string wood, string woodDomain)
            => WoodName.InTemplate("immersivewoodworking:block-choppingblock-name", wood, woodDomain);

        // One creative stack per wood species, replacing the block's own tab entry.
        void BuildCreativeStacks(ICoreAPI api)
        {
            var woods = GetCreativeWoods();
            // With no species the block keeps its default creative entry.
            if (woods.Count == 0) return;

            var stacks = new List<JsonItemStack>(woods.Count);
            foreach (var (wood, woodDomain) in woods)
            {
                var jsonStack = new JsonItemStack
                {
                    Code = Code,
                    Type = EnumItemClass.Block,
                    Attributes = new JsonObject(new JObject
                    {
                        ["wood"] = wood,
                        ["woodDomain"] = woodDomain
                    })
                };

                if (jsonStack.Resolve(api.World,
                    "immersivewoodworking chopping block species"))
                    stacks.Add(jsonStack);
            }

            if (stacks.Count > 0)
            {
                CreativeInventoryStacks = new[]
                {
                    new CreativeTabAndStackList
                    {
                        Stacks = stacks.ToArray(),
                        Tabs = new[] { "general" }
                    }
                };

                // The per-species stacks above take the place of the single default stack.
                CreativeInventoryTabs = System.Array.Empty<string>();
            }
        }

        /// <summary>The wood species precomputed by the mod system.</summary>
        IReadOnlyList<(string Wood, string WoodDomain)> GetCreativeWoods()
            => modSystem!.WoodSpecies;

        /// <inheritdoc/>
        public override List<ItemStack>? GetHandBookStacks(ICoreClientAPI capi)
            => new() { new ItemStack(this) };

        /// <summary>
        /// Pick block from a chopping block: its wood.
        /// </summary>
        public override ItemStack? OnPickBlock(IWorldAccessor world, BlockPos pos)
        {
            // Assumes the base always returns a stack.
            var stack = base.OnPickBlock(world, pos)!;

            if (world.BlockAccessor.GetBlockEntity(pos) is
                BlockEntityChoppingBlock be && be.Wood != null)
            {
                stack.Attributes.SetString("wood", be.Wood);
                stack.Attributes.SetString("woodDomain", be.WoodDomain);
            }

            return stack;
        }

        // A block with a known wood drops the same stack that pick block gives.
        /// <inheritdoc/>
        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos,
            IPlayer? byPlayer, float dropQuantityMultiplier = 1f)
        {
            if (world.BlockAccessor.GetBlockEntity(pos) is
                BlockEntityChoppingBlock be && be.Wood != null)
            {
                // The drop carries the block's wood; the base drop would lose it.
                return new[] { OnPickBlock(world, pos)! };
            }

            return base.GetDrops(world, pos, byPlayer, dropQuantityMultiplier);
        }

        /// <summary>A crafted stand takes its wood from the recipe's placed log input.</summary>
        public override void OnCreatedByCrafting(ItemSlot[] allInputslots, ItemSlot outputSlot,
            IRecipeBase byRecipe)
        {
            base.OnCreatedByCrafting(allInputslots, outputSlot, byRecipe);

            var stack = outputSlot?.Itemstack;
            if (stack == null) return;

            foreach (var slot in allInputslots)
            {
                var input = slot?.Itemstack?.Block;
                if (input?.Code == null) continue;
                // Only a code of the form "log-placed-{wood}..." supplies the wood; the first
                // matching input wins and other inputs are ignored.
                if (input.FirstCodePart() != "log") continue;
                if (input.FirstCodePart(1) != "placed") continue;

                var woodType = input.FirstCodePart(2);
                // An empty wood part leaves the output without a wood, so it names and renders as
                // the plain block.
                if (!string.IsNullOrEmpty(woodType))
                {
                    stack.Attributes.SetString("wood", woodType);
                    stack.Attributes.SetString("woodDomain", input.Code.Domain);
                    return;
                }
            }
        }

        // Sneak sticks the held tool into the block; ctrl pulls a stuck tool
        // or takes the content; a held axe on choppable content starts a chop
        // hold; any other held item is put on an empty block.
        /// <inheritdoc/>
        public override bool OnBlockInteractStart(IWorldAccessor world,
            IPlayer byPlayer, BlockSelection blockSel)
        {
            // Sneak comes first, so shift with any held item tries to stick it in rather than put
            // or chop.
            if (byPlayer.Entity.Controls.ShiftKey)
            {
                var beSneak = GetBE(world, blockSel);
                // Shift with ctrl, no block entity, or a failed stick falls back to the base
                // behaviour.
                if (byPlayer.Entity.Controls.CtrlKey || beSneak == null
                    || !beSneak.TryStickTool(byPlayer.InventoryManager.ActiveHotbarSlot!, byPlayer))
                    return base.OnBlockInteractStart(world, byPlayer, blockSel);
                return true;
            }

            var be = GetBE(world, blockSel);
            if (be == null) return base.OnBlockInteractStart(world, byPlayer, blockSel);

            if (byPlayer.Entity.Controls.CtrlKey)
            {
                // A stuck tool is pulled before content is taken, so ctrl never removes content
                // from under a stuck axe.
                if (be.HasTool)
                {
                    be.TryPullTool(byPlayer);
                    return true;
                }
                if (be.HasContent)
                {
                    be.TryTake(byPlayer);
                    return true;
                }
            }

            // A stuck axe blocks chopping even when the content is choppable.
            if (be.HasContent && !be.HasTool && be.ContentIsChoppable())
            {
                if (byPlayer.InventoryManager.ActiveTool == EnumTool.Axe)
                {
                    // When the hold is refused the interaction is still consumed, so an axe click
                    // on choppable content never falls through to putting the axe on the block.
                    if (!be.BeginChopHold(modSystem.EffectiveChopSeconds(byPlayer, ChopSeconds), byPlayer)) return true;
                    be.FaceContentTo(byPlayer);
                    be.CapturePendingAxe(byPlayer);
                    // The animation is started before the reset below, so ResetChopAnim finds the
                    // states and rewinds them to frame 0.
                    StartChopAnimation(byPlayer, be.HeldChopSeconds(byPlayer));
                    // Whether the held tool's ready pose was showing decides
                    // how the swing is reset.
                    bool readyPoseWasVisible = CancelHeldReadyAnim(byPlayer);
                    // Rewinds to frame 0 so the timing set by StartChopAnimation counts from this
                    // click even when a swing was already playing.
                    ResetChopAnim(byPlayer, readyPoseWasVisible);
                    return true;
                }
            }

            var heldSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
            // Putting only happens on an empty block; a held item on an occupied block still
            // consumes the click.
            if (heldSlot.Empty == false && !be.HasContent)
            {
                be.TryPut(heldSlot, byPlayer);
                return true;
            }
            // Always true, so the base interaction never runs once a block entity is found.
            return true;
        }

        /// <summary>
        /// Each tick runs BlockEntityChoppingBlock.ChopTick and pauses or
        /// relaunches the swing animation as it answers; without a block
        /// entity or a held axe the swing ends and the interaction stops.
        /// </summary>
        public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world,
            IPlayer byPlayer, BlockSelection blockSel)
        {
            // All timing below uses this value rather than the raw secondsUsed.
            secondsUsed = ImmersiveWoodworkingModSystem.HonestHoldSeconds(world, byPlayer, secondsUsed);
            var be = GetBE(world, blockSel);
            // Switching away from the axe mid-hold aborts the swing; returning false ends the
            // interaction.
            if (be == null || byPlayer.InventoryManager.ActiveTool != EnumTool.Axe)
            {
                EndChopSwing(secondsUsed, world, byPlayer, be, /* abort */ true, "STEP-ABORT (return false)");
                return false;
            }

            switch (be.ChopTick(byPlayer, secondsUsed, ChopRestockDelaySeconds))
            {
                case BlockEntityChoppingBlock.ChopTickAction.EnterPause:
                    // The swing is stopped while the hold pauses; Relaunch later restarts it from
                    // frame 0.
                    byPlayer.Entity.StopAnimation(ChopAnimCode);
                    break;
                case BlockEntityChoppingBlock.ChopTickAction.Relaunch:
                    // The axe is captured again on each relaunch, since EndChopSwing clears it and
                    // the player may now hold a different one.
                    be.CapturePendingAxe(byPlayer);
                    StartChopAnimation(byPlayer, be.HeldChopSeconds(byPlayer));
                    // No easing, so the relaunched swing starts at full pose from its first frame
                    // instead of blending in.
                    RestartSwingFresh(byPlayer);
                    break;
            }
            return true;
        }

        /// <summary>Releasing the interaction ends the swing without aborting it.</summary>
        public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world,
            IPlayer byPlayer, BlockSelection blockSel)
        {
            secondsUsed = ImmersiveWoodworkingModSystem.HonestHoldSeconds(world, byPlayer, secondsUsed);
            EndChopSwing(secondsUsed, world, byPlayer, GetBE(world, blockSel), /* abort */ false, "STOP");
        }

        /// <summary>
        /// A cancelled interaction ends the swing; every reason but a changed
        /// selection aborts it.
        /// </summary>
        public override bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world,
            IPlayer byPlayer, BlockSelection? blockSel, EnumItemUseCancelReason cancelReason)
        {
            EndChopSwing(
                ImmersiveWoodworkingModSystem.HonestHoldSeconds(world, byPlayer, secondsUsed),
                world, byPlayer, GetBE(world, blockSel),
                /* abort */ cancelReason != EnumItemUseCancelReason.SelectionChanged, $"CANCEL reason={cancelReason}");
            return base.OnBlockInteractCancel(secondsUsed, world, byPlayer, blockSel, cancelReason);
        }

        /// <summary>
        /// Ends a swing: a swing that has landed and was not aborted leaves the
        /// animation to stop normally; otherwise the chop animation is
        /// cancelled. The pending axe and the chop hold are cleared either way.
        /// </summary>
        static void EndChopSwing(float secondsUsed, IWorldAccessor world, IPlayer byPlayer,
            BlockEntityChoppingBlock? be, bool abort, string tag)
        {
            // The animation is only touched while this player holds a chop, or when the block
            // entity is gone and nothing can confirm a hold, so ending another player's or a
            // finished interaction does not stop an unrelated animation.
            if (be == null || be.HasChopHold(byPlayer))
            {
                // A released swing past its hit finishes naturally; an early release or an abort
                // cancels it so the axe does not play out a hit that never happened.
                if (!abort && be != null && be.SwingHasLanded(byPlayer, secondsUsed))
                    byPlayer.Entity.StopAnimation(ChopAnimCode);
                else
                    CancelChopAnim(byPlayer);
            }
            // Both clears run even when the animation was left alone, so no stale axe or hold
            // survives the interaction.
            be?.ClearPendingAxe(byPlayer);
            be?.EndChopHold(byPlayer);
        }

        [System.Diagnostics.Conditional("IW_DEBUG")]
        static void Dbg(IWorldAccessor world, IPlayer byPlayer, string tag, float t = -1) { }

        [System.Diagnostics.Conditional("IW_DEBUG")]
        static void DbgLog(IPlayer byPlayer, string msg) { }

        /// <summary>
        /// The animation's impact frame, read from the data at runtime: the
        /// highest keyframe of the chop animation. Falls back to
        /// FallbackImpactFrame when the keyframes can't be read.
        /// </summary>
        int GetImpactFrame(IPlayer byPlayer)
        {
            // Only a positive frame is cached: a fallback result is not stored, so a later call
            // retries the keyframes, and a computed maximum of 0 is recomputed each time.
            if (impactFrame > 0) return impactFrame;

            var kfs = byPlayer.Entity.AnimManager?.Animator?.GetAnimationState(ChopAnimCode)?.Animation?.KeyFrames;
            if (kfs == null || kfs.Length == 0) return FallbackImpactFrame;

            // The impact is taken as the last keyframe, so the chop animation must end on the hit;
            // keyframes added after the impact would slow every swing.
            var max = 0;
            foreach (var kf in kfs) if (kf.Frame > max) max = kf.Frame;
            return impactFrame = max;
        }

        /// <summary>
        /// Start the chop animation at a speed that makes the axe reach its
        /// impact frame after chopSeconds. The first-person variant's metadata
        /// gets the same speed; the third-person animation is started from a
        /// clone of its metadata so the registered prototype is left alone.
        /// </summary>
        void StartChopAnimation(IPlayer byPlayer, float chopSeconds)
        {
            var impact = GetImpactFrame(byPlayer);

            // The floor keeps the division away from zero.
            var gmul = System.Math.Max(0.0001f, GlobalConstants.OverallSpeedMultiplier);
            // Speed is impact frames over elapsed frames at 30 per second, scaled back by the
            // global multiplier. With impact 19 and chopSeconds 1 at multiplier 1, speed is 19 /
            // 30 ≈ 0.633, so frame 19 is reached after one second.
            var animSpeed = impact / (30f * chopSeconds * gmul);
            var metaDataByCode = byPlayer.Entity.Properties.Client.AnimationsByMetaCode;

            if (metaDataByCode.TryGetValue("woodchop-fp", out var fpMeta) && fpMeta != null)
                fpMeta.AnimationSpeed = animSpeed;

            if (metaDataByCode.TryGetValue(ChopAnimCode, out var meta) && meta != null)
            {
                // The registered metadata is shared by every player, so it is cloned before its
                // speed changes; the first-person meta above is written in place and keeps the
                // last speed set.
                var anim = meta.Clone();
                anim.AnimationSpeed = animSpeed;
                byPlayer.Entity.AnimManager.StartAnimation(anim);
            }
            else
            {
                // No metadata registered for the code: start it by code.
                byPlayer.Entity.StartAnimation(ChopAnimCode);
            }
        }

        /// <summary> Animation codes of the chop, third- and first-person.</summary>
        static readonly string[] ChopAnimVariants = { ChopAnimCode, "woodchop-fp" };

        /// <summary>
        /// Rewind the chop animations to their first frame with no queued
        /// iterations; full easing when the animation was running or the
        /// ready pose was visible, and a running animation is kept active.
        /// </summary>
        static void ResetChopAnim(IPlayer byPlayer, bool readyPoseWasVisible)
        {
            var animator = byPlayer.Entity.AnimManager?.Animator;
            if (animator == null) return;
            foreach (var code in ChopAnimVariants)
            {
                var running = animator.GetAnimationState(code);
                if (running == null) continue;

                bool wasRunning = running.Running;
                bool poseInHand = wasRunning || readyPoseWasVisible;

                running.CurrentFrame = 0;
                running.Iterations = 0;
                // Full easing keeps the visible pose from blending in again from rest after the
                // rewind.
                if (poseInHand) running.EasingFactor = 1.0f;
                // A running swing stays active after the rewind; a stopped one is only rewound for
                // StartChopAnimation to drive.
                if (wasRunning)
                {
                    running.Active = true;
                    running.Running = true;
                }
            }
        }

        /// <summary>
        /// Fresh stage for a relaunch: both chop animations back to their
        /// first frame, with no queued iterations and no easing.
        /// </summary>
        static void RestartSwingFresh(IPlayer byPlayer)
        {
            var animator = byPlayer.Entity.AnimManager?.Animator;
            if (animator == null) return;
            foreach (var code in ChopAnimVariants)
            {
                var running = animator.GetAnimationState(code);
                if (running == null) continue;

                running.CurrentFrame = 0;
                running.Iterations = 0;
                running.EasingFactor = 0;
            }
        }

        /// <summary>
        /// Abort: stop the chop animation, then stop both chop animation
        /// states directly.
        /// </summary>
        internal static void CancelChopAnim(IPlayer byPlayer)
        {
            // Stopping by code alone can leave a state running, so each variant's state is also
            // stopped directly.
            byPlayer.Entity.StopAnimation(ChopAnimCode);

            var animator = byPlayer.Entity.AnimManager?.Animator;
            if (animator == null) return;
            foreach (var code in ChopAnimVariants)
                animator.GetAnimationState(code)?.Stop();
        }

        /// <summary>
        /// Stops the held tool's ready animation, if one is playing.
        /// </summary>
        /// <returns>
        /// Whether the pose was visible (running and past the easing floor)
        /// before it was stopped.
        /// </returns>
        static bool CancelHeldReadyAnim(IPlayer byPlayer)
        {
            var activeSlot = byPlayer.InventoryManager.ActiveHotbarSlot;

            var readyCode = activeSlot?.Itemstack?.Collectible?.GetHeldReadyAnimation(activeSlot,
                byPlayer.Entity, EnumHand.Right);
            if (readyCode == null) return false;

            var running = byPlayer.Entity.AnimManager?.Animator?.GetAnimationState(readyCode);
            if (running == null) return false;
            // Below this easing the ready pose has barely blended in, so it is treated as not
            // visible.
            bool pose = running.Running && running.EasingFactor > 0.1f;
            running.Stop();
            return pose;
        }

        /// <summary>The chopping block entity at the selection, if any.</summary>
        static BlockEntityChoppingBlock? GetBE(IWorldAccessor world, BlockSelection? blockSel)
            => blockSel == null ? null
                : world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityChoppingBlock;
    }

    /// <summary>
    /// Old block class, superseded by <see cref="BlockChoppingBlock"/>, which
    /// carried its wood as a block variant.
    /// </summary>
    public class BlockChoppingBlockLegacy : Block
    {
        /// <summary>The variant's wood, or null when there is none.</summary>
        public string? LegacyWood
            => Variant != null && Variant.TryGetValue("wood", out var wood) ? wood : null;
    }
}
