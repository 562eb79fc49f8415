// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
using System;

namespace Vintagestory.API.Common;

// "domain:path"; a location without a domain is in the "game" domain. Codes compare case-insensitively.
public class AssetLocation : IEquatable<AssetLocation>
{
    const string DefaultDomain = "game";
    string domain;
    public string Domain { get => domain ?? DefaultDomain; set => domain = value; }
    public string Path;

    public AssetLocation(string domainAndPath)
    {
        int colon = domainAndPath?.IndexOf(':') ?? -1;
        if (colon < 0) { domain = DefaultDomain; Path = domainAndPath; }
        else { domain = domainAndPath.Substring(0, colon); Path = domainAndPath.Substring(colon + 1); }
    }
    public AssetLocation(string domain, string path) { this.domain = string.IsNullOrEmpty(domain) ? DefaultDomain : domain; Path = path; }

    public AssetLocation Clone() => new AssetLocation(Domain, Path);
    public AssetLocation WithPathPrefixOnce(string prefix) { if (Path == null || !Path.StartsWith(prefix, StringComparison.Ordinal)) Path = prefix + Path; return this; }
    public AssetLocation WithPathAppendixOnce(string appendix) { if (Path == null || !Path.EndsWith(appendix, StringComparison.Ordinal)) Path += appendix; return this; }
    public string ToShortString() => Domain == DefaultDomain ? Path : ToString();
    public override string ToString() => Domain + ":" + Path;
    /// <summary>
    /// This conversion is explicit in this stub, so a location must be cast to become a string,
    /// while the game's AssetLocation converts to and from string implicitly.
    /// </summary>
    public static explicit operator string(AssetLocation location) => location?.ToString();

    public bool Equals(AssetLocation other) => other != null
        && string.Equals(Domain, other.Domain, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Path, other.Path, StringComparison.OrdinalIgnoreCase);
    public override bool Equals(object obj) => obj is AssetLocation other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(Domain), Path == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Path));
}
