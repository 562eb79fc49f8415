// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
// Block entities keep plain state; ticks, callbacks and dirty-marking go through the api a host provides.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

public abstract class BlockEntity
{
    public ICoreAPI Api;
    public BlockPos Pos;
    public Block Block;
    public List<BlockEntityBehavior> Behaviors = new();
    protected List<long> TickHandlers = new(), CallbackHandlers = new();

    public T GetBehavior<T>() where T : class => Behaviors.OfType<T>().FirstOrDefault();

    // Sets the api (and the block at Pos when none is set yet), then initialises the behaviours.
    public virtual void Initialize(ICoreAPI api)
    {
        Api = api;
        if (Block == null && Pos != null) Block = api.World.BlockAccessor.GetBlock(Pos);
        // Each behaviour gets null properties here, unlike the game, which hands it the JSON
        // properties given for it in the block's definition.
        foreach (var b in Behaviors) b.Initialize(api, null);
    }

    public virtual void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null)
    {
        if (Api == null) return;
        Api.World.BlockAccessor.MarkBlockEntityDirty(Pos);
        if (redrawOnClient) Api.World.BlockAccessor.MarkBlockDirty(Pos);
    }

    public virtual long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
    {
        long id = Api.Event.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
        TickHandlers.Add(id);
        return id;
    }
    public virtual long RegisterDelayedCallback(Action<float> onDelayedCallbackTick, int millisecondInterval)
    {
        long id = Api.Event.RegisterCallback(onDelayedCallbackTick, millisecondInterval);
        CallbackHandlers.Add(id);
        return id;
    }
    // Listeners registered through this block entity end with it.
    void UnregisterAll()
    {
        foreach (long id in TickHandlers) Api?.Event.UnregisterGameTickListener(id);
        foreach (long id in CallbackHandlers) Api?.Event.UnregisterCallback(id);
        TickHandlers.Clear(); CallbackHandlers.Clear();
    }

    public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving) => Pos = new BlockPos(tree.GetInt("posx"), tree.GetInt("posy"), tree.GetInt("posz"));
    public virtual void ToTreeAttributes(ITreeAttribute tree)
    {
        tree.SetInt("posx", Pos.X);
        tree.SetInt("posy", Pos.Y);
        tree.SetInt("posz", Pos.Z);
    }
    public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder sb) { }
    public virtual void OnBlockBroken(IPlayer byPlayer = null) { }
    public virtual void OnBlockPlaced(ItemStack byItemStack = null) { }
    public virtual void OnBlockRemoved() => UnregisterAll();
    public virtual void OnBlockUnloaded() => UnregisterAll();
    public virtual void OnStoreCollectibleMappings(Dictionary<int, AssetLocation> blockIdMapping, Dictionary<int, AssetLocation> itemIdMapping) { }
    public virtual void OnLoadCollectibleMappings(IWorldAccessor worldForResolve, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, int schematicSeed, bool resolveImports) { }
    public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;
    public virtual void OnReceivedServerPacket(int packetid, byte[] data) { }
}

// A block entity with one inventory: saved under "inventory", placed at Pos, its transitions ticked, its contents dropped when broken.
public abstract class BlockEntityContainer : BlockEntity
{
    public abstract InventoryBase Inventory { get; }
    public abstract string InventoryClassName { get; }

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        Inventory.LateInitialize(InventoryClassName + "-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);
        Inventory.Pos = Pos;
        if (api.Side == EnumAppSide.Server) RegisterGameTickListener(OnTick, 10000);
    }

    protected virtual void OnTick(float dt)
    {
        for (int i = 0; i < Inventory.Count; i++)
        {
            ItemSlot slot = Inventory[i];
            ItemStack before = slot.Itemstack;
            slot.Itemstack?.Collectible.UpdateAndGetTransitionStates(Api.World, slot);
            // A finished transition changed what the container holds.
            if (slot.Itemstack != before) MarkDirty(true);
        }
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        base.FromTreeAttributes(tree, worldForResolving);
        if (tree.GetTreeAttribute("inventory") is ITreeAttribute inv) Inventory.FromTreeAttributes(inv);
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        var inv = new TreeAttribute();
        Inventory.ToTreeAttributes(inv);
        tree["inventory"] = inv;
    }

    public override void OnBlockBroken(IPlayer byPlayer = null)
    {
        if (Api?.Side == EnumAppSide.Server) Inventory.DropAll(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
        base.OnBlockBroken(byPlayer);
    }
}

public interface IMultiblockOffset { }

public abstract class BlockEntityBehavior
{
    public BlockEntity Blockentity;
    protected BlockEntityBehavior(BlockEntity blockentity) { Blockentity = blockentity; }
    public ICoreAPI Api => Blockentity.Api;
    public Block Block => Blockentity.Block;
    public virtual void Initialize(ICoreAPI api, JsonObject properties) { }
}
