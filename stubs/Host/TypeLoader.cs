// Part of a stand-in of the game's host, written for this mod: not the game's code.
// The class registry (names the JSON uses -> types) and the loader that builds blocks and items from the
// blocktypes/itemtypes JSON the way the game reads it: patches first, then variant groups, *ByType keys,
// {placeholders}, class, behaviours and the plain properties the stand-in's collectibles have fields for.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace Host;

/// <summary>
/// Name -> type maps, one per kind of class the JSON names. The api's Register* methods add to them; the
/// constructor registers the game's own classes that the host's JSON uses. Names are case-sensitive, as in the game.
/// </summary>
public class ClassRegistry
{
    public readonly Dictionary<string, Type> BlockClasses = new();
    public readonly Dictionary<string, Type> ItemClasses = new();
    public readonly Dictionary<string, Type> BlockEntityClasses = new();
    public readonly Dictionary<string, Type> BlockEntityBehaviorClasses = new();
    public readonly Dictionary<string, Type> CollectibleBehaviorClasses = new();
    public readonly Dictionary<string, Type> BlockBehaviorClasses = new();
    public readonly Dictionary<string, Type> EntityBehaviorClasses = new();

    public ClassRegistry()
    {
        BlockClasses["Block"] = typeof(Block);
        BlockClasses["BlockGroundStorage"] = typeof(BlockGroundStorage);
        ItemClasses["Item"] = typeof(Item);
        CollectibleBehaviorClasses["GroundStorable"] = typeof(CollectibleBehaviorGroundStorable);
        BlockBehaviorClasses["Reinforcable"] = typeof(BlockBehaviorReinforcable);
        BlockBehaviorClasses["HeatSource"] = typeof(HostBlockBehaviorHeatSource);
        BlockBehaviorClasses["HorizontalOrientable"] = typeof(HostBlockBehaviorHorizontalOrientable);
        BlockBehaviorClasses["Unplaceable"] = typeof(HostBlockBehaviorUnplaceable);
        BlockEntityClasses["GroundStorage"] = typeof(BlockEntityGroundStorage);
        BlockEntityClasses["PitKiln"] = typeof(BlockEntityPitKiln);
    }

    public void RegisterBlockClass(string name, Type type) => Add(BlockClasses, name, type, typeof(Block));
    public void RegisterItemClass(string name, Type type) => Add(ItemClasses, name, type, typeof(Item));
    public void RegisterBlockEntityClass(string name, Type type) => Add(BlockEntityClasses, name, type, typeof(BlockEntity));
    public void RegisterBlockEntityBehaviorClass(string name, Type type) => Add(BlockEntityBehaviorClasses, name, type, typeof(BlockEntityBehavior));
    public void RegisterCollectibleBehaviorClass(string name, Type type) => Add(CollectibleBehaviorClasses, name, type, typeof(CollectibleBehavior));
    public void RegisterBlockBehaviorClass(string name, Type type) => Add(BlockBehaviorClasses, name, type, typeof(BlockBehavior));
    public void RegisterEntityBehaviorClass(string name, Type type) => Add(EntityBehaviorClasses, name, type, typeof(EntityBehavior));

    static void Add(Dictionary<string, Type> map, string name, Type type, Type baseType)
    {
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("A class needs a name.", nameof(name));
        if (type == null || !baseType.IsAssignableFrom(type))
            throw new ArgumentException($"{type?.FullName ?? "null"} registered as '{name}' is not a {baseType.Name}.", nameof(type));
        map[name] = type;
    }

    public Type BlockEntityType(string name) => name != null && BlockEntityClasses.TryGetValue(name, out var t) ? t : null;
    public Type BlockEntityBehaviorType(string name) => name != null && BlockEntityBehaviorClasses.TryGetValue(name, out var t) ? t : null;
    public Type EntityBehaviorType(string name) => name != null && EntityBehaviorClasses.TryGetValue(name, out var t) ? t : null;

    /// <summary>A new block entity of the registered class, or null when the name is not registered.</summary>
    public BlockEntity CreateBlockEntity(string name)
        => BlockEntityType(name) is Type t ? (BlockEntity)Activator.CreateInstance(t) : null;

    /// <summary>A new block entity behaviour of the registered class for the block entity (its (BlockEntity)
    /// constructor), or null when the name is not registered.</summary>
    public BlockEntityBehavior CreateBlockEntityBehavior(string name, BlockEntity blockEntity)
        => BlockEntityBehaviorType(name) is Type t ? (BlockEntityBehavior)Activator.CreateInstance(t, blockEntity) : null;

    /// <summary>A new entity behaviour of the registered class for the entity (its (Entity) constructor), or null
    /// when the name is not registered.</summary>
    public EntityBehavior CreateEntityBehavior(string name, Entity entity)
        => EntityBehaviorType(name) is Type t ? (EntityBehavior)Activator.CreateInstance(t, entity) : null;
}

/// <summary>
/// Loads the block and item types of one side. Usage:
/// <code>var loader = TypeLoader.Load(assets, registry, api, out var blocks, out var items);</code>
/// then, once the world can look up collectibles, <c>loader.ResolveStacks(world)</c> (drops, transitioned stacks,
/// creative stacks). OnLoaded is not called here.
/// blocks[i].BlockId == i, blocks[0] is game:air; items carry ItemId 1.. in list order (no placeholder at index 0).
/// Patches are applied to parsed copies kept by this loader; the assets' bytes are left as they are, so loading
/// again (the other side) applies them once more to fresh copies.
/// </summary>
public sealed class TypeLoader
{
    public static readonly string[] DefaultLoadedMods = { "game", "creative", "survival", "immersivewoodworking" };

