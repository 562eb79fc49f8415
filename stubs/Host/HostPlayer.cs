// Stand-in of the game's host: a player (entity, hotbar, offhand, backpack, game mode), written for this mod.
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace Host;

public class HostPlayer : IPlayer, IPlayerInventoryManager, IWorldPlayerData
{
    public readonly HostSide Side;
    public readonly InventoryGeneric Hotbar, Backpack, Offhand;
    public int ActiveSlot;

    public HostPlayer(HostSide side, string name)
    {
        Side = side;
        PlayerUID = name;
        Hotbar = new InventoryGeneric(10, "hotbar", name, side);
        Backpack = new InventoryGeneric(16, GlobalConstants.backpackInvClassName, name, side);
        Offhand = new InventoryGeneric(1, "offhand", name, side);
        Entity = new EntityPlayer { Player = this, PlayerUID = name, Api = side, World = side.World_, Properties = new EntityProperties { Client = new EntityClientProperties() } };
        Entity.LeftHandItemSlot = Offhand[0];
        Entity.Pos.X = 0.5; Entity.Pos.Y = 1; Entity.Pos.Z = -2.5;
    }

    public string PlayerUID { get; }
    public string PlayerName => PlayerUID;
    /// <summary>
    /// This is always English here. In the game it is the language the player's client uses.
    /// </summary>
    public string LanguageCode => "en";
    public EntityPlayer Entity { get; }
    public IPlayerInventoryManager InventoryManager => this;
    public IWorldPlayerData WorldData => this;
    public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival;
    public BlockSelection CurrentBlockSelection { get; set; }

    /// <summary>
    /// Prints the error on the host's output instead of sending it to the player's client as the
    /// game does. A null message falls back to the translated code.
    /// </summary>
    public void SendIngameError(string code, string message = null, params object[] langparams) =>
        Side.Game.Print($"[server] error to {PlayerUID} {code}: {message ?? Lang.Get(code, langparams)}");
    public void TriggerFpAnimation(EnumHandInteract anim) { }

    public ItemSlot ActiveHotbarSlot => Hotbar[ActiveSlot];
    public EnumTool? ActiveTool => ActiveHotbarSlot.Itemstack?.Collectible?.Tool;
    public IInventory GetHotbarInventory() => Hotbar;
    public IInventory GetOwnInventory(string inventoryClassName) =>
        new InventoryBase[] { Hotbar, Backpack, Offhand }.FirstOrDefault(i => i.ClassName == inventoryClassName);

    // Fills stacks of the same kind first, then empty slots; the hotbar before the backpack. The given stack keeps
    // what did not fit.
    public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false)
    {
        if (itemstack == null || itemstack.StackSize <= 0) return false;
        var slots = Hotbar.Concat(Backpack).ToList();
        var source = new DummySlot(itemstack.Clone());
        foreach (var slot in slots.Where(s => !s.Empty).Concat(slots.Where(s => s.Empty)))
        {
            if (source.Empty) break;
            source.TryPutInto(Side.World_, slot, source.StackSize);
        }
        itemstack.StackSize = source.StackSize;
        return source.Empty;
    }
}

public class ServerPlayer : HostPlayer, IServerPlayer
{
    public ServerPlayer(HostSide side, string name) : base(side, name) { }
}

public class ClientPlayer : HostPlayer, IClientPlayer
{
    public ClientPlayer(HostSide side, string name) : base(side, name) { }
}
