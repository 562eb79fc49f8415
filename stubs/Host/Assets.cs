// Part of a stand-in of the game's host, written for this mod: not the game's code.
// The host's asset manager: every file under <root>/<domain>/ is one asset keyed domain:path (path relative to the
// domain folder, with forward slashes). Assets hold raw bytes; a mod may replace an asset's data in memory and
// flag it patched, and every later reader sees the new data. Nothing is ever written back to disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Host;

/// <summary>One asset: its location, its bytes (replaceable in memory) and the file it came from.</summary>
public class HostAsset : IAsset
{
    public HostAsset(AssetLocation location, byte[] data, string origin)
    {
        Location = location;
        Data = data;
        Origin = origin;
    }

    public AssetLocation Location { get; }
    /// <summary>The raw bytes; setting them changes the asset for every later reader.</summary>
    public byte[] Data { get; set; }
    /// <summary>Set by whoever replaced Data in memory.</summary>
    public bool IsPatched { get; set; }
    /// <summary>The file on disk the asset was read from (null for assets added in memory).</summary>
    public string Origin { get; }
    public string Name => Location.Path.Substring(Location.Path.LastIndexOf('/') + 1);

    /// <summary>The bytes as UTF-8 text, without a byte-order mark.</summary>
    public string ToText()
    {
        var data = Data ?? Array.Empty<byte>();
        int skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
        return Encoding.UTF8.GetString(data, skip, data.Length - skip);
    }

    /// <summary>The JSON (comments and JSON5-ish leniency allowed) as a T; asset locations without a domain take this
    /// asset's domain, as the game reads a mod's files.</summary>
    public T ToObject<T>() => TypeLoader.ParseJson(ToText()).ToObject<T>(TypeLoader.Serializer(Location.Domain));

    /// <summary>The host draws nothing: a texture is a bitmap of no pixels.</summary>
    public IBitmap ToBitmap(ICoreClientAPI capi) => new HostBitmap();

    public override string ToString() => Location.ToString();
}

/// <summary>The bitmap a host that draws nothing hands out.</summary>
public sealed class HostBitmap : IBitmap { }

/// <summary>
/// All assets of the mod and the host's game files. Load with <see cref="FromFolders"/> (each folder holds domain
/// folders) or <see cref="LoadFolder"/>; a later folder's file replaces an earlier one at the same location.
/// </summary>
public class HostAssets : IAssetManager
{
    readonly Dictionary<AssetLocation, HostAsset> all = new();

    /// <summary>Every asset by location.</summary>
    public IReadOnlyDictionary<AssetLocation, HostAsset> AllAssets => all;

    /// <summary>Loads every file under each root's domain folders (root/&lt;domain&gt;/...).</summary>
    public static HostAssets FromFolders(params string[] roots)
    {
        var assets = new HostAssets();
        foreach (var root in roots) assets.LoadFolder(root);
        return assets;
    }

    /// <summary>Loads every file under root/&lt;domain&gt;/; returns how many. A missing root loads nothing.</summary>
    public int LoadFolder(string root)
    {
        if (!Directory.Exists(root)) return 0;
        int n = 0;
        foreach (var domainDir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
        {
            string domain = Path.GetFileName(domainDir).ToLowerInvariant();
            foreach (var file in Directory.GetFiles(domainDir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                string path = Path.GetRelativePath(domainDir, file).Replace('\\', '/');
                Add(new AssetLocation(domain, path), File.ReadAllBytes(file), Path.GetFullPath(file));
                n++;
            }
        }
        return n;
    }

    /// <summary>Adds or replaces one asset.</summary>
    public HostAsset Add(AssetLocation location, byte[] data, string origin = null)
    {
        var asset = new HostAsset(location.Clone(), data, origin);
        all[asset.Location] = asset;
        return asset;
    }

    /// <summary>A copy with its own assets (same bytes until one side replaces them): one per side, as each side of
    /// the game loads its own.</summary>
    public HostAssets Clone()
    {
        var copy = new HostAssets();
        foreach (var a in all.Values) copy.all[a.Location] = new HostAsset(a.Location, a.Data, a.Origin) { IsPatched = a.IsPatched };
        return copy;
    }

    // ---- the engine's asset interface

    public IAsset TryGet(AssetLocation location, bool loadAsset = true) => Find(location);

    public IAsset Get(AssetLocation location) => Find(location) ?? throw new FileNotFoundException("Asset not found: " + location);

    public T Get<T>(AssetLocation location) => ((HostAsset)Get(location)).ToObject<T>();

    public bool Exists(AssetLocation location) => Find(location) != null;

    /// <summary>Every asset whose path starts with the prefix, in the domain (or all domains), by domain then path.</summary>
    public List<IAsset> GetMany(string pathBegins, string domain = null, bool loadAsset = true)
        => Many(pathBegins, domain).Cast<IAsset>().ToList();

    public List<AssetLocation> GetLocations(string fullPathBeginsWith, string domain = null)
        => Many(fullPathBeginsWith, domain).Select(a => a.Location).ToList();

    // ---- host-side lookups

    /// <summary>The asset, or null.</summary>
    public HostAsset Find(AssetLocation location) => location != null && all.TryGetValue(location, out var a) ? a : null;

    /// <summary>Like GetMany, typed.</summary>
    public IEnumerable<HostAsset> Many(string pathBegins, string domain = null)
        => all.Values
            .Where(a => (domain == null || string.Equals(a.Location.Domain, domain, StringComparison.OrdinalIgnoreCase))
                && a.Location.Path.StartsWith(pathBegins ?? "", StringComparison.OrdinalIgnoreCase))
            .OrderBy(a => a.Location.Domain, StringComparer.Ordinal).ThenBy(a => a.Location.Path, StringComparer.Ordinal);
}
