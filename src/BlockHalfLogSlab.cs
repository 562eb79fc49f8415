/*
 * Defines a block for half-log slabs whose state is carried in its variant codes: wood, skin, rot,
 * run and face. When textures are collected, it points every texture key at the species' bark,
 * debarked or trunk-end image, choosing per side with SurfaceOf. It builds sibling state codes
 * with CodeFor and looks them up in the world, logging each kind of missing asset only once per
 * key through static dictionaries that OnUnloaded empties. Breaking or picking the block yields a
 * half-log item stamped with the species. Wrench turns on the server, and schematic rotation and
 * flips, swap in another state code.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace ImmersiveWoodworking;

/// <summary>
/// Orientation is the rot facing, run is the axis along the grain, and face chooses whether the
/// split or bark side points toward rot.
/// </summary>
public class BlockHalfLogSlab : Block, IWrenchOrientable
{
    /// <summary>
    /// Holds one variant's resolved texture locations and its orientation, so TextureFor can answer
    /// for each texture key.
    /// </summary>
    private sealed class SlabTextures
    {
        public AssetLocation end;

        public AssetLocation split;

        public BlockFacing rotFacing;

        public AssetLocation round;

        public string run;

        public string faceState;

        /// <summary>
        /// Keys starting with "wood_corner" get the end texture and keys starting with "debarked"
        /// get the split texture. A facing-code key is classified by SurfaceOf, and any other key,
        /// or a missing rot, gets round. Example: rot down, run "we", key "east" lies on the X run
        /// axis, so it gets end.
        /// </summary>
        internal AssetLocation TextureFor(string key)
        {
            if (key.StartsWith("wood_corner"))
            {
                return end;
            }
            if (key.StartsWith("debarked"))
            {
                return split;
            }
            BlockFacing side = BlockFacing.FromCode(key);
            if (side == null || rotFacing == null)
            {
                return round;
            }
            return SurfaceOf(rotFacing, run, faceState, side) switch
            {
                SlabSurface.Split => split, 
                SlabSurface.End => end, 
                _ => round, 
            };
        }
    }

    internal enum SlabSurface
    {
        Round,
        Split,
        End
    }

    /// <summary>
    /// Stays empty on the server and when no wrench items exist, which
    /// GetPlacedBlockInteractionHelp checks through its Length.
    /// </summary>
    private WorldInteraction[] wrenchInteractions = System.Array.Empty<WorldInteraction>();

    /// <summary>
    /// Species already warned about missing textures. TryAdd succeeds only the first time, so each
    /// warning is logged once for all slab blocks until OnUnloaded clears the set.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> warnedSpecies = new System.Collections.Concurrent.ConcurrentDictionary<string, byte>();

    /// <summary>
    /// Species with no slab blocks at all. A null wood is stored under the empty string.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> missingSpecies = new System.Collections.Concurrent.ConcurrentDictionary<string, byte>();

    /// <summary>
    /// Species whose blocks exist but whose requested state does not.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> missingState = new System.Collections.Concurrent.ConcurrentDictionary<string, byte>();

    private const string BarkPath = "block/wood/bark/";

    private const string SplitPath = "block/wood/debarked/";

    private const string EndPath = "block/wood/treetrunk/";

    private const string EndDebarkedPath = "block/wood/treetrunk/debarked/";

    private const string ModDomain = "immersivewoodworking";

    private const string BaseCode = "halflogslab";

    internal const string SkinBarked = "barked";

    internal const string SkinDebarked = "debarked";

    private const string SplitFace = "split";

    private const string BarkFace = "bark";

    private static readonly AssetLocation HalfLogItemCode = new AssetLocation(ModDomain, "halflog");

    /// <summary>
    /// Only the empty-string key is used, so the missing-item warning appears once.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> missingItem = new System.Collections.Concurrent.ConcurrentDictionary<string, byte>();

    /// <summary>
    /// Candidate axes that FlipRun scans in X, Y, Z order.
    /// </summary>
    private static readonly EnumAxis[] AllAxes = new EnumAxis[]
    {
        EnumAxis.X,
        EnumAxis.Y,
        EnumAxis.Z
    };

    public override void OnCollectTextures(ICoreAPI api, ITextureLocationDictionary textureDict)
    {
        // Runs before the base call so the base collects the retargeted textures rather than those
        // the shape declared.
        RetargetSpeciesTextures(api);
        base.OnCollectTextures(api, textureDict);
    }

    public override void OnUnloaded(ICoreAPI api)
    {
        // Clearing these static sets lets the one-time warnings appear again after the next load.
        base.OnUnloaded(api);
        warnedSpecies.Clear();
        missingSpecies.Clear();
        missingState.Clear();
        missingItem.Clear();
    }

    internal static string SkinFor(bool debarked)
    {
        if (!debarked)
        {
            return SkinBarked;
        }
        return SkinDebarked;
    }

    /// <summary>
    /// Null when the variant has no wood code or an empty one, which makes CodeFor return null.
    /// </summary>
    public string WoodCode => Variant?["wood"] is string result && result.Length > 0 ? result : null;

    public string WoodDomain => DomainOf(api, WoodCode);

    /// <summary>
    /// A missing or empty skin counts as barked.
    /// </summary>
    public string SkinCode => Variant?["skin"] is string result && result.Length > 0 ? result : SkinBarked;

    public bool IsDebarkedVariant => SkinCode == SkinDebarked;

    /// <summary>
    /// Reads the mod system's species-to-domain map. It returns "game" when the api is null, wood
    /// is empty, the mod system is absent or the species is not in the map.
    /// </summary>
    private static string DomainOf(ICoreAPI api, string wood)
    {
        if (api == null || string.IsNullOrEmpty(wood))
        {
            return "game";
        }
        return api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>()?.WoodDomains.TryGetValue(wood, out string value) == true ? value : "game";
    }

    /// <summary>
    /// Keeps this block's wood and skin and changes only the orientation parts.
    /// </summary>
    public AssetLocation CodeWithState(string rot, string run, string face)
    {
        return CodeFor(WoodCode, SkinCode, rot, run, face);
    }

    public Block WithState(IWorldAccessor world, string rot, string run, string face)
    {
        return Get(world, WoodCode, SkinCode, rot, run, face);
    }

    public static Block Get(IWorldAccessor world, string wood, string skin, string rot, string run, string face)
    {
        return Get(world, wood, skin, rot, run, face, quiet: false);
    }

    /// <summary>
    /// Looks up the state. On failure, unless quiet, it logs once per species: a state warning if
    /// the species has other slab states (KnownSpecies), otherwise a missing-species warning. Null
    /// is returned either way.
    /// </summary>
    private static Block Get(IWorldAccessor world, string wood, string skin, string rot, string run, string face, bool quiet)
    {
        AssetLocation code = CodeFor(wood, skin, rot, run, face);
        Block block = (code == null) ? null : world.GetBlock(code);
        if (block != null || quiet)
        {
            return block;
        }
        if (!string.IsNullOrEmpty(wood) && KnownSpecies(world, wood))
        {
            if (missingState.TryAdd(wood, 0))
            {
                world.Logger.Warning("[immersivewoodworking] Half-log slab '{0}' is not a registered state; nothing will be placed or turned. The 24 valid states are the ones left after skipVariants, and this is not one of them.", code);
            }
        }
        else if (missingSpecies.TryAdd(wood ?? "", 0))
        {
            world.Logger.Warning("[immersivewoodworking] No half-log slab block for wood species '{0}'; nothing will be placed. The slab's species axis is built at startup from every worldproperties/block/wood.json plus the wood states of every log and debarkedlog blocktype, and this species came from neither.", string.IsNullOrEmpty(wood) ? "(none)" : wood);
        }
        return null;
    }

    private static bool KnownSpecies(IWorldAccessor world, string wood)
    {
        // Probes one fixed state. Its presence shows the species is registered, so any failure
        // lies in the rot/run/face combination.
        AssetLocation probeCode = CodeFor(wood, SkinBarked, "down", "we", SplitFace);
        if (probeCode != null)
        {
            return world.GetBlock(probeCode) != null;
        }
        return false;
    }

    /// <summary>
    /// Example: wood "oak", skin "barked", rot "up", run "ns", face "bark" gives
    /// immersivewoodworking:halflogslab-oak-barked-up-ns-bark.
    /// </summary>
    private static AssetLocation CodeFor(string wood, string skin, string rot, string run, string face)
    {
        if (string.IsNullOrEmpty(wood))
        {
            return null;
        }
        return new AssetLocation(ModDomain, BaseCode + "-" + wood + "-" + skin + "-" + rot + "-" + run + "-" + face);
    }

    public override string GetHeldItemName(ItemStack itemStack)
    {
        // Behaviors may append to the species name.
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(SpeciesName());
        for (int i = 0; i < CollectibleBehaviors.Length; i++)
        {
            CollectibleBehaviors[i].GetHeldItemName(stringBuilder, itemStack);
        }
        return stringBuilder.ToString();
    }

    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(SpeciesName());
        for (int i = 0; i < BlockBehaviors.Length; i++)
        {
            BlockBehaviors[i].GetPlacedBlockName(stringBuilder, world, pos);
        }
        // The trim drops any trailing whitespace left by behaviors.
        return stringBuilder.ToString().TrimEnd();
    }

    private string SpeciesName()
    {
        // Without a wood code there is no species to insert, so the generic name is used.
        if (WoodCode is not string wood)
        {
            return Lang.Get("immersivewoodworking:block-halflogslab");
        }
        return WoodName.InTemplate(IsDebarkedVariant ? "immersivewoodworking:block-halflogslab-debarked-name" : "immersivewoodworking:block-halflogslab-name", wood, WoodDomain);
    }

    /// <summary>
    /// Returns null, after one warning, if the half-log item is not registered. Otherwise it copies
    /// wood, woodDomain and the debarked flag onto the stack so the dropped half-log keeps this
    /// slab's species and skin.
    /// </summary>
    private ItemStack HalfLogStack(IWorldAccessor world)
    {
        Item item = world.GetItem(HalfLogItemCode);
        if (item == null)
        {
            if (missingItem.TryAdd("", 0))
            {
                world.Logger.Warning("[immersivewoodworking] The item '{0}' is not registered, so a broken half-log slab drops nothing and middle-clicking one hands back the block instead. The itemtypes asset is missing or was renamed.", HalfLogItemCode);
            }
            return null;
        }
        ItemStack itemStack = new ItemStack(item);
        if (WoodCode is string wood)
        {
            itemStack.Attributes.SetString("wood", wood);
            itemStack.Attributes.SetString("woodDomain", WoodDomain);
        }
        ItemHalfLog.StampDebarked(itemStack, IsDebarkedVariant);
        return itemStack;
    }

    /// <summary>
    /// Behaviors run in order. PreventSubsequent returns only that behavior's drops, discarding
    /// those gathered before it. PreventDefault keeps collecting but suppresses the half-log.
    /// Otherwise the half-log goes first in the list.
    /// </summary>
    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        bool fullyHandled = false;
        List<ItemStack> allDrops = new List<ItemStack>();
        foreach (BlockBehavior blockBehavior in BlockBehaviors)
        {
            EnumHandling handling = EnumHandling.PassThrough;
            ItemStack[] drops = blockBehavior.GetDrops(world, pos, byPlayer, ref dropQuantityMultiplier, ref handling);
            if (drops != null)
            {
                allDrops.AddRange(drops);
            }
            if (handling == EnumHandling.PreventSubsequent)
            {
                return drops;
            }
            if (handling == EnumHandling.PreventDefault)
            {
                fullyHandled = true;
            }
        }
        if (fullyHandled)
        {
            return allDrops.ToArray();
        }
        ItemStack itemStack = HalfLogStack(world);
        if (itemStack != null)
        {
            allDrops.Insert(0, itemStack);
        }
        return allDrops.ToArray();
    }

    /// <summary>
    /// The last behavior that does not pass through decides the stack. Without PreventDefault or
    /// PreventSubsequent, the half-log is returned, or this block if the item is missing.
    /// </summary>
    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
    {
        EnumHandling handling = EnumHandling.PassThrough;
        ItemStack itemStack = null;
        foreach (BlockBehavior blockBehavior in BlockBehaviors)
        {
            EnumHandling behaviorHandling = EnumHandling.PassThrough;
            ItemStack behaviorStack = blockBehavior.OnPickBlock(world, pos, ref behaviorHandling);
            if (behaviorHandling != EnumHandling.PassThrough)
            {
                itemStack = behaviorStack;
                handling = behaviorHandling;
            }
            if (handling == EnumHandling.PreventSubsequent)
            {
                return itemStack;
            }
        }
        if (handling == EnumHandling.PreventDefault)
        {
            return itemStack;
        }
        return HalfLogStack(world) ?? new ItemStack(this);
    }

    private static EnumAxis? RunAxis(string run)
    {
        // Unknown run codes give null, and SurfaceOf then skips its end check.
        return run switch
        {
            "we" => EnumAxis.X, 
            "ud" => EnumAxis.Y, 
            "ns" => EnumAxis.Z, 
            _ => null, 
        };
    }

    /// <summary>
    /// A side lying on the run axis is an end. Otherwise the split side is rot's opposite when face
    /// is "split", and rot itself when face is "bark". Example: rot down, face split, run "we": up
    /// is Split, east is End, north is Round.
    /// </summary>
    internal static SlabSurface SurfaceOf(BlockFacing rot, string run, string face, BlockFacing side)
    {
        EnumAxis? runAxis = RunAxis(run);
        if (runAxis.HasValue)
        {
            if (side.Axis == runAxis.Value)
            {
                return SlabSurface.End;
            }
        }
        BlockFacing splitSide = ((face == SplitFace) ? rot.Opposite : rot);
        if (side != splitSide)
        {
            return SlabSurface.Round;
        }
        return SlabSurface.Split;
    }

    /// <summary>
    /// Round is the debarked image for debarked skins and bark otherwise. Debarked ends try the
    /// debarked trunk path before the plain one.
    /// </summary>
    private void RetargetSpeciesTextures(ICoreAPI api)
    {
        SlabTextures textures = new SlabTextures();
        // A variant without wood keeps the textures its shape declares.
        if (Variant?["wood"] is not string wood || string.IsNullOrEmpty(wood))
        {
            return;
        }
        string domain = DomainOf(api, wood);
        bool isDebarkedVariant = IsDebarkedVariant;
        textures.round = Resolve(api, domain, (isDebarkedVariant ? SplitPath : BarkPath) + wood);
        textures.split = Resolve(api, domain, SplitPath + wood);
        textures.end = (isDebarkedVariant ? (Resolve(api, domain, EndDebarkedPath + wood) ?? Resolve(api, domain, EndPath + wood)) : Resolve(api, domain, EndPath + wood));
        // Fills gaps from the other images. After these three lines, all three locations are set
        // or all are null.
        textures.round = textures.round ?? textures.end ?? textures.split;
        textures.split = textures.split ?? textures.round;
        textures.end = textures.end ?? textures.round;
        if (textures.round == null)
        {
            if (warnedSpecies.TryAdd(wood, 0))
            {
                api.Logger.Warning("[immersivewoodworking] No bark, debarked or treetrunk texture for wood species '{0}' in domain '{1}' or in game; half-log slabs of that species fall back to aged wood.", wood, domain);
            }
            // Every surface then shares the game's aged image for this skin.
            textures.round = (textures.split = (textures.end = new AssetLocation("game", (isDebarkedVariant ? SplitPath : BarkPath) + "aged")));
        }
        // Without a valid rot, TextureFor falls back to round for every facing key.
        textures.rotFacing = BlockFacing.FromCode(Variant?["rot"]);
        textures.run = Variant?["run"];
        textures.faceState = Variant?["face"];
        // Both the world and the inventory dictionaries are retargeted, so the held item matches
        // the placed block.
        Retarget(Textures, textures.TextureFor);
        Retarget(TexturesInventory, textures.TextureFor);
    }

    /// <summary>
    /// Loops over a copy of the keys because entries are replaced during the loop. Changed entries
    /// are cloned before their Base is set, so the original CompositeTexture objects are not
    /// modified. Null entries and entries with a null Base are skipped. It returns the number of
    /// entries replaced.
    /// </summary>
    private static int Retarget(IDictionary<string, CompositeTexture> dict, System.Func<string, AssetLocation> want)
    {
        if (dict == null || dict.Count == 0)
        {
            return 0;
        }
        int count = 0;
        foreach (string key in new List<string>(dict.Keys))
        {
            AssetLocation wanted = want(key);
            CompositeTexture compositeTexture = dict[key];
            if (compositeTexture?.Base != null && !compositeTexture.Base.Equals(wanted))
            {
                CompositeTexture retargeted = compositeTexture.Clone();
                retargeted.Base = wanted.Clone();
                dict[key] = retargeted;
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Checks the species' own domain first, then the game domain, and returns null if neither has
    /// the image.
    /// </summary>
    private static AssetLocation Resolve(ICoreAPI api, string domain, string path)
    {
        AssetLocation ownLocation = new AssetLocation(domain, path);
        if (Has(api, ownLocation))
        {
            return ownLocation;
        }
        if (domain != "game")
        {
            AssetLocation gameLocation = new AssetLocation("game", path);
            if (Has(api, gameLocation))
            {
                return gameLocation;
            }
        }
        return null;
    }

    private static bool Has(ICoreAPI api, AssetLocation loc)
    {
        // Example: game:block/wood/bark/oak is checked as game:textures/block/wood/bark/oak.png.
        // The clone keeps the caller's location unchanged.
        return api.Assets.Exists(loc.Clone().WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png"));
    }

    /// <summary>
    /// Only the server changes the block. Shift steps rot, a positive dir turns the run axis, and a
    /// negative dir swaps bark and split faces. The block is exchanged only when the new state
    /// exists and differs from this one.
    /// </summary>
    public void Rotate(EntityAgent byEntity, BlockSelection blockSel, int dir)
    {
        if (blockSel == null)
        {
            return;
        }
        IWorldAccessor world = byEntity.World;
        if (world.Side != EnumAppSide.Server)
        {
            return;
        }
        string rot = Variant["rot"];
        string run = Variant["run"];
        string face = Variant["face"];
        if (rot != null && run != null && face != null)
        {
            BlockFacing rotFacing = BlockFacing.FromCode(rot);
            if (rotFacing != null)
            {
                // A mounted entity reads the shift key from its mount's controls.
                if ((byEntity.MountedOn?.Controls ?? byEntity.Controls).ShiftKey)
                {
                    (rot, run) = StepRot(rotFacing, run, dir);
                }
                else if (dir > 0)
                {
                    run = FlipRun(rotFacing, run) ?? run;
                }
                else
                {
                    face = ((face == BarkFace) ? SplitFace : BarkFace);
                }
                Block block = WithState(world, rot, run, face);
                if (block != null && block.Id != Id)
                {
                    world.BlockAccessor.ExchangeBlock(block.Id, blockSel.Position);
                    // Neighbours are notified so adjacent blocks can react to the changed shape.
                    world.BlockAccessor.TriggerNeighbourBlockUpdate(blockSel.Position);
                }
            }
        }
    }

    /// <summary>
    /// The facing index moves by -dir and wraps through GameMath.Mod, so index 0 with dir 1 becomes
    /// the last face. If the run axis would match the new rot axis, the run takes the old rot's
    /// axis so that grain and rot stay perpendicular.
    /// </summary>
    private static (string rot, string run) StepRot(BlockFacing rot, string run, int dir)
    {
        BlockFacing newRot = BlockFacing.ALLFACES[GameMath.Mod(rot.Index - dir, BlockFacing.ALLFACES.Length)];
        string newRun = ((HalfLogPlacement.RunAxis(run) != newRot.Axis) ? run : HalfLogPlacement.RunCode(rot.Axis));
        return (newRot.Code, newRun);
    }

    /// <summary>
    /// Picks the axis that is neither rot's nor run's. Example: rot up (Y) and run "we" (X) give Z.
    /// </summary>
    private static string FlipRun(BlockFacing rot, string run)
    {
        EnumAxis runAxis = HalfLogPlacement.RunAxis(run);
        foreach (EnumAxis axis in AllAxes)
        {
            if (axis != rot.Axis && axis != runAxis)
            {
                return HalfLogPlacement.RunCode(axis);
            }
        }
        return null;
    }

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        if (api is ICoreClientAPI)
        {
            // The cache key is shared, so every slab block uses the same array, built once.
            wrenchInteractions = ObjectCacheUtil.GetOrCreate(api, "iwHalfLogSlabWrenchInteractions", () =>
            {
                // Every item whose code matches wrench-* counts as a wrench in the hints.
                Item[] wrenches = api.World.SearchItems(new AssetLocation("wrench-*"));
                if (wrenches.Length == 0)
                {
                    return System.Array.Empty<WorldInteraction>();
                }
                ItemStack[] stacks = new ItemStack[wrenches.Length];
                for (int i = 0; i < wrenches.Length; i++)
                {
                    stacks[i] = new ItemStack(wrenches[i]);
                }
                return new WorldInteraction[]
                {
                    new WorldInteraction
                    {
                        ActionLangCode = "immersivewoodworking:blockhelp-halflogslab-flipface",
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = stacks
                    },
                    new WorldInteraction
                    {
                        ActionLangCode = "immersivewoodworking:blockhelp-halflogslab-turnrun",
                        MouseButton = EnumMouseButton.Left,
                        Itemstacks = stacks
                    },
                    new WorldInteraction
                    {
                        ActionLangCode = "immersivewoodworking:blockhelp-halflogslab-nextrot",
                        HotKeyCode = "shift",
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = stacks
                    }
                };
            });
        }
    }

    public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
    {
        WorldInteraction[] baseHelp = base.GetPlacedBlockInteractionHelp(world, selection, forPlayer);
        if (wrenchInteractions.Length == 0 || !CanWrenchHere(world, selection, forPlayer))
        {
            return baseHelp;
        }
        // Wrench hints come first, followed by the base hints.
        return wrenchInteractions.Append(baseHelp);
    }

    /// <summary>
    /// When a slab appears, disappears or changes, the neighbouring chunk is redrawn too, so meshes
    /// next to the slab are rebuilt.
    /// </summary>
    internal static void RegisterEdgeRedraw(ICoreClientAPI capi)
    {
        capi.Event.BlockChanged += (pos, oldBlock) =>
        {
            if (oldBlock is BlockHalfLogSlab || (capi.World.BlockAccessor.GetBlock(pos) is BlockHalfLogSlab))
            {
                capi.World.BlockAccessor.RedrawNeighbouringChunk(pos);
            }
        };
    }

    /// <summary>
    /// Claims are tested only for a client player in survival mode. Without claims, off the client,
    /// or in any other mode, the hints are shown.
    /// </summary>
    private static bool CanWrenchHere(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
    {
        if (world.Claims == null)
        {
            return true;
        }
        if (world is not IClientWorldAccessor clientWorld)
        {
            return true;
        }
        if (clientWorld.Player?.WorldData?.CurrentGameMode != EnumGameMode.Survival)
        {
            return true;
        }
        return world.Claims.TestAccess(clientWorld.Player, selection.Position, EnumBlockAccessFlags.BuildOrBreak) == EnumWorldAccessResponse.Granted;
    }

    public override AssetLocation GetRotatedBlockCode(int angle)
    {
        string rotCode = Variant["rot"];
        string runCode = Variant["run"];
        string face = Variant["face"];
        if (rotCode == null || runCode == null || face == null)
        {
            return Code;
        }
        // Quarter turns are wrapped into 0..3, so -90 degrees becomes 3 steps.
        int steps = GameMath.Mod(angle / 90, 4);
        if (steps == 0)
        {
            return Code;
        }
        BlockFacing rotFacing = BlockFacing.FromCode(rotCode);
        if (rotFacing == null)
        {
            return Code;
        }
        // Vertical rot codes are unchanged. Horizontal ones move back by steps in angle order.
        string rot = (rotFacing.IsVertical ? rotCode : BlockFacing.HORIZONTALS_ANGLEORDER[GameMath.Mod(rotFacing.HorizontalAngleIndex - steps, 4)].Code);
        EnumAxis runAxis = HalfLogPlacement.RunAxis(runCode);
        // Odd quarter turns swap the X and Z run axes, while vertical grain is unchanged. Example:
        // 90 degrees turns "we" to the Z run code.
        string run = ((steps % 2 == 0 || runAxis == EnumAxis.Y) ? runCode : HalfLogPlacement.RunCode((runAxis == EnumAxis.X) ? EnumAxis.Z : EnumAxis.X));
        return CodeWithState(rot, run, face) ?? Code;
    }

    public override AssetLocation GetVerticallyFlippedBlockCode()
    {
        string rot = Variant["rot"];
        string run = Variant["run"];
        string face = Variant["face"];
        if (rot == null || run == null || face == null)
        {
            return Code;
        }
        BlockFacing rotFacing = BlockFacing.FromCode(rot);
        // Only vertical rots change, up to down and down to up. Horizontal slabs keep their code.
        if (rotFacing == null || !rotFacing.IsVertical)
        {
            return Code;
        }
        return CodeWithState(rotFacing.Opposite.Code, run, face) ?? Code;
    }

    public override AssetLocation GetHorizontallyFlippedBlockCode(EnumAxis axis)
    {
        string rot = Variant["rot"];
        string run = Variant["run"];
        string face = Variant["face"];
        if (rot == null || run == null || face == null)
        {
            return Code;
        }
        BlockFacing rotFacing = BlockFacing.FromCode(rot);
        // Only a rot that lies on the flip axis is reversed. Others are symmetric under the flip
        // and keep their code.
        if (rotFacing == null || rotFacing.Axis != axis)
        {
            return Code;
        }
        return CodeWithState(rotFacing.Opposite.Code, run, face) ?? Code;
    }
}
