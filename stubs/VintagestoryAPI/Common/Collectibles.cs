// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

public abstract class CollectibleObject
{
    public virtual void OnLoaded(ICoreAPI api) { }
    public virtual void OnUnloaded(ICoreAPI api) { }
    public virtual void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo) { }
    public virtual int GetRandomColor(ICoreClientAPI capi, ItemStack stack) => 0;
    public virtual string GetHeldItemName(ItemStack itemStack) => itemStack?.Collectible?.Code?.ToString();
    public virtual List<ItemStack> GetHandBookStacks(ICoreClientAPI capi) => null;
    public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) { }
    public virtual void OnCreatedByCrafting(ItemSlot[] allInputslots, ItemSlot outputSlot, IRecipeBase byRecipe) { }
    public virtual CombustibleProperties GetCombustibleProperties(IWorldAccessor world, ItemStack itemstack, BlockPos pos) => null;
    public virtual float GetTransitionRateMul(IWorldAccessor world, ItemSlot inSlot, EnumTransitionType transType) => 1f;
    public virtual TransitionState[] UpdateAndGetTransitionStates(IWorldAccessor world, ItemSlot inslot) => null;

    public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
    }

    public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot) => System.Array.Empty<WorldInteraction>();
}

public class Block : CollectibleObject
{
    public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer) => System.Array.Empty<WorldInteraction>();
    public virtual int GetRandomColor(ICoreClientAPI capi, BlockPos pos, BlockFacing facing, int rndIndex = -1) => 0;
    public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos) => null;
    public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f) => System.Array.Empty<ItemStack>();
    public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
    public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
    public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) { }
    public virtual bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason) => true;
    public virtual float OnGettingBroken(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter) => remainingResistance - dt;
    public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) { }
    public virtual Cuboidf GetParticleBreakBox(IBlockAccessor blockAccess, BlockPos pos, BlockFacing facing) => null;
    public virtual string GetPlacedBlockName(IWorldAccessor world, BlockPos pos) => null;
    public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => null;
    public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => null;
    public virtual Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => null;
    public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer) => "";
    public virtual bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode) => true;
    public virtual void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack = null) { }
    public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos) { }
    public virtual void OnCollectTextures(ICoreAPI api, ITextureLocationDictionary textureDict) { }
    public virtual AssetLocation GetRotatedBlockCode(int angle) => null;
    public virtual AssetLocation GetVerticallyFlippedBlockCode() => null;
    public virtual AssetLocation GetHorizontallyFlippedBlockCode(EnumAxis axis) => null;
}

public class Item : CollectibleObject
{
}

public abstract class BlockBehavior
{
    public virtual void OnLoaded(ICoreAPI api) { }
    public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) => false;
    public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) => false;
    public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) { }
    public virtual bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) => true;
    public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling) { }
    public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling) => false;
    public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling) { }
    public virtual bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason, ref EnumHandling handling) => true;
    public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot, ref EnumHandling handling) => System.Array.Empty<WorldInteraction>();
    public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer, ref EnumHandling handling) => System.Array.Empty<WorldInteraction>();
}

public abstract class CollectibleBehavior
{
    public virtual void OnLoaded(ICoreAPI api) { }
    public virtual void OnUnloaded(ICoreAPI api) { }
    public virtual SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel) => null;
    public virtual int GetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection) => 0;
    public virtual void SetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection, int toolMode) { }
    public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling) { }
    public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling) => false;
    public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling) { }
    public virtual bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason, ref EnumHandling handling) => true;
    public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot, ref EnumHandling handling) => System.Array.Empty<WorldInteraction>();
}

public class CombustibleProperties { }
public class CompositeTexture { }
public class TransitionState { }
public class TransitionableProperties { }
public enum EnumTransitionType { Perish, Dry, Melt, Convert, Cure, Ripen, None }
public enum EnumHandling { PassThrough, Handled, PreventDefault, PreventSubsequent }
public enum EnumHandHandling { NotHandled, Handled, PreventDefault, PreventDefaultAction, PreventDefaultAnimation }
public enum EnumItemUseCancelReason { ReleasedMouse, ChangeSlot, Death, OpenedGui, MovedAway, Destroyed }
public enum EnumItemRenderTarget { Gui, HandTp, HandTpOff, Ground, HandFp }
public class TagSet { }
public enum TagRegistryError { Success }
public interface IRecipeBase { }
public class SkillItem { }
