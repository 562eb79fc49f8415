using System.IO;
using ImmersiveWoodworking;
using Newtonsoft.Json;
using Xunit;

public class StartTests
{
    // The host loads the mod; the mod systems start on their sides and every class its JSON names is registered.
    [Fact]
    public void ModStartsOnBothSidesWithItsClassesRegistered()
    {
        var w = new World();
        Assert.Contains("started: FeatureGate, ImmersiveWoodworkingModSystem (server); ModSystemSurvivalHandbook, ImmersiveWoodworkingModSystem, WoodworkingHandbookInfo (client)", w.Output);
        Assert.Equal(typeof(BlockChoppingBlock), w.Game.Registry.BlockClasses["BlockChoppingBlock"]);
        Assert.Equal(typeof(BEBehaviorSawmillMP), w.Game.Registry.BlockEntityBehaviorClasses["BEBehaviorSawmillMP"]);
        Assert.Equal(typeof(EntityBehaviorChopAnim), w.Game.Registry.EntityBehaviorClasses["iw-chopanim"]);
        Assert.DoesNotContain("warning", w.Output);
        Assert.DoesNotContain("error", w.Output);
    }

    // The server reads the file, sanitizes it and writes it back; the client gets the same values by the sync packet.
    [Fact]
    public void ConfigGoesFromFileThroughServerToClient()
    {
        bool applied = false;
        var w = new World("{ \"ChopSeconds\": 9, \"FirewoodPerLog\": 6 }");
        var server = w.Game.Server.GetModSystem<ImmersiveWoodworkingModSystem>();
        var client = w.Game.Client.GetModSystem<ImmersiveWoodworkingModSystem>();
        client.ClientConfigApplied += () => applied = true;
        w.Run("player second");

        Assert.Equal(2f, server.Config.ChopSeconds);
        Assert.Equal(6, client.Config.FirewoodPerLog);
        Assert.Equal(JsonConvert.SerializeObject(server.Config), JsonConvert.SerializeObject(client.Config));
        var stored = JsonConvert.DeserializeObject<ImmersiveWoodworkingConfig>(File.ReadAllText(Path.Combine(w.DataPath, "ModConfig", "immersivewoodworking.json")));
        Assert.Equal(2f, stored.ChopSeconds);
        Assert.True(applied);
    }
}
