using System.Linq;
using System.Text.RegularExpressions;
using ImmersiveWoodworking;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Xunit;

public class SeraphLevelingTests
{
    // A sawhorse pair along z (the player stands at its end), an oak log laid on it and sawn through with a saw.
    internal static readonly string[] SawALog =
    {
        "setblock game:rock-granite 0 0 0", "setblock game:rock-granite 0 0 1", "give game:stick 4", "give game:rope 2", "select 0",
        "use 0 0 0 up 0.05", "use 0 1 0 up 0.05", "use 0 0 1 up 0.05", "use 0 1 1 up 0.05", "select 1", "use 0 1 0 up 0.05", "use 0 1 1 up 0.05",
        "give game:log-placed-oak-ud", "select 0", "use 0 1 0 up 0.05", "give game:saw-iron", "use 0 1 0 up 13", "drops",
    };

    static dynamic Seraph(World w) => w.Game.Server.GetModSystem("SeraphLeveling.SeraphLevelingModSystem");

    // With Seraph Leveling loaded, the planks sawn on a sawhorse are credited to the sawyer with their code and count.
    [Fact]
    public void BoardsSawnOnASawhorseAreCreditedToTheSawyer()
    {
        var w = new World(null, "seraphleveling");
        var output = w.Run(SawALog);
        int dropped = Regex.Matches(output, @"^drop (\d+)x game:plank-oak$", RegexOptions.Multiline).Sum(m => int.Parse(m.Groups[1].Value));
        var credits = ((System.Collections.IEnumerable)Seraph(w).Crafted).Cast<object>().Select(c => c.ToString());
        Assert.Equal(24, dropped);
        Assert.Equal(Enumerable.Repeat("(player, game:plank-oak, 6)", 4), credits);
    }

    // Without the mod, or with SeraphLevelingIntegration off, nothing is credited and nothing is logged about it.
    [Theory]
    [InlineData("{\"SeraphLevelingIntegration\": false}", "seraphleveling")]
    [InlineData(null, null)]
    public void WithoutSeraphOrSwitchedOffNothingIsCredited(string config, string mod)
    {
        var w = new World(config, mod == null ? new string[0] : new[] { mod });
        var output = w.Run(SawALog);
        Assert.Contains("drop 2x game:plank-oak", output);
        Assert.Equal(0, mod == null ? 0 : (int)Seraph(w).Crafted.Count);
        Assert.DoesNotContain("Seraph Leveling", w.Output);
        Assert.DoesNotContain("warning", w.Output);
    }

    // A Seraph Leveling whose hook has changed shape: one warning, and the bridge stays off.
    [Fact]
    public void ChangedHookWarnsOnceAndStaysOff()
    {
        var w = new World();
        w.Game.LoadedModIds.Add("seraphlevelingreclassed");
        w.Game.Server.Systems.Add(new SeraphLeveling.SeraphLevelingModSystem());
        var compat = new SeraphLevelingCompat(w.Game.Server);
        compat.ReportCrafted(w.Game.Server.World_.PlayerByUid("player") as IServerPlayer, new AssetLocation("game:plank-oak"), 2);
        Assert.False(compat.Available);
        Assert.Single(Regex.Matches(w.Output, @"warning: .*Seraph Leveling integration disabled/degraded: CraftingPatches\.TriggerGridCraftingResult"));
        Assert.False(SeraphLeveling.Patches.CraftingPatches.Called);
    }
}

// The changed Seraph Leveling: its hook returns a value.
namespace SeraphLeveling
{
    public class SeraphLevelingModSystem : ModSystem { }
}

namespace SeraphLeveling.Patches
{
    public static class CraftingPatches
    {
        public static bool Called;
        public static bool TriggerGridCraftingResult(IServerPlayer player, AssetLocation forcedResultItem, int quantityOverride) => Called = true;
    }
}
