using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using System;

namespace ImmersiveWoodworking
{
    // Green bark whose drying runs faster in a heated ground pile.
    public partial class ItemIwGreenBark : Item, IContainedCustomName
    {
        // Inventory class name of ground storage piles.
        private const string PileInventoryClass = "groundstorage";

        // Dry-rate multiplier reached at full heat.
        private const float HeatTargetRate = 2f;

        // Past this many hours since the last transition update, only this share
        // of the gap earns the heat bonus.
        private const double HeatCapHours = 12d;

        // Dried-fraction steps at which a ground pile marks itself dirty so
        // clients receive the updated drying state.
        private const int SyncSteps = 20;

        private ImmersiveWoodworkingModSystem modSystem;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            modSystem = api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true);
        }

        // Drying runs faster the hotter the pile's position is, up to HeatTargetRate.
        public override float GetTransitionRateMul(IWorldAccessor world, ItemSlot inSlot, EnumTransitionType transType)
        {
            float mul = base.GetTransitionRateMul(world, inSlot, transType);
            if (transType != EnumTransitionType.Dry || mul <= 0) return mul;

            InventoryBase inv = inSlot.Inventory;
            BlockPos pos = inv?.Pos;
            if (inv == null || pos == null) return mul;

            // A ground pile dries at least at the normal rate.
            if (inv.ClassName == PileInventoryClass && mul < 1f) mul = 1f;

            // Already at or above the target rate, heat adds nothing.
            if (mul >= HeatTargetRate || modSystem == null) return mul;

            float heat = modSystem.BarkHeat.HeatFraction(world, pos);
            if (heat <= 0f) return mul;

            // On the server, a long gap since the last update only earns the bonus for its capped share.
            if (world.Side == EnumAppSide.Server) heat *= HeatedShareOfGap(world, inSlot.Itemstack);

            // Blends toward the target: mul 1 at heat 0.5 gives 1 + (2 - 1) * 0.5 = 1.5.
            return mul + (HeatTargetRate - mul) * heat;
        }

        // The share of the time since the stack's last transition update that is
        // heated: all of it up to HeatCapHours, else HeatCapHours of the gap.
        private static float HeatedShareOfGap(IWorldAccessor world, ItemStack stack)
        {
            if (!(stack?.Attributes?["transitionstate"] is ITreeAttribute state)) return 1f;

            double totalHours = world.Calendar.TotalHours;
            double gap = totalHours - state.GetDouble("lastUpdatedTotalHours", totalHours);
            // A gap of 12 hours or less, or a NaN gap, earns the full bonus.
            if (!(gap > HeatCapHours)) return 1f;

            // e.g. a 48 hour gap gives 12 / 48 = 0.25 of the heat.
            return (float)(HeatCapHours / gap);
        }

        public override TransitionState[] UpdateAndGetTransitionStates(IWorldAccessor world, ItemSlot inslot)
        {
            InventoryBase inv = inslot.Inventory;
            if (world.Side != EnumAppSide.Server || inv?.Pos == null || inv.ClassName != PileInventoryClass)
                return base.UpdateAndGetTransitionStates(world, inslot);

            // Step captured before the update so a crossing can be detected afterwards.
            int before = SyncStep(inslot.Itemstack);
            TransitionState[] states = base.UpdateAndGetTransitionStates(world, inslot);

            // Resync the pile only when the dried fraction crosses a step boundary.
            ItemStack stack = inslot.Itemstack;
            // Skipped if the update turned the stack into another item.
            if (stack?.Collectible == this && SyncStep(stack) != before)
            {
                BlockEntity be = world.BlockAccessor.GetBlockEntity(inv.Pos);
                if (be == null) return states;
                be.MarkDirty();
            }

            return states;
        }

        /// <summary>
        /// With 20 steps each step is 5% dried, e.g. 0.37 maps to step 7.
        /// </summary>
        private int SyncStep(ItemStack stack) => (int)(DriedFraction(stack) * SyncSteps);

        // Restores a container inventory's position when it was lost.
        internal static void RestoreContainerPos(IWorldAccessor world, BlockPos pos)
        {
            if (pos == null) return;

            BlockEntityContainer be = world.BlockAccessor.GetBlockEntity(pos) as BlockEntityContainer;
            if (be?.Inventory != null && be.Inventory.Pos == null)
            {
                be.Inventory.Pos = be.Pos;
            }
        }

        // Drying percentage and current dry-rate multiplier for the container info.
        public string GetContainedInfo(ItemSlot inSlot)
        {
            ItemStack stack = inSlot.Itemstack;
            if (stack == null) return null;

            int pct = (int)(DriedFraction(stack) * 100f);
            // Rounded to one decimal for display, e.g. 1.46 shows as 1.5.
            double mul = System.Math.Round(GetTransitionRateMul(api.World, inSlot, EnumTransitionType.Dry), 1);
            return Lang.Get("immersivewoodworking:contained-greenbark-drying", stack.GetName(), pct, mul);
        }

        public string GetContainedName(ItemSlot inSlot, int quantity)
        {
            return TarRig.ContainedPileTitle(inSlot, quantity);
        }
    }
}
