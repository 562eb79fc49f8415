using System.Diagnostics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ImmersiveWoodworking;

/// <summary>
/// Diagnostics for the tar kiln. Log-only and CONDITIONAL-compiled: the calls
/// compile to nothing unless IW_DEBUG is defined (DefineConstants or
/// -p:DefineConstants="IW_DEBUG"), so no production build carries them.
/// Filter: "[IW-TAR]".
/// </summary>
internal static class TarDbg
{
    public const string Tag = "[IW-TAR]";

    [Conditional("IW_DEBUG")]
    public static void Log(ICoreAPI api, string msg)
    {
#if IW_DEBUG
        api.Logger.Notification(Tag + " " + msg);
#endif
    }

    [Conditional("IW_DEBUG")]
    public static void Log(IWorldAccessor world, string msg)
    {
#if IW_DEBUG
        world.Logger.Notification(Tag + " " + msg);
#endif
    }

    public static string Describe(ItemStack stack) => "";
}
