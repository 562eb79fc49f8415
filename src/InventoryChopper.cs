/*
 * Holds the one-item input of a chopping block and decides what may enter it. The slot array is
 * built through NewSlot with a stack cap of one, and it is replaced from saved tree attributes on
 * load. GetSuitability refuses any stack while the slot is occupied, or when the chopping block's
 * check rejects it, using the mod system's config.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace ImmersiveWoodworking
{
    // Single input slot only.
    public class InventoryChopper : InventoryBase, ISlotProvider
    {
        public const int InputSlotIndex = 0;
        private const int TotalSlots = 1;

        private ItemSlot[] slots;
        public ItemSlot[] Slots => slots;

        public InventoryChopper(string inventoryId, ICoreAPI api) : base(inventoryId, api)
        {
            slots = GenEmptySlots(TotalSlots);
        }

        public override int Count => TotalSlots;

        public override ItemSlot this[int slotId]
        {
            get
            {
                // Out-of-range reads yield null rather than throwing, while the setter below
                // rejects the same indices and also a null slot.
                if (slotId < 0 || slotId >= Count) return null;
                return slots[slotId];
            }
            set
            {
                if (slotId < 0 || slotId >= Count) throw new ArgumentOutOfRangeException(nameof(slotId));
                slots[slotId] = value ?? throw new ArgumentNullException(nameof(value));
            }
        }

        protected override ItemSlot NewSlot(int slotId)
        {
            // The stack cap of one keeps a single item on the block at a time.
            if (slotId == InputSlotIndex) return new ItemSlotSurvival(this) { MaxSlotStackSize = 1 };
            return new ItemSlotSurvival(this);
        }

        public override void FromTreeAttributes(ITreeAttribute tree)
        {
            slots = SlotsFromTreeAttributes(tree, slots);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            SlotsToTreeAttributes(slots, tree);
        }

        public override float GetSuitability(ItemSlot sourceSlot, ItemSlot targetSlot, bool isMerge)
        {
            // The rules apply only to the input slot. For it, a zero result stops the move before
            // the base class is consulted.
            if (targetSlot == slots[InputSlotIndex])
            {
                if (!slots[InputSlotIndex].Empty) return 0f;
                var config = Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true).Config;
                if (!BlockEntityChoppingBlock.IsChoppable(sourceSlot.Itemstack, config)) return 0f;
            }

            return base.GetSuitability(sourceSlot, targetSlot, isMerge);
        }
    }
}