    readonly HostAssets assets;
    readonly ClassRegistry registry;
    readonly EnumAppSide side;
    readonly HashSet<string> loadedMods;
    readonly Action<string> log;
    readonly Dictionary<AssetLocation, JToken> json = new();
    readonly List<(JsonItemStack stack, string source, Action<ItemStack> onResolved)> pendingStacks = new();

    /// <summary>Every warning the load gave (also passed to the log delegate).</summary>
    public readonly List<string> Warnings = new();
    /// <summary>Patch operations applied, and those skipped (disabled, dependsOn, side) or failed.</summary>
    public int PatchesApplied, PatchesSkipped, PatchesFailed;

    TypeLoader(HostAssets assets, ClassRegistry registry, EnumAppSide side, IEnumerable<string> loadedModIds, Action<string> log)
    {
        this.assets = assets ?? throw new ArgumentNullException(nameof(assets));
        this.registry = registry ?? throw new ArgumentNullException(nameof(registry));
        this.side = side;
        loadedMods = new HashSet<string>(loadedModIds ?? DefaultLoadedMods, StringComparer.OrdinalIgnoreCase);
        this.log = log;
    }

    /// <summary>
    /// Applies every domain's patches, then builds the blocks and items of <paramref name="side"/>.
    /// <paramref name="loadedModIds"/> are the mod ids patches may depend on (default: game, creative, survival and this
    /// mod); <paramref name="log"/> receives each warning. The api is not touched (OnLoaded is the caller's step).
    /// </summary>
    public static TypeLoader Load(HostAssets assets, ClassRegistry reg, ICoreAPI api, out List<Block> blocks, out List<Item> items,
        EnumAppSide side = EnumAppSide.Server, IEnumerable<string> loadedModIds = null, Action<string> log = null)
    {
        var loader = new TypeLoader(assets, reg, side, loadedModIds, log);
        loader.ApplyPatches();
        loader.BuildAll(out blocks, out items);
        return loader;
    }

    // ------------------------------------------------------------------ JSON of assets

    static readonly JsonLoadSettings LoadSettings = new() { CommentHandling = CommentHandling.Ignore, DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Replace };

    /// <summary>Parses JSON5-ish text (comments, unquoted names, single quotes, trailing commas).</summary>
    public static JToken ParseJson(string text)
    {
        using var reader = new JsonTextReader(new System.IO.StringReader(text)) { DateParseHandling = DateParseHandling.None };
        return JToken.ReadFrom(reader, LoadSettings);
    }

    /// <summary>The asset's JSON as this loader sees it (with patches applied), or null when missing or unparsable.
    /// The token is this loader's copy: reading is fine, changing it changes what later builds see.</summary>
    public JToken PatchedJson(AssetLocation location)
    {
        if (location == null) return null;
        if (json.TryGetValue(location, out var token)) return token;
        var asset = assets.Find(location);
        if (asset == null) return null;
        try { token = ParseJson(asset.ToText()); }
        catch (Exception e) { Warn($"{location} is not valid JSON: {e.Message}"); token = null; }
        json[location.Clone()] = token;
        return token;
    }

    readonly HashSet<string> warned = new();

    // Each distinct message once: a type's problem is told once, not once per variant.
    void Warn(string message)
    {
        if (!warned.Add(message)) return;
        Warnings.Add(message);
        log?.Invoke(message);
    }

    // The type file being built, named in its warnings instead of each variant's code.
    AssetLocation currentFile;
    string currentType;
    void WarnType(string message) => Warn($"{currentFile} ({currentType}): {message}");

    // ------------------------------------------------------------------ patches

