// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
// Collectibles (blocks, items) and their behaviours; codes, variants, attributes, durability and transitions are plain data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

public abstract class RegistryObject
{
    public AssetLocation Code;
    public RelaxedReadOnlyDictionary<string, string> Variant = new(new Dictionary<string, string>());
    string[] CodeParts => Code?.Path?.Split('-') ?? Array.Empty<string>();
    public string FirstCodePart(int posFromLeft = 0) { var p = CodeParts; return posFromLeft < p.Length ? p[posFromLeft] : null; }
    public string LastCodePart(int posFromRight = 0) { var p = CodeParts; return posFromRight < p.Length ? p[p.Length - 1 - posFromRight] : null; }
}

public abstract class CollectibleObject : RegistryObject
{
    protected ICoreAPI api;
    public abstract int Id { get; }
    public abstract EnumItemClass ItemClass { get; }
    public JsonObject Attributes;
    public int MaxStackSize = 64;
    public int Durability;
    public EnumTool? Tool;
    public int ToolTier;
    public bool HeldPriorityInteract;
    public string[] CreativeInventoryTabs = Array.Empty<string>();
    public CreativeTabAndStackList[] CreativeInventoryStacks;
    public TransitionableProperties[] TransitionableProps;
    public CombustibleProperties CombustibleProps;
    public CollectibleBehavior[] CollectibleBehaviors = Array.Empty<CollectibleBehavior>();

    protected delegate bool BehaviorCall<T>(T behavior, ref EnumHandling handling);

    // Runs the behaviours in order: PreventSubsequent ends the loop, PreventDefault skips the default; a handling behaviour's result wins.
    protected static bool RunBehaviors<T>(IEnumerable<T> behaviors, BehaviorCall<T> call, Func<bool> byDefault)
    {
        bool? result = null; bool prevent = false;
        foreach (var b in behaviors)
        {
            var h = EnumHandling.PassThrough;
            bool r = call(b, ref h);
            if (h != EnumHandling.PassThrough) result = r;
            if (h == EnumHandling.PreventSubsequent) return r;
            if (h == EnumHandling.PreventDefault) prevent = true;
        }
        if (prevent) return result.Value;
        bool d = byDefault();
        return result ?? d;
    }

