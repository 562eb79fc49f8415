using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ImmersiveWoodworking
{
    /// <summary>
    /// A table mapping wood species to the special bark each log can yield when peeled:
    /// tan, birch, bast, medicinal, or none (the global <c>BarkPerLog</c> generic bark).
    /// Optionally also maps species to a per-species bark count.
    ///
    /// Loaded from a JSON asset; a missing or malformed file degrades to <see cref="Empty"/>.
    /// </summary>
    public sealed class BarkDropTable
    {
        /// One roll outcome: which special bark the log may yield, and the per-log probability.
        public readonly struct BarkDropEntry
        {
            public string Kind { get; }
            public float Chance { get; }

            public BarkDropEntry(string kind, float chance)
            {
                Kind = kind;
                Chance = chance;
            }
        }

        /// The bark kinds the schema accepts.
        private static readonly HashSet<string> validKinds =
            new HashSet<string>(new[] { "tan", "birch", "bast", "medicinal" }, StringComparer.OrdinalIgnoreCase);

        private static readonly BarkDropEntry[] NoEntries = Array.Empty<BarkDropEntry>();

        /// <summary>An empty table - every stripped log yields generic bark. The fallback when the
        /// data file is missing or unparseable.</summary>
        public static readonly BarkDropTable Empty =
            new BarkDropTable(new Dictionary<string, BarkDropEntry[]>(), new Dictionary<string, int>());

        private readonly Dictionary<string, BarkDropEntry[]> bySpecies;
        private readonly Dictionary<string, int> countBySpecies;

        /// <summary>The bark kinds the schema accepts (stable, read-only).</summary>
        public static IReadOnlyCollection<string> ValidKinds => validKinds;

        private BarkDropTable(Dictionary<string, BarkDropEntry[]> bySpecies, Dictionary<string, int> countBySpecies)
        {
            this.bySpecies = bySpecies;
            this.countBySpecies = countBySpecies;
        }

        /// <summary>Number of wood species the table knows (including those whose only entry is the
        /// generic fallback).</summary>
        public int SpeciesCount => bySpecies.Count;

        /// <summary>Every wood species the table knows - including those whose only entry is the
        /// generic fallback.</summary>
        public IReadOnlyCollection<string> Species => bySpecies.Keys;

        /// <summary>The probability table for a species, or an empty list for an unknown species
        /// (which therefore always yields generic bark).</summary>
        public IReadOnlyList<BarkDropEntry> ResolveDrops(string species)
        {
            // Keys are stored lower-cased at load, so lookups lower-case too; a null species is
            // treated as unknown.
            if (species != null && bySpecies.TryGetValue(species.ToLowerInvariant(), out var list)) return list;
            return NoEntries;
        }

        /// <summary>The bark count for a species, or <paramref name="fallback"/> (the global
        /// BarkPerLog) when the species has no entry.</summary>
        public int ResolveCount(string species, int fallback)
        {
            // Counts stored here are always at least 1 because CleanCounts raises smaller values.
            if (species != null && countBySpecies.TryGetValue(species.ToLowerInvariant(), out int n)) return n;
            return fallback;
        }

        /// <summary>The item code of the bark item for the given kind.</summary>
        public static string ItemCodeForKind(string kind)
        {
            switch (kind)
            {
                case "tan": return "bark-tan-green";
                case "birch": return "bark-birch-green";
                case "bast": return "bark-bast";
                case "medicinal": return "bark-medicinal";
                default: return "bark-generic";
            }
        }

        /// <summary>
        /// Walks a species's probability table against one roll, returning the special-bark kind
        /// the log yields, or null for generic.
        /// </summary>
        public string? Roll(string species, Random rand)
        {
            return Roll(species, rand, 1d);
        }

        /// <summary>
        /// As <see cref="Roll(string,Random)"/> with every chance scaled by
        /// <paramref name="chanceMultiplier"/>. A multiplier of 0 or less means no special bark.
        /// </summary>
        public string? Roll(string species, Random rand, double chanceMultiplier)
        {
            var drops = ResolveDrops(species);
            if (drops.Count == 0) return null;
            // Negative multipliers become 0, so every cumulative bound stays 0 and r, which is
            // never below 0, never falls under it.
            double mult = chanceMultiplier > 0 ? chanceMultiplier : 0.0;
            // One roll is shared across all entries: with tan 0.2 and bast 0.3, r in [0, 0.2)
            // gives tan, [0.2, 0.5) gives bast, and the rest gives generic.
            double r = rand.NextDouble();
            double cumulative = 0;
            foreach (var entry in drops)
            {
                cumulative += entry.Chance * mult;
                // A multiplier above 1 can push the cumulative past 1, so earlier entries take the
                // extra share and later ones may become unreachable.
                if (r < cumulative) return entry.Kind;
            }
            return null;
        }

        /// <summary>
        /// Loads the table from the asset machinery. A missing file degrades to
        /// <see cref="Empty"/> with a warning (every stripped log yields generic bark); a
        /// malformed top-level shape logs a warning and degrades too.
        /// </summary>
        public static BarkDropTable Load(ICoreAPI api, AssetLocation loc)
        {
            var asset = api.Assets.TryGet(loc);
            if (asset == null)
            {
                api.Logger.Warning("[immersivewoodworking] Bark drop table {0} not found; every stripped log will yield generic bark.", loc);
                return Empty;
            }
            BarkDropTableJson raw;
            // Any parse failure, not just a wrong shape, degrades the whole table to Empty rather
            // than keeping the good species.
            try { raw = asset.ToObject<BarkDropTableJson>(); }
            catch (Exception ex)
            {
                api.Logger.Warning("[immersivewoodworking] Could not parse bark drop table {0}: {1}; every stripped log will yield generic bark.", loc, ex.Message);
                return Empty;
            }
            // Unknown keys only warn; the table still loads.
            WarnUnknownKeys(api, loc, "the table root", raw?.Unknown);
            if (raw?.BySpecies == null)
            {
                api.Logger.Warning("[immersivewoodworking] Bark drop table {0} has no 'bySpecies' object; every stripped log will yield generic bark.", loc);
                return Empty;
            }

            var bySpecies = new Dictionary<string, BarkDropEntry[]>(raw.BySpecies.Count);
            int withEntries = 0;
            foreach (var pair in raw.BySpecies)
            {
                // Species keys are trimmed and lower-cased, so "Oak" and " oak" collide and the
                // later one is dropped as a duplicate.
                string species = pair.Key?.Trim().ToLowerInvariant() ?? "";
                if (species.Length == 0) continue;
                if (bySpecies.ContainsKey(species))
                {
                    api.Logger.Warning("[immersivewoodworking] Bark drop table {0} lists species '{1}' more than once; keeping the first.", loc, species);
                    continue;
                }
                var cleaned = CleanEntries(api, loc, species, pair.Value);
                // A species with no surviving entries is still stored, so it counts in
                // SpeciesCount as generic-only.
                bySpecies[species] = cleaned;
                if (cleaned.Length > 0) withEntries++;
            }
            var countBySpecies = CleanCounts(api, loc, raw.CountBySpecies);
            api.Logger.Notification("[immersivewoodworking] Loaded bark drop table: {0} wood species ({1} with special-bark chances, {2} generic-only), {3} with a per-species bark count.",
                bySpecies.Count, withEntries, bySpecies.Count - withEntries, countBySpecies.Count);
            return new BarkDropTable(bySpecies, countBySpecies);
        }

        /// <summary>
        /// Validates one species's entry list: an entry needs BOTH a known kind and a chance.
        /// Unknown kinds and missing chances are dropped with a warning; a species whose total
        /// chance exceeds 1.0 is compressed proportionally. A species with no surviving entry
        /// degrades to generic bark.
        /// </summary>
        private static BarkDropEntry[] CleanEntries(ICoreAPI api, AssetLocation loc, string species, BarkDropEntryJson[]? raw)
        {
            if (raw == null || raw.Length == 0) return NoEntries;
            var entries = new List<BarkDropEntry>(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                BarkDropEntryJson e = raw[i];
                if (e == null)
                {
                    api.Logger.Warning("[immersivewoodworking] Bark drop table {0}: species '{1}' entry #{2} is null; ignoring it.", loc, species, i);
                    continue;
                }
                WarnUnknownKeys(api, loc, $"species '{species}' entry #{i}", e.Unknown);
                string kind = e.Kind?.Trim() ?? "";
                if (kind.Length == 0)
                {
                    api.Logger.Warning("[immersivewoodworking] Bark drop table {0}: species '{1}' entry #{2} names no bark kind; ignoring that entry (an entry needs both keys: kind and chance).", loc, species, i);
                    continue;
                }
                if (!validKinds.Contains(kind))
                {
                    api.Logger.Warning("[immersivewoodworking] Bark drop table {0}: species '{1}' entry #{2} names unknown bark kind '{3}'; ignoring that entry (valid kinds: tan, birch, bast, medicinal).", loc, species, i, kind);
                    continue;
                }
                if (!e.Chance.HasValue)
                {
                    api.Logger.Warning("[immersivewoodworking] Bark drop table {0}: species '{1}' entry #{2} ('{3}') carries no 'chance'; ignoring that entry (chance is a fraction 0.0-1.0).", loc, species, i, kind);
                    continue;
                }
                // Clamping happens before the NaN check; a NaN chance is still caught by the check
                // that follows.
                float chance = GameMath.Clamp(e.Chance.Value, 0f, 1f);
                // Zero or negative chances are dropped silently, with no warning.
                if (float.IsNaN(chance) || chance <= 0f) continue;
                entries.Add(new BarkDropEntry(kind.ToLowerInvariant(), chance));
            }
            if (entries.Count == 0) return NoEntries;
            float sum = 0f;
            foreach (var entry in entries) sum += entry.Chance;
            // The small tolerance keeps float rounding on sums like 0.1 + 0.9 from triggering a
            // spurious rescale.
            if (sum > 1.0001f)
            {
                // Compress proportionally rather than reject, so the relative split is preserved.
                api.Logger.Warning("[immersivewoodworking] Bark drop table {0}: species '{1}' special-bark chances sum to {2:0.###} (>1.0); clamping proportionally so generic bark is 0.", loc, species, sum);
                // Example: tan 0.6 and bast 0.8 sum to 1.4; scaled by 1/1.4 they become about 0.43
                // and 0.57, so the roll never yields generic.
                float scale = 1f / sum;
                for (int i = 0; i < entries.Count; i++)
                    entries[i] = new BarkDropEntry(entries[i].Kind, entries[i].Chance * scale);
            }
            return entries.ToArray();
        }

        private static Dictionary<string, int> CleanCounts(ICoreAPI api, AssetLocation loc, Dictionary<string, int?>? raw)
        {
            var counts = new Dictionary<string, int>();
            if (raw == null) return counts;
            foreach (var pair in raw)
            {
                string species = pair.Key?.Trim().ToLowerInvariant() ?? "";
                if (species.Length == 0) continue;
                if (counts.ContainsKey(species))
                {
                    api.Logger.Warning("[immersivewoodworking] Bark drop table {0} lists a bark count for species '{1}' more than once; keeping the first.", loc, species);
                    continue;
                }
                if (!pair.Value.HasValue)
                {
                    api.Logger.Warning("[immersivewoodworking] Bark drop table {0}: species '{1}' bark count is null; ignoring it (that species falls back to the global BarkPerLog).", loc, species);
                    continue;
                }
                int n = pair.Value.Value;
                // A bark count of 0 or below is raised to 1 rather than dropped, so a listed
                // species always yields at least one bark.
                if (n < 1) { api.Logger.Warning("[immersivewoodworking] Bark drop table {0}: species '{1}' bark count {2} is below 1; using 1.", loc, species, n); n = 1; }
                counts[species] = n;
            }
            return counts;
        }

        private static void WarnUnknownKeys(ICoreAPI api, AssetLocation loc, string where, IDictionary<string, JToken>? unknown)
        {
            if (unknown == null || unknown.Count == 0) return;
            api.Logger.Warning("[immersivewoodworking] Bark drop table {0}: {1} carries unrecognised key(s): {2}. Ignored - check the spelling (an entry takes kind and chance; the root takes bySpecies and countBySpecies).",
                loc, where, string.Join(", ", unknown.Keys));
        }

        // ---- JSON shapes ----

        private sealed class BarkDropTableJson
        {
            [JsonProperty("bySpecies")] public Dictionary<string, BarkDropEntryJson[]>? BySpecies { get; set; }
            [JsonProperty("countBySpecies")] public Dictionary<string, int?>? CountBySpecies { get; set; }
            [JsonExtensionData] public IDictionary<string, JToken>? Unknown { get; set; }
        }

        private sealed class BarkDropEntryJson
        {
            [JsonProperty("kind")] public string? Kind { get; set; }
            [JsonProperty("chance")] public float? Chance { get; set; }
            [JsonExtensionData] public IDictionary<string, JToken>? Unknown { get; set; }
        }
    }
}
