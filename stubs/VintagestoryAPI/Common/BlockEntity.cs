// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common;

public abstract class BlockEntity
{
    public virtual void Initialize(ICoreAPI api) { }
    public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving) { }
    public virtual void ToTreeAttributes(ITreeAttribute tree) { }
    public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder sb) { }
    public virtual void OnBlockBroken(IPlayer byPlayer = null) { }
    public virtual void OnBlockPlaced(ItemStack byItemStack = null) { }
    public virtual void OnBlockRemoved() { }
    public virtual void OnBlockUnloaded() { }
    public virtual void OnStoreCollectibleMappings(Dictionary<int, AssetLocation> blockIdMapping, Dictionary<int, AssetLocation> itemIdMapping) { }
    public virtual void OnLoadCollectibleMappings(IWorldAccessor worldForResolve, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, int schematicSeed, bool resolveImports) { }
    public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;
    public virtual void OnReceivedServerPacket(int packetid, byte[] data) { }
}

public abstract class BlockEntityContainer : BlockEntity
{
    public abstract InventoryBase Inventory { get; }
    public abstract string InventoryClassName { get; }
    protected virtual void OnTick(float dt) { }
}

public interface IMultiblockOffset { }

public abstract class BlockEntityBehavior
{
    public BlockEntity Blockentity;
    protected BlockEntityBehavior(BlockEntity blockentity) { Blockentity = blockentity; }
    public virtual void Initialize(ICoreAPI api, JsonObject properties) { }
}
