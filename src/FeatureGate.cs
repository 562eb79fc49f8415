using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace ImmersiveWoodworking
{
    /// <summary>
    /// Switches the three optional features (sawmill, chopper, bark chain) off at load time when the matching
    /// config flag is off. Runs on the server only.
    ///
    /// 1) the recipes and patches - disabled in memory at AssetsLoaded by setting every root's "enabled" to false;
    ///    nothing is changed on disk;
    /// 2) the collectibles - AssetsFinalize hides every block and item the feature ships from the creative
    ///    inventory and the handbook. Hidden, not deleted, so anything already in a save stays the same item.
    ///
    /// A flag that is off but whose asset files are missing logs one warning per missing path.
    /// </summary>
    public class FeatureGate : ModSystem
    {
        const string Domain = "immersivewoodworking";

        // The sawmill's recipes.
        static readonly string[] SawmillAssets = {
            "recipes/grid/sawmill_blade.json",
        };

        // The chopper head's recipes.
        static readonly string[] ChopperAssets = {
            "recipes/grid/chopper_head.json",
            "recipes/smithing/chopperheadhalf.json",
        };

        // The bark chain's recipes and patches.
        static readonly string[] BarkAssets = {
            "recipes/barrel/compost-bark.json",
            "recipes/barrel/strongtannin-bark.json",
            "recipes/barrel/weaktannin-bark.json",
            "recipes/clayforming/perforatedpot.json",
            "recipes/cooking/barkbrew.json",
            "recipes/cooking/resin-tar.json",
            "recipes/grid/poultice-bark.json",
            "recipes/grid/poultice-bast.json",
            "recipes/grid/rope-bast.json",
            "recipes/simmering/aca_boiledbark.json",
            "patches/tar_as_resin.json",
            "patches/tar_glue.json",
            "patches/compat/aca_bark.json",
        };

        // The collectibles the bark chain introduces, by first code part.
        static readonly string[] BarkCodeParts = {
            "bark", "barkcrushed", "barktar", "barkbrew", "tarpot", "perforatedpot",
        };

        /// <summary>
        /// A low order, so this runs early in each load stage.
        /// </summary>
        public override double ExecuteOrder() => 0.04;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void AssetsLoaded(ICoreAPI api)
        {
            // Requires the main mod system to be loaded; its config must already be read when
            // assets load.
            var config = api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true).Config;
            if (!config.EnableSawmill) DisableAssets(api, nameof(config.EnableSawmill), SawmillAssets);
            if (!config.EnableChopper) DisableAssets(api, nameof(config.EnableChopper), ChopperAssets);
            if (!config.EnableBarkChain) DisableAssets(api, nameof(config.EnableBarkChain), BarkAssets);
        }

        public override void AssetsFinalize(ICoreAPI api)
        {
            var config = api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true).Config;
            // With every feature on, nothing is hidden and no log line is written.
            if (config.EnableSawmill && config.EnableChopper && config.EnableBarkChain) return; // nothing to hide
            int hidden = 0;
            foreach (var obj in api.World.Collectibles)
            {
                if (obj?.Code == null || !IsSwitchedOff(obj, config)) continue;
                Hide(obj);
                hidden++;
            }
            api.Logger.Notification("[{0}] Hid {1} block/item type(s) from the creative inventory and the handbook" +
                " (sawmill={2}, chopper={3}, bark chain={4}).",
                Domain, hidden, config.EnableSawmill, config.EnableChopper, config.EnableBarkChain);
        }

        /// <summary>One switched-off feature's own collectibles.</summary>
        static bool IsSwitchedOff(CollectibleObject obj, ImmersiveWoodworkingConfig config)
        {
            string path = obj.Code.Path;
            // Sawmill and chopper items are matched by path prefix; bark items are matched by
            // their first code part.
            if (obj.Code.Domain == Domain)
            {
                if (!config.EnableSawmill && path.StartsWith("sawmill", StringComparison.Ordinal)) return true;
                if (!config.EnableChopper && path.StartsWith("chopper", StringComparison.Ordinal)) return true;
                return !config.EnableBarkChain && Array.IndexOf(BarkCodeParts, obj.FirstCodePart()) >= 0;
            }

            // The vanilla bast and bark poultices.
            return !config.EnableBarkChain && obj.Code.Domain == "game"
                && (path.StartsWith("poultice-bast-", StringComparison.Ordinal)
                    || (path.StartsWith("poultice-", StringComparison.Ordinal) && path.EndsWith("-bark-medicinal", StringComparison.Ordinal)));
        }

        /// <summary>
        /// Out of the creative inventory and excluded from the handbook through the collectible's attributes.
        /// </summary>
        static void Hide(CollectibleObject obj)
        {
            // An empty tab list takes the item out of every creative tab; clearing the stacks
            // drops any pre-built creative variants.
            obj.CreativeInventoryTabs = Array.Empty<string>();
            obj.CreativeInventoryStacks = null;

            // Attributes missing or not an object are replaced by a fresh object, so a non-object
            // value there is lost.
            var attributes = obj.Attributes?.Token as JObject;
            if (attributes == null)
            {
                attributes = new JObject();
                obj.Attributes = new JsonObject(attributes);
            }
            var handbook = attributes["handbook"] as JObject;
            if (handbook == null)
            {
                handbook = new JObject();
                attributes["handbook"] = handbook;
            }
            // Other handbook settings already in the attributes stay as they were; only the
            // exclude flag is set.
            handbook["exclude"] = true;
        }

        /// <summary>
        /// Writes the parsed copy of each file back with every root's "enabled" false: a file holds one recipe or
        /// patch per root, so the rest of each root is written back as it is.
        /// </summary>
        static void DisableAssets(ICoreAPI api, string flag, string[] paths)
        {
            int files = 0, entries = 0;
            foreach (var path in paths)
            {
                var asset = api.Assets.TryGet(new AssetLocation(Domain, path));
                if (asset == null)
                {
                    api.Logger.Warning("[{0}] {1} is off, but {2}:{3} was not found to switch off.", Domain, flag, Domain, path);
                    continue;
                }
                JToken root;
                // A file that cannot be parsed is skipped with a warning and stays enabled.
                try { root = JToken.Parse(asset.ToText()); }
                catch (Exception e)
                {
                    api.Logger.Warning("[{0}] {1} is off, but {2} could not be parsed and stays on. {3}", Domain, flag, asset.Location, e.Message);
                    continue;
                }
                // A file can hold a single recipe object or an array of them; both are handled as
                // a list of roots.
                foreach (var entry in root is JArray list ? (IEnumerable<JToken>)list : new[] { root })
                {
                    // Non-object roots are skipped and are not counted in the entries.
                    if (entry is not JObject o) continue; // only object roots can carry an "enabled"
                    o["enabled"] = false;
                    entries++;
                }
                // Written back without indentation; only the in-memory asset data changes.
                asset.Data = Encoding.UTF8.GetBytes(root.ToString(Newtonsoft.Json.Formatting.None));
                // Flagged as patched so the loader takes the new data instead of the file on disk.
                asset.IsPatched = true;
                files++;
            }
            api.Logger.Notification("[{0}] {1} is off: switched off {2} recipe/patch entr(y/ies) in {3} asset(s).",
                Domain, flag, entries, files);
        }
    }
}
