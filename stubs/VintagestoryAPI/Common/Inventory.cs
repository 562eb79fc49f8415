// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
using System;
using System.Collections;
using System.Collections.Generic;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

public enum EnumItemClass { Block = 0, Item = 1 }

public class ItemStack
{
    public EnumItemClass Class;
    public int Id;
    public int StackSize;
    public Block Block { get; private set; }
    public Item Item { get; private set; }
    public CollectibleObject Collectible => Class == EnumItemClass.Block ? Block : Item;
    public ITreeAttribute Attributes { get; set; } = new TreeAttribute();

    ItemStack() { }
    public ItemStack(CollectibleObject collectible, int stacksize = 1)
    {
        if (collectible is Block block) { Class = EnumItemClass.Block; Block = block; }
        else { Class = EnumItemClass.Item; Item = collectible as Item; }
        Id = collectible?.Id ?? 0;
        StackSize = stacksize;
    }
    public ItemStack(Block block, int stacksize = 1) : this((CollectibleObject)block, stacksize) { }
    public ItemStack(Item item, int stacksize = 1) : this((CollectibleObject)item, stacksize) { }

    public ItemStack Clone()
    {
        var copy = GetEmptyClone();
        copy.StackSize = StackSize;
        return copy;
    }
    // Same collectible and attributes, no items.
    internal ItemStack GetEmptyClone() => new ItemStack
    {
        Class = Class, Id = Id, Block = Block, Item = Item, StackSize = 0,
        Attributes = (ITreeAttribute)(Attributes?.Clone() ?? new TreeAttribute())
    };
    // Same collectible (class and id) and equal attributes: the stacks could merge.
    internal bool SameKindAs(ItemStack other) => other != null && Class == other.Class && Id == other.Id
        && (Collectible == null || other.Collectible == null || ReferenceEquals(Collectible, other.Collectible) || Equals(Collectible.Code, other.Collectible.Code))
        && AttributeCompare.ValueEquals(Attributes ?? new TreeAttribute(), other.Attributes ?? new TreeAttribute());

    public string GetName() => Collectible?.GetHeldItemName(this);

    // Stacks read from trees are kept in memory with their collectible, so they are already resolved.
    public bool ResolveBlockOrItem(IWorldAccessor resolver) => Collectible != null;

    // Remaps the id through the old id-to-code table onto the collectible the world now has under that code.
    public bool FixMapping(Dictionary<int, AssetLocation> oldBlockMapping, Dictionary<int, AssetLocation> oldItemMapping, IWorldAccessor worldForNewMapping)
    {
        if (Class == EnumItemClass.Block)
        {
            if (!oldBlockMapping.TryGetValue(Id, out var code)) return false;
            var block = worldForNewMapping.GetBlock(code);
            if (block == null) return false;
            Block = block; Id = block.Id;
        }
        else
        {
            if (!oldItemMapping.TryGetValue(Id, out var code)) return false;
            var item = worldForNewMapping.GetItem(code);
            if (item == null) return false;
            Item = item; Id = item.Id;
        }
        return true;
    }
}

public class JsonItemStack
{
    public EnumItemClass Type;
    public AssetLocation Code;
    public int StackSize = 1;
    public JsonObject Attributes;
    public ItemStack ResolvedItemstack;

    /// <summary>
    /// This stub ignores sourceForErrorLogging and printWarningOnError, so a failed lookup only
    /// returns false and leaves ResolvedItemstack null. The engine also logs a warning that names
    /// the source when printWarningOnError is set.
    /// </summary>
    public bool Resolve(IWorldAccessor resolver, string sourceForErrorLogging, bool printWarningOnError = true)
    {
        CollectibleObject collectible = Type == EnumItemClass.Block ? resolver.GetBlock(Code) : resolver.GetItem(Code);
        if (collectible == null) { ResolvedItemstack = null; return false; }
        ResolvedItemstack = new ItemStack(collectible, StackSize);
        if (Attributes?.Token is Newtonsoft.Json.Linq.JObject obj && JsonToAttribute(obj) is TreeAttribute tree) ResolvedItemstack.Attributes = tree;
        return true;
    }

    static IAttribute JsonToAttribute(Newtonsoft.Json.Linq.JToken token)
    {
        switch (token.Type)
        {
            case Newtonsoft.Json.Linq.JTokenType.Object:
                var tree = new TreeAttribute();
                foreach (var prop in ((Newtonsoft.Json.Linq.JObject)token).Properties()) { var a = JsonToAttribute(prop.Value); if (a != null) tree[prop.Name] = a; }
                return tree;
            case Newtonsoft.Json.Linq.JTokenType.Integer:
                long l = (long)token;
                return l >= int.MinValue && l <= int.MaxValue ? new IntAttribute((int)l) : new LongAttribute(l);
            case Newtonsoft.Json.Linq.JTokenType.Float: return new DoubleAttribute((double)token);
            case Newtonsoft.Json.Linq.JTokenType.Boolean: return new BoolAttribute((bool)token);
            case Newtonsoft.Json.Linq.JTokenType.String: return new StringAttribute((string)token);
            default: return null;
        }
    }
}

