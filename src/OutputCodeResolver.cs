using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Util;

namespace ImmersiveWoodworking;

// Turns a plank/beam template into an item or block for the wood that was sawn: "{wood}" becomes the species code,
// "{domain}" the log's domain, a bare path lands in the log's own mod (falling back to the base game), and a full id
// is used as written.
internal static class OutputCodeResolver
{
    // Kept in the Api's object cache so every machine shares it and a new world starts with a fresh one.
    private const string CacheKey = "iwOutputCodeResolveCache";

    internal static CollectibleObject Resolve(ICoreAPI api, string template, string wood, string logDomain)
    {
        if (string.IsNullOrEmpty(template)) return null;
        if (string.IsNullOrEmpty(logDomain)) logDomain = "game";

        var cache = ObjectCacheUtil.GetOrCreate(api, CacheKey, () => new Dictionary<string, CollectibleObject>());

        // Everything the result depends on is in the key, so entries never need flushing.
        string key = template + "\n" + wood + "\n" + logDomain;
        if (cache.TryGetValue(key, out var cached))
            return cached;

        CollectibleObject collectible = ResolveUncached(api.World, template, wood, logDomain);
        // Cached even when null, so a miss is not looked up again.
        cache[key] = collectible;
        return collectible;
    }

    // Builds the stack for either a block or an item.
    internal static ItemStack MakeStack(CollectibleObject collectible, int stackSize)
    {
        if (collectible is Block block)
            return new ItemStack(block, stackSize);
        // Anything that is not a Block is cast to Item; any other collectible type would throw
        // here.
        return new ItemStack((Item)collectible, stackSize);
    }

    private static CollectibleObject ResolveUncached(IWorldAccessor world, string template, string wood, string logDomain)
    {
        // A null species becomes empty, so "{wood}" is removed instead of throwing.
        string resolved = template.Replace("{wood}", wood ?? "").Replace("{domain}", logDomain);

        // A colon means the template names a domain, so no fallback is tried.
        if (resolved.IndexOf(':') >= 0)
            return At(world, new AssetLocation(resolved));

        CollectibleObject hit = At(world, new AssetLocation(logDomain, resolved));
        // When the log is already in the game domain, the fallback would only repeat the same
        // lookup.
        if (hit != null || logDomain == "game")
            return hit;

        return At(world, new AssetLocation("game", resolved));
    }

    // A template can name either an item or a block; items are tried first.
    private static CollectibleObject At(IWorldAccessor world, AssetLocation loc)
    {
        Item item = world.GetItem(loc);
        if (item != null) return item;
        return world.GetBlock(loc);
    }
}
