using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace ImmersiveWoodworking
{
    // Tar pot item behavior: holding a fired tar pot (tarpot-*-fired), RMB
    // opens it - the pot breaks, giving the emptied clay pot
    // ("game:dirtyclaypot-<glaze>-empty"), the tar
    // ("immersivewoodworking:barktar" x TarYield) and the perforated vessel
    // ("immersivewoodworking:perforatedpot-<composition>-fired").
    //
    // Server does the drops; client only plays the open sound.
    public class BehaviorTarPotOpen : CollectibleBehavior
    {
        private const string TarPotPart = "tarpot";
        private const string FiredState = "fired";
        private const float SoundRange = 12f;
        private static readonly AssetLocation LidSound =
            new AssetLocation("game", "sounds/block/vesselopen");

        private WorldInteraction[] heldOpenInteraction;

        public BehaviorTarPotOpen(CollectibleObject collObj) : base(collObj) { }

        // The action needs a bare hand: nothing targeted, no shift/ctrl (keeps
        // shift+RMB pickup and ctrl place-down working).
        private static bool CanOpenInHand(EntityAgent byEntity, EntitySelection entitySel)
        {
            if (entitySel != null) return false;
            EntityControls controls = byEntity?.Controls;
            return controls != null && !controls.ShiftKey && !controls.CtrlKey;
        }

        // A fired tar pot in hand: tarpot-<glaze>-<composition>-fired.
        private static bool IsFiredTarPot(ItemSlot slot)
        {
            // CodeParts is checked on both the first part and the last part, so a glaze or
            // composition part in between can hold any value.
            AssetLocation code = slot?.Itemstack?.Collectible?.Code;
            return CodeParts.Is(code, 0, TarPotPart) && CodeParts.IsLast(code, FiredState);
        }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
            EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling)
        {
            // Any other item, a target entity or a held modifier falls through untouched, so
            // vanilla handling still runs.
            if (!CanOpenInHand(byEntity, entitySel) || !IsFiredTarPot(slot)) return;

            // Only the first event of a held press acts, so holding RMB opens one pot, not one per
            // tick.
            if (firstEvent)
            {
                // Server is authoritative: breaking the pot is a server-side
                // inventory mutation. Client only plays the lid sound.
                if (byEntity.World.Side == EnumAppSide.Server)
                {
                    OpenPot(byEntity, slot);
                }
                else
                {
                    byEntity.World.PlaySoundAt(LidSound, byEntity, (byEntity as EntityPlayer)?.Player, true, SoundRange, 1f);
                }
            }

            // Set on every matching event, including later ones, so no default use action such as
            // eating or placing starts from the same press.
            handHandling = EnumHandHandling.PreventDefault;
            handling = EnumHandling.PreventSubsequent;
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
            BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling)
        {
            // Returning true keeps the interaction alive while the button is held. This is what
            // stops repeat start events from opening more pots.
            if (!CanOpenInHand(byEntity, entitySel) || !IsFiredTarPot(slot)) return false;
            handling = EnumHandling.PreventSubsequent;
            return true;
        }

        public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
            BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason,
            ref EnumHandling handling)
        {
            // Cancelling is always allowed because nothing here runs over time.
            return true;
        }

        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot, ref EnumHandling handling)
        {
            // Built once and cached per behavior instance. The array never depends on the slot.
            return heldOpenInteraction ?? (heldOpenInteraction = new[]
            {
                new WorldInteraction
                {
                    ActionLangCode = "immersivewoodworking:blockhelp-tarpot-open",
                    MouseButton = EnumMouseButton.Right,
                }
            });
        }

        // Server-only: break the pot (decrement stack) and hand out its
        // outputs; anything that doesn't fit in the inventory becomes a
        // floor drop.
        private void OpenPot(EntityAgent byEntity, ItemSlot slot)
        {
            IWorldAccessor world = byEntity.World;
            // TarYield comes from the mod config. A value of 0 or below gives no tar at all,
            // because GiveOrDrop returns early.
            int tarYield = world.Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true).Config.TarYield;
            CollectibleObject pot = slot.Itemstack?.Collectible;

            // Re-check the code parts from the live slot.
            if (pot == null || pot.FirstCodePart(0) != TarPotPart || pot.LastCodePart(0) != FiredState) return;

            // When a code part is missing, "blue" is used so the output codes below still form.
            string glaze = pot.FirstCodePart(1) ?? "blue";
            string composition = pot.FirstCodePart(2) ?? "blue";

            // The pot is consumed before any output is given. If an output code fails to resolve,
            // that output is skipped but the pot stays used.
            slot.TakeOut(1);
            slot.MarkDirty();

            // 1) tar nugget(s)
            GiveOrDrop(world, byEntity, new AssetLocation("immersivewoodworking", "barktar"), false, tarYield, null);
            // The emptied clay pot, falling back to plain blue.
            GiveOrDrop(world, byEntity, new AssetLocation("game", "dirtyclaypot-" + glaze + "-empty"), true, 1,
                new AssetLocation("game", "dirtyclaypot-blue-empty"));
            // The fired perforated vessel the pot was built from.
            GiveOrDrop(world, byEntity, new AssetLocation("immersivewoodworking", "perforatedpot-" + composition + "-fired"), true, 1,
                new AssetLocation("immersivewoodworking", "perforatedpot-blue-fired"));

            // This is played on the server with the player passed in. On the client, the sound is
            // played locally for the opener instead.
            world.PlaySoundAt(LidSound, byEntity, (byEntity as EntityPlayer)?.Player, true, SoundRange, 1f);
        }

        private void GiveOrDrop(IWorldAccessor world, EntityAgent byEntity, AssetLocation code, bool isBlock, int count, AssetLocation fallback = null)
        {
            if (count <= 0) return;
            // Tar is looked up as an item, while the pot and vessel are looked up as blocks.
            // Passing the wrong flag makes the lookup return null.
            CollectibleObject collectible = isBlock
                ? (CollectibleObject)world.GetBlock(code) ?? (fallback != null ? world.GetBlock(fallback) : null)
                : world.GetItem(code) ?? (fallback != null ? world.GetItem(fallback) : null);
            if (collectible == null)
            {
                world.Logger.Warning("[immersivewoodworking] Tar pot open: could not resolve {0} - output skipped.", code);
                return;
            }

            IPlayer byPlayer = (byEntity as EntityPlayer)?.Player;
            // This guards against a zero stack size, which would otherwise loop forever. For
            // example, 40 tar with a max of 32 is given as 32 and then 8.
            int max = collectible.MaxStackSize < 1 ? 1 : collectible.MaxStackSize;
            while (count > 0)
            {
                int n = count < max ? count : max;
                count -= n;
                ItemStack stack = new ItemStack(collectible, n);
                // With no player, nothing is given. The full stack then stays in place and is
                // dropped.
                byPlayer?.InventoryManager.TryGiveItemstack(stack, true);
                if (stack.StackSize > 0)
                {
                    // Whatever did not fit is spawned half a block above the entity's feet.
                    world.SpawnItemEntity(stack, byEntity.Pos.XYZ.Add(0, 0.5, 0));
                }
            }
        }
    }
}
