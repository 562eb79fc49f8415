using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ImmersiveWoodworking
{
    /// <summary>
    /// The mod's start, on both sides: registers every class under the name its JSON uses, reads the
    /// config on the server and sends it to each joining player, and holds what the other parts share:
    /// the config, the bark drop table, the bark heat cache, the wood species of the world, the tool
    /// speed factors, the xSkills and Seraph Leveling bridges, and the server's own hold clock.
    /// </summary>
    public class ImmersiveWoodworkingModSystem : ModSystem
    {
        const string Domain = "immersivewoodworking";
        const string ConfigFile = "immersivewoodworking.json";
        const string ChannelName = "immersivewoodworking";

        // A hold seen at most this many seconds in, after a pause, is taken to have just begun.
        const float HoldStartSeconds = 0.1f;

        // The mod's forestry abilities in xSkills.
        const string Splitter = "splitter", Sawyer = "sawyer", CarefulSawyer = "carefulsawyer", Swiftsaw = "swiftsaw";

        // Per tier (3 tiers): base percent, percent per forestry level, cap percent.
        static readonly int[] AbilityValues = { 5, 1, 15, 10, 1, 25, 15, 2, 35 };

        // An ingredient whose first code part is one of these is a log.
        static readonly string[] LogParts = { "log", "debarkedlog", "logsection" };

        ICoreAPI api;
        XSkillsCompat xskills;
        SeraphLevelingCompat seraph;

        // Wood species of the world's placed logs, built on first use.
        bool woodsIndexed;
        Dictionary<string, string> woodDomains;
        List<(string Wood, string WoodDomain)> woodSpecies;
        HashSet<string> nonCombustibleWoods;   // "domain:wood"

        // From config/sawproducts.json on the server, from ConfigSyncPacket on the client.
        HashSet<string> beamSkipWoods = new HashSet<string>();
        Dictionary<string, string> productRemap = new Dictionary<string, string>();

        // Server only: each player's current hold, by PlayerUID (or entity id).
        readonly Dictionary<string, Hold> holds = new Dictionary<string, Hold>();

        public ImmersiveWoodworkingConfig Config { get; private set; } = new ImmersiveWoodworkingConfig();

        /// <summary>Raised on the client after a config from the server has been applied.</summary>
        public event Action ClientConfigApplied;

        public BarkDropTable BarkDrops { get; private set; } = BarkDropTable.Empty;

        internal BarkHeat BarkHeat { get; } = new BarkHeat();

        /// <summary>Wood species → domain of its <c>log-placed-&lt;wood&gt;-*</c> block.</summary>
        public IReadOnlyDictionary<string, string> WoodDomains { get { IndexWoods(); return woodDomains; } }

        /// <summary>The same pairs as <see cref="WoodDomains"/>, ordered by species.</summary>
        public IReadOnlyList<(string Wood, string WoodDomain)> WoodSpecies { get { IndexWoods(); return woodSpecies; } }

        public override void StartPre(ICoreAPI api)
        {
            this.api = api;
            // Read this early so that FeatureGate (order 0.04) finds it at AssetsLoaded. The client
            // starts from sanitized defaults until the server's config arrives.
            Config = api.Side == EnumAppSide.Server ? LoadConfig(api) : new ImmersiveWoodworkingConfig();
            if (api.Side == EnumAppSide.Client) Config.Sanitize();
        }

        public override void Start(ICoreAPI api)
        {
            api.RegisterBlockClass(nameof(BlockChoppingBlock), typeof(BlockChoppingBlock));
            api.RegisterBlockClass(nameof(BlockChoppingBlockLegacy), typeof(BlockChoppingBlockLegacy));
            api.RegisterBlockClass(nameof(BlockHalfLogSlab), typeof(BlockHalfLogSlab));
            api.RegisterBlockClass(nameof(BlockSawhorse), typeof(BlockSawhorse));
            api.RegisterBlockClass(nameof(BlockSawmill), typeof(BlockSawmill));
            api.RegisterBlockClass(nameof(BlockSawmillGhost), typeof(BlockSawmillGhost));
            api.RegisterBlockClass(nameof(BlockSawmillGhostPower), typeof(BlockSawmillGhostPower));
            api.RegisterBlockClass(nameof(BlockChopper), typeof(BlockChopper));
            api.RegisterBlockClass(nameof(BlockChopperGhost), typeof(BlockChopperGhost));
            api.RegisterBlockClass(nameof(BlockChopperGhostPower), typeof(BlockChopperGhostPower));
            api.RegisterBlockClass(nameof(BlockTarPot), typeof(BlockTarPot));
            api.RegisterBlockClass(nameof(BlockPerforatedPot), typeof(BlockPerforatedPot));

            api.RegisterItemClass(nameof(ItemHalfLog), typeof(ItemHalfLog));
            api.RegisterItemClass(nameof(ItemTarPot), typeof(ItemTarPot));
            api.RegisterItemClass(nameof(ItemIwGreenBark), typeof(ItemIwGreenBark));

            api.RegisterBlockEntityClass(nameof(BlockEntityChoppingBlock), typeof(BlockEntityChoppingBlock));
            api.RegisterBlockEntityClass(nameof(BlockEntitySawhorse), typeof(BlockEntitySawhorse));
            api.RegisterBlockEntityClass(nameof(BlockEntitySawmill), typeof(BlockEntitySawmill));
            api.RegisterBlockEntityClass(nameof(BlockEntityChopper), typeof(BlockEntityChopper));
            api.RegisterBlockEntityClass(nameof(BEMultiblockSawmill), typeof(BEMultiblockSawmill));
            api.RegisterBlockEntityClass(nameof(BEMultiblockChopper), typeof(BEMultiblockChopper));

            api.RegisterBlockEntityBehaviorClass(nameof(BEBehaviorSawmillMP), typeof(BEBehaviorSawmillMP));
            api.RegisterBlockEntityBehaviorClass(nameof(BEBehaviorChopperMP), typeof(BEBehaviorChopperMP));

            api.RegisterCollectibleBehaviorClass(nameof(BehaviorSawhorseBuild), typeof(BehaviorSawhorseBuild));
            api.RegisterCollectibleBehaviorClass(nameof(CollectibleBehaviorSawMode), typeof(CollectibleBehaviorSawMode));
            api.RegisterCollectibleBehaviorClass(nameof(BehaviorTarPotOpen), typeof(BehaviorTarPotOpen));
            api.RegisterCollectibleBehaviorClass(nameof(BehaviorSneakToPlace), typeof(BehaviorSneakToPlace));
            api.RegisterCollectibleBehaviorClass(nameof(BehaviorToolsmithBenchMesh), typeof(BehaviorToolsmithBenchMesh));

            api.RegisterBlockBehaviorClass(nameof(BlockBehaviorFlotsamBreak), typeof(BlockBehaviorFlotsamBreak));

            // Under EntityBehaviorChopAnim.PropertyName(), the code the player patch uses.
            api.RegisterEntityBehaviorClass("iw-chopanim", typeof(EntityBehaviorChopAnim));

            xskills = new XSkillsCompat(api);
        }

        public override void AssetsLoaded(ICoreAPI api)
        {
            BarkDrops = BarkDropTable.Load(api, new AssetLocation(Domain, "config/barkdrops.json"));
            RegisterForestryAbilities();
            if (api.Side != EnumAppSide.Server) return;
            LoadSawProducts(api);
            // Before the recipe loaders (order 1) read the recipe files.
            DisableVanillaRecipes(api);
        }

        public override void AssetsFinalize(ICoreAPI api)
        {
            if (api.Side != EnumAppSide.Server) return;
            // The green barks' drying time; the client gets it with the item types.
            foreach (CollectibleObject obj in api.World.Collectibles)
            {
                if (obj is not ItemIwGreenBark || obj.TransitionableProps == null) continue;
                foreach (TransitionableProperties props in obj.TransitionableProps)
                {
                    if (props.Type == EnumTransitionType.Dry) props.TransitionHours = NatFloat.createUniform(Config.BarkDryHours, 0f);
                }
            }
        }

        public override void StartServerSide(ICoreServerAPI sapi)
        {
            IServerNetworkChannel channel = sapi.Network.RegisterChannel(ChannelName).RegisterMessageType<ConfigSyncPacket>();
            sapi.Event.PlayerJoin += player =>
            {
                // A hold cannot have begun before the player joined.
                holds[player.PlayerUID] = new Hold { LastSeenMs = sapi.World.ElapsedMilliseconds, LastClient = float.MaxValue };
                channel.SendPacket(new ConfigSyncPacket
                {
                    Json = JsonConvert.SerializeObject(Config),
                    BeamSkipWoods = beamSkipWoods.ToArray(),
                    ProductRemap = productRemap.Select(kv => kv.Key + "=" + kv.Value).ToArray(),
                }, player);
            };
            // A container (a ground pile of drying bark) gets its inventory's position back when a
            // player places or uses it.
            sapi.Event.DidPlaceBlock += (player, oldBlockId, blockSel, stack) => ItemIwGreenBark.RestoreContainerPos(sapi.World, blockSel?.Position);
            sapi.Event.DidUseBlock += (player, blockSel) => ItemIwGreenBark.RestoreContainerPos(sapi.World, blockSel?.Position);

            if (Config.SeraphLevelingIntegration) seraph = new SeraphLevelingCompat(sapi);
        }

        public override void StartClientSide(ICoreClientAPI capi)
        {
            capi.Network.RegisterChannel(ChannelName).RegisterMessageType<ConfigSyncPacket>()
                .SetMessageHandler<ConfigSyncPacket>(OnConfigSync);
            BlockHalfLogSlab.RegisterEdgeRedraw(capi);
        }

        // ---------------------------------------------------------------- config

        static ImmersiveWoodworkingConfig LoadConfig(ICoreAPI api)
        {
            ImmersiveWoodworkingConfig config = null;
            try
            {
                config = api.LoadModConfig<ImmersiveWoodworkingConfig>(ConfigFile);
                if (config == null) api.Logger.Notification("[{0}] {1} not found; writing the defaults.", Domain, ConfigFile);
            }
            catch (Exception e)
            {
                api.Logger.Warning("[{0}] {1} could not be read, using the defaults: {2}", Domain, ConfigFile, e.Message);
            }
            config ??= new ImmersiveWoodworkingConfig();
            config.Sanitize(api.Logger);
            api.StoreModConfig(config, ConfigFile);
            return config;
        }

        void OnConfigSync(ConfigSyncPacket packet)
        {
            ImmersiveWoodworkingConfig synced;
            try { synced = JsonConvert.DeserializeObject<ImmersiveWoodworkingConfig>(packet.Json); }
            catch (Exception e)
            {
                api.Logger.Warning("[{0}] The server's config could not be read, keeping the current one: {1}", Domain, e.Message);
                return;
            }
            if (synced == null) return;
            // The [JsonIgnore] values are derived, so Sanitize rebuilds them.
            synced.Sanitize();
            Config = synced;
            beamSkipWoods = new HashSet<string>(packet.BeamSkipWoods ?? Array.Empty<string>());
            productRemap = new Dictionary<string, string>();
            foreach (string pair in packet.ProductRemap ?? Array.Empty<string>())
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) productRemap[pair.Substring(0, eq)] = pair.Substring(eq + 1);
            }
            ClientConfigApplied?.Invoke();
        }

        // ---------------------------------------------------------------- saw products

        /// <summary>
        /// The woods that make no support beams and the product codes to use in place of missing
        /// ones come from the mod's data asset config/sawproducts.json:
        /// <c>{"beamSkipWoods": [wood, ...], "productRemap": {"domain:path": "domain:path"}}</c>.
        /// </summary>
        void LoadSawProducts(ICoreAPI api)
        {
            var loc = new AssetLocation(Domain, "config/sawproducts.json");
            try
            {
                SawProducts data = api.Assets.TryGet(loc)?.ToObject<SawProducts>();
                if (data == null)
                {
                    api.Logger.Warning("[{0}] {1} not found; no wood skips beams and no product is remapped.", Domain, loc);
                    return;
                }
                beamSkipWoods = new HashSet<string>(data.BeamSkipWoods ?? Array.Empty<string>());
                productRemap = data.ProductRemap ?? new Dictionary<string, string>();
            }
            catch (Exception e)
            {
                api.Logger.Warning("[{0}] {1} could not be read; no wood skips beams and no product is remapped. {2}", Domain, loc, e.Message);
            }
        }

        /// <summary>Whether this wood makes no support beams when sawn.</summary>
        public static bool BeamSkippedWood(IWorldAccessor world, string wood)
            => wood != null && Of(world)?.beamSkipWoods.Contains(wood) == true;

        /// <summary>The full <c>domain:path</c> code that stands in for a missing product, or null.</summary>
        public static string RemappedProductCode(IWorldAccessor world, string domain, string path)
            => Of(world)?.productRemap.TryGetValue(domain + ":" + path, out string code) == true ? code : null;

        static ImmersiveWoodworkingModSystem Of(IWorldAccessor world)
            => world?.Api?.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>();

        sealed class SawProducts
        {
            public string[] BeamSkipWoods;
            public Dictionary<string, string> ProductRemap;
        }

        // ---------------------------------------------------------------- vanilla crafting switches

        /// <summary>
        /// Switches off, in memory, the recipes of the game (and of other mods) that the stations
        /// replace, the way FeatureGate switches off the mod's own files: each matching root gets
        /// "enabled": false and the asset's data is written back flagged as patched. Grid recipes that
        /// make firewood, planks, support beams or debarked logs from a log, and barrel recipes that
        /// steep logs into tannin. With KeepTraitRecipes, recipes that require a class trait stay on.
        /// </summary>
        void DisableVanillaRecipes(ICoreAPI api)
        {
            var grid = new List<string>();
            if (Config.DisableVanillaFirewoodCrafting) grid.Add("firewood");
            if (Config.DisableVanillaPlankCrafting) grid.AddRange(new[] { "plank", "supportbeam" });
            if (Config.DisableVanillaDebarkCrafting) grid.Add("debarkedlog");
            int off = SwitchOffLogRecipes(api, "recipes/grid", grid);
            if (Config.DisableVanillaLogTannin) off += SwitchOffLogRecipes(api, "recipes/barrel", new List<string> { "weaktanninportion", "strongtanninportion" });
            if (off > 0) api.Logger.Notification("[{0}] Switched off {1} vanilla log recipe(s) that the woodworking stations replace.", Domain, off);
        }

        int SwitchOffLogRecipes(ICoreAPI api, string folder, List<string> outputs)
        {
            if (outputs.Count == 0) return 0;
            int off = 0;
            foreach (IAsset asset in api.Assets.GetMany(folder))
            {
                if (asset.Location.Domain == Domain) continue;
                JToken root;
                // A file that cannot be parsed is left to the recipe loader to report.
                try { root = JToken.Parse(asset.ToText()); }
                catch (Exception) { continue; }
                int before = off;
                foreach (JToken entry in root is JArray list ? (IEnumerable<JToken>)list : new[] { root })
                {
                    if (entry is not JObject o || Field(o, "enabled") is JValue { Value: false }) continue;
                    if (Config.KeepTraitRecipes && Field(o, "requiresTrait") != null) continue;
                    if (!outputs.Contains(FirstCodePart(Field(o, "output")))) continue;
                    JToken ingredients = Field(o, "ingredients");
                    IEnumerable<JToken> each = ingredients is JObject byKey ? byKey.PropertyValues() : ingredients as JArray ?? Enumerable.Empty<JToken>();
                    if (!each.Any(i => Array.IndexOf(LogParts, FirstCodePart(i)) >= 0)) continue;
                    o["enabled"] = false;
                    off++;
                }
                if (off == before) continue;
                asset.Data = Encoding.UTF8.GetBytes(root.ToString(Formatting.None));
                asset.IsPatched = true;
            }
            return off;
        }

        static JToken Field(JObject o, string name) => o.GetValue(name, StringComparison.OrdinalIgnoreCase);

        // "game:plank-{wood}" → "plank"; null when the stack has no code.
        static string FirstCodePart(JToken stack)
        {
            string code = stack is JObject o ? (string)Field(o, "code") : null;
            if (code == null) return null;
            code = code.Substring(code.IndexOf(':') + 1);
            int dash = code.IndexOf('-');
            return dash < 0 ? code : code.Substring(0, dash);
        }

        // ---------------------------------------------------------------- woods

        void IndexWoods()
        {
            if (woodsIndexed) return;
            var domains = new Dictionary<string, string>();
            var nonCombustible = new HashSet<string>();
            IList<Block> blocks = api?.World?.Blocks;
            foreach (Block block in blocks ?? Array.Empty<Block>())
            {
                if (!CodeParts.Is(block?.Code, 0, "log") || !CodeParts.Is(block.Code, 1, "placed")) continue;
                string wood = CodeParts.At(block.Code, 2);
                if (wood == null) continue;
                // When several domains place the same species, the first block found sets its domain.
                domains.TryAdd(wood, block.Code.Domain);
                if (block.CombustibleProps == null) nonCombustible.Add(block.Code.Domain + ":" + wood);
            }
            woodDomains = domains;
            woodSpecies = domains.Select(kv => (Wood: kv.Key, WoodDomain: kv.Value)).OrderBy(p => p.Wood, StringComparer.Ordinal).ToList();
            nonCombustibleWoods = nonCombustible;
            // Kept for good only once the world has blocks, so an early read does not fix an empty list.
            woodsIndexed = blocks != null && blocks.Count > 0;
        }

        /// <summary>Whether the wood's placed log does not burn.</summary>
        public bool IsNonCombustibleWood(string wood, string domain)
        {
            IndexWoods();
            return nonCombustibleWoods.Contains(domain + ":" + wood);
        }

        // ---------------------------------------------------------------- tool factors
        // The same answer on both sides: they read only the stack and the (synced) config.

        /// <summary>Work speed by tool tier: copper (2) is 1, each tier 0.1 more or less; 1 when switched off or no tier.</summary>
        public float ToolTierSpeedFactor(ItemStack stack)
        {
            int tier = stack?.Collectible?.ToolTier ?? 0;
            return Config.ScaleWorkSpeedByToolTier && tier > 0 ? 1f + 0.1f * (tier - 2) : 1f;
        }

        /// <summary>Saw and spud speed by edge: 1 when fresh down to SharpnessSpeedFloor when worn out.</summary>
        public float SharpnessSpeedFactor(ItemStack stack)
        {
            float floor = Config.SharpnessSpeedFloor;
            return Sharpness(stack) is float sharp ? floor + (1f - floor) * sharp : 1f;
        }

        /// <summary>Axe strike by edge: ChopSharpnessCeiling when fresh down to SharpnessSpeedFloor when worn out.</summary>
        public float ChopSharpnessFactor(ItemStack stack)
        {
            float floor = Config.SharpnessSpeedFloor;
            return Sharpness(stack) is float sharp ? floor + (Config.ChopSharpnessCeiling - floor) * sharp : 1f;
        }

        /// <summary>The share of the spud's steel bonus its metal earns: 0 up to copper, 1 at steel (tier 5).</summary>
        public float MetalTierBonusFraction(ItemStack stack)
        {
            int tier = stack?.Collectible?.ToolTier ?? 0;
            return Config.BarkChanceMultSpudSteelBonus > 0f ? GameMath.Clamp((tier - 2) / 3f, 0f, 1f) : 0f;
        }

        // Remaining durability as 0..1; null for a stack without durability.
        static float? Sharpness(ItemStack stack)
        {
            int max = stack?.Collectible?.GetMaxDurability(stack) ?? 0;
            if (max <= 0) return null;
            return GameMath.Clamp(stack.Collectible.GetRemainingDurability(stack) / (float)max, 0f, 1f);
        }

        /// <summary>Seconds per chop, shortened by the xSkills swiftsaw ability.</summary>
        public float EffectiveChopSeconds(IPlayer player, float seconds)
            => TryAbility(player, Config.XSkillsSwiftsawSpeed, Swiftsaw, out float bonus)
                ? seconds / (1f + Math.Min(bonus, Config.XSkillsSwiftsawMaxChopSpeedBonus))
                : seconds;

        // ---------------------------------------------------------------- xSkills

        void RegisterForestryAbilities()
        {
            if (xskills?.Available != true) return;
            // Registered on both sides whatever the config says, so both hold the same abilities in
            // the same order; the XSkills* switches gate their effects.
            xskills.AddAbilityToForestry(Splitter, Lang.Get("immersivewoodworking:ability-splitter"), Lang.Get("immersivewoodworking:abilitydesc-splitter"), 1, 3, AbilityValues);
            xskills.AddAbilityToForestry(Sawyer, Lang.Get("immersivewoodworking:ability-sawyer"), Lang.Get("immersivewoodworking:abilitydesc-sawyer"), 3, 3, AbilityValues);
            xskills.AddAbilityToForestry(CarefulSawyer, Lang.Get("immersivewoodworking:ability-carefulsawyer"), Lang.Get("immersivewoodworking:abilitydesc-carefulsawyer"), 5, 3, AbilityValues);
            xskills.AddAbilityToForestry(Swiftsaw, Lang.Get("immersivewoodworking:ability-swiftsaw"), Lang.Get("immersivewoodworking:abilitydesc-swiftsaw"), 7, 3, AbilityValues);
        }

        // The player's value (0..1) of one of the mod's forestry abilities; false when off, absent or unlearned.
        bool TryAbility(IPlayer player, bool enabled, string code, out float value)
        {
            value = 0f;
            if (!enabled || !Config.XSkillsIntegration || xskills == null || player?.Entity == null) return false;
            object ability = xskills.FindAbility(xskills.GetForestrySkill(player.Entity), code);
            if (xskills.AbilityTier(ability) <= 0) return false;
            value = xskills.SkillDependentF(ability);
            return value > 0f;
        }

        /// <summary>Extra firewood share from a chop.</summary>
        public bool TryGetSplitterYield(IPlayer player, out float extra) => TryAbility(player, Config.XSkillsSplitterYield, Splitter, out extra);

        /// <summary>Extra board share from sawing.</summary>
        public bool TryGetSawyerYield(IPlayer player, out float extra) => TryAbility(player, Config.XSkillsSawyerYield, Sawyer, out extra);

        /// <summary>Added share of the bark chance when debarking.</summary>
        public bool TryGetCarefulSawyerBarkBonus(IPlayer player, out float bonus) => TryAbility(player, Config.XSkillsCarefulSawyer, CarefulSawyer, out bonus);

        /// <summary>Share of the saw wear saved.</summary>
        public bool TryGetCarefulSawyerSave(IPlayer player, out float save) => TryAbility(player, Config.XSkillsCarefulSawyer, CarefulSawyer, out save);

        /// <summary>Saw speed multiplier from the swiftsaw ability; 1 without it.</summary>
        public float SwiftsawSawFactor(IPlayer player)
            => TryAbility(player, Config.XSkillsSwiftsawSpeed, Swiftsaw, out float bonus)
                ? 1f + Math.Min(bonus, Config.XSkillsSwiftsawMaxSawSpeedBonus)
                : 1f;

        /// <summary>Server: forestry experience for woodworking; <paramref name="site"/> names the work in the log.</summary>
        public void GrantForestryXp(IPlayer player, float xp, string site)
        {
            if (api?.Side != EnumAppSide.Server || !Config.XSkillsIntegration || xp <= 0f || xskills == null) return;
            object skill = xskills.GetForestrySkill(player?.Entity);
            if (skill == null) return;
            xskills.AddExperience(skill, xp);
            api.Logger.VerboseDebug("[{0}] {1} +{2} forestry xp ({3}): {4}", Domain, player.PlayerName, xp, site, xskills.DescribeSkill(skill));
        }

        // ---------------------------------------------------------------- Seraph Leveling

        /// <summary>Server: credits boards the player made to Seraph Leveling's crafting traits.</summary>
        public void ReportCraftToSeraph(IPlayer player, ItemStack stack, int quantity)
        {
            if (!Config.SeraphLevelingIntegration || seraph == null || stack?.Collectible?.Code == null) return;
            if (player is IServerPlayer serverPlayer) seraph.ReportCrafted(serverPlayer, stack.Collectible.Code, quantity);
        }

        // ---------------------------------------------------------------- honest hold time

        /// <summary>
        /// On the server, the hold time the server can vouch for in place of the client's secondsUsed:
        /// the client's value, but never more than the server's own clock has run since this player's
        /// hold began. A hold begins when the client's value drops below the last one seen, or is seen
        /// near 0 after a pause; it cannot have begun before this player's previous call. On the client
        /// the value passes unchanged.
        /// </summary>
        public static float HonestHoldSeconds(IWorldAccessor world, IPlayer player, float secondsUsed)
            => Honest(world, player?.PlayerUID, secondsUsed);

        /// <inheritdoc cref="HonestHoldSeconds(IWorldAccessor, IPlayer, float)"/>
        public static float HonestHoldSeconds(IWorldAccessor world, EntityAgent entity, float secondsUsed)
            => Honest(world, entity == null ? null : entity is EntityPlayer ep ? ep.PlayerUID : "entity-" + entity.EntityId, secondsUsed);

        static float Honest(IWorldAccessor world, string key, float clientSeconds)
        {
            if (world?.Side != EnumAppSide.Server || key == null) return clientSeconds;
            ImmersiveWoodworkingModSystem system = Of(world);
            if (system == null) return clientSeconds;
            if (!(clientSeconds > 0f)) clientSeconds = 0f;   // also NaN

            long now = world.ElapsedMilliseconds;
            system.holds.TryGetValue(key, out Hold hold);
            bool begins = hold == null || clientSeconds < hold.LastClient
                || (clientSeconds <= HoldStartSeconds && now - hold.LastSeenMs > HoldStartSeconds * 1000f);
            if (begins)
            {
                // An unknown player is taken to have been seen just now.
                long notBefore = hold?.LastSeenMs ?? now;
                hold ??= system.holds[key] = new Hold();
                hold.StartMs = Math.Max(notBefore, now - (long)(clientSeconds * 1000f));
            }
            hold.LastClient = clientSeconds;
            hold.LastSeenMs = now;
            return Math.Min(clientSeconds, Math.Max(0L, now - hold.StartMs) / 1000f);
        }

        sealed class Hold
        {
            public long StartMs;      // server time the current hold began
            public long LastSeenMs;   // server time of the last call
            public float LastClient;  // the client's value at the last call
        }
    }
}
