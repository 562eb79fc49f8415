using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ImmersiveWoodworking
{
    /// <summary>
    /// The warmth around a position, as a 0..1 fraction: the weighted strength of every heat
    /// source within 3 blocks, scaled against <see cref="FullHeat"/>. Results are cached briefly
    /// per position, and expired entries are purged periodically.
    ///
    /// Block ids that can never be a heat source (neither the block, nor any of its behaviors,
    /// implements the heat interface, and it has no entity class) are skipped before any
    /// interface lookup.
    /// </summary>
    internal sealed class BarkHeat
    {
        private const int Radius = 3;
        private const float FullHeat = 10f;
        /// <summary>How long a cached reading stays valid.</summary>
        private const long TtlMs = 5000;
        /// <summary>How often expired cache entries are removed.</summary>
        private const long PurgeEveryMs = 60000;

        /// <summary>
        /// Keys are copies owned by the cache; the caller's BlockPos is never stored because it may
        /// be mutated later.
        /// </summary>
        private readonly Dictionary<BlockPos, Entry> cache = new Dictionary<BlockPos, Entry>();
        private readonly List<BlockPos> expired = new List<BlockPos>();
        private readonly System.Action<Block, int, int, int> onBlock;
        private readonly BlockPos minPos = new BlockPos(0);
        private readonly BlockPos maxPos = new BlockPos(0);
        /// <summary>
        /// minPos, maxPos and probe are reused across scans to avoid allocations; this makes the
        /// class unsafe to scan from two threads at once.
        /// </summary>
        private readonly BlockPos probe = new BlockPos(0);
        private long nextPurgeMs;
        /// <summary>Per block id, whether the block could be a heat source. Built lazily from the
        /// world's block list on the first scan.</summary>
        private bool[] candidates;

        // read by the walk delegate during one Scan
        private IWorldAccessor scanWorld;
        private BlockPos receiver;
        private double rx, ry, rz;
        private float sum;

        public BarkHeat()
        {
            // The delegate is cached so each WalkBlocks call does not allocate a new one.
            onBlock = OnBlock;
        }

        /// <summary>
        /// The 0..1 heat around the position, cached briefly.
        /// </summary>
        public float HeatFraction(IWorldAccessor world, BlockPos pos)
        {
            long now = world.ElapsedMilliseconds;
            bool existed = cache.TryGetValue(pos, out Entry cached);
            // Expired entries are recomputed in place and only removed by the periodic purge.
            if (existed && cached.ExpiresMs > now) return cached.Fraction;
            float value = GameMath.Clamp(Scan(world, pos) / FullHeat, 0f, 1f);
            if (existed) cache[pos] = new Entry(value, now + TtlMs);
            else cache.Add(pos.Copy(), new Entry(value, now + TtlMs));
            if (now >= nextPurgeMs) Purge(now);
            return value;
        }

        /// <summary>
        /// Sum of strength * min(1, 9 / (8 + d^1.25)) over every heat source in the 3-block box,
        /// where d is the squared distance to the source block's nearer edge.
        /// </summary>
        private float Scan(IWorldAccessor world, BlockPos at)
        {
            if (candidates == null) candidates = BuildCandidates(world);
            scanWorld = world;
            receiver = at;
            rx = at.X + 0.5;
            ry = at.Y + 0.5;
            rz = at.Z + 0.5;
            sum = 0f;
            minPos.Set(at.X - Radius, at.Y - Radius, at.Z - Radius);
            maxPos.Set(at.X + Radius, at.Y + Radius, at.Z + Radius);
            minPos.SetDimension(at.dimension);
            maxPos.SetDimension(at.dimension);
            probe.SetDimension(at.dimension);
            // Scan state lives in fields read by OnBlock, so the dimension must be set on probe
            // before walking, or heat lookups would hit dimension 0.
            world.BlockAccessor.WalkBlocks(minPos, maxPos, onBlock, false);
            scanWorld = null;
            receiver = null;
            return sum;
        }

        private void OnBlock(Block block, int x, int y, int z)
        {
            bool[] set = candidates;
            int id = block.BlockId;
            // Ids known not to be heat sources are skipped; ids outside the table are still checked.
            if (id >= 0 && id < set.Length && !set[id]) return;
            probe.Set(x, y, z);
            IHeatSource source = block.GetInterface<IHeatSource>(scanWorld, probe);
            if (source == null) return;
            float strength = source.GetHeatStrength(scanWorld, probe, receiver);
            if (strength <= 0f) return;
            double d = probe.DistanceSqToNearerEdge(rx, ry, rz);
            // Example: with d = 0 the factor is min(1, 9/8) = 1; with d = 16, 16^1.25 = 32, giving
            // 9/40 = 0.225.
            sum += strength * System.Math.Min(1f, 9f / (8f + (float)System.Math.Pow(d, 1.25)));
        }

        /// <summary>
        /// One type check per loaded block: a block is a candidate if it or any of its behaviors
        /// implements the heat interface, or if it has an entity class.
        /// </summary>
        private static bool[] BuildCandidates(IWorldAccessor world)
        {
            IList<Block> blocks = world.Blocks;
            var set = new bool[blocks.Count];
            for (int i = 0; i < blocks.Count; i++)
            {
                Block block = blocks[i];
                if (block == null) continue;
                // Any block with an entity class counts as a candidate, because its block entity
                // may supply the heat interface at runtime.
                bool candidate = block is IHeatSource || block.EntityClass != null;
                if (!candidate)
                {
                    foreach (BlockBehavior behavior in block.BlockBehaviors)
                        if (behavior is IHeatSource) { candidate = true; break; }
                }
                set[i] = candidate;
            }
            return set;
        }

        private void Purge(long now)
        {
            nextPurgeMs = now + PurgeEveryMs;
            // Expired keys are collected first because the dictionary cannot be modified while it
            // is being enumerated.
            foreach (KeyValuePair<BlockPos, Entry> kv in cache)
                if (kv.Value.ExpiresMs <= now) expired.Add(kv.Key);
            foreach (BlockPos pos in expired) cache.Remove(pos);
            expired.Clear();
        }

        private readonly struct Entry
        {
            public readonly float Fraction;
            public readonly long ExpiresMs;
            public Entry(float fraction, long expiresMs)
            {
                Fraction = fraction;
                ExpiresMs = expiresMs;
            }
        }
    }
}
