using System;
using Vintagestory.API.Common;

namespace ImmersiveWoodworking
{
    /// <summary>
    /// The firewood and stick amounts one split produces, and how many stacks each is dropped as - either the
    /// manual settings or the chopper's effective ones.
    /// </summary>
    internal readonly struct DropAmounts
    {
        /// <summary>
        /// The stack counts are the most piles to use; SplitEvenly lowers them when there are fewer
        /// items than piles.
        /// </summary>
        public readonly int FirewoodPerLog, FirewoodDropCount, SticksPerFirewood, SticksDropCount;

        public DropAmounts(int firewoodPerLog, int firewoodDropCount, int sticksPerFirewood, int sticksDropCount)
        {
            FirewoodPerLog = firewoodPerLog;
            FirewoodDropCount = firewoodDropCount;
            SticksPerFirewood = sticksPerFirewood;
            SticksDropCount = sticksDropCount;
        }

        public static DropAmounts Manual(ImmersiveWoodworkingConfig c)
            => new(c.FirewoodPerLog, c.FirewoodDropCount, c.SticksPerFirewood, c.SticksDropCount);

        public static DropAmounts Chopper(ImmersiveWoodworkingConfig c) => new(
            c.ChopperFirewoodPerLogEffective, c.ChopperFirewoodDropCountEffective,
            c.ChopperSticksPerFirewoodEffective, c.ChopperSticksDropCountEffective);
    }

    internal static class DropDistribution
    {
        /// <summary>
        /// Puts produced items at the taking player instead of on the block, when the config asks and there is
        /// someone to put them at; false means the caller should drop as usual. They arrive slightly above the
        /// player's feet with no velocity.
        /// </summary>
        public static bool TrySpawnAtPlayer(ImmersiveWoodworkingConfig config, IWorldAccessor world,
            IPlayer byPlayer, ItemStack stack)
        {
            if (!config.DropsAtPlayer) return false;
            // Dead or non-player takers fall back to the normal block drop, because the method
            // returns false.
            if (byPlayer?.Entity is not EntityPlayer player || !player.Alive) return false;
            // Half a block up and a zero velocity, so the item neither falls into the ground nor
            // flies off.
            world.SpawnItemEntity(stack, player.Pos.XYZ.Add(0, 0.5, 0), new Vintagestory.API.MathTools.Vec3d());
            return true;
        }

        /// <summary>
        /// The per-stack item counts for one produced stack — <paramref name="amount"/> split over
        /// <paramref name="dropCount"/> piles, remainder spread one-by-one across the first piles — or empty
        /// when there is nothing to spread.
        /// </summary>
        public static int[] SplitEvenly(int amount, int dropCount)
        {
            if (amount <= 0) return Array.Empty<int>();
            // At least one pile, and never more piles than items, so no pile is ever empty. For
            // example, dropCount 0 gives 1 pile, and amount 2 with dropCount 5 gives 2 piles.
            int n = Math.Min(Math.Max(1, dropCount), amount);
            // For example, amount 7 over 3 piles: basePer 2, remainder 1, giving counts {3, 2, 2}.
            int basePer = amount / n, remainder = amount % n;
            var counts = new int[n];
            for (int i = 0; i < n; i++)
                counts[i] = basePer + (i < remainder ? 1 : 0);
            return counts;
        }
    }
}
