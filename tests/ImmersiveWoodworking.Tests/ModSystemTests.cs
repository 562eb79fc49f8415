using Host;
using ImmersiveWoodworking;
using Vintagestory.API.Common;
using Xunit;

public class ModSystemTests
{
    // The server vouches only for the hold time its own clock has run, however much the client claims; the client's own value passes on the client.
    [Fact]
    public void HonestHoldSecondsCapsAClientClaimingMoreThanPassed()
    {
        var w = new World();
        var world = w.Game.Server.World_;
        var player = world.PlayerByUid("player");
        Assert.Equal(0f, ImmersiveWoodworkingModSystem.HonestHoldSeconds(world, player, 3f));
        w.Run("tick 0.5");
        Assert.Equal(0.5f, ImmersiveWoodworkingModSystem.HonestHoldSeconds(world, player, 3.5f), 3);
        w.Run("tick 0.5");
        Assert.Equal(1f, ImmersiveWoodworkingModSystem.HonestHoldSeconds(world, player, 4f), 3);
        Assert.Equal(4f, ImmersiveWoodworkingModSystem.HonestHoldSeconds(w.Game.Client.World_, player, 4f));
    }

    // The tool factors: neutral without a tool; a half-worn steel spud by tier and edge, or neutral with their switches off; the same on both sides.
    [Theory]
    [InlineData("{}", 1.3f, 1f, 0.75f, 0.95f)]
    [InlineData("{ \"ScaleWorkSpeedByToolTier\": false, \"BarkChanceMultSpudSteelBonus\": 0, \"SharpnessSpeedFloor\": 1, \"ChopSharpnessCeiling\": 1 }", 1f, 0f, 1f, 1f)]
    public void ToolFactorsAreNeutralWithoutAToolAndFollowTheirSwitches(string config, float tier, float metal, float sharpness, float chop)
    {
        var w = new World(config);
        foreach (var side in new HostSide[] { w.Game.Server, w.Game.Client })
        {
            var ms = side.GetModSystem<ImmersiveWoodworkingModSystem>();
            Assert.Equal((1f, 1f, 1f, 0f), (ms.ToolTierSpeedFactor(null), ms.SharpnessSpeedFactor(null), ms.ChopSharpnessFactor(null), ms.MetalTierBonusFraction(null)));
            var spud = new ItemStack(side.World_.Find("immersivewoodworking:barkspud-steel"));
            spud.Collectible.SetDurability(spud, spud.Collectible.GetMaxDurability(spud) / 2);
            Assert.Equal(tier, ms.ToolTierSpeedFactor(spud), 3);
            Assert.Equal(metal, ms.MetalTierBonusFraction(spud), 3);
            Assert.Equal(sharpness, ms.SharpnessSpeedFactor(spud), 3);
            Assert.Equal(chop, ms.ChopSharpnessFactor(spud), 3);
        }
    }
}