public interface ISlotProvider { }

public interface IInventory
{
    int Count { get; }
    ItemSlot this[int slotId] { get; set; }
}

public class ItemSlot
{
    protected InventoryBase inventory;
    public ItemSlot(InventoryBase inventory) { this.inventory = inventory; }
    public InventoryBase Inventory => inventory;
    public virtual ItemStack Itemstack { get; set; }
    public bool Empty => Itemstack == null;
    public int StackSize => Itemstack?.StackSize ?? 0;
    public virtual int MaxSlotStackSize { get; set; } = 999999;

    public virtual ItemStack TakeOutWhole()
    {
        ItemStack taken = Itemstack;
        Itemstack = null;
        if (taken != null) inventory?.OnSlotMarkedDirty(this);
        return taken;
    }

    public virtual ItemStack TakeOut(int quantity)
    {
        if (Itemstack == null) return null;
        if (quantity >= Itemstack.StackSize) return TakeOutWhole();
        ItemStack split = Itemstack.GetEmptyClone();
        split.StackSize = quantity;
        Itemstack.StackSize -= quantity;
        return split;
    }

    // Moves up to quantity items into sinkSlot (empty, or holding the same kind of stack) within the sink's
    // slot size and the collectible's stack size; returns how many moved.
    public virtual int TryPutInto(IWorldAccessor world, ItemSlot sinkSlot, int quantity = 1)
    {
        if (sinkSlot == null || sinkSlot == this || Itemstack == null || quantity <= 0) return 0;
        ItemStack sinkStack = sinkSlot.Itemstack;
        int maxStack = Itemstack.Collectible?.MaxStackSize ?? 1;
        int room;
        if (sinkStack == null) room = Math.Min(sinkSlot.MaxSlotStackSize, maxStack);
        else if (sinkStack.SameKindAs(Itemstack)) room = Math.Min(sinkSlot.MaxSlotStackSize, maxStack) - sinkStack.StackSize;
        else return 0;
        int moved = Math.Min(Math.Min(quantity, Itemstack.StackSize), room);
        if (moved <= 0) return 0;
        ItemStack taken = TakeOut(moved);
        if (sinkStack == null) sinkSlot.Itemstack = taken;
        else sinkStack.StackSize += moved;
        MarkDirty();
        sinkSlot.MarkDirty();
        return moved;
    }

    public virtual void MarkDirty() => inventory?.OnSlotMarkedDirty(this);
}

public class ItemSlotSurvival : ItemSlot
{
    public ItemSlotSurvival(InventoryBase inventory) : base(inventory) { }
}

// A slot of no inventory, e.g. to hand a lone stack to code that takes slots.
public class DummySlot : ItemSlot
{
    public DummySlot(ItemStack stack) : base(null) { Itemstack = stack; }
}

public delegate ItemSlot GetAutoPushIntoSlotDelegate(BlockFacing atBlockFace, ItemSlot fromSlot);

public abstract class InventoryBase : IInventory, IEnumerable<ItemSlot>
{
    public string InventoryID;
    public string ClassName;
    public ICoreAPI Api;
    public BlockPos Pos;
    public GetAutoPushIntoSlotDelegate OnGetAutoPushIntoSlot;
    public event Action<int> SlotModified;

    protected InventoryBase(string inventoryID, ICoreAPI api)
    {
        SetId(inventoryID);
        Api = api;
    }
    protected InventoryBase(string className, string instanceID, ICoreAPI api) : this(className + "-" + instanceID, api) { }

    void SetId(string inventoryID)
    {
        InventoryID = inventoryID;
        int dash = inventoryID?.IndexOf('-') ?? -1;
        ClassName = dash < 0 ? inventoryID : inventoryID.Substring(0, dash);
    }

    public virtual void LateInitialize(string inventoryID, ICoreAPI api)
    {
        SetId(inventoryID);
        Api = api;
    }

    public abstract int Count { get; }
    public abstract ItemSlot this[int slotId] { get; set; }
    public abstract void FromTreeAttributes(ITreeAttribute tree);
    public abstract void ToTreeAttributes(ITreeAttribute tree);

    public virtual bool Empty { get { foreach (var slot in this) if (slot != null && !slot.Empty) return false; return true; } }
    public ItemSlot FirstNonEmptySlot { get { foreach (var slot in this) if (slot != null && !slot.Empty) return slot; return null; } }

