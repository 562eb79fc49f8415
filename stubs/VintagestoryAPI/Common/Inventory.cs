// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common;

public class ItemStack { }
public class ItemSlot { }
public class ItemSlotSurvival : ItemSlot { }
public interface IInventory { }
public interface ISlotProvider { }

public abstract class InventoryBase : IInventory
{
    protected InventoryBase(string inventoryID, ICoreAPI api) { }
    public abstract int Count { get; }
    public abstract ItemSlot this[int slotId] { get; set; }
    protected virtual ItemSlot NewSlot(int slotId) => new ItemSlotSurvival();
    public abstract void FromTreeAttributes(ITreeAttribute tree);
    public abstract void ToTreeAttributes(ITreeAttribute tree);
    public virtual float GetSuitability(ItemSlot sourceSlot, ItemSlot targetSlot, bool isMerge) => 1f;
}

public class InventoryGeneric : InventoryBase
{
    ItemSlot[] slots;
    public InventoryGeneric(int quantitySlots, string className, string instanceId, ICoreAPI api) : base(className + "-" + instanceId, api)
    {
        slots = new ItemSlot[quantitySlots];
        for (int i = 0; i < quantitySlots; i++) slots[i] = NewSlot(i);
    }
    public override int Count => slots.Length;
    public override ItemSlot this[int slotId] { get => slots[slotId]; set => slots[slotId] = value; }
    public override void FromTreeAttributes(ITreeAttribute tree) { }
    public override void ToTreeAttributes(ITreeAttribute tree) { }
}
