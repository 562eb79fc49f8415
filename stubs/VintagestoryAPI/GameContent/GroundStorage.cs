// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
// Ground storage piles: an inventory of stacks laid on the ground and the storage properties taken from them.
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent;

public class GroundStorageProperties
{
    public int BulkTransferQuantity = 4;
}

public class CollectibleBehaviorGroundStorable : CollectibleBehavior
{
    public CollectibleBehaviorGroundStorable(CollectibleObject collObj) : base(collObj) { }
    public GroundStorageProperties StorageProps { get; set; }
}

public interface IHeatSource
{
    float GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos);
}

public class BlockEntityGroundStorage : BlockEntityContainer
{
    protected InventoryGeneric inventory;
    bool forceStorageProps;
    public BlockEntityGroundStorage() { inventory = new InventoryGeneric(4, null, null, null); }
    public override InventoryBase Inventory => inventory;
    public override string InventoryClassName => "groundstorage";
    public GroundStorageProperties StorageProps { get; protected set; }

    public void ForceStorageProps(GroundStorageProperties storageProps) { StorageProps = storageProps; forceStorageProps = true; }

    // Forced props stay; otherwise the props come from the ground-storable behaviour of the given or first stack.
    public virtual void DetermineStorageProperties(ItemSlot sourceSlot)
    {
        if (forceStorageProps && StorageProps != null) return;
        ItemStack stack = sourceSlot?.Itemstack ?? inventory.FirstNonEmptySlot?.Itemstack;
        StorageProps = stack?.Collectible?.GetBehavior<CollectibleBehaviorGroundStorable>()?.StorageProps;
    }

    // The slot the selection points at: the first filled slot (slot 0 of an empty pile).
    public virtual ItemSlot GetSlotAt(BlockSelection bs) => inventory.FirstNonEmptySlot ?? inventory[0];

    // A right-click on the pile goes to what the selected slot holds, when it takes contained interactions.
    public bool OnPlayerInteractStart(IPlayer player, BlockSelection bs)
        => GetSlotAt(bs) is ItemSlot slot && slot.Itemstack?.Collectible is IContainedInteractable ci && ci.OnContainedInteractStart(this, slot, player, bs);

    // The pile is drawn from the meshes of the stacks that give their own.
    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
    {
        foreach (var slot in inventory)
            if (slot.Itemstack?.Collectible is IContainedMeshSource source) mesher.AddMeshData(source.GenMesh(slot, ((ICoreClientAPI)Api).BlockTextureAtlas, Pos));
        return true;
    }

    // Each stack's own line when it gives one, else its count and name.
    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder sb)
    {
        foreach (var slot in inventory)
            if (!slot.Empty) sb.AppendLine((slot.Itemstack.Collectible as IContainedCustomName)?.GetContainedInfo(slot) ?? $"{slot.StackSize}x {slot.Itemstack.GetName()}");
    }
}

// The block of a ground pile: its interaction is the block entity's.
public class BlockGroundStorage : Block
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        => world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityGroundStorage be && be.OnPlayerInteractStart(byPlayer, blockSel);

    // The help of what the selected slot holds, where it takes contained interactions.
    public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        => world.BlockAccessor.GetBlockEntity(selection.Position) is BlockEntityGroundStorage be && be.GetSlotAt(selection) is ItemSlot slot
            && slot.Itemstack?.Collectible is IContainedInteractable ci ? ci.GetContainedInteractionHelp(be, slot, forPlayer, selection) : base.GetPlacedBlockInteractionHelp(world, selection, forPlayer);
}

public class BlockEntityPitKiln : BlockEntityGroundStorage { }
