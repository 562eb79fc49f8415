using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ImmersiveWoodworking
{
    // Breaking down driftwood (flotsam blocks) into firewood and sticks by hand.
    //
    //   - FlotsamBreakSeconds in the mod config sets how long the break is held;
    //   - BreakAnim = driftwood-break is played on the player while breaking.
    //
    // Drops are firewood + sticks by flotsam size, taken from the mod config.
    //
    // Two break forms:
    //   - placed block: shift + right-click with an empty hand, held until the
    //     break time is reached; the server then checks claims and reinforcement,
    //     spawns the drops and removes the block;
    //   - held item: right-click into open air with the flotsam in hand; on stop
    //     the server spends one piece and spawns the drops at the player's feet.
    //
    // The break sound is one of two clips, played positionally at the block or
    // relative to the player for the held form.
    public class BlockBehaviorFlotsamBreak : BlockBehavior
    {
        private const string FlotsamPart = "flotsam";

        public const string BreakAnim = "driftwood-break";

        // Attempts pick one of the two clips at random.
        private static readonly AssetLocation[] BreakLoopClips = new AssetLocation[]
        {
            new AssetLocation("immersivewoodworking", "sounds/debark/debarking1"),
            new AssetLocation("immersivewoodworking", "sounds/debark/debarking2")
        };

        private const float BreakSoundVolume = 1.0f;

        private const float BreakSoundRange = 16.0f;

        private const float BreakSoundFadeOut = 0.3f;
        private ICoreAPI api;
        private ICoreClientAPI capi;
        private ImmersiveWoodworkingModSystem modSys;
        /// <summary>
        /// If the mod system cannot be found, a fresh default config is returned on each access, so
        /// values are never null but settings are not kept.
        /// </summary>
        private ImmersiveWoodworkingConfig Config => (modSys ??= api?.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true))?.Config ?? new ImmersiveWoodworkingConfig();
        private ILoadedSound breakSound;
        private WorldInteraction[] breakInteraction;
        private const float BreakCompleteTolerance = 0.05f;
        private WorldInteraction[] heldBreakInteraction;

        public BlockBehaviorFlotsamBreak(Block block) : base(block) { }

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            this.api = api;
            capi = api as ICoreClientAPI;
        }

        private static bool CanBreak(IPlayer byPlayer)
        {
            var controls = byPlayer?.Entity?.Controls;
            // Ctrl must be up as well as shift down, so shift+ctrl clicks are left to other
            // handlers.
            if (controls == null || !controls.ShiftKey || controls.CtrlKey) return false;
            var slot = byPlayer.InventoryManager?.ActiveHotbarSlot;
            return slot != null && slot.Empty;
        }

        private static bool IsFlotsamAt(IWorldAccessor world, BlockPos pos)
        {
            return CodeParts.Is(world.BlockAccessor.GetBlock(pos)?.Code, 0, FlotsamPart);
        }

        // Claim access first, then reinforcement: a spot the player may not break
        // is neither started on nor broken at break time.
        private static bool MayBreakAt(IWorldAccessor world, IPlayer byPlayer, BlockPos pos)
        {
            return world.Claims.TryAccess(byPlayer, pos, EnumBlockAccessFlags.BuildOrBreak) &&
                   BlockBehaviorReinforcable.AllowRightClickPickup(world, pos, byPlayer);
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling)
        {
            if (blockSel == null || !CanBreak(byPlayer)) return false;
            if (!MayBreakAt(world, byPlayer, blockSel.Position)) return false;

            handling = EnumHandling.PreventSubsequent;
            byPlayer?.Entity?.StartAnimation(BreakAnim);
            return true;
        }

        public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling)
        {
            // The block is checked on every step, so another player breaking it or a changed hand
            // slot ends the hold and stops the sound.
            if (blockSel == null || !CanBreak(byPlayer) || !IsFlotsamAt(world, blockSel.Position))
            {
                if (world.Side == EnumAppSide.Client) StopBreakSound();
                return false;
            }

            handling = EnumHandling.PreventSubsequent;

            // The server alone decides completion, using the hold time from HonestHoldSeconds
            // rather than the client's secondsUsed. After a successful break the method still
            // returns true; the next step finds no flotsam at the position and ends the
            // interaction.
            if (world.Side == EnumAppSide.Server && ImmersiveWoodworkingModSystem.HonestHoldSeconds(world, byPlayer, secondsUsed) >= Config.FlotsamBreakSeconds)
            {
                // Claims and reinforcement are checked again at break time because they may have
                // changed since the start; failing here ends the hold without breaking.
                if (!MayBreakAt(world, byPlayer, blockSel.Position)) return false;
                BreakDriftwood(world, blockSel.Position);
            }

            if (world.Side == EnumAppSide.Client) UpdateBreakSound(blockSel.Position);
            return true;
        }

        public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling)
        {
            byPlayer.Entity.StopAnimation(BreakAnim);
            if (world.Side == EnumAppSide.Client) StopBreakSound();
        }

        public override bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling)
        {
            byPlayer.Entity.StopAnimation(BreakAnim);
            if (world.Side == EnumAppSide.Client) StopBreakSound();
            return true;
        }

        // Held break: only into open air (no block or entity selected), without shift or ctrl.
        private static bool CanBreakInHand(EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            // Any selected block or entity leaves the click to its normal use, such as placing the driftwood.
            if (blockSel != null || entitySel != null) return false;
            var controls = byEntity?.Controls;
            return controls != null && !controls.ShiftKey && !controls.CtrlKey;
        }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling)
        {
            if (!CanBreakInHand(byEntity, blockSel, entitySel)) return;
            if (firstEvent) byEntity.StartAnimation(BreakAnim);
            handHandling = EnumHandHandling.PreventDefaultAction;
            handling = EnumHandling.PreventSubsequent;
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling)
        {
            // The held stack is checked each step, so switching items ends the hold.
            if (slot?.Itemstack?.Collectible?.FirstCodePart(0) != FlotsamPart)
            {
                if (byEntity.World.Side == EnumAppSide.Client) StopBreakSound();
                return false;
            }

            handling = EnumHandling.PreventSubsequent;
            // The server only keeps the hold alive here; the held break happens on stop, not
            // during a step.
            if (byEntity.World.Side == EnumAppSide.Server) return true;
            // The client ends the hold once the configured time is reached, which makes the stop
            // event reach the server, where the break is done.
            if (secondsUsed >= Config.FlotsamBreakSeconds)
            {
                StopBreakSound();
                return false;
            }

            UpdateBreakSoundInHand();
            return true;
        }

        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling)
        {
            // The server breaks once the honest hold time reaches the configured
            // break time, less a small tolerance for client/server timing.
            float honest = ImmersiveWoodworkingModSystem.HonestHoldSeconds(byEntity.World, byEntity, secondsUsed);
            // The tolerance lets a stop that arrives slightly early still count. With a break time
            // of 2.0 seconds, an honest hold of 1.96 seconds breaks the piece and 1.94 does not.
            if (byEntity.World.Side == EnumAppSide.Server && honest >= Config.FlotsamBreakSeconds - BreakCompleteTolerance)
            {
                BreakInHand(byEntity, slot);
                handling = EnumHandling.PreventSubsequent;
            }

            byEntity.StopAnimation(BreakAnim);
            if (byEntity.World.Side == EnumAppSide.Client) StopBreakSound();
        }

        public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason, ref EnumHandling handling)
        {
            byEntity.StopAnimation(BreakAnim);
            if (byEntity.World.Side == EnumAppSide.Client) StopBreakSound();
            return true;
        }

        // Spend one piece, drops at its feet. The held-side mirror of the
        // block break; the drops table is shared.
        private void BreakInHand(EntityAgent byEntity, ItemSlot slot)
        {
            var block = slot?.Itemstack?.Block;
            if (slot == null || block?.FirstCodePart(0) != FlotsamPart) return;

            var (firewood, sticks) = DropsFor(block);
            // The drop counts are read before the piece is taken out, while the slot still holds
            // the block.
            slot.TakeOut(1);
            slot.MarkDirty();

            // Half a block above the entity's position, so items don't spawn inside the ground.
            var pos = byEntity.Pos.XYZ.Add(0, 0.5, 0);
            SpawnStack(byEntity.World, "firewood", firewood, pos);
            SpawnStack(byEntity.World, "stick", sticks, pos);
        }

        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot, ref EnumHandling handling)
        {
            // The help array is built once and reused for every slot and block sharing this
            // behaviour.
            return heldBreakInteraction ?? (heldBreakInteraction = new WorldInteraction[]
            {
                new WorldInteraction
                {
                    ActionLangCode = "immersivewoodworking:blockhelp-flotsam-break",
                    MouseButton = EnumMouseButton.Right
                }
            });
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer, ref EnumHandling handling)
        {
            return breakInteraction ?? (breakInteraction = new[]
            {
                new WorldInteraction
                {
                    ActionLangCode = "immersivewoodworking:blockhelp-flotsam-break",
                    HotKeyCode = "shift",
                    MouseButton = EnumMouseButton.Right
                }
            });
        }

        // Spawns the drops, plays the block's break sound and replaces the
        // driftwood with air, notifying the neighbours.
        private void BreakDriftwood(IWorldAccessor world, BlockPos pos)
        {
            // Re-resolve on the server: the behaviour instance is shared by every
            // flotsam block, so the block broken must be the one at this position.
            var block = world.BlockAccessor.GetBlock(pos);
            if (block?.FirstCodePart(0) != FlotsamPart) return;

            var (firewood, sticks) = DropsFor(block);
            // The drops appear at the block centre, a quarter block up.
            var spawn = pos.ToVec3d().Add(0.5, 0.25, 0.5);
            SpawnStack(world, "firewood", firewood, spawn);
            SpawnStack(world, "stick", sticks, spawn);

            if (block.Sounds != null) world.PlaySoundAt(block.Sounds.Break, pos, 0, null);

            // The drops are spawned and the sound is played before the block becomes air, because
            // the block was read from this position first.
            world.BlockAccessor.SetBlock(0, pos);
            world.BlockAccessor.TriggerNeighbourBlockUpdate(pos);
        }

        // Drops by size, from the block code: variant 3 large, variant 4 small, otherwise normal.
        private (int firewood, int sticks) DropsFor(Block block)
        {
            var cfg = Config;
            // Sizes are read from the last code part; any value other than "3" or "4" falls back
            // to the normal drops.
            switch (block.LastCodePart(0))
            {
                case "3": return (cfg.FlotsamFirewoodLarge, cfg.FlotsamSticksLarge);
                case "4": return (cfg.FlotsamFirewoodSmall, cfg.FlotsamSticksSmall);
                default:  return (cfg.FlotsamFirewoodNormal, cfg.FlotsamSticksNormal);
            }
        }

        private static void SpawnStack(IWorldAccessor world, string code, int count, Vec3d pos)
        {
            if (count <= 0) return;
            // A missing item code in the base game skips that drop silently instead of throwing.
            var item = world.GetItem(new AssetLocation("game", code));
            if (item == null) return;

            // At least one and never more than the item's max stack size; a configured count above
            // that is cut to a single full stack, not split.
            int size = GameMath.Clamp(count, 1, item.MaxStackSize);
            // A small random sideways push of at most 0.05 in x and z, with a fixed upward push of
            // 0.1, so drops scatter a little.
            var motion = new Vec3d((world.Rand.NextDouble() * 2 - 1) * 0.05, 0.1, (world.Rand.NextDouble() * 2 - 1) * 0.05);
            world.SpawnItemEntity(new ItemStack(item, size), pos, motion);
        }

        // The block form plays the sound positionally, centred on the driftwood
        // block; the held form plays it relative to the player with zero offset.
        private void UpdateBreakSound(BlockPos pos)
        {
            UpdateBreakSound(pos.X + 0.5f, pos.Y + 0.25f, pos.Z + 0.5f, false);
        }
        private void UpdateBreakSoundInHand()
        {
            UpdateBreakSound(0, 0, 0, true);
        }
        // Called every step while the hold lasts. The sound does not loop: while
        // it is playing nothing happens; once it has stopped it is disposed and a
        // new, randomly chosen clip is started.
        private void UpdateBreakSound(float x, float y, float z, bool relative)
        {
            if (capi == null) return;

            // A sound that is still playing is left alone, so repeated steps do not restart the
            // clip.
            if (breakSound != null && !breakSound.IsDisposed && !breakSound.HasStopped) return;

            // A finished sound is not disposed on finish, so it is disposed here before the next
            // clip replaces it.
            if (breakSound != null && !breakSound.IsDisposed) breakSound.Dispose();
            var clip = BreakLoopClips[capi.World.Rand.Next(BreakLoopClips.Length)];
            breakSound = capi.World.LoadSound(new SoundParams
            {
                Location = clip,
                ShouldLoop = false,
                DisposeOnFinish = false,
                RelativePosition = relative,
                Position = new Vec3f(x, y, z),
                Volume = BreakSoundVolume,
                Range = BreakSoundRange
            });
            // Compiled only when IW_DEBUG is defined; otherwise the call and its arguments are
            // removed.
            Dbg(capi.Logger, "Immersive Woodworking: flotsam break sound started, clip={0}, relative={1}.", clip, relative);
            breakSound?.Start();
        }

        [System.Diagnostics.Conditional("IW_DEBUG")]
        private static void Dbg(ILogger logger, string format, params object[] args) { logger.Notification(format, args); }

        private void StopBreakSound()
        {
            // The field is cleared before disposal, so a fade-out still running cannot be picked
            // up again by UpdateBreakSound.
            var sound = breakSound;
            breakSound = null;
            if (sound == null || sound.IsDisposed) return;
            // A playing sound fades out over 0.3 seconds and is disposed when the fade ends; a
            // stopped one is disposed at once.
            if (sound.IsPlaying) sound.FadeOut(BreakSoundFadeOut, s => s.Dispose());
            else sound.Dispose();
        }
    }
}
