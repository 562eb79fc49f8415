using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace ImmersiveWoodworking;

/// <summary>
/// Tar kiln rig helpers that do not depend on the tar kiln itself: birch bark
/// detection and points, the sealing clay test, fill readouts, a storage-props
/// refresh for ground-storage cells, and the rig pot's staged mesh.
///
/// Bark is detected by the "bark-birch" collectible tag, or failing that by a
/// code path starting with "bark-birch". Points per bark unit come from the
/// config (wet or dry).
/// </summary>
internal static class TarRig
{
    /// <summary>Default pot capacity in points.</summary>
    public const int DefaultCapacity = 64;

    /// <summary>Bark fill stages the rig pot's shape carries.</summary>
    public const int FillStages = 4;

    const string BirchTag = "bark-birch";        // birch-bark tag and code prefix

    /// <summary>
    /// Bark units per bulk grab when the bark's ground-storage props give none.
    /// </summary>
    const int DefaultBulkQuantity = 8;

    const string TopKey = "pot-combined-empty-top";
    const string BotKey = "pot-combined-empty-bot";
    const string LidTexKey = "pot-combined-lid";
    const string LidElementPrefix = "lid";

    public static bool IsBirchBark(ICoreAPI api, ItemStack stack)
    {
        CollectibleObject item = stack?.Collectible;
        if (item == null) return false;

        // tags first; an empty tag set never matches, so it is skipped
        ITagRegistry<TagSet> tr = api.CollectibleTagRegistry;
        // If the tag is not registered, or its set is empty, the code-prefix test below is the
        // only one that applies.
        if (tr.TryCreateTagSet(out TagSet barkTags, BirchTag) == TagRegistryError.Success && !barkTags.IsEmpty)
        {
            TagSet itemTags = item.GetTags(stack);
            if (barkTags.Overlaps(ref itemTags)) return true;
        }
        // then the code prefix
        return item.Code?.Path.StartsWith(BirchTag, StringComparison.Ordinal) ?? false;
    }

    /// <summary>Config points for ONE bark unit: bark that can still dry counts as wet.</summary>
    public static int BirchPoints(ItemStack stack, int wetPoints, int dryPoints)
    {
        TransitionableProperties[] props = stack?.Collectible?.TransitionableProps;
        if (props != null)
        {
            foreach (TransitionableProperties p in props)
            {
                // Any Dry transition counts as wet, whatever its timing. Bark without one counts
                // as dry.
                if (p.Type == EnumTransitionType.Dry) return wetPoints;
            }
        }
        return dryPoints;
    }

    /// <summary>
    /// Bulk stack size of the bark in hand: its ground-storage bulk transfer quantity,
    /// or DefaultBulkQuantity when that is not set.
    /// </summary>
    public static int BirchBulkQuantity(ItemStack stack)
    {
        // A zero or negative bulk quantity also falls back to DefaultBulkQuantity.
        int bulkQuantity = stack?.Collectible?.GetBehavior<CollectibleBehaviorGroundStorable>()
            ?.StorageProps?.BulkTransferQuantity ?? 0;
        return bulkQuantity > 0 ? bulkQuantity : DefaultBulkQuantity;
    }

    // ------------------------------------------------------------ clay
    // The finish-sealing step.

    /// <summary>
    /// Sealing clay: any collectible whose code's first part is exactly "clay".
    /// </summary>
    public static bool IsSealingClay(ItemStack stack)
        => stack?.Collectible?.FirstCodePart() == "clay";

    /// <summary>
    /// Every birch-bark stack the running game registered, enumerated from the
    /// collectible registry and cached per API. Client side only (null on the server).
    /// bulk selects stacks of the bulk size instead of single units; null when none.
    /// </summary>
    public static ItemStack[] BirchBarkStacks(ICoreAPI api, bool bulk)
    {
        // The cache key is per API instance, so client and server never share a list.
        if (api is not ICoreClientAPI) return null;
        // bulk in the KEY: the plain and the bulk list are cached separately.
        ItemStack[] stacks = ObjectCacheUtil.GetOrCreate(api, bulk ? "iwBirchBarkStacksBulk" : "iwBirchBarkStacks", () =>
        {
            var list = new List<ItemStack>();
            foreach (CollectibleObject c in api.World.Collectibles)
            {
                if (c?.Code == null) continue;
                // Each collectible is probed with a one-unit stack, then resized, so the tag and
                // behaviour tests see a normal stack.
                var probe = new ItemStack(c, 1);
                if (!IsBirchBark(api, probe)) continue;
                probe.StackSize = bulk ? BirchBulkQuantity(probe) : 1;
                list.Add(probe);
            }
            return list.ToArray();
        });
        // The cached array may be empty, but callers only ever get null or a non-empty array.
        return stacks.Length == 0 ? null : stacks;
    }