    public T GetBehavior<T>() where T : class => CollectibleBehaviors.OfType<T>().FirstOrDefault();
    public virtual void OnLoaded(ICoreAPI api) { this.api = api; foreach (var b in CollectibleBehaviors) b.OnLoaded(api); }
    public virtual void OnUnloaded(ICoreAPI api) { foreach (var b in CollectibleBehaviors) b.OnUnloaded(api); }
    public virtual void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo) { }
    /// <summary>
    /// Always 0 here, while the game picks a colour from the collectible's textures.
    /// </summary>
    public virtual int GetRandomColor(ICoreClientAPI capi, ItemStack stack) => 0;
    public virtual string GetHeldItemName(ItemStack itemStack)
    {
        var sb = new StringBuilder(Lang.GetMatching(Code?.Domain + ":" + ItemClass.ToString().ToLowerInvariant() + "-" + Code?.Path));
        foreach (var b in CollectibleBehaviors) b.GetHeldItemName(sb, itemStack);
        return sb.ToString();
    }
    /// <summary>
    /// Always null here; the game builds the handbook list from the collectible's creative
    /// inventory stacks.
    /// </summary>
    public virtual List<ItemStack> GetHandBookStacks(ICoreClientAPI capi) => null;
    public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) { }
    public virtual void OnCreatedByCrafting(ItemSlot[] allInputslots, ItemSlot outputSlot, IRecipeBase byRecipe) { }
    public virtual void OnStoreCollectibleMappings(IWorldAccessor world, ItemSlot inSlot, Dictionary<int, AssetLocation> blockIdMapping, Dictionary<int, AssetLocation> itemIdMapping) { }
    public virtual CombustibleProperties GetCombustibleProperties(IWorldAccessor world, ItemStack itemstack, BlockPos pos) => CombustibleProps;
    public virtual TagSet GetTags(ItemStack stack) => Tags;
    public TagSet Tags;
    public virtual string GetHeldReadyAnimation(ItemSlot activeHotbarSlot, Entity forEntity, EnumHand hand) => null;

    public virtual int GetMaxDurability(ItemStack itemstack) => Durability;
    public virtual int GetRemainingDurability(ItemStack itemstack) => itemstack.Attributes.GetInt("durability", GetMaxDurability(itemstack));
    public virtual void SetDurability(ItemStack itemstack, int amount) => itemstack.Attributes.SetInt("durability", amount);
    public virtual void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, int amount = 1, bool destroyOnZero = true)
    {
        ItemStack stack = itemslot.Itemstack;
        if (stack == null || GetMaxDurability(stack) <= 0) return;
        int left = GetRemainingDurability(stack) - amount;
        SetDurability(stack, Math.Max(0, left));
        // No tool-break sound plays when durability runs out here, unlike the game.
        if (left <= 0 && destroyOnZero) itemslot.Itemstack = null;
        itemslot.MarkDirty();
    }

    /// <summary>
    /// Always 1 here; the game scales the rate by the inventory that holds the slot and the
    /// conditions around it.
    /// </summary>
    public virtual float GetTransitionRateMul(IWorldAccessor world, ItemSlot inSlot, EnumTransitionType transType) => 1f;

    // The stack's "transitionstate" tree holds createdTotalHours, lastUpdatedTotalHours and, indexed like TransitionableProps,
    // freshHours, transitionHours and transitionedHours; elapsed calendar hours x rate advance it, and a finished transition
    // turns the slot's stack into the transitioned stack.
    public virtual TransitionState[] UpdateAndGetTransitionStates(IWorldAccessor world, ItemSlot inslot)
    {
        ItemStack stack = inslot.Itemstack;
        var props = TransitionableProps;
        if (stack == null || props == null || props.Length == 0) return null;
        double now = world.Calendar.TotalHours;
        if (stack.Attributes["transitionstate"] is not ITreeAttribute state)
        {
            state = new TreeAttribute();
            state.SetDouble("createdTotalHours", now);
            state.SetDouble("lastUpdatedTotalHours", now);
            state["freshHours"] = new FloatArrayAttribute(props.Select(p => p.FreshHours.nextFloat()).ToArray());
            state["transitionHours"] = new FloatArrayAttribute(props.Select(p => p.TransitionHours.nextFloat()).ToArray());
            state["transitionedHours"] = new FloatArrayAttribute(new float[props.Length]);
            stack.Attributes["transitionstate"] = state;
        }
        float hours = (float)(now - state.GetDouble("lastUpdatedTotalHours", now));
        float[] fresh = ((FloatArrayAttribute)state["freshHours"]).value, span = ((FloatArrayAttribute)state["transitionHours"]).value, done = ((FloatArrayAttribute)state["transitionedHours"]).value;
        var states = new TransitionState[props.Length];
        for (int i = 0; i < props.Length; i++)
        {
            if (hours > 0) done[i] += hours * GetTransitionRateMul(world, inslot, props[i].Type);
            float level = span[i] <= 0 ? 1f : GameMath.Clamp((done[i] - fresh[i]) / span[i], 0f, 1f);
            states[i] = new TransitionState { Props = props[i], FreshHours = fresh[i], TransitionHours = span[i], TransitionedHours = done[i], TransitionLevel = level, FreshHoursLeft = Math.Max(0, fresh[i] - done[i]) };
            if (level < 1f || done[i] < fresh[i]) continue;
            // Done: the slot gets TransitionRatio of the transitioned stack per item, or nothing when none remains.
            ItemStack result = props[i].TransitionedStack?.ResolvedItemstack?.Clone();
            if (result != null) result.StackSize = (int)(stack.StackSize * props[i].TransitionRatio);
            inslot.Itemstack = result?.StackSize > 0 ? result : null;
            inslot.MarkDirty();
            break;
        }
        // Updated after the rates are taken, so a rate may look at the time since the last update.
        state.SetDouble("lastUpdatedTotalHours", now);
        return states;
    }

    public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        foreach (var b in CollectibleBehaviors)
        {
            var h = EnumHandling.PassThrough;
            b.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling, ref h);
            if (h == EnumHandling.PreventSubsequent) return;
        }
    }
    public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        => RunBehaviors(CollectibleBehaviors, (CollectibleBehavior b, ref EnumHandling h) => b.OnHeldInteractStep(secondsUsed, slot, byEntity, blockSel, entitySel, ref h), () => false);
    public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        => RunBehaviors(CollectibleBehaviors, (CollectibleBehavior b, ref EnumHandling h) => { b.OnHeldInteractStop(secondsUsed, slot, byEntity, blockSel, entitySel, ref h); return false; }, () => false);

    // Tool modes: the first behaviour that offers modes gives them; a chosen mode goes to every behaviour.
    public virtual SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel)
        => CollectibleBehaviors.Select(b => b.GetToolModes(slot, forPlayer, blockSel)).FirstOrDefault(m => m != null);
    public virtual void SetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection, int toolMode)
    {
        foreach (var b in CollectibleBehaviors) b.SetToolMode(slot, byPlayer, blockSelection, toolMode);
    }
    public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
    {
        var list = new List<WorldInteraction>();
        foreach (var b in CollectibleBehaviors)
        {
            var h = EnumHandling.PassThrough;
            list.AddRange(b.GetHeldInteractionHelp(inSlot, ref h) ?? Array.Empty<WorldInteraction>());
            if (h == EnumHandling.PreventSubsequent) break;
        }
        return list.ToArray();
    }
}

