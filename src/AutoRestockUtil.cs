using System;
using Vintagestory.API.Config;
using Vintagestory.API.Common;

namespace ImmersiveWoodworking
{
    /// <summary>
    /// Shared "top up a held item from the player's inventory" logic. Used by the Saw's
    /// AutoRestock feature (refilling the blade) and the Chopper's (refilling axes / logs /
    /// bark).
    ///
    /// Scope is hotbar + backpack: the tool's own Storage tab is not searched.
    /// </summary>
    internal static class AutoRestockUtil
    {
        /// <summary>
        /// Searches the player's hotbar then backpack for a matching ItemSlot, or returns null.
        /// Skips the player's active hotbar slot.
        ///
        /// When <paramref name="preferred"/> is given, the first slot it accepts wins; if none
        /// does, the scan falls back to the first slot <paramref name="accept"/> accepts.
        /// </summary>
        internal static ItemSlot FindRestockSlot(IPlayer player, Func<ItemStack, bool> accept, Func<ItemStack, bool>? preferred)
        {
            // A null inventory manager leaves skip null, so no slot is excluded; ScanForFirst then
            // returns null anyway.
            ItemSlot skip = player.InventoryManager?.ActiveHotbarSlot;
            if (preferred != null)
            {
                // The preferred pass covers both hotbar and backpack before any fallback, so a
                // preferred match in the backpack beats an acceptable one on the hotbar.
                ItemSlot pickFave = ScanForFirst(player, skip, preferred);
                if (pickFave != null) return pickFave;
            }
            return ScanForFirst(player, skip, accept);
        }

        /// <summary>
        /// Iterates hotbar then backpack, returning the first slot whose stack matches and isn't
        /// the player's active hotbar slot.
        /// </summary>
        private static ItemSlot? ScanForFirst(IPlayer player, ItemSlot skip, Func<ItemStack, bool> match)
        {
            var mgr = player.InventoryManager;
            if (mgr == null) return null;
            // Hotbar comes first, so with two matching slots the hotbar one is drawn from before
            // the backpack.
            ItemSlot fromHotbar = ScanInventory(mgr.GetHotbarInventory(), skip, match);
            if (fromHotbar != null) return fromHotbar;
            return ScanInventory(mgr.GetOwnInventory(GlobalConstants.backpackInvClassName), skip, match);
        }

        /// <summary>
        /// Returns the first non-skipped slot in the inventory whose stack matches, or null.
        /// </summary>
        private static ItemSlot? ScanInventory(IInventory? inv, ItemSlot skip, Func<ItemStack, bool> match)
        {
            if (inv == null) return null;
            int count = inv.Count;
            for (int i = 0; i < count; i++)
            {
                ItemSlot slot = inv[i];
                // Comparison is by reference: the active slot is excluded so a restock never draws
                // from the stack the player is holding.
                if (slot == null || slot == skip) continue;
                ItemStack stack = slot.Itemstack;
                if (stack == null) continue;
                if (match(stack)) return slot;
            }
            return null;
        }
    }
}