    // ------------------------------------------------------------ fill readout

    /// <summary>
    /// Whole percent for one fill point value (display only). 0 only when
    /// empty; a NON-empty value rounds into [1,99] so "one short of full"
    /// never reads 100.
    /// </summary>
    public static int FillPercent(int fillPoints, int capacity)
    {
        if (fillPoints <= 0) return 0;
        if (fillPoints >= capacity) return 100;
        // With capacity 200 and 199 points, 99.5 rounds to 100, and the clamp brings it back to
        // 99. With capacity 64 and 1 point, 1.56 rounds to 2.
        return GameMath.Clamp((int)Math.Round(100.0 * fillPoints / capacity, MidpointRounding.AwayFromZero), 1, 99);
    }

    /// <summary>"immersivewoodworking:contained-tarrig-fill" (name + percent).</summary>
    public static string ContainedFillInfo(ItemSlot inSlot, int fillPoints, int capacity)
        => Lang.Get("immersivewoodworking:contained-tarrig-fill", inSlot.Itemstack?.GetName(), FillPercent(fillPoints, capacity));

    /// <summary>"immersivewoodworking:blockinfo-tarrig-fill" (percent only: the held block).</summary>
    public static string HeldFillInfo(int fillPoints, int capacity)
        => Lang.Get("immersivewoodworking:blockinfo-tarrig-fill", FillPercent(fillPoints, capacity));

    /// <summary>
    /// Pile title line: "123x name" for more than one, the plain name otherwise;
    /// null only for the defensive empty case.
    /// </summary>
    public static string ContainedPileTitle(ItemSlot inSlot, int quantity)
    {
        string name = inSlot.Itemstack?.GetName();
        if (name == null) return null;
        // The pile title uses the caller's quantity, not the stack size.
        return quantity > 1 ? Lang.Get("{0}x {1}", quantity, name) : name;
    }

    // ------------------------------------------------------------ birch drop

    /// <summary>
    /// Drop bark from the slot into the rig pot. TRUE iff bark actually went IN;
    /// a full pot shows an error (client) and takes nothing. Bulk drops up to the
    /// ground-storage bulk quantity in one press. Points are added per bark unit
    /// and capped at the pot's capacity; one sound per press.
    /// </summary>
    public static bool TryPackBirch(ICoreAPI api, BlockPos pos, ItemSlot birchSlot,
        ref int fillPoints, bool assembled, bool bulk = false)
    {
        ImmersiveWoodworkingConfig cfg = api.ModLoader
            .GetModSystem<ImmersiveWoodworkingModSystem>(true).Config;
        int capacity = cfg.TarPotCapacityPoints;
        int wet = cfg.TarBirchPointsWet, dry = cfg.TarBirchPointsDry;

        // full pot: nothing is deposited
        if (fillPoints >= capacity)
        {
            string code = assembled ? "immersivewoodworking:ingameerror-tarpot-full" : "immersivewoodworking:ingameerror-tarpot-fullassemble";
            (api as ICoreClientAPI)?.TriggerIngameError(birchSlot, "tarpotfull", Lang.Get(code));
            return false;
        }

        // Only the server changes the slot and the fill. The client returns false after passing
        // the full-pot check.
        if (api.Side != EnumAppSide.Server) return false;

        // The count is read before the loop because TakeOut can empty the slot.
        int count = bulk ? BirchBulkQuantity(birchSlot.Itemstack) : 1;
        bool any = false;
        for (int i = 0; i < count && fillPoints < capacity && !birchSlot.Empty; i++)   // consume and accumulate points per single unit
        {
            // Points are worked out per unit before it is removed, while the stack still exists. A
            // unit that overflows still costs one whole bark.
            fillPoints = Math.Min(capacity,
                fillPoints + BirchPoints(birchSlot.Itemstack, wet, dry));
            birchSlot.TakeOut(1);
            any = true;
        }
        if (any)
        {
            birchSlot.MarkDirty();
            // The sound is played once per press, not once per unit.
            api.World.PlaySoundAt(WorkSound, pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5, null, true, 12f);
        }
        return any;
    }

    static readonly AssetLocation WorkSound = new AssetLocation("game:sounds/player/build");