public class Block : CollectibleObject
{
    public int BlockId;
    public override int Id => BlockId;
    public override EnumItemClass ItemClass => EnumItemClass.Block;
    public string EntityClass;
    public BlockEntityBehaviorType[] BlockEntityBehaviors = Array.Empty<BlockEntityBehaviorType>();
    public BlockBehavior[] BlockBehaviors = Array.Empty<BlockBehavior>();
    public BlockDropItemStack[] Drops;
    public BlockSounds Sounds = new();
    public CompositeShape Shape;
    public Dictionary<string, CompositeTexture> Textures = new();
    public Dictionary<string, CompositeTexture> TexturesInventory = new();
    public int Replaceable;
    public string LiquidCode;

    public override void OnLoaded(ICoreAPI api) { base.OnLoaded(api); foreach (var b in BlockBehaviors) if (Array.IndexOf(CollectibleBehaviors, b) < 0) b.OnLoaded(api); }
    public override void OnUnloaded(ICoreAPI api) { base.OnUnloaded(api); foreach (var b in BlockBehaviors) if (Array.IndexOf(CollectibleBehaviors, b) < 0) b.OnUnloaded(api); }

    // This block, a behaviour of it, its block entity or a behaviour of that, whichever is a T.
    public virtual T GetInterface<T>(IWorldAccessor world, BlockPos pos) where T : class
    {
        if (this is T t) return t;
        if (BlockBehaviors.OfType<T>().FirstOrDefault() is T bt) return bt;
        BlockEntity be = pos == null ? null : world.BlockAccessor.GetBlockEntity(pos);
        return be as T ?? be?.Behaviors.OfType<T>().FirstOrDefault();
    }

    public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
    {
        var list = new List<WorldInteraction>();
        foreach (var b in BlockBehaviors)
        {
            var h = EnumHandling.PassThrough;
            list.AddRange(b.GetPlacedBlockInteractionHelp(world, selection, forPlayer, ref h) ?? Array.Empty<WorldInteraction>());
            if (h == EnumHandling.PreventSubsequent) break;
        }
        return list.ToArray();
    }
    /// <summary>
    /// Always 0 here, while the game picks a colour from the block's textures at that face.
    /// </summary>
    public virtual int GetRandomColor(ICoreClientAPI capi, BlockPos pos, BlockFacing facing, int rndIndex = -1) => 0;

    public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
    {
        ItemStack stack = null; bool prevent = false;
        foreach (var b in BlockBehaviors)
        {
            var h = EnumHandling.PassThrough;
            var s = b.OnPickBlock(world, pos, ref h);
            if (h != EnumHandling.PassThrough) stack = s;
            if (h == EnumHandling.PreventSubsequent) return s;
            if (h == EnumHandling.PreventDefault) prevent = true;
        }
        return prevent ? stack : stack ?? new ItemStack(this);
    }

