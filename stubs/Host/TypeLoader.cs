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
        BlockClasses["BlockGroundStorage"] = typeof(BlockGroundStorage);
        CollectibleBehaviorClasses["GroundStorable"] = typeof(CollectibleBehaviorGroundStorable);
        BlockBehaviorClasses["HeatSource"] = typeof(HostBlockBehaviorHeatSource);
        BlockBehaviorClasses["HorizontalOrientable"] = typeof(HostBlockBehaviorHorizontalOrientable);
        BlockBehaviorClasses["Unplaceable"] = typeof(HostBlockBehaviorUnplaceable);
        BlockEntityClasses["GroundStorage"] = typeof(BlockEntityGroundStorage);
    }

    public void RegisterBlockClass(string name, Type type) => BlockClasses[name] = type;
    public void RegisterItemClass(string name, Type type) => ItemClasses[name] = type;
    public void RegisterBlockEntityClass(string name, Type type) => BlockEntityClasses[name] = type;
    public void RegisterBlockEntityBehaviorClass(string name, Type type) => BlockEntityBehaviorClasses[name] = type;
    public void RegisterCollectibleBehaviorClass(string name, Type type) => CollectibleBehaviorClasses[name] = type;
    public void RegisterBlockBehaviorClass(string name, Type type) => BlockBehaviorClasses[name] = type;
    public void RegisterEntityBehaviorClass(string name, Type type) => EntityBehaviorClasses[name] = type;

    public Type BlockEntityType(string name) => name != null && BlockEntityClasses.TryGetValue(name, out var t) ? t : null;
    public Type BlockEntityBehaviorType(string name) => name != null && BlockEntityBehaviorClasses.TryGetValue(name, out var t) ? t : null;
    public Type EntityBehaviorType(string name) => name != null && EntityBehaviorClasses.TryGetValue(name, out var t) ? t : null;
}

/// <summary>
/// Loads the block and item types of one side: <c>TypeLoader.Load(...)</c>, then, once the world can look up
/// collectibles, <c>ResolveStacks(world)</c>. blocks[i].BlockId == i, blocks[0] is game:air; items carry ItemId 1..
/// Patches are applied to parsed copies kept by this loader; the assets' bytes are left as they are.
/// </summary>
public sealed class TypeLoader
{
    readonly HostAssets assets;
    readonly ClassRegistry registry;
    readonly HashSet<string> loadedMods;
    readonly Action<string> log;
    readonly Dictionary<AssetLocation, JToken> json = new();
    readonly List<(JsonItemStack stack, string source, Action<ItemStack> onResolved)> pendingStacks = new();

    TypeLoader(HostAssets assets, ClassRegistry registry, IEnumerable<string> loadedModIds, Action<string> log)
    {
        this.assets = assets;
        this.registry = registry;
        loadedMods = new HashSet<string>(loadedModIds, StringComparer.OrdinalIgnoreCase);
        this.log = log;
    }