    /// <summary>
    /// Storage-props refresh for a ground-storage cell: when the props of the cell's
    /// current content differ from the cell's, force them and rebuild its storage
    /// properties. Non-ground-storage entities and empty cells are left alone.
    /// </summary>
    public static void RefreshCellStorageProps(BlockEntityContainer be)
    {
        if (be is not BlockEntityGroundStorage bg) return;
        GroundStorageProperties want = bg.Inventory.FirstNonEmptySlot?.Itemstack
            ?.Collectible?.GetBehavior<CollectibleBehaviorGroundStorable>()?.StorageProps;
        // The props are compared by reference, so only a different props object triggers a
        // rebuild.
        if (want == null || ReferenceEquals(bg.StorageProps, want)) return;
        bg.ForceStorageProps(want);
        bg.DetermineStorageProperties(null);
    }

    // ------------------------------------------------------------ the pot

    /// <summary>
    /// Bark fill stage for a point fill (0..FillStages): 0 at empty, FillStages
    /// at full, and the proportional stages in between.
    /// </summary>
    public static int FillStage(int fillPoints, int capacity)
    {
        if (fillPoints <= 0) return 0;
        if (fillPoints >= capacity) return FillStages;
        int stage = 0;
        for (int k = 1; k <= FillStages; k++)
        {
            // First stage is reached at exactly 1 point:
            int gate = k == 1 ? 1 : 1 + (int)Math.Round((k - 1) * (capacity - 1.0) / (FillStages - 1), MidpointRounding.AwayFromZero);
            if (fillPoints < gate) break;
            stage = k;
        }
        return stage;
    }

    /// <summary>
    /// ONE rig-pot mesh for a texture set at a bark fill stage, with an optional lid.
    /// Bark groups above the stage are blanked, and so are the lid elements when there
    /// is no lid; the top/bottom/lid textures are remapped. Meshes and shapes are cached
    /// per client session by (shape, textures, stage, lid); null when the shape is missing.
    /// </summary>
    public static MeshData PotMesh(ICoreClientAPI capi, AssetLocation shapeLoc,
        AssetLocation topTex, AssetLocation botTex, int stage, bool withLid,
        AssetLocation lidTex = null)
    {
        // The stage is clamped to 0..FillStages, so out-of-range input maps to empty or full.
        if (stage < 0) stage = 0;
        if (stage > FillStages) stage = FillStages;
        // One lock covers the cache and the temporary edits to shared Shape objects. Concurrent
        // calls could otherwise tesselate half-blanked elements.
        lock (MeshLock)
        {
            // The cache is weakly keyed by the client API, so it goes away with the session.
            SessionCache sc = sessionCaches.GetValue(capi, _ => new SessionCache());
            string shapeKey = shapeLoc.ToShortString();
            // The key holds everything that changes the mesh. A missing bottom texture is "-" and
            // a lidless mesh has no lid part. The lid texture defaults to the top texture, as in
            // the remap below.
            string key = shapeKey + "|" + topTex + "|" + (botTex != null ? botTex.ToString() : "-")
                       + "|s" + stage + (withLid ? "|lid:" + (lidTex ?? topTex) : "");
            if (sc.Meshes.TryGetValue(key, out MeshData cached)) return cached;

            Shape shape = GetShape(capi, sc, shapeLoc, shapeKey);
            if (shape == null)
            {
                // A missing shape is cached as null, so later calls don't retry the load.
                sc.Meshes[key] = null;
                return null;
            }
            // The shape object is shared through the cache: blanked elements have their
            // faces saved first and restored in the finally, whatever happens.
            var reps = new Dictionary<string, AssetLocation>();
            if (shape.Textures != null)
            {
                // The shape's own textures are copied first, so the overrides below replace only
                // the three pot keys.
                foreach (KeyValuePair<string, AssetLocation> kv in shape.Textures) reps[kv.Key] = kv.Value;
            }
            reps[TopKey] = topTex;
            if (botTex != null) reps[BotKey] = botTex;
            if (withLid) reps[LidTexKey] = lidTex ?? topTex;
            var src = new ShapeTexSource(capi, reps);
            var saved = new List<(ShapeElement el, ShapeElementFace[] faces)>();
            BlankGroupsAbove(shape.Elements, stage, saved);   // groups ABOVE stage blanked
            if (!withLid) BlankByPrefix(shape.Elements, LidElementPrefix, saved);  // lid-* drops without the lid
            MeshData mesh;
            try
            {
                capi.Tesselator.TesselateShape(shapeLoc.ToShortString(), shape, out mesh, src);
            }
            finally
            {
                foreach ((ShapeElement el, ShapeElementFace[] faces) in saved) el.FacesResolved = faces;
            }
            sc.Meshes[key] = mesh;
            return mesh;
        }
    }

    static Shape GetShape(ICoreClientAPI capi, SessionCache cache, AssetLocation shapeLoc, string key)
    {
        if (cache.Shapes.TryGetValue(key, out Shape cached)) return cached;
        Shape shape = Shape.TryGet(capi, shapeLoc);
        cache.Shapes[key] = shape;
        return shape;
    }