    public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        var list = new List<ItemStack>();
        foreach (var b in BlockBehaviors)
        {
            var h = EnumHandling.PassThrough;
            var drops = b.GetDrops(world, pos, byPlayer, ref dropQuantityMultiplier, ref h);
            if (h == EnumHandling.PreventSubsequent) return drops;
            if (drops != null) list.AddRange(drops);
            if (h == EnumHandling.PreventDefault) return list.ToArray();
        }
        if (Drops == null) list.Add(new ItemStack(this));
        else foreach (var d in Drops) if (d.GetNextItemStack(dropQuantityMultiplier) is ItemStack s) list.Add(s);
        return list.ToArray();
    }

    public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        => RunBehaviors(BlockBehaviors, (BlockBehavior b, ref EnumHandling h) => b.OnBlockInteractStart(world, byPlayer, blockSel, ref h), () => false);
    public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        => RunBehaviors(BlockBehaviors, (BlockBehavior b, ref EnumHandling h) => b.OnBlockInteractStep(secondsUsed, world, byPlayer, blockSel, ref h), () => false);
    public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        => RunBehaviors(BlockBehaviors, (BlockBehavior b, ref EnumHandling h) => { b.OnBlockInteractStop(secondsUsed, world, byPlayer, blockSel, ref h); return false; }, () => false);
    public virtual bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason)
        => RunBehaviors(BlockBehaviors, (BlockBehavior b, ref EnumHandling h) => b.OnBlockInteractCancel(secondsUsed, world, byPlayer, blockSel, ref h), () => true);

    public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos) { }
    public virtual bool IsReplacableBy(Block block) => Replaceable >= 6000 && block.Replaceable < Replaceable;
    /// <summary>
    /// Resistance falls by plain dt here; the game scales it by the held tool's mining speed for
    /// the block's material and plays hit effects.
    /// </summary>
    public virtual float OnGettingBroken(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter) => remainingResistance - dt;

    // Drops spawn at the block's centre, the block entity hears of the break, and the block becomes air.
    public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        // Drops come here on either side and in any game mode, with no break sound or particles;
        // the game spawns drops only on the server, not for creative players, and plays the
        // block's break sound.
        foreach (var stack in GetDrops(world, pos, byPlayer, dropQuantityMultiplier) ?? Array.Empty<ItemStack>())
            world.SpawnItemEntity(stack, pos.ToVec3d().Add(0.5, 0.5, 0.5));
        world.BlockAccessor.GetBlockEntity(pos)?.OnBlockBroken(byPlayer);
        world.BlockAccessor.SetBlock(0, pos);
    }

    public virtual Cuboidf GetParticleBreakBox(IBlockAccessor blockAccess, BlockPos pos, BlockFacing facing) => null;
    public virtual string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
    {
        var sb = new StringBuilder(GetHeldItemName(OnPickBlock(world, pos) ?? new ItemStack(this)));
        foreach (var b in BlockBehaviors) b.GetPlacedBlockName(sb, world, pos);
        return sb.ToString().TrimEnd();
    }
    /// <summary>
    /// Null here; the game returns the block's collision boxes, a whole-block cube by default.
    /// </summary>
    public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => null;
    /// <summary>
    /// Null here; the game returns the block's selection boxes, a whole-block cube by default.
    /// </summary>
    public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => null;
    public virtual Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => null;
    public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
    {
        var sb = new StringBuilder();
        world.BlockAccessor.GetBlockEntity(pos)?.GetBlockInfo(forPlayer, sb);
        foreach (var b in BlockBehaviors) sb.Append(b.GetPlacedBlockInfo(world, pos, forPlayer));
        return sb.ToString();
    }

    public virtual bool CanAttachBlockAt(IBlockAccessor blockAccessor, Block block, BlockPos pos, BlockFacing blockFace, Cuboidf attachmentArea = null) => true;
    public virtual bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
    {
        // Only the target's replaceability is tested here; the game also checks land claims and
        // the block's behaviours before placing.
        if (world.BlockAccessor.GetBlock(blockSel.Position)?.Replaceable >= 6000) return true;
        failureCode = "notreplaceable";
        return false;
    }
    public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
    {
        if (!CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;
        world.BlockAccessor.SetBlock(BlockId, blockSel.Position);
        OnBlockPlaced(world, blockSel.Position, itemstack);
        return true;
    }
    public virtual void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack = null) => world.BlockAccessor.GetBlockEntity(blockPos)?.OnBlockPlaced(byItemStack);
    public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos) => world.BlockAccessor.GetBlockEntity(pos)?.OnBlockRemoved();
    public virtual void OnCollectTextures(ICoreAPI api, ITextureLocationDictionary textureDict) { }
    public virtual AssetLocation GetRotatedBlockCode(int angle) => Code;
    public virtual AssetLocation GetVerticallyFlippedBlockCode() => Code;
    public virtual AssetLocation GetHorizontallyFlippedBlockCode(EnumAxis axis) => Code;
}

public class Item : CollectibleObject
{
    public int ItemId;
    public override int Id => ItemId;
    public override EnumItemClass ItemClass => EnumItemClass.Item;
    public bool IsMissing;
    // A CompositeShape, as in the game: inside an Item subclass `Shape` names this field, so the Shape class needs its full name.
    public CompositeShape Shape;
    public Dictionary<string, CompositeTexture> Textures = new();
}

public abstract class CollectibleBehavior
{
    protected CollectibleObject collObj;
    protected CollectibleBehavior(CollectibleObject collObj) { this.collObj = collObj; }
    public virtual void OnLoaded(ICoreAPI api) { }
    public virtual void OnUnloaded(ICoreAPI api) { }
    public virtual void GetHeldItemName(StringBuilder sb, ItemStack itemStack) { }
    public virtual SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel) => null;
    public virtual int GetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection) => 0;
    public virtual void SetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection, int toolMode) { }
    public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling) { }
    public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling) => false;
    public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling) { }
    public virtual bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason, ref EnumHandling handling) => true;
    public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot, ref EnumHandling handling) => Array.Empty<WorldInteraction>();
}

