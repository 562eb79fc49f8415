// Part of a stand-in of the game's host, written for this mod: not the game's code.
// The host's asset manager: every file under <root>/<domain>/ is one asset keyed domain:path (path relative to the
// domain folder, with forward slashes). Assets hold raw bytes; a mod may replace an asset's data in memory and
// flag it patched, and every later reader sees the new data. Nothing is ever written back to disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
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
    public byte[] Data { get; set; }
    public bool IsPatched { get; set; }
    /// <summary>The file on disk the asset was read from (null for assets added in memory).</summary>
    public string Origin { get; }

    /// <summary>The bytes as UTF-8 text, without a byte-order mark.</summary>
    public string ToText()
    {
        int skip = Data.Length >= 3 && Data[0] == 0xEF && Data[1] == 0xBB && Data[2] == 0xBF ? 3 : 0;
        return Encoding.UTF8.GetString(Data, skip, Data.Length - skip);
    }

    /// <summary>The JSON as a T; asset locations without a domain take this asset's domain.</summary>
    public T ToObject<T>() => TypeLoader.ParseJson(ToText()).ToObject<T>(TypeLoader.Serializer(Location.Domain));

    /// <summary>The host draws nothing: a texture is a bitmap of no pixels.</summary>
    public IBitmap ToBitmap(ICoreClientAPI capi) => new HostBitmap();

    public override string ToString() => Location.ToString();
}

public sealed class HostBitmap : IBitmap { }

/// <summary>All assets of the mod and the host's game files; a later folder's file replaces an earlier one at the same location.</summary>
public class HostAssets : IAssetManager
{
    readonly Dictionary<AssetLocation, HostAsset> all = new();

    public IReadOnlyDictionary<AssetLocation, HostAsset> AllAssets => all;

    /// <summary>Loads every file under each root's domain folders (root/&lt;domain&gt;/...).</summary>
    public static HostAssets FromFolders(params string[] roots)
    {
        var assets = new HostAssets();
        foreach (var root in roots)
            foreach (var domainDir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
                foreach (var file in Directory.GetFiles(domainDir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    assets.Add(new AssetLocation(Path.GetFileName(domainDir).ToLowerInvariant(), Path.GetRelativePath(domainDir, file).Replace('\\', '/')),
                        File.ReadAllBytes(file), Path.GetFullPath(file));
        return assets;
    }

    /// <summary>Adds or replaces one asset.</summary>
    public void Add(AssetLocation location, byte[] data, string origin = null)
    {
        var asset = new HostAsset(location.Clone(), data, origin);
        all[asset.Location] = asset;
    }

    public IAsset TryGet(AssetLocation location, bool loadAsset = true) => Find(location);

    public bool Exists(AssetLocation location) => Find(location) != null;

    public List<IAsset> GetMany(string pathBegins, string domain = null, bool loadAsset = true)
        => Many(pathBegins, domain).Cast<IAsset>().ToList();

    /// <summary>The asset, or null.</summary>
    public HostAsset Find(AssetLocation location) => location != null && all.TryGetValue(location, out var a) ? a : null;

    /// <summary>Every asset whose path starts with the prefix, in the domain (or all domains), by domain then path.</summary>
    public IEnumerable<HostAsset> Many(string pathBegins, string domain = null)
        => all.Values
            .Where(a => (domain == null || string.Equals(a.Location.Domain, domain, StringComparison.OrdinalIgnoreCase))
                && a.Location.Path.StartsWith(pathBegins, StringComparison.OrdinalIgnoreCase))
            .OrderBy(a => a.Location.Domain, StringComparer.Ordinal).ThenBy(a => a.Location.Path, StringComparer.Ordinal);
}
