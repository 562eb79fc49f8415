using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

public class TarTests
{
    static ItemStack Pile(World w) => ((BlockEntityGroundStorage)w.Game.Server.World_.GetBlockEntity(new BlockPos(0, 1, 0))).Inventory[0].Itemstack;
    static ItemStack Held(World w, int slot) => w.Game.PlayerOf(w.Game.Server).Hotbar[slot].Itemstack;
    static readonly string[] Bulk4 = Enumerable.Repeat("use 0 1 0 up 0.05", 4).ToArray();

    // A fired perforated pot set onto an empty fired clay pot in a pile, packed full with bark by handfuls, sealed with clay.
    [Fact]
    public void PerforatedPotOnClayPotPackedAndSealedMakesSealedTarPot()
    {
        var w = new World();
        w.Run("pile 0 1 0 game:claypot-blue-fired", "give immersivewoodworking:perforatedpot-red-fired", "give immersivewoodworking:bark-birch-dry 32",
            "give game:clay-blue", "keys shift", "use 0 1 0 up 0.05", "select 1", "keys shift ctrl");
        var output = w.Run(Bulk4.Concat(new[] { "show 0 1 0", "keys shift", "select 2", "use 0 1 0 up 0.05", "show 0 1 0" }).ToArray());
        Assert.Contains("info: Tar Rig: 100% full of birch bark", output);
        Assert.Contains("info: 1x Sealed Tar Pot", output);
        Assert.Equal("immersivewoodworking:tarpot-blue-red-sealed", Pile(w).Collectible.Code.ToString());
        Assert.True(Held(w, 1) == null && Held(w, 2) == null);
    }

    // Points per bark unit (wet 1, dry 2), a handful by the bark's bulk quantity, capped at the capacity; a full pot or a pile of
    // two takes nothing.
    [Theory]
    [InlineData("bark-birch-green", 1, 0, "shift", 1, 9, null)]
    [InlineData("bark-birch-dry", 1, 60, "shift ctrl", 64, 8, null)]
    [InlineData("bark-birch-dry", 1, 63, "shift", 64, 9, null)]
    [InlineData("bark-birch-dry", 1, 64, "shift", 64, 10, "tarpotfull: The pot is full")]
    [InlineData("bark-birch-dry", 2, 0, "shift", 0, 10, "tarpotonepot")]
    public void PackingAddsConfiguredPointsUpToCapacity(string bark, int pots, int start, string keys, int points, int left, string error)
    {
        var w = new World();
        var output = w.Run($"pile 0 1 0 immersivewoodworking:perforatedpot-blue-fired {pots} {{\"fillPoints\":{start}}}",
            $"give immersivewoodworking:{bark} 10", "keys " + keys, "use 0 1 0 up 0.05");
        Assert.Equal(points, Pile(w).Attributes.GetInt("fillPoints"));
        Assert.Equal(left, Held(w, 0).StackSize);
        if (error != null) Assert.Contains("error " + error, output); else Assert.DoesNotContain("error", output);
    }

    // The held perforated pot goes only onto one empty fired clay pot; other clay pots are refused, other piles left alone.
    [Theory]
    [InlineData("game:claypot-blue-raw", 1, "tarpotsinglepot")]
    [InlineData("game:claypot-blue-fired", 2, "tarpotonepot")]
    [InlineData("game:firewood", 1, null)]
    public void AssemblyNeedsOneEmptyFiredClayPot(string receiver, int n, string error)
    {
        var w = new World();
        var output = w.Run($"pile 0 1 0 {receiver} {n}", "give immersivewoodworking:perforatedpot-blue-fired", "keys shift", "use 0 1 0 up 0.05");
        Assert.Equal(receiver, Pile(w).Collectible.Code.ToString());
        Assert.Equal("immersivewoodworking:perforatedpot-blue-fired", Held(w, 0).Collectible.Code.ToString());
        if (error != null) Assert.Contains("error " + error, output); else Assert.DoesNotContain("error", output);
    }

    // Clay seals only a full rig: the sealed pot takes the receiver's and the perforated pot's colours and keeps a dirty receiver.
    [Theory]
    [InlineData(64, "immersivewoodworking:tarpot-red-fire-sealed", 0, null)]
    [InlineData(63, "immersivewoodworking:tarpot", 1, "tarpotnotfull")]
    public void SealingNeedsAFullRig(int fill, string code, int clayLeft, string error)
    {
        var w = new World();
        var output = w.Run("pile 0 1 0 game:dirtyclaypot-red-empty", $"give immersivewoodworking:perforatedpot-fire-fired 1 {{\"fillPoints\":{fill}}}",
            "give game:clay-blue", "keys shift", "use 0 1 0 up 0.05", "select 1", "use 0 1 0 up 0.05");
        Assert.Equal(code, Pile(w).Collectible.Code.ToString());
        Assert.True(Pile(w).Attributes.GetBool("recvDirty"));
        Assert.Equal(clayLeft, Held(w, 1)?.StackSize ?? 0);
        if (error != null) Assert.Contains("error " + error, output); else Assert.DoesNotContain("error", output);
    }

    // An empty-handed plain right-click takes the rig apart: the perforated pot back with its fill, the receiver left in the pile;
    // with ctrl held the rig stays and the player is told what it takes.
    [Theory]
    [InlineData("keys", "immersivewoodworking:perforatedpot-blue-fired", "game:claypot-fire-fired")]
    [InlineData("keys ctrl", null, "immersivewoodworking:tarpot")]
    public void EmptyHandTakesRigApart(string keys, string back, string left)
    {
        var w = new World();
        var output = w.Run("pile 0 1 0 game:claypot-fire-fired", "give immersivewoodworking:perforatedpot-blue-fired 1 {\"fillPoints\":20}",
            "keys shift", "use 0 1 0 up 0.05", keys, "use 0 1 0 up 0.05");
        Assert.Equal(back, Held(w, 0)?.Collectible.Code.ToString());
        if (back != null) Assert.Equal(20, Held(w, 0).Attributes.GetInt("fillPoints"));
        else Assert.Contains("error tarrigoccupied", output);
        Assert.Equal(left, Pile(w).Collectible.Code.ToString());
    }

    // Right-click holding a fired tar pot: TarYield tar, the dirty clay pot of its glaze and the perforated pot of its composition.
    [Fact]
    public void OpeningFiredTarPotGivesTarAndBothPots()
    {
        var w = new World();
        var output = w.Run("give immersivewoodworking:tarpot-red-fire-fired", "useheld 0.1", "inv");
        Assert.Contains("hotbar 0*: 8x immersivewoodworking:barktar", output);
        Assert.Contains("hotbar 1: 1x game:dirtyclaypot-red-empty", output);
        Assert.Contains("hotbar 2: 1x immersivewoodworking:perforatedpot-fire-fired", output);
        Assert.DoesNotContain("drop", output);
    }

    // What does not fit in a full inventory drops; tar past its stack size comes in more stacks.
    [Fact]
    public void OpenedPotOutputsDropWhenInventoryFull()
    {
        var w = new World("{ \"TarYield\": 70 }");
        var output = w.Run("give immersivewoodworking:tarpot-blue-blue-fired", "give game:stick 1600", "useheld 0.1");
        Assert.Equal(64, Held(w, 0).StackSize);
        Assert.Contains("drop 6x immersivewoodworking:barktar", output);
        Assert.Contains("drop 1x game:dirtyclaypot-blue-empty", output);
        Assert.Contains("drop 1x immersivewoodworking:perforatedpot-blue-fired", output);
    }
}