    /// <summary>Applies every patch (dependsOn checked against <paramref name="loadedModIds"/>), then builds the blocks
    /// and items; <paramref name="log"/> receives each warning.</summary>
    public static TypeLoader Load(HostAssets assets, ClassRegistry reg, out List<Block> blocks, out List<Item> items,
        IEnumerable<string> loadedModIds, Action<string> log)
    {
        var loader = new TypeLoader(assets, reg, loadedModIds, log);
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

    /// <summary>The asset's JSON as this loader sees it (patches applied; this loader's copy), or null when missing or unparsable.</summary>
    public JToken PatchedJson(AssetLocation location)
    {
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
        if (warned.Add(message)) log?.Invoke(message);
    }

    // The type file being built, named in its warnings instead of each variant's code.
    AssetLocation currentFile;
    string currentType;
    void WarnType(string message) => Warn($"{currentFile} ({currentType}): {message}");

    // ------------------------------------------------------------------ patches

    /// <summary>Applies the "add" patches under every domain's patches/ folder, in domain then path order.</summary>
    void ApplyPatches()
    {
        foreach (var asset in assets.Many("patches/").Where(a => a.Location.Path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
        {
            JToken root;
            try { root = ParseJson(asset.ToText()); }
            catch (Exception e) { Warn($"Patch file {asset.Location} is not valid JSON: {e.Message}"); continue; }
            int index = 0;
            foreach (var op in (IEnumerable<JToken>)(root as JArray) ?? new[] { root })
            {
                if (op is JObject patch) ApplyPatch(patch, $"patch {index} of {asset.Location}");
                index++;
            }
        }
    }

    void ApplyPatch(JObject patch, string where)
    {
        if (Prop(patch, "enabled") is JValue en && en.Type == JTokenType.Boolean && !(bool)en) return;
        if (Prop(patch, "dependsOn") is JArray deps && deps.OfType<JObject>().Any(d => (string)Prop(d, "modid") is string id && !loadedMods.Contains(id))) return;
        string op = (string)Prop(patch, "op"), path = (string)Prop(patch, "path"), file = (string)Prop(patch, "file");
        if (string.IsNullOrEmpty(file) || path == null) { Warn($"{where}: needs 'file' and 'path'."); return; }
        var loc = new AssetLocation(file);
        JToken doc = PatchedJson(loc);
        if (doc == null) { Warn($"{where}: target {loc} not found."); return; }
        try { JsonPatch.Add(doc, op, path, Prop(patch, "value")); }
        catch (Exception e) { Warn($"{where}: {op} {path} on {loc} failed: {e.Message}"); }
    }

    // ------------------------------------------------------------------ types

    void BuildAll(out List<Block> blocks, out List<Item> items)
    {
        blocks = new List<Block>();
        items = new List<Item>();
        Block air = null;
        foreach (var (loc, type) in TypeFiles("blocktypes/"))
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

        foreach (var (loc, type) in TypeFiles("itemtypes/"))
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

    /// <summary>Every type object in the folder: a file holds one type (or an array of them).</summary>
    List<(AssetLocation, JObject)> TypeFiles(string folder)
    {
        var list = new List<(AssetLocation, JObject)>();
        foreach (var asset in assets.Many(folder).Where(a => a.Location.Path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
        {
            JToken root = PatchedJson(asset.Location);
            foreach (var t in (IEnumerable<JToken>)(root as JArray) ?? new[] { root })
            {
                if (t is not JObject obj) continue;
                if ((string)Prop(obj, "code") == null) { Warn($"{asset.Location} has a type without a code; skipped."); continue; }
                list.Add((asset.Location, obj));
            }
        }
        return list;
    }

    /// <summary>One (code, variant, resolved JSON) per variant: the groups multiplied, skipVariants applied, then the
    /// *ByType keys resolved and {group} placeholders filled for that code.</summary>
    IEnumerable<(AssetLocation code, Dictionary<string, string> variant, JObject resolved)> Expand(AssetLocation file, JObject type)
    {
        string baseCode = (string)Prop(type, "code");
        var combos = new List<List<(string group, string state)>> { new() };
        foreach (var g in (Prop(type, "variantgroups") as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
        {
            string gcode = (string)Prop(g, "code");
            var states = GroupStates(g, file);
            combos = combos.SelectMany(c => states.Select(s => new List<(string, string)>(c) { (gcode, s) })).ToList();
        }

        var skip = Patterns(Prop(type, "skipVariants"));
        foreach (var combo in combos)
        {
            var code = new AssetLocation(file.Domain, baseCode + string.Concat(combo.Select(p => "-" + p.state)));
            if (skip.Any(p => WildcardMatch(p, code.Path))) continue;
            var variant = new Dictionary<string, string>();
            foreach (var (g, s) in combo) variant[g] = s;
            var resolved = (JObject)type.DeepClone();
            ResolveByType(resolved, code);
            FillPlaceholders(resolved, variant);
            yield return (code, variant, resolved);
        }
    }

    // A group's "states", or the variant codes of its "loadFromProperties" world properties.
    List<string> GroupStates(JObject group, AssetLocation file)
    {
        var states = new List<string>();
        if (Prop(group, "states") is JArray arr) states.AddRange(arr.Select(s => (string)s));
        if ((string)Prop(group, "loadFromProperties") is string p)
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

    /// <summary>"*" matches any run of characters. Case-insensitive.</summary>
    static bool WildcardMatch(string pattern, string text)
        => Regex.IsMatch(text, "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>Each top-level "xByType": { pattern: value } becomes "x": the first value whose pattern matches the code's
    /// path; no match leaves "x" out.</summary>
    static void ResolveByType(JObject obj, AssetLocation code)
    {
        foreach (var prop in obj.Properties().Where(p => p.Name.Length > 6 && p.Name.EndsWith("ByType", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            prop.Remove();
            if ((prop.Value as JObject)?.Properties().FirstOrDefault(c => WildcardMatch(c.Name, code.Path)) is JProperty hit)
                obj[prop.Name.Substring(0, prop.Name.Length - 6)] = hit.Value.DeepClone();
        }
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
        "code", "class", "variantgroups", "skipVariants", "behaviors", "entityBehaviors", "drops", "creativeinventory", "attributes", "tags",
    };

    Block CreateBlock(AssetLocation file, AssetLocation code, Dictionary<string, string> variant, JObject json)
    {
        var block = Instance<Block>(registry.BlockClasses, json, "block");
        if (block == null) return null;
        Fill(block, file, code, variant, json);

        string entityClass = (string)Prop(json, "entityClass");
        if (entityClass != null && registry.BlockEntityType(entityClass) == null) WarnType($"block entity class '{entityClass}' is not registered.");
        if (Prop(json, "entityBehaviors") is JArray ebs) SetEntityBehaviors(block, ebs);

        if (Prop(json, "drops") is JArray drops)
        {
            var list = new List<BlockDropItemStack>();
            foreach (var d in drops.OfType<JObject>())
            {
                var js = ToObject<JsonItemStack>(d, file.Domain);
                if (js?.Code == null) continue;
                var drop = new BlockDropItemStack();
                if (Prop(d, "quantity") is JObject q) drop.Quantity = ToObject<NatFloat>(q, file.Domain) ?? NatFloat.One;
                list.Add(drop);
                pendingStacks.Add((js, $"drop of {code}", s => drop.ResolvedItemstack = s));
            }
            block.Drops = list.ToArray();
        }
        return block;
    }

    Item CreateItem(AssetLocation file, AssetLocation code, Dictionary<string, string> variant, JObject json)
    {
        var item = Instance<Item>(registry.ItemClasses, json, "item");
        if (item != null) Fill(item, file, code, variant, json);
        return item;
    }

    // A new collectible of the type's registered class (the base class when none or unknown), or null when it cannot be made.
    T Instance<T>(Dictionary<string, Type> classes, JObject json, string kind) where T : CollectibleObject
    {
        string cls = (string)Prop(json, "class");
        Type type = typeof(T);
        if (cls != null && !classes.TryGetValue(cls, out type)) { WarnType($"{kind} class '{cls}' is not registered; using {typeof(T).Name}."); type = typeof(T); }
        try { return (T)Activator.CreateInstance(type); }
        catch (Exception e) { WarnType($"cannot create {type.Name}: {e.InnerException?.Message ?? e.Message}"); return null; }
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
            obj.CreativeInventoryTabs = tabs.Properties().Where(t => Patterns(t.Value).Any(p => WildcardMatch(p, code.Path))).Select(t => t.Name).ToArray();
        foreach (var tp in obj.TransitionableProps ?? Array.Empty<TransitionableProperties>())
            if (tp?.TransitionedStack != null) pendingStacks.Add((tp.TransitionedStack, $"transitioned stack of {code}", null));

        if (Prop(json, "tags") is JArray tags) collectibleTags[obj] = tags.Select(t => (string)t).Where(t => !string.IsNullOrEmpty(t)).ToArray();

        CreateBehaviors(obj, Prop(json, "behaviors") as JArray);
    }

    /// <summary>The "tags" names each collectible's JSON gave; <see cref="ApplyTags"/> turns them into ids.</summary>
    readonly Dictionary<CollectibleObject, string[]> collectibleTags = new();

    /// <summary>Sets each tagged collectible's Tags, with the ids the given registry function gives a name.</summary>
    public void ApplyTags(Func<string, int> tagId)
    {
        foreach (var (obj, names) in collectibleTags) obj.Tags = new TagSet(names.Select(tagId).ToArray());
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
    void CreateBehaviors(CollectibleObject obj, JArray list)
    {
        var all = new List<CollectibleBehavior>();
        foreach (var entry in list?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
        {
            string name = (string)Prop(entry, "name");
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
        }
        obj.CollectibleBehaviors = all.ToArray();
        if (obj is Block block) block.BlockBehaviors = all.OfType<BlockBehavior>().ToArray();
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

    /// <summary>Resolves the JSON item stacks the types named (drops, transitioned stacks) against the world's
    /// collectibles; call once the world can look blocks and items up.</summary>
    public void ResolveStacks(IWorldAccessor world)
    {
        foreach (var (stack, source, onResolved) in pendingStacks)
        {
            bool ok;
            try { ok = stack.Resolve(world, source, false); }
            catch (Exception e) { Warn($"{source}: {e.Message}"); ok = false; }
            if (!ok) Warn($"{source}: {stack.Type.ToString().ToLowerInvariant()} {stack.Code} not found.");
            onResolved?.Invoke(ok ? stack.ResolvedItemstack : null);
        }
    }

    // ------------------------------------------------------------------ entity types

    /// <summary>Creates the registered entity behaviours an entity type file (patched) lists under "client"/"server"
    /// "behaviors" by "code", with the (Entity) constructor; unregistered codes (the game's own) are left out.</summary>
    public List<EntityBehavior> CreateEntityBehaviors(Entity entity, AssetLocation entityFile, EnumAppSide forSide)
    {
        var list = new List<EntityBehavior>();
        if (PatchedJson(entityFile) is not JObject root
            || Prop(root, forSide == EnumAppSide.Client ? "client" : "server") is not JObject sideObj
            || Prop(sideObj, "behaviors") is not JArray entries) return list;
        foreach (var code in entries.OfType<JObject>().Select(e => (string)Prop(e, "code")))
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

    /// <summary>The shape asset (domain:shapes/....json) of the entity type's client shape, or null.</summary>
    public AssetLocation EntityShape(AssetLocation entityFile) =>
        Prop(Prop(Prop(PatchedJson(entityFile) as JObject, "client") as JObject, "shape") as JObject, "base") is JValue b
            ? new AssetLocation((string)b).WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json") : null;

    // ------------------------------------------------------------------ JSON helpers

    /// <summary>A property by name, ignoring case (the game's JSON reading ignores case too).</summary>
    public static JToken Prop(JObject obj, string name) => obj?.GetValue(name, StringComparison.OrdinalIgnoreCase);

    T ToObject<T>(JToken token, string domain)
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
}

/// <summary>The one JSON patch operation the patch files use: "add" at a path of object names, a last "-" appending
/// to an array.</summary>
public static class JsonPatch
{
    public static void Add(JToken doc, string op, string path, JToken value)
    {
        if (op != "add") throw new InvalidOperationException($"unknown op '{op}'");
        if (value == null) throw new InvalidOperationException("add needs a value");
        var parts = path.TrimStart('/').Split('/');
        JToken parent = doc;
        foreach (var part in parts[..^1]) parent = (parent as JObject)?[part] ?? throw new InvalidOperationException($"no '{part}' in '{path}'");
        value = value.DeepClone();
        if (parent is JArray a && parts[^1] == "-") a.Add(value);
        else if (parent is JObject o) o[parts[^1]] = value;
        else throw new InvalidOperationException($"cannot add at '{path}'");
    }
}
