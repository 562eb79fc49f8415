// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Util;

public delegate T CreateCachableObjectDelegate<T>();

// A per-api cache of objects by key.
public static class ObjectCacheUtil
{
    static readonly ConditionalWeakTable<ICoreAPI, Dictionary<string, object>> caches = new();
    static Dictionary<string, object> CacheOf(ICoreAPI api) => caches.GetValue(api, _ => new Dictionary<string, object>());

    public static T GetOrCreate<T>(ICoreAPI api, string key, CreateCachableObjectDelegate<T> onRequireCreate)
    {
        var cache = CacheOf(api);
        lock (cache)
        {
            if (cache.TryGetValue(key, out var found) && found is T t) return t;
        }
        T created = onRequireCreate();
        lock (cache) cache[key] = created;
        return created;
    }
    public static T TryGet<T>(ICoreAPI api, string key)
    {
        var cache = CacheOf(api);
        lock (cache) return cache.TryGetValue(key, out var found) && found is T t ? t : default;
    }
    public static void Delete(ICoreAPI api, string key)
    {
        var cache = CacheOf(api);
        lock (cache) cache.Remove(key);
    }
}

// A position is kept as three ints: key + "X", key + "Y", key + "Z".
public static class TreeAttributeUtil
{
    public static void SetBlockPos(this ITreeAttribute tree, string code, BlockPos pos)
    {
        tree.SetInt(code + "X", pos.X);
        tree.SetInt(code + "Y", pos.Y);
        tree.SetInt(code + "Z", pos.Z);
    }
    public static BlockPos GetBlockPos(this ITreeAttribute tree, string code, BlockPos defaultValue = null)
    {
        if (!tree.HasAttribute(code + "X") || !tree.HasAttribute(code + "Y") || !tree.HasAttribute(code + "Z")) return defaultValue;
        return new BlockPos(tree.GetInt(code + "X"), tree.GetInt(code + "Y"), tree.GetInt(code + "Z"));
    }
}

// "*" in the needle's path stands for any run of characters; domains must be equal. Case-insensitive.
public static class WildcardUtil
{
    public static bool Match(AssetLocation wildCard, AssetLocation input)
    {
        if (wildCard == null || input == null) return false;
        if (!string.Equals(wildCard.Domain, input.Domain, StringComparison.OrdinalIgnoreCase)) return false;
        if (!wildCard.Path.Contains('*')) return string.Equals(wildCard.Path, input.Path, StringComparison.OrdinalIgnoreCase);
        return Regex.IsMatch(input.Path, "^" + Regex.Escape(wildCard.Path).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
    }
}