    /// <summary>
    /// Index k-1 holds the prefix for stage k. Its length must equal FillStages.
    /// </summary>
    static readonly string[] GroupPrefixes = { "pot-birch1_", "pot-birch2_", "pot-birch3_", "pot-birch4_" };
    static readonly ConditionalWeakTable<ICoreClientAPI, SessionCache> sessionCaches = new ConditionalWeakTable<ICoreClientAPI, SessionCache>();
    static readonly object MeshLock = new object();

    sealed class SessionCache
    {
        public readonly Dictionary<string, Shape> Shapes = new Dictionary<string, Shape>();
        public readonly Dictionary<string, MeshData> Meshes = new Dictionary<string, MeshData>();
    }

    /// <summary>
    /// Hide every bark group element beyond the pot's fill stage by swapping its
    /// faces for an all-null set, saving each element's ORIGINAL faces so the
    /// caller can restore them.
    /// </summary>
    static void BlankGroupsAbove(ShapeElement[] els, int keepStages,
        List<(ShapeElement, ShapeElementFace[])> saved)
    {
        if (els == null) return;
        foreach (ShapeElement e in els)
        {
            string n = e.Name ?? "";
            // Stage keepStages and every lower stage stay visible. An element is blanked at most
            // once, for its first matching prefix.
            for (int k = keepStages + 1; k <= FillStages; k++)   // groups ABOVE the fill
            {
                if (n.StartsWith(GroupPrefixes[k - 1], StringComparison.Ordinal))
                {
                    // The faces are saved before the swap, and saved order doesn't matter. Restore
                    // puts back each element's own array.
                    saved.Add((e, e.FacesResolved));
                    e.FacesResolved = new ShapeElementFace[6];   // null faces are skipped by the tesselator
                    break;
                }
            }
            // Children are searched even when their parent was blanked, since group elements may
            // be nested.
            BlankGroupsAbove(e.Children, keepStages, saved);
        }
    }

    // See PotMesh: same blanking, for every element whose name starts with the prefix.
    static void BlankByPrefix(ShapeElement[] els, string prefix,
        List<(ShapeElement, ShapeElementFace[])> saved)
    {
        if (els == null) return;
        foreach (ShapeElement e in els)
        {
            // This is a prefix match, so any element whose name starts with "lid" is hidden.
            if ((e.Name ?? "").StartsWith(prefix, StringComparison.Ordinal))
            {
                saved.Add((e, e.FacesResolved));
                e.FacesResolved = new ShapeElementFace[6];
            }
            BlankByPrefix(e.Children, prefix, saved);
        }
    }
}

    /// <summary>
    /// Texture-code -> asset remap for PotMesh's tesselation: each texture code
    /// resolves to its block atlas position, inserting the texture when needed;
    /// unknown codes and missing textures give the atlas's unknown texture.
    /// </summary>
    internal sealed class ShapeTexSource : ITexPositionSource
    {
        readonly ICoreClientAPI capi;
        readonly Dictionary<string, AssetLocation> textures;

        public ShapeTexSource(ICoreClientAPI capi, Dictionary<string, AssetLocation> textures)
        {
            this.capi = capi;
            this.textures = textures;
        }

        public Size2i AtlasSize => capi.BlockTextureAtlas.Size;
        public TextureAtlasPosition this[string textureCode]
        {
            get
            {
                // Codes missing from the remap use the unknown texture, not the shape's default.
                return textures.TryGetValue(textureCode, out AssetLocation loc)
                    ? GetOrInsert(loc)
                    : capi.BlockTextureAtlas.UnknownTexturePosition;
            }
        }

        TextureAtlasPosition GetOrInsert(AssetLocation path)
        {
            ITextureAtlasAPI atlas = capi.BlockTextureAtlas;
            // The atlas lookup comes first, so a texture is loaded from assets only the first
            // time.
            TextureAtlasPosition pos = atlas[path];
            if (pos != null) return pos;
            // Remapped locations may lack the "textures/" folder and the ".png" extension. Each is
            // added only if absent, on a clone, so the cache-key location stays unchanged.
            IAsset asset = capi.Assets.TryGet(path.Clone().WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png"), loadAsset: true);
            bool ok = false;
            TextureAtlasPosition inserted = null;
            if (asset != null)
            {
                ok = atlas.GetOrInsertTexture(path, out int _, out inserted, () => asset.ToBitmap(capi));
            }
            return ok && inserted != null ? inserted : atlas.UnknownTexturePosition;
        }
    }
