// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
// Handbook texts are plain values; GUI pages and text components draw nothing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent;

public class ExtraHandbookSection
{
    public string Title;
    public string Text;
}

public class CollectibleBehaviorHandbookTextAndExtraInfo : CollectibleBehavior
{
    public ExtraHandbookSection[] ExtraHandBookSections;

    public CollectibleBehaviorHandbookTextAndExtraInfo(CollectibleObject collObj) : base(collObj) { }

    // The sections a collectible's JSON gives under attributes.handbook.extraSections.
    public override void OnLoaded(ICoreAPI api) =>
        ExtraHandBookSections = collObj.Attributes?["handbook"]["extraSections"].AsObject<ExtraHandbookSection[]>();

    // Adds the translated heading as a text component; afterwards there is text above.
    public static void AddHeading(List<RichTextComponentBase> components, ICoreClientAPI capi, string heading, ref bool haveText)
    {
        components.Add(new RichTextComponent(capi, (haveText ? "\n" : "") + Lang.Get(heading) + "\n", CairoFont.WhiteSmallText()));
        haveText = true;
    }
}

public abstract class GuiHandbookPage { }

public class GuiHandbookTextPage : GuiHandbookPage
{
    public string pageCode;
    public string Title;
    public string Text;
    public void Init(ICoreClientAPI capi) { }
}

// The handbook calls OnInitCustomPages while it builds its page list.
public class ModSystemSurvivalHandbook : ModSystem
{
    public Action<List<GuiHandbookPage>> OnInitCustomPages;
}

public interface ICustomHandbookPageContent
{
    void OnHandbookPageComposed(List<RichTextComponentBase> components, ItemSlot inSlot, ICoreClientAPI capi, ItemStack[] allStacks, ActionConsumable<string> openDetailPageFor);
}

public interface IHandBookPageCodeProvider { }

public interface IContainedCustomName
{
    string GetContainedInfo(ItemSlot inSlot);
}

public interface IContainedInteractable
{
    bool OnContainedInteractStart(BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel);
    WorldInteraction[] GetContainedInteractionHelp(BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel);
}

public interface IContainedMeshSource
{
    MeshData GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos atBlockPos);
}

public interface IWrenchOrientable
{
    void Rotate(EntityAgent byEntity, BlockSelection blockSel, int dir);
}

// Texture codes map to composite textures; it places nothing in an atlas, so every lookup gives null.
public class ShapeTextureSource : ITexPositionSource
{
    readonly ICoreClientAPI capi;
    public Dictionary<string, CompositeTexture> textures = new Dictionary<string, CompositeTexture>();

    public ShapeTextureSource(ICoreClientAPI capi, Shape shape, string filenameForLogging) { this.capi = capi; }

    public TextureAtlasPosition this[string textureCode] => null;
}

public class BarrelRecipe
{
    public BarrelRecipeIngredient[] Ingredients;
}

public class BarrelRecipeIngredient
{
    public EnumRecipeMatchType MatchingType;
    public ComplexTagCondition<TagSet> Tags;
    public ItemStack ResolvedItemStack;
}

public static class ApiAdditions
{
    static readonly ConditionalWeakTable<ICoreAPI, List<BarrelRecipe>> barrelRecipes = new();

    // The barrel recipes registered with this api: one live list per api, empty until something adds to it.
    public static List<BarrelRecipe> GetBarrelRecipes(this ICoreAPI api) => barrelRecipes.GetValue(api, _ => new List<BarrelRecipe>());
}
