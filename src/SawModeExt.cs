using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace ImmersiveWoodworking;

// Codes and translated names of the saw's cutting modes.
public static class SawModeExt
{
    /// <summary>
    /// Any value other than Planks or Beams, including undefined ones, maps to "auto".
    /// </summary>
    public static string Code(this SawMode m) => m switch
    {
        SawMode.Planks => "planks",
        SawMode.Beams => "beams",
        _ => "auto",
    };

    private static string NameKey(this SawMode m) => m switch
    {
        SawMode.Planks => "immersivewoodworking:sawmode-planks",
        SawMode.Beams => "immersivewoodworking:sawmode-beams",
        _ => "immersivewoodworking:sawmode-auto",
    };

    /// <summary>
    /// Uses the current client language.
    /// </summary>
    public static string LangName(this SawMode m) => Lang.Get(NameKey(m));

    // The mode's name in the given language.
    public static string LangName(this SawMode m, string langCode) => Lang.GetL(langCode, NameKey(m));
}