public abstract class BlockBehavior : CollectibleBehavior
{
    public Block block;
    protected BlockBehavior(Block block) : base(block) { this.block = block; }
    public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) => false;
    public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) => false;
    public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) { }
    public virtual bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) => true;
    public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, ref float dropChanceMultiplier, ref EnumHandling handling) => null;
    public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos, ref EnumHandling handling) => null;
    public virtual void GetPlacedBlockName(StringBuilder sb, IWorldAccessor world, BlockPos pos) { }
    public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer) => "";
    public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer, ref EnumHandling handling) => Array.Empty<WorldInteraction>();
}

public class BlockEntityBehaviorType
{
    public string Name;
    public JsonObject properties;
}

public class BlockSounds
{
    public AssetLocation Place, Break;
}

public class BlockDropItemStack
{
    public ItemStack ResolvedItemstack;
    public NatFloat Quantity = NatFloat.One;
    public ItemStack GetNextItemStack(float dropQuantityMultiplier = 1f)
    {
        int n = (int)Math.Round(Quantity.nextFloat() * dropQuantityMultiplier);
        if (ResolvedItemstack == null || n <= 0) return null;
        var s = ResolvedItemstack.Clone();
        s.StackSize = n;
        return s;
    }
}

public class NatFloat
{
    public float avg, var;
    public static NatFloat One => new NatFloat { avg = 1 };
    public static NatFloat createUniform(float averagevalue, float variance) => new NatFloat { avg = averagevalue, var = variance };
    public float nextFloat() => avg + var * (float)(Random.Shared.NextDouble() * 2 - 1);
}

public class CreativeTabAndStackList
{
    public string[] Tabs = Array.Empty<string>();
    public JsonItemStack[] Stacks = Array.Empty<JsonItemStack>();
}

public class CompositeShape
{
    public AssetLocation Base;
    public float rotateY;
}

public class CompositeTexture
{
    public AssetLocation Base;
    public CompositeTexture(AssetLocation Base) { this.Base = Base; }
    public CompositeTexture Clone() => new CompositeTexture(Base?.Clone());
    // Without overlays the baked texture is the base texture itself.
    public BakedCompositeTexture Baked => Base == null ? null : new BakedCompositeTexture { BakedName = Base };
}

public class BakedCompositeTexture
{
    public AssetLocation BakedName;
}

public class CombustibleProperties { }

public class TransitionableProperties
{
    public EnumTransitionType Type;
    public NatFloat FreshHours = new(), TransitionHours = new();
    public JsonItemStack TransitionedStack;
    public float TransitionRatio = 1;
}

public class TransitionState
{
    public TransitionableProperties Props;
    public float FreshHoursLeft, FreshHours, TransitionHours, TransitionedHours, TransitionLevel;
}

public class SkillItem : IDisposable
{
    public AssetLocation Code;
    public string Name;
    public LoadedTexture Texture;
    public SkillItem WithIcon(ICoreClientAPI capi, LoadedTexture texture) { Texture = texture; return this; }
    /// <summary>
    /// Does nothing here, while the game also disposes the icon texture.
    /// </summary>
    public void Dispose() { }
}

/// <summary>
/// Only four tools, so Axe, Hammer and Saw get 1, 2 and 3 here rather than the game's numbers,
/// whose enum has more tools among them.
/// </summary>
public enum EnumTool { Knife, Axe, Hammer, Saw }
// The values left keep the game's numbers (so 0, a transition without a type, is not Dry).
public enum EnumTransitionType { Dry = 1 }
public enum EnumHandling { PassThrough, PreventDefault = 2, PreventSubsequent }
public enum EnumHandHandling { NotHandled, PreventDefault = 2, PreventDefaultAction }
public enum EnumItemUseCancelReason { SelectionChanged = 6 }
public enum EnumItemRenderTarget { HandFp }

// A set of tag ids: empty when it has none, overlapping another when one id is in both.
public struct TagSet
{
    public int[] Ids;
    public TagSet(params int[] ids) { Ids = ids; }
    public bool IsEmpty => Ids == null || Ids.Length == 0;
    public bool Overlaps(ref TagSet other) { var o = other.Ids; return !IsEmpty && o != null && Ids.Any(i => Array.IndexOf(o, i) >= 0); }
}
public enum TagRegistryError { Success }
public interface ITagRegistry<T>
{
    TagRegistryError TryCreateTagSet(out T tagSet, params string[] tags);
}
public interface IRecipeBase { }