    /// <summary>Applies the patch files under every domain's patches/ folder, in domain then path order.</summary>
    void ApplyPatches()
    {
        foreach (var asset in assets.Many("patches/").Where(a => a.Location.Path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)).OrderBy(a => a.Location, AssetOrder.Instance))
        {
            JToken root;
            try { root = ParseJson(asset.ToText()); }
            catch (Exception e) { Warn($"Patch file {asset.Location} is not valid JSON: {e.Message}"); continue; }
            IEnumerable<JToken> ops = root is JArray arr ? arr : new[] { root };
            int index = 0;
            foreach (var op in ops)
            {
                if (op is JObject patch) ApplyPatch(patch, asset.Location, index);
                index++;
            }
        }
    }

    void ApplyPatch(JObject patch, AssetLocation source, int index)
    {
        string where = $"patch {index} of {source}";
        if (Prop(patch, "enabled") is JValue en && en.Type == JTokenType.Boolean && !(bool)en) { PatchesSkipped++; return; }
        if (!DependenciesMet(patch) || !SideMatches(patch)) { PatchesSkipped++; return; }
        if (Prop(patch, "condition") != null) Warn($"{where}: 'condition' is not evaluated by the host; applied unconditionally.");

        string op = ((string)Prop(patch, "op") ?? "").ToLowerInvariant();
        string path = (string)Prop(patch, "path");
        string file = (string)Prop(patch, "file");
        if (string.IsNullOrEmpty(file) || path == null) { Warn($"{where}: needs 'file' and 'path'."); PatchesFailed++; return; }

        var target = new AssetLocation(file);
        if (!target.Path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && !target.Path.Contains('*')) target.Path += ".json";
        var targets = target.Path.Contains('*')
            ? assets.Many("", target.Domain).Where(a => WildcardMatch(target.Path, a.Location.Path)).Select(a => a.Location).ToList()
            : new List<AssetLocation> { target };
        if (targets.Count == 0) { Warn($"{where}: no asset matches {target}."); PatchesFailed++; return; }

        foreach (var loc in targets)
        {
            JToken doc = PatchedJson(loc);
            if (doc == null) { Warn($"{where}: target {loc} not found."); PatchesFailed++; continue; }
            try
            {
                JToken result = JsonPatch.Apply(doc, op, path, Prop(patch, "value"), (string)Prop(patch, "frompath") ?? (string)Prop(patch, "fromPath"));
                json[loc] = result;
                PatchesApplied++;
            }
            catch (Exception e) { Warn($"{where}: {op} {path} on {loc} failed: {e.Message}"); PatchesFailed++; }
        }
    }

    bool DependenciesMet(JObject patch)
    {
        if (Prop(patch, "dependsOn") is not JArray deps) return true;
        foreach (var dep in deps.OfType<JObject>())
        {
            string modid = (string)Prop(dep, "modid");
            bool invert = Prop(dep, "invert") is JValue v && v.Type == JTokenType.Boolean && (bool)v;
            if (modid == null) continue;
            if (loadedMods.Contains(modid) == invert) return false;
        }
        return true;
    }

    bool SideMatches(JObject patch)
    {
        string s = (string)Prop(patch, "side");
        if (string.IsNullOrEmpty(s) || !Enum.TryParse<EnumAppSide>(s, true, out var want)) return true;
        return want == EnumAppSide.Universal || want == side;
    }

    // ------------------------------------------------------------------ types

    void BuildAll(out List<Block> blocks, out List<Item> items)
    {
        blocks = new List<Block>();
        items = new List<Item>();
        Block air = null;
        var blockTypes = TypeFiles("blocktypes/");
        var itemTypes = TypeFiles("itemtypes/");

        foreach (var (loc, type) in blockTypes)
            foreach (var (code, variant, resolved) in Expand(loc, type))
            {
                (currentFile, currentType) = (loc, (string)Prop(type, "code"));
                Block block = CreateBlock(loc, code, variant, resolved);
                if (block == null) continue;
                if (code.Domain == "game" && code.Path == "air" && air == null) { air = block; continue; }
                blocks.Add(block);
            }
        air ??= new Block { Code = new AssetLocation("game", "air"), Replaceable = 9999, Drops = Array.Empty<BlockDropItemStack>() };
        blocks.Insert(0, air);
        for (int i = 0; i < blocks.Count; i++) blocks[i].BlockId = i;

        foreach (var (loc, type) in itemTypes)
            foreach (var (code, variant, resolved) in Expand(loc, type))
            {
                (currentFile, currentType) = (loc, (string)Prop(type, "code"));
                Item item = CreateItem(loc, code, variant, resolved);
                if (item != null) items.Add(item);
            }
        for (int i = 0; i < items.Count; i++) items[i].ItemId = i + 1;

        WarnDuplicates(blocks, "block");
        WarnDuplicates(items, "item");
    }

    void WarnDuplicates(IEnumerable<CollectibleObject> list, string kind)
    {
        foreach (var g in list.GroupBy(c => c.Code).Where(g => g.Count() > 1))
            Warn($"{g.Count()} {kind}s have the code {g.Key}; lookups find the first.");
    }

    /// <summary>Every enabled type object in the folder: a file holds one type (or an array of them).</summary>
    List<(AssetLocation, JObject)> TypeFiles(string folder)
    {
        var list = new List<(AssetLocation, JObject)>();
        foreach (var asset in assets.Many(folder).Where(a => a.Location.Path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)).OrderBy(a => a.Location, AssetOrder.Instance))
        {
            JToken root = PatchedJson(asset.Location);
            IEnumerable<JToken> types = root is JArray arr ? arr : new[] { root };
            foreach (var t in types)
            {
                if (t is not JObject obj) continue;
                if (Prop(obj, "enabled") is JValue en && en.Type == JTokenType.Boolean && !(bool)en) continue;
                if ((string)Prop(obj, "code") == null) { Warn($"{asset.Location} has a type without a code; skipped."); continue; }
                list.Add((asset.Location, obj));
            }
        }
        return list;
    }

    /// <summary>One (code, variant, resolved JSON) per variant: the groups multiplied (or added), skipVariants and
    /// allowedVariants applied, then the *ByType keys resolved and {group} placeholders filled for that code.</summary>
    IEnumerable<(AssetLocation code, Dictionary<string, string> variant, JObject resolved)> Expand(AssetLocation file, JObject type)
    {
        string domain = file.Domain;
        string baseCode = (string)Prop(type, "code");
        var combos = new List<List<(string group, string state)>> { new() };
        if (Prop(type, "variantgroups") is JArray groups)
        {
            var added = new List<List<(string, string)>>();
            foreach (var g in groups.OfType<JObject>())
            {
                string gcode = (string)Prop(g, "code");
                var states = GroupStates(g, file);
                string combine = ((string)Prop(g, "combine") ?? "multiply").ToLowerInvariant();
                if (combine == "add")
                    foreach (var s in states) added.Add(new List<(string, string)> { (gcode, s) });
                else
                {
                    if (combine != "multiply") Warn($"{file}: variant group '{gcode}' combine '{combine}' is read as multiply.");
                    combos = combos.SelectMany(c => states.Select(s => new List<(string, string)>(c) { (gcode, s) })).ToList();
                }
            }
            if (added.Count > 0)
                combos = groups.OfType<JObject>().Any(g => ((string)Prop(g, "combine") ?? "multiply").ToLowerInvariant() != "add")
                    ? combos.Concat(added).ToList() : added;
        }

        var skip = Patterns(Prop(type, "skipVariants"));
        var allowed = Patterns(Prop(type, "allowedVariants"));
        foreach (var combo in combos)
        {
            string path = baseCode + string.Concat(combo.Select(p => "-" + p.state));
            var code = baseCode.Contains(':') ? new AssetLocation(path) : new AssetLocation(domain, path);
            if (skip.Any(p => CodeMatch(p, code, domain))) continue;
            if (allowed.Count > 0 && !allowed.Any(p => CodeMatch(p, code, domain))) continue;
            var variant = new Dictionary<string, string>();
            foreach (var (g, s) in combo) variant[g] = s;
            var resolved = (JObject)type.DeepClone();
            ResolveByType(resolved, code);
            FillPlaceholders(resolved, variant);
            yield return (code, variant, resolved);
        }
    }

    List<string> GroupStates(JObject group, AssetLocation file)
    {
        var states = new List<string>();
        if (Prop(group, "states") is JArray arr) states.AddRange(arr.Select(s => (string)s));
        var fromProps = new List<string>();
        if (Prop(group, "loadFromProperties") is JValue one) fromProps.Add((string)one);
        if (Prop(group, "loadFromPropertiesCombine") is JArray many) fromProps.AddRange(many.Select(s => (string)s));
        foreach (string p in fromProps)
        {
            var loc = new AssetLocation(p);
            loc = new AssetLocation(loc.Domain, "worldproperties/" + loc.Path + ".json");
            if (PatchedJson(loc) is JObject props && Prop(props, "variants") is JArray variants)
                states.AddRange(variants.Select(v => v is JObject o ? (string)Prop(o, "code") : (string)v).Where(s => s != null));
            else Warn($"{file}: world properties {loc} not found.");
        }
        return states.Distinct().ToList();
    }

    static List<string> Patterns(JToken token) => token is JArray a ? a.Select(t => (string)t).Where(s => s != null).ToList() : new List<string>();

    /// <summary>A code pattern ("*" wildcards, "@" regex) against a full code; a pattern without a domain takes the file's.</summary>
    static bool CodeMatch(string pattern, AssetLocation code, string defaultDomain)
    {
        int colon = pattern.IndexOf(':');
        if (colon >= 0 && !pattern.StartsWith("@"))
        {
            if (!string.Equals(pattern.Substring(0, colon), code.Domain, StringComparison.OrdinalIgnoreCase)) return false;
            pattern = pattern.Substring(colon + 1);
        }
        else if (!string.Equals(defaultDomain, code.Domain, StringComparison.OrdinalIgnoreCase)) return false;
        return WildcardMatch(pattern, code.Path);
    }

    /// <summary>"*" matches any run of characters; a leading "@" makes the rest a regular expression. Case-insensitive.</summary>
    public static bool WildcardMatch(string pattern, string text)
    {
        if (pattern == null || text == null) return false;
        if (pattern.StartsWith("@")) return Regex.IsMatch(text, "^(" + pattern.Substring(1) + ")$", RegexOptions.IgnoreCase);
        if (!pattern.Contains('*')) return string.Equals(pattern, text, StringComparison.OrdinalIgnoreCase);
        return Regex.IsMatch(text, "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    /// <summary>At any depth, "xByType": { pattern: value } becomes "x": the first value whose pattern matches the code
    /// (path, or domain:path when the pattern names a domain); no match leaves "x" out.</summary>
    static void ResolveByType(JToken token, AssetLocation code)
    {
        if (token is JObject obj)
        {
            foreach (var prop in obj.Properties().ToList())
            {
                if (prop.Name.Length > 6 && prop.Name.EndsWith("ByType", StringComparison.OrdinalIgnoreCase))
                {
                    string name = prop.Name.Substring(0, prop.Name.Length - 6);
                    prop.Remove();
                    if (prop.Value is not JObject cases) continue;
                    JProperty hit = cases.Properties().FirstOrDefault(c => c.Name.Contains(':') && !c.Name.StartsWith("@")
                        ? WildcardMatch(c.Name.Substring(c.Name.IndexOf(':') + 1), code.Path) && string.Equals(c.Name.Substring(0, c.Name.IndexOf(':')), code.Domain, StringComparison.OrdinalIgnoreCase)
                        : WildcardMatch(c.Name, code.Path));
                    if (hit == null) continue;
                    JToken value = hit.Value.DeepClone();
                    ResolveByType(value, code);
                    obj[name] = value;
                }
                else ResolveByType(prop.Value, code);
            }
        }
        else if (token is JArray arr)
            foreach (var t in arr) ResolveByType(t, code);
    }

    /// <summary>"{group}" in every string value becomes the variant's state of that group.</summary>
    static void FillPlaceholders(JToken token, Dictionary<string, string> variant)
    {
        if (variant.Count == 0) return;
        switch (token)
        {
            case JObject obj: foreach (var p in obj.Properties()) FillPlaceholders(p.Value, variant); break;
            case JArray arr: foreach (var t in arr) FillPlaceholders(t, variant); break;
            case JValue v when v.Type == JTokenType.String:
                string s = (string)v.Value;
                if (s.IndexOf('{') < 0) break;
                foreach (var kv in variant) s = s.Replace("{" + kv.Key + "}", kv.Value);
                v.Value = s;
                break;
        }
    }

    // ------------------------------------------------------------------ building one collectible

    // Keys read by hand (or not properties of the collectible); the rest map onto same-named stand-in fields.
    static readonly HashSet<string> HandledKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "code", "class", "enabled", "variantgroups", "skipVariants", "allowedVariants", "behaviors", "entityBehaviors",
        "drops", "creativeinventory", "creativeinventoryStacks", "attributes", "id", "blockId", "itemId", "variant", "tags",
        "api", "collectibleBehaviors", "blockBehaviors", "itemClass",
    };

    Block CreateBlock(AssetLocation file, AssetLocation code, Dictionary<string, string> variant, JObject json)
    {
        string cls = (string)Prop(json, "class");
        Type type = typeof(Block);
        if (cls != null && !registry.BlockClasses.TryGetValue(cls, out type)) { WarnType($"block class '{cls}' is not registered; using Block."); type = typeof(Block); }
        Block block;
        try { block = (Block)Activator.CreateInstance(type); }
        catch (Exception e) { WarnType($"cannot create {type.Name}: {e.InnerException?.Message ?? e.Message}"); return null; }
        Fill(block, file, code, variant, json);

        string entityClass = (string)Prop(json, "entityClass");
        if (entityClass != null && registry.BlockEntityType(entityClass) == null) WarnType($"block entity class '{entityClass}' is not registered.");
        if (Prop(json, "entityBehaviors") is JArray ebs) SetEntityBehaviors(block, ebs);

        if (Prop(json, "drops") is JArray drops)
        {
            var list = new List<BlockDropItemStack>();
            foreach (var d in drops.OfType<JObject>())
            {
                var js = ToObject<JsonItemStack>(d, file.Domain, code);
                if (js?.Code == null) continue;
                var drop = new BlockDropItemStack();
                if (Prop(d, "quantity") is JObject q) drop.Quantity = ToObject<NatFloat>(q, file.Domain, code) ?? NatFloat.One;
                list.Add(drop);
                pendingStacks.Add((js, $"drop of {code}", s => drop.ResolvedItemstack = s));
            }
            block.Drops = list.ToArray();
        }
        return block;
    }

    Item CreateItem(AssetLocation file, AssetLocation code, Dictionary<string, string> variant, JObject json)
    {
        string cls = (string)Prop(json, "class");
        Type type = typeof(Item);
        if (cls != null && !registry.ItemClasses.TryGetValue(cls, out type)) { WarnType($"item class '{cls}' is not registered; using Item."); type = typeof(Item); }
        Item item;
        try { item = (Item)Activator.CreateInstance(type); }
        catch (Exception e) { WarnType($"cannot create {type.Name}: {e.InnerException?.Message ?? e.Message}"); return null; }
        Fill(item, file, code, variant, json);
        return item;
    }

    void Fill(CollectibleObject obj, AssetLocation file, AssetLocation code, Dictionary<string, string> variant, JObject json)
    {
        obj.Code = code;
        obj.Variant = new RelaxedReadOnlyDictionary<string, string>(variant);
        if (Prop(json, "attributes") is JToken attrs && attrs.Type != JTokenType.Null) obj.Attributes = new JsonObject(attrs);

        // Plain properties: each remaining key onto the stand-in field or property of that name (case-insensitive).
        foreach (var prop in json.Properties())
        {
            if (HandledKeys.Contains(prop.Name)) continue;
            MemberInfo member = StandInMember(obj.GetType(), prop.Name);
            if (member == null) continue;
            Type mtype = member is FieldInfo f ? f.FieldType : ((PropertyInfo)member).PropertyType;
            object value;
            try { value = prop.Value.Type == JTokenType.Null ? null : prop.Value.ToObject(mtype, Serializer(file.Domain)); }
            catch (Exception e) { WarnType($"'{prop.Name}' could not be read as {(Nullable.GetUnderlyingType(mtype) ?? mtype).Name}: {e.Message}"); continue; }
            if (member is FieldInfo fi) fi.SetValue(obj, value); else ((PropertyInfo)member).SetValue(obj, value);
        }

        if (Prop(json, "creativeinventory") is JObject tabs)
            obj.CreativeInventoryTabs = tabs.Properties()
                .Where(t => Patterns(t.Value).Any(p => CodeMatch(p, code, file.Domain)))
                .Select(t => t.Name).ToArray();
        if (Prop(json, "creativeinventoryStacks") is JArray cstacks)
        {
            obj.CreativeInventoryStacks = ToObject<Vintagestory.API.Common.CreativeTabAndStackList[]>(cstacks, file.Domain, code);
            foreach (var list in obj.CreativeInventoryStacks ?? Array.Empty<Vintagestory.API.Common.CreativeTabAndStackList>())
                foreach (var s in list.Stacks ?? Array.Empty<JsonItemStack>())
                    pendingStacks.Add((s, $"creative stack of {code}", null));
        }
        foreach (var tp in obj.TransitionableProps ?? Array.Empty<TransitionableProperties>())
            if (tp?.TransitionedStack != null) pendingStacks.Add((tp.TransitionedStack, $"transitioned stack of {code}", null));

        if (Prop(json, "tags") is JArray tags) CollectibleTags[obj] = tags.Select(t => (string)t).Where(t => !string.IsNullOrEmpty(t)).ToArray();

        CreateBehaviors(obj, code, Prop(json, "behaviors") as JArray);
    }

    /// <summary>The "tags" names each collectible's JSON gave (the stand-in's TagSet holds ids, which a tag registry
    /// hands out: see <see cref="ApplyTags"/>).</summary>
    public readonly Dictionary<CollectibleObject, string[]> CollectibleTags = new();

    /// <summary>Sets each tagged collectible's Tags from its tag names, with the ids the given registry function
    /// gives a name.</summary>
    public void ApplyTags(Func<string, int> tagId)
    {
        foreach (var (obj, names) in CollectibleTags) obj.Tags = new TagSet(names.Select(tagId).ToArray());
    }

    // Public writable fields and properties declared by the stand-in's types (not the mod's subclasses).
    static readonly Dictionary<(Type, string), MemberInfo> memberCache = new();
    static MemberInfo StandInMember(Type type, string name)
    {
        lock (memberCache)
        {
            if (memberCache.TryGetValue((type, name.ToLowerInvariant()), out var cached)) return cached;
            Assembly standIn = typeof(CollectibleObject).Assembly;
            MemberInfo found = null;
            for (Type t = type; t != null && found == null; t = t.BaseType)
            {
                if (t.Assembly != standIn) continue;
                found = t.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(f => !f.IsInitOnly && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? (MemberInfo)t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(p => p.CanWrite && p.SetMethod.IsPublic && p.GetIndexParameters().Length == 0 && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            }
            memberCache[(type, name.ToLowerInvariant())] = found;
            return found;
        }
    }

    /// <summary>"behaviors": [{ "name", "properties" }]: a block behaviour goes into a block's BlockBehaviors and its
    /// CollectibleBehaviors, a collectible behaviour into CollectibleBehaviors only; JSON order is kept.</summary>
    void CreateBehaviors(CollectibleObject obj, AssetLocation code, JArray list)
    {
        var all = new List<CollectibleBehavior>();
        var blockOnes = new List<BlockBehavior>();
        foreach (var entry in list?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
        {
            string name = (string)Prop(entry, "name");
            if (Prop(entry, "enabled") is JValue en && en.Type == JTokenType.Boolean && !(bool)en) continue;
            JToken propsToken = Prop(entry, "properties");
            var props = new JsonObject(propsToken?.Type == JTokenType.Null ? null : propsToken);
            Type type = null;
            if (obj is Block && name != null && registry.BlockBehaviorClasses.TryGetValue(name, out var bt)) type = bt;
            else if (name != null && registry.CollectibleBehaviorClasses.TryGetValue(name, out var ct)) type = ct;
            if (type == null) { WarnType($"behaviour '{name}' is not registered{(obj is Block ? "" : " as a collectible behaviour")}; skipped."); continue; }

            CollectibleBehavior behavior;
            try { behavior = (CollectibleBehavior)Construct(type, obj); }
            catch (Exception e) { WarnType($"cannot create behaviour '{name}': {e.InnerException?.Message ?? e.Message}"); continue; }
            if (behavior == null) { WarnType($"behaviour '{name}' ({type.Name}) has no constructor taking a {obj.GetType().Name}; skipped."); continue; }
            try { Initialize(behavior, props); }
            catch (Exception e) { WarnType($"behaviour '{name}' Initialize failed: {e.InnerException?.Message ?? e.Message}"); }
            all.Add(behavior);
            if (behavior is BlockBehavior b) blockOnes.Add(b);
        }
        obj.CollectibleBehaviors = all.ToArray();
        if (obj is Block block) block.BlockBehaviors = blockOnes.ToArray();
    }

    // The constructor taking the collectible (Block for block behaviours), as the game calls it.
    static object Construct(Type type, object arg)
    {
        var ctor = type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .FirstOrDefault(c => c.GetParameters().Length == 1 && c.GetParameters()[0].ParameterType.IsInstanceOfType(arg));
        return ctor?.Invoke(new[] { arg });
    }

    // Initialize(JsonObject properties) where the stand-in declares it; ground storables get their storage props from
    // the properties, as the game's Initialize reads them.
    static void Initialize(CollectibleBehavior behavior, JsonObject properties)
    {
        var init = behavior.GetType().GetMethod("Initialize", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(JsonObject) }, null);
        if (init != null) init.Invoke(behavior, new object[] { properties });
        if (behavior is CollectibleBehaviorGroundStorable gs && gs.StorageProps == null && properties.Exists)
            gs.StorageProps = properties.Token.ToObject<GroundStorageProperties>(Serializer("game"));
    }

    /// <summary>"entityBehaviors": [{ "name", "properties" }] of a block, for its block entity: kept in the block's
    /// BlockEntityBehaviors, in JSON order.</summary>
    void SetEntityBehaviors(Block block, JArray list)
    {
        var types = new List<BlockEntityBehaviorType>();
        foreach (var e in list.OfType<JObject>())
        {
            string name = (string)Prop(e, "name");
            if (name == null) { WarnType("an entity behaviour without a name; skipped."); continue; }
            if (registry.BlockEntityBehaviorType(name) == null) WarnType($"block entity behaviour '{name}' is not registered.");
            JToken props = Prop(e, "properties");
            types.Add(new BlockEntityBehaviorType { Name = name, properties = new JsonObject(props?.Type == JTokenType.Null ? null : props) });
        }
        block.BlockEntityBehaviors = types.ToArray();
    }

    /// <summary>A new block entity of the block's entityClass (null when it has none or it is not registered), with
    /// the block's registered entity behaviours created by their (BlockEntity) constructor and added to Behaviors in
    /// JSON order. Pos and Initialize are the caller's; each behaviour's properties are in Block.BlockEntityBehaviors.</summary>
    public BlockEntity CreateBlockEntity(Block block)
    {
        var be = registry.CreateBlockEntity(block?.EntityClass);
        if (be == null) return null;
        be.Block = block;
        foreach (var t in block.BlockEntityBehaviors ?? Array.Empty<BlockEntityBehaviorType>())
            if (registry.CreateBlockEntityBehavior(t.Name, be) is BlockEntityBehavior b) be.Behaviors.Add(b);
        return be;
    }

    /// <summary>Resolves the JSON item stacks the types named (drops, transitioned stacks, creative stacks) against the
    /// world's collectibles; call once the world can look blocks and items up. Returns how many did not resolve.</summary>
    public int ResolveStacks(IWorldAccessor world)
    {
        int missing = 0;
        foreach (var (stack, source, onResolved) in pendingStacks)
        {
            bool ok;
            try { ok = stack.Resolve(world, source, false); }
            catch (Exception e) { Warn($"{source}: {e.Message}"); ok = false; }
            if (!ok) { missing++; Warn($"{source}: {stack.Type.ToString().ToLowerInvariant()} {stack.Code} not found."); }
            onResolved?.Invoke(ok ? stack.ResolvedItemstack : null);
        }
        return missing;
    }

    // ------------------------------------------------------------------ entity types

    /// <summary>The behaviours an entity type file (e.g. game:entities/humanoid/player.json, patched) gives one side:
    /// its "client"/"server" "behaviors" entries as (code, whole entry as properties).</summary>
    public List<(string code, JsonObject properties)> EntityBehaviors(AssetLocation entityFile, EnumAppSide forSide)
    {
        var result = new List<(string, JsonObject)>();
        if (PatchedJson(entityFile) is not JObject root) return result;
        string key = forSide == EnumAppSide.Client ? "client" : "server";
        if (Prop(root, key) is JObject sideObj && Prop(sideObj, "behaviors") is JArray list)
            foreach (var e in list.OfType<JObject>())
            {
                string code = (string)Prop(e, "code") ?? (string)Prop(e, "name");
                if (code != null) result.Add((code, new JsonObject(e)));
            }
        return result;
    }

    /// <summary>Creates the registered entity behaviours an entity type file lists for a side, with the (Entity)
    /// constructor; unregistered codes (the game's own behaviours) are left out.</summary>
    public List<EntityBehavior> CreateEntityBehaviors(Entity entity, AssetLocation entityFile, EnumAppSide forSide)
    {
        var list = new List<EntityBehavior>();
        foreach (var (code, props) in EntityBehaviors(entityFile, forSide))
        {
            Type t = registry.EntityBehaviorType(code);
            if (t == null) continue;
            try
            {
                if (Construct(t, entity) is EntityBehavior b) list.Add(b);
                else Warn($"{entityFile}: entity behaviour '{code}' has no constructor taking the entity.");
            }
            catch (Exception e) { Warn($"{entityFile}: cannot create entity behaviour '{code}': {e.InnerException?.Message ?? e.Message}"); }
        }
        return list;
    }

    // ------------------------------------------------------------------ JSON helpers

    /// <summary>A property by name, ignoring case (the game's JSON reading ignores case too).</summary>
    public static JToken Prop(JObject obj, string name) => obj?.GetValue(name, StringComparison.OrdinalIgnoreCase);

    T ToObject<T>(JToken token, string domain, AssetLocation forCode)
    {
        try { return token.ToObject<T>(Serializer(domain)); }
        catch (Exception e) { WarnType($"{typeof(T).Name} could not be read: {e.Message}"); return default; }
    }

    static readonly Dictionary<string, JsonSerializer> serializers = new();
    /// <summary>A serializer that reads asset locations with the given default domain (as the game does for a mod's
    /// files), JsonObjects from any token, and enums by name.</summary>
    public static JsonSerializer Serializer(string domain)
    {
        lock (serializers)
        {
            if (serializers.TryGetValue(domain, out var s)) return s;
            s = JsonSerializer.Create(new JsonSerializerSettings
            {
                Converters = { new AssetLocationConverter(domain), new JsonObjectConverter(), new Newtonsoft.Json.Converters.StringEnumConverter() },
                MissingMemberHandling = MissingMemberHandling.Ignore,
            });
            return serializers[domain] = s;
        }
    }

    sealed class AssetLocationConverter : JsonConverter<AssetLocation>
    {
        readonly string domain;
        public AssetLocationConverter(string domain) { this.domain = domain; }
        public override AssetLocation ReadJson(JsonReader reader, Type objectType, AssetLocation existing, bool hasExisting, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            string s = reader.Value?.ToString();
            if (s == null) return null;
            return s.Contains(':') ? new AssetLocation(s) : new AssetLocation(domain, s);
        }
        public override void WriteJson(JsonWriter writer, AssetLocation value, JsonSerializer serializer) => writer.WriteValue(value?.ToString());
    }

    sealed class JsonObjectConverter : JsonConverter<JsonObject>
    {
        public override JsonObject ReadJson(JsonReader reader, Type objectType, JsonObject existing, bool hasExisting, JsonSerializer serializer)
            => reader.TokenType == JsonToken.Null ? null : new JsonObject(JToken.Load(reader));
        public override void WriteJson(JsonWriter writer, JsonObject value, JsonSerializer serializer) => (value?.Token ?? JValue.CreateNull()).WriteTo(writer);
    }

    /// <summary>The game domain first, then the other domains, each by path.</summary>
    sealed class AssetOrder : IComparer<AssetLocation>
    {
        public static readonly AssetOrder Instance = new();
        public int Compare(AssetLocation a, AssetLocation b)
        {
            bool ga = a.Domain == "game", gb = b.Domain == "game";
            if (ga != gb) return ga ? -1 : 1;
            int c = string.CompareOrdinal(a.Domain, b.Domain);
            return c != 0 ? c : string.CompareOrdinal(a.Path, b.Path);
        }
    }
}

/// <summary>
/// The game's JSON patch operations on a parsed document: add, addmerge, addeach, replace, remove, move, copy.
/// Paths are JSON pointers ("/a/0/b", "~1" for "/", "~0" for "~"); "-" as the last array index appends.
/// </summary>
public static class JsonPatch
{
    /// <summary>Applies one operation and returns the (possibly new) document root.</summary>
    public static JToken Apply(JToken doc, string op, string path, JToken value, string fromPath = null)
    {
        switch (op)
        {
            case "add": return Add(doc, path, Need(value, op), merge: false);
            case "addmerge": return Add(doc, path, Need(value, op), merge: true);
            case "addeach":
                if (Need(value, op) is not JArray each) throw new InvalidOperationException("addeach needs an array value");
                foreach (var v in each) doc = Add(doc, path, v, merge: false);
                return doc;
            case "replace":
                if (Get(doc, path) == null) throw new InvalidOperationException("nothing at the path to replace");
                return Set(doc, path, Need(value, op).DeepClone(), insert: false);
            case "remove": return Remove(doc, path);
            case "move":
            {
                var v = Get(doc, fromPath) ?? throw new InvalidOperationException("nothing at frompath");
                doc = Remove(doc, fromPath);
                return Add(doc, path, v, merge: false);
            }
            case "copy":
            {
                var v = Get(doc, fromPath) ?? throw new InvalidOperationException("nothing at frompath");
                return Add(doc, path, v, merge: false);
            }
            default: throw new InvalidOperationException($"unknown op '{op}'");
        }
    }

    static JToken Need(JToken value, string op) => value ?? throw new InvalidOperationException($"{op} needs a value");

    static List<string> Parts(string path)
    {
        if (string.IsNullOrEmpty(path) || path == "/") return new List<string>();
        if (!path.StartsWith("/")) path = "/" + path;
        return path.Substring(1).Split('/').Select(p => p.Replace("~1", "/").Replace("~0", "~")).ToList();
    }

    /// <summary>The token at the path, or null.</summary>
    public static JToken Get(JToken doc, string path)
    {
        JToken cur = doc;
        foreach (var part in Parts(path))
        {
            cur = cur switch
            {
                JObject o => o.Properties().FirstOrDefault(p => p.Name == part)?.Value,
                JArray a when int.TryParse(part, out int i) && i >= 0 && i < a.Count => a[i],
                _ => null,
            };
            if (cur == null) return null;
        }
        return cur;
    }

    static JToken Parent(JToken doc, List<string> parts)
    {
        JToken cur = doc;
        for (int i = 0; i < parts.Count - 1; i++)
        {
            string part = parts[i];
            cur = cur switch
            {
                JObject o => o[part],
                JArray a when int.TryParse(part, out int n) && n >= 0 && n < a.Count => a[n],
                _ => null,
            };
            if (cur == null) throw new InvalidOperationException($"no '{string.Join("/", parts.Take(i + 1))}'");
        }
        return cur;
    }

    static JToken Add(JToken doc, string path, JToken value, bool merge)
    {
        value = value.DeepClone();
        if (merge && Get(doc, path) is JToken existing)
        {
            if (existing is JObject eo && value is JObject vo)
            {
                eo.Merge(vo, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Concat, MergeNullValueHandling = MergeNullValueHandling.Merge });
                return doc;
            }
            if (existing is JArray ea && value is JArray va)
            {
                foreach (var v in va) ea.Add(v);
                return doc;
            }
        }
        return Set(doc, path, value, insert: true);
    }

    static JToken Set(JToken doc, string path, JToken value, bool insert)
    {
        var parts = Parts(path);
        if (parts.Count == 0) return value;
        JToken parent = Parent(doc, parts);
        string last = parts[^1];
        switch (parent)
        {
            case JObject o: o[last] = value; break;
            case JArray a:
                if (last == "-") { a.Add(value); break; }
                if (!int.TryParse(last, out int i) || i < 0 || i > a.Count || (!insert && i == a.Count)) throw new InvalidOperationException($"bad array index '{last}'");
                if (insert) a.Insert(i, value); else a[i] = value;
                break;
            default: throw new InvalidOperationException("the parent is not an object or array");
        }
        return doc;
    }

    static JToken Remove(JToken doc, string path)
    {
        var parts = Parts(path);
        if (parts.Count == 0) throw new InvalidOperationException("cannot remove the root");
        JToken parent = Parent(doc, parts);
        string last = parts[^1];
        switch (parent)
        {
            case JObject o when o.ContainsKey(last): o.Remove(last); break;
            case JArray a when int.TryParse(last, out int i) && i >= 0 && i < a.Count: a.RemoveAt(i); break;
            default: throw new InvalidOperationException($"nothing at '{path}' to remove");
        }
        return doc;
    }
}
