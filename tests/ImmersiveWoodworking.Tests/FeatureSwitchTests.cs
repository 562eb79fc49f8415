/*
 * Each test builds a World from a JSON config string and then checks three things: the
 * notifications in its output, the loaded and off counts that the "recipes" command reports for
 * each file, and which collectibles end up hidden. A feature switched off must drop its own
 * recipes and patches and hide exactly its own items. Vanilla log switches must change only the
 * game recipes they name.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using ImmersiveWoodworking;
using Vintagestory.API.Common;
using Xunit;

public class FeatureSwitchTests
{
    /// <summary>
    /// Pattern for the items of the bark chain. The "(-|$)" means a code that only starts with a
    /// listed name and has more letters after it does not match.
    /// </summary>
    const string Bark = @"^immersivewoodworking:(bark|barkcrushed|barktar|barkbrew|tarpot|perforatedpot)(-|$)|^game:poultice-(bast-.*|.*-bark-medicinal)$";

    /// <summary>
    /// An item counts as hidden only if handbook.exclude is true and it has no creative tab. The
    /// nullable cast makes a missing attribute count as not hidden. The result keeps the order of
    /// World_.Collectibles.
    /// </summary>
    static string[] Hidden(World w) => w.Game.Server.World_.Collectibles
        .Where(c => (bool?)c.Attributes?.Token.SelectToken("handbook.exclude") == true && c.CreativeInventoryTabs.Length == 0).Select(c => c.Code.ToString()).ToArray();

    // Each feature switched off in the config: its recipes and patches are not loaded, its blocks and items (and
    // only those) leave the creative tabs and the handbook.
    [Theory]
    [InlineData("EnableSawmill", "1 recipe/patch entr(y/ies) in 1", "grid/sawmill_blade.json", "grid/chopper_head.json", "^immersivewoodworking:sawmill")]
    [InlineData("EnableChopper", "2 recipe/patch entr(y/ies) in 2", "smithing/chopperheadhalf.json", "grid/rope-bast.json", "^immersivewoodworking:chopper")]
    [InlineData("EnableBarkChain", "13 recipe/patch entr(y/ies) in 13", "grid/rope-bast.json", "grid/sawmill_blade.json", Bark)]
    public void SwitchedOffFeatureLosesItsRecipesPatchesAndCollectibles(string flag, string count, string offRecipe, string onRecipe, string codes)
    {
        // For example, the flag EnableSawmill gives the config { "EnableSawmill": false }.
        var w = new World("{ \"" + flag + "\": false }");
        Assert.Contains($"[server] notification: [immersivewoodworking] {flag} is off: switched off {count} asset(s).", w.Output);
        var recipes = w.Run("recipes immersivewoodworking:");
        Assert.Contains($"recipes/{offRecipe}: 0 loaded, 1 off", recipes);
        // onRecipe belongs to a different feature, so this line shows that switching off one
        // feature leaves the other features' files loaded.
        Assert.Contains($"recipes/{onRecipe}: 1 loaded, 0 off", recipes);
        // barktar has combustible properties unless the bark chain itself is off.
        Assert.Equal(flag != "EnableBarkChain", w.Game.Server.World_.Find("immersivewoodworking:barktar").CombustibleProps != null);
        var expected = w.Game.Server.World_.Collectibles.Select(c => c.Code.ToString()).Where(c => Regex.IsMatch(c, codes)).ToArray();
        // Guards against a pattern that matches nothing, which would let an empty hidden list pass
        // the check below.
        Assert.NotEmpty(expected);
        // Both arrays come from the same collection in the same order, so they can be compared
        // element by element.
        Assert.Equal(expected, Hidden(w));
    }

    [Fact]
    public void EveryFeatureOnTouchesAndLogsNothing()
    {
        var w = new World();
        Assert.DoesNotContain("is off", w.Output);
        Assert.DoesNotContain("Hid ", w.Output);
        Assert.Empty(Hidden(w));
        // With every feature on, the mod may not patch any asset of its own domain.
        Assert.DoesNotContain(w.Game.Server.Assets_.AllAssets.Values, a => a.IsPatched && a.Location.Domain == "immersivewoodworking");
    }

    // By default the game's log recipes that the stations replace are off, a class trait's recipe stays;
    // BarkDryHours sets the green barks' drying time.
    [Fact]
    public void VanillaLogRecipesSwitchedOffAndBarkDryHoursApplied()
    {
        var w = new World("{ \"BarkDryHours\": 12 }");
        // These four are the tannin, debarked log, firewood and plank lines below. Plank shows "1
        // loaded, 1 off" because the class trait's recipe is kept, and stick is left alone.
        Assert.Contains("Switched off 4 vanilla log recipe(s) that the woodworking stations replace.", w.Output);
        Assert.Equal(new[]
        {
            "recipes game:recipes/barrel/tannin.json: 0 loaded, 1 off",
            "recipes game:recipes/grid/debarkedlog.json: 0 loaded, 1 off",
            "recipes game:recipes/grid/firewood.json: 0 loaded, 1 off",
            "recipes game:recipes/grid/plank.json: 1 loaded, 1 off",
            "recipes game:recipes/grid/stick.json: 1 loaded, 0 off",
        }, w.Run("recipes game:").Split('\n', System.StringSplitOptions.TrimEntries).Where(l => l.StartsWith("recipes ")));
        // Single also makes the test fail unless each green bark has exactly one Dry transition.
        foreach (var code in new[] { "bark-birch-green", "bark-tan-green" })
            Assert.Equal(12f, w.Game.Server.World_.Find("immersivewoodworking:" + code).TransitionableProps.Single(p => p.Type == EnumTransitionType.Dry).TransitionHours.avg);
    }

    // Without KeepTraitRecipes the trait's recipe goes too; every switch left off keeps its recipes and logs nothing.
    [Theory]
    [InlineData("\"KeepTraitRecipes\": false", "grid/plank.json: 0 loaded, 2 off", 5)]
    [InlineData("\"DisableVanillaPlankCrafting\": false, \"DisableVanillaFirewoodCrafting\": false, \"DisableVanillaDebarkCrafting\": false, \"DisableVanillaLogTannin\": false", "grid/firewood.json: 1 loaded, 0 off", 0)]
    public void VanillaSwitchesEachTakeEffect(string config, string line, int off)
    {
        var w = new World("{ " + config + " }");
        Assert.Contains("recipes game:recipes/" + line, w.Run("recipes game:"));
        // When nothing is switched off, no vanilla log recipe message may appear at all.
        if (off > 0) Assert.Contains($"Switched off {off} vanilla log recipe(s)", w.Output);
        else Assert.DoesNotContain("vanilla log recipe", w.Output);
    }
}
