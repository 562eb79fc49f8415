using System;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace ImmersiveWoodworking;

/// <summary>
/// Optional compatibility with Seraph Leveling (Reclassed) on servers.
///
/// The mod's public static hook
///   SeraphLeveling.Patches.CraftingPatches.TriggerGridCraftingResult(
///       IServerPlayer player, AssetLocation forcedResultItem, int quantityOverride)
/// is resolved by reflection, never by a hard reference. IW calls it so that boards
/// sawn on its stations count toward that mod's crafting traits.
///
/// Graceful no-op: when the mod is absent or the hook has changed shape, Available
/// stays false, one warning is logged and nothing else is affected.
/// </summary>
public sealed class SeraphLevelingCompat
{
    const string ModId = "seraphlevelingreclassed";

    readonly ICoreServerAPI api;
    readonly Action<IServerPlayer, AssetLocation, int> triggerGridCrafted;
    bool warned;

    public SeraphLevelingCompat(ICoreServerAPI api)
    {
        this.api = api;
        // With the mod disabled nothing is resolved and no warning is logged. Available is then
        // simply false.
        if (!api.ModLoader.IsModEnabled(ModId)) return;
        try
        {
            triggerGridCrafted = Resolve();
        }
        catch (Exception e)   // loader-type issues: degrade gently, never crash
        {
            WarnOnce("resolve threw " + e.GetType().Name + ": " + e.Message);
        }
        if (triggerGridCrafted != null)
        {
            api.Logger.Notification("[immersivewoodworking] Seraph Leveling found: "
                + "boards sawn on the sawhorses count toward its crafting traits.");
        }
    }

    /// <summary>True when the enabled Seraph Leveling build exposes its hook.</summary>
    public bool Available => triggerGridCrafted != null;

    Action<IServerPlayer, AssetLocation, int> Resolve()
    {
        // The type is looked up by name, so this assembly needs no compile-time reference to the
        // mod.
        Type mod = api.ModLoader.GetModSystem("SeraphLeveling.SeraphLevelingModSystem")?.GetType();
        if (mod == null) { WarnOnce("SeraphLeveling.SeraphLevelingModSystem not found"); return null; }

        // Both the parameter list and the return type must match exactly. CreateDelegate would
        // otherwise throw for the Action type.
        MethodInfo m = mod.Assembly
            .GetType("SeraphLeveling.Patches.CraftingPatches")
            ?.GetMethod("TriggerGridCraftingResult", BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(IServerPlayer), typeof(AssetLocation), typeof(int) }, null);
        if (m == null || m.ReturnType != typeof(void))
        {
            WarnOnce("CraftingPatches.TriggerGridCraftingResult(IServerPlayer, AssetLocation, int) not found (Seraph API changed?)");
            return null;
        }
        // The delegate is bound once here, so each report is a direct call with no per-call
        // reflection.
        return (Action<IServerPlayer, AssetLocation, int>)Delegate.CreateDelegate(
            typeof(Action<IServerPlayer, AssetLocation, int>), m);
    }

    /// <summary>
    /// Credit a crafting result IW produced itself through the mod's hook. Does nothing
    /// when the hook is unavailable; a throw from the hook logs one warning.
    /// </summary>
    public void ReportCrafted(IServerPlayer player, AssetLocation code, int quantity)
    {
        if (triggerGridCrafted == null) return;
        // A failure inside the other mod must not break sawing. The board is still produced, only
        // the credit is lost.
        try { triggerGridCrafted(player, code, quantity); }
        catch (Exception e) { WarnOnce("TriggerGridCraftingResult threw " + e.GetType().Name + ": " + e.Message); }
    }

    void WarnOnce(string reason)
    {
        // Only the first problem is logged for the life of this instance. Later failures stay
        // silent, even when the reason differs.
        if (warned) return;
        warned = true;
        api.Logger.Warning("[immersivewoodworking] Seraph Leveling integration disabled/degraded: {0}. IW runs normally without it.", reason);
    }
}
