using System.Text.RegularExpressions;
using ImmersiveWoodworking;
using Vintagestory.API.Common;
using Xunit;

public class XSkillsTests
{
    static readonly string[] Abilities = { "splitter", "sawyer", "carefulsawyer", "swiftsaw" };

    // A chopping block with an oak log chopped into half-logs, by the player of that name.
    static World Chopped(World w, string player = "player")
    {
        w.Run("player " + player, "setblock game:rock-granite 5 0 5", "give immersivewoodworking:choppingblock 1 {\"wood\":\"oak\"}", "select 0", "use 5 0 5 up 0.05",
            "give game:axe-felling-iron", "give game:log-placed-oak-ud", "select 1", "use 5 1 5 up 0.05", "select 0", "use 5 1 5 up 1.5");
        return w;
    }

    static IPlayer Player(World w, string name = "player") => w.Game.Server.World_.PlayerByUid(name);
    static dynamic Forestry(World w, string name = "player") => ((dynamic)Player(w, name).Entity.GetBehavior("SkillSet"))?.FindSkill("forestry", false);

    // Experience for level 8 (1+2+...+7), then a tier of each of the mod's abilities.
    static void LearnAll(dynamic forestry)
    {
        forestry.AddExperience(28f, false);
        foreach (var code in Abilities) Assert.True(forestry.FindAbility(code, false).Learn());
    }

    // With xSkills loaded, the mod's forestry abilities are registered; chopping and sawing earn the config's
    // forestry XP; a tier in each ability gives the yields, savings, bark bonus and speeds the mod system computes.
    [Fact]
    public void ForestryAbilitiesEarnXpAndGiveTheirBonuses()
    {
        var w = new World(null, "xskills");
        w.Run(SeraphLevelingTests.SawALog);
        Chopped(w, "chopper");
        Assert.Equal(0.3f, (float)Forestry(w).Experience, 5);
        dynamic forestry = Forestry(w, "chopper");
        Assert.Equal(0.1f, (float)forestry.Experience);
        Assert.Equal("Careful Sawyer", (string)forestry.FindAbility("carefulsawyer", false).Ability.DisplayName);
        LearnAll(forestry);
        var mod = w.Game.Server.GetModSystem<ImmersiveWoodworkingModSystem>();
        var p = Player(w, "chopper");
        Assert.True(mod.TryGetSplitterYield(p, out float split) & mod.TryGetSawyerYield(p, out float saw)
            & mod.TryGetCarefulSawyerSave(p, out float save) & mod.TryGetCarefulSawyerBarkBonus(p, out float bark));
        Assert.All(new[] { split, saw, save, bark, mod.SwiftsawSawFactor(p) - 1f }, v => Assert.True(v > 0f));
        Assert.Equal(2f / mod.SwiftsawSawFactor(p), mod.EffectiveChopSeconds(p, 2f), 5);
        Assert.DoesNotContain("warning", w.Output);
    }

    // Without xSkills, or with XSkillsIntegration off: no XP, neutral values, nothing logged.
    [Theory]
    [InlineData("{\"XSkillsIntegration\": false}", "xskills")]
    [InlineData(null, null)]
    public void WithoutXSkillsOrSwitchedOffValuesAreNeutral(string config, string mod)
    {
        var w = Chopped(new World(config, mod == null ? new string[0] : new[] { mod }));
        dynamic forestry = Forestry(w);
        if (forestry != null)
        {
            Assert.Equal(0f, (float)forestry.Experience);
            LearnAll(forestry);
        }
        var system = w.Game.Server.GetModSystem<ImmersiveWoodworkingModSystem>();
        var p = Player(w);
        Assert.False(system.TryGetSplitterYield(p, out _) | system.TryGetSawyerYield(p, out _)
            | system.TryGetCarefulSawyerSave(p, out _) | system.TryGetCarefulSawyerBarkBonus(p, out _));
        Assert.Equal(1f, system.SwiftsawSawFactor(p));
        Assert.Equal(2f, system.EffectiveChopSeconds(p, 2f));
        Assert.DoesNotContain("warning", w.Output);
        Assert.DoesNotContain("error", w.Output);
    }

    // An xSkills whose classes lack the members the bridge calls: one warning, and the bridge stays off.
    [Fact]
    public void MissingMembersWarnOnceAndStayOff()
    {
        var w = new World();
        w.Game.LoadedModIds.Add("xskills");
        w.Game.Server.Systems.Add(new XLib.XLeveling.XLeveling());
        var compat = new XSkillsCompat(w.Game.Server);
        Assert.Null(compat.AddAbilityToForestry("splitter", "Splitter", "", 1, 3, new[] { 5, 1, 15 }));
        Assert.Null(compat.GetForestrySkill(Player(w).Entity));
        Assert.False(compat.Available);
        Assert.Single(Regex.Matches(w.Output, "warning: .*xSkills integration disabled/degraded: one or more XLib.XLeveling members not found"));
    }
}

// The changed xSkills: its classes are there, their members are not.
namespace XLib.XLeveling
{
    public class XLeveling : ModSystem { }
    public class Skill { }
    public class Ability { }
    public class Requirement { }
    public class SkillRequirement { }
    public class AbilityRequirement { }
    public class PlayerSkillSet { }
    public class PlayerSkill { }
    public class PlayerAbility { }
}
