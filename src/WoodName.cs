using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace ImmersiveWoodworking;

/// <summary>
/// Wood-agnostic UI label for wood-templated items: the template's one species
/// placeholder is filled with the translated species name.
/// </summary>
internal static class WoodName
{
    /// <summary>UI labels use the translated species name; an untranslated wood code
    /// falls back to the code with its first letter capitalized.
    /// </summary>
    public static string InTemplate(string templateKey, string wood, string woodDomain)
        => Lang.Get(templateKey, Species(wood, woodDomain));

    /// <summary>
    /// Labels always show something readable. For example, "birch" with no translation shows as
    /// "Birch".
    /// </summary>
    static string Species(string wood, string woodDomain)
        => Translated(wood, woodDomain) ?? CapitalizeFirst(wood);

    /// <summary>The translated species WORD alone (no capitalized fallback): the plain
    /// wood code when no domain has the key.</summary>
    internal static string SpeciesWord(string wood, string woodDomain)
        => Translated(wood, woodDomain) ?? wood;

    // Layered lookup of "material-<wood>" before the capitalized-code fallback:
    //   1. "material-<wood>" in the default domain;
    //   2. "<woodDomain>:material-<wood>": the domain the wood comes from;
    //   3. "immersivewoodworking:material-<wood>": this mod's own keys.
    static string Translated(string wood, string woodDomain)
        => NullIfEmpty(Lang.GetIfExists($"material-{wood}"))
           ?? NullIfEmpty(Lang.GetIfExists($"{woodDomain}:material-{wood}"))
           ?? NullIfEmpty(Lang.GetIfExists($"immersivewoodworking:material-{wood}"));

    /// <summary>
    /// An empty translation is treated as missing, so the next domain in the lookup is tried.
    /// </summary>
    static string NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;   // null = not found

    static string CapitalizeFirst(string s)
        => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
}