    protected virtual ItemSlot NewSlot(int slotId) => new ItemSlotSurvival(this);
    public ItemSlot[] GenEmptySlots(int quantity)
    {
        var slots = new ItemSlot[quantity];
        for (int i = 0; i < quantity; i++) slots[i] = NewSlot(i);
        return slots;
    }

    // Layout: "qslots" = slot count, "slots" = tree of slot index -> item stack (empty slots left out).
    public void SlotsToTreeAttributes(ItemSlot[] slots, ITreeAttribute tree)
    {
        tree.SetInt("qslots", slots.Length);
        var slotsTree = new TreeAttribute();
        for (int i = 0; i < slots.Length; i++)
            if (slots[i]?.Itemstack != null) slotsTree.SetItemstack(i.ToString(), slots[i].Itemstack.Clone());
        tree["slots"] = slotsTree;
    }

    public ItemSlot[] SlotsFromTreeAttributes(ITreeAttribute tree, ItemSlot[] slots = null, List<ItemSlot> modifiedSlots = null)
    {
        if (tree == null) return slots;
        int quantity = tree.GetInt("qslots", slots?.Length ?? 0);
        if (slots == null || slots.Length != quantity) slots = GenEmptySlots(quantity);
        ITreeAttribute slotsTree = tree.GetTreeAttribute("slots");
        for (int i = 0; i < slots.Length; i++)
        {
            ItemStack stack = slotsTree?.GetItemstack(i.ToString())?.Clone();
            ItemStack old = slots[i].Itemstack;
            slots[i].Itemstack = stack;
            if (modifiedSlots != null && !(old == null && stack == null) && !(old != null && stack != null && old.StackSize == stack.StackSize && old.SameKindAs(stack)))
                modifiedSlots.Add(slots[i]);
        }
        return slots;
    }

    public virtual float GetSuitability(ItemSlot sourceSlot, ItemSlot targetSlot, bool isMerge) => isMerge ? 3f : 1f;

    // The hook decides when set; else the first slot with a positive suitability that is empty or could merge.
    public virtual ItemSlot GetAutoPushIntoSlot(BlockFacing atBlockFace, ItemSlot fromSlot)
    {
        if (OnGetAutoPushIntoSlot != null) return OnGetAutoPushIntoSlot(atBlockFace, fromSlot);
        if (fromSlot?.Itemstack == null) return null;
        foreach (var slot in this)
        {
            if (slot == null) continue;
            bool merge = slot.Itemstack != null && slot.Itemstack.SameKindAs(fromSlot.Itemstack);
            if ((slot.Empty || merge) && GetSuitability(fromSlot, slot, merge) > 0) return slot;
        }
        return null;
    }

    // Spawns every stack as an item entity at pos and empties the slots.
    public virtual void DropAll(Vec3d pos, int maxStackSize = 0)
    {
        foreach (var slot in this)
        {
            if (slot?.Itemstack == null) continue;
            ItemStack stack = slot.TakeOutWhole();
            while (maxStackSize > 0 && stack.StackSize > maxStackSize)
            {
                ItemStack part = stack.GetEmptyClone();
                part.StackSize = maxStackSize;
                stack.StackSize -= maxStackSize;
                Api?.World.SpawnItemEntity(part, pos);
            }
            Api?.World.SpawnItemEntity(stack, pos);
            slot.MarkDirty();
        }
    }

    internal void OnSlotMarkedDirty(ItemSlot slot)
    {
        for (int i = 0; i < Count; i++)
            if (this[i] == slot) { SlotModified?.Invoke(i); return; }
    }

    public IEnumerator<ItemSlot> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public delegate ItemSlot NewSlotDelegate(int slotId, InventoryGeneric self);

public class InventoryGeneric : InventoryBase
{
    ItemSlot[] slots;
    readonly NewSlotDelegate onNewSlot;
    public InventoryGeneric(int quantitySlots, string className, string instanceId, ICoreAPI api, NewSlotDelegate onNewSlot = null) : base(className, instanceId, api)
    {
        this.onNewSlot = onNewSlot;
        slots = GenEmptySlots(quantitySlots);
    }
    public override int Count => slots.Length;
    public override ItemSlot this[int slotId] { get => slotId < 0 || slotId >= slots.Length ? null : slots[slotId]; set => slots[slotId] = value; }
    protected override ItemSlot NewSlot(int slotId) => onNewSlot?.Invoke(slotId, this) ?? base.NewSlot(slotId);
    public override void FromTreeAttributes(ITreeAttribute tree) => slots = SlotsFromTreeAttributes(tree, slots);
    public override void ToTreeAttributes(ITreeAttribute tree) => SlotsToTreeAttributes(slots, tree);
}
