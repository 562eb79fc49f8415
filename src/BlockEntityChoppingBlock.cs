/*
 * Holds one choppable workpiece or one stuck axe on a wooden stand, and turns timed strikes into
 * chop results, tool wear, drops and experience. A chop starts with BeginChopHold, which snapshots
 * the owner, the workpiece, the swing time and the tool factors into a ChopHold. After that,
 * ChopTick runs every tick. Each tick either waits, lands a strike through ChopStrike or pauses
 * and relaunches, and it may restock the stand from the player's inventory. On the server, the
 * stand's chopProgress and chopWearCharged are the authority, are saved in the tree attributes and
 * are sent to clients. Clients play sounds and predict stage visuals ahead of the server, and they
 * rebuild the cached stand, content and tool meshes only when a key string changes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ImmersiveWoodworking;

// A placed workstation that holds one choppable workpiece (log, half-log or firewood) or one stuck axe. Chopping is
// driven by ChopTick: each strike advances a server-side ChopHold snapshot (tool tier, sharpness, maul) until the
// workpiece completes, then the result drops and the stand can restock itself from the player's inventory.
public class BlockEntityChoppingBlock : BlockEntity
{
    /// <summary>
    /// Played with no excluded player and a 16-block range whenever a workpiece or tool is put on,
    /// taken off, or restocked.
    /// </summary>
    private static readonly AssetLocation PlaceSound = new("immersivewoodworking", "sounds/place");

    // Sounds for a completed chop, picked at random.
    private static readonly AssetLocation[] ChopSounds =
    [
        new("immersivewoodworking", "sounds/chop/choppingwood1"),
        new("immersivewoodworking", "sounds/chop/choppingwood2"),
        new("immersivewoodworking", "sounds/chop/choppingwood3"),
        new("immersivewoodworking", "sounds/chop/choppingwood4"),
    ];

    // Sounds for an intermediate strike that does not yet complete the workpiece, picked at random.
    private static readonly AssetLocation[] StrikeSounds =
    [
        new("immersivewoodworking", "sounds/chop/axechop1"),
        new("immersivewoodworking", "sounds/chop/axechop2"),
        new("immersivewoodworking", "sounds/chop/axechop3"),
    ];

    // The live chopping block a legacy block is exchanged for (see SelfHealFromLegacy).
    private static readonly AssetLocation LiveChoppingBlockCode = new("immersivewoodworking", "choppingblock");

    // The stand shape, loaded once per client session.
    private static readonly AssetLocation StandShapePath = new("immersivewoodworking", "shapes/block/choppingblock.json");
    /// <summary>
    /// Shared by every stand. It stays null until the first GetStandShape call, and because of ??=
    /// a missing asset is looked up again on the next call instead of being cached as null.
    /// </summary>
    private static Shape sharedStandShape;

    /// <summary>One staged full-log shape per chopProgress third.</summary>
    private static readonly AssetLocation[] StageLogShapePaths =
    [
        new("immersivewoodworking", "shapes/block/choppingblock-log1.json"),
        new("immersivewoodworking", "shapes/block/choppingblock-log2.json"),
        new("immersivewoodworking", "shapes/block/choppingblock-log3.json"),
    ];

    /// <summary>
    /// Parallel to StageLogShapePaths. Each entry is filled lazily by GetStageLogShape, so only
    /// buckets that have been rendered are ever loaded.
    /// </summary>
    private static readonly Shape[] sharedStageLogShapes = new Shape[StageLogShapePaths.Length];

    /// <summary>One staged half-log shape per chopProgress half.</summary>
    private static readonly AssetLocation[] StageHalfLogShapePaths =
    [
        new("immersivewoodworking", "shapes/block/halflog-placed1.json"),
        new("immersivewoodworking", "shapes/block/halflog-placed2.json"),
    ];

    /// <summary>
    /// Parallel to StageHalfLogShapePaths and filled lazily by GetStageHalfLogShape, in the same
    /// way as the full-log array.
    /// </summary>
    private static readonly Shape[] sharedStageHalfLogShapes = new Shape[StageHalfLogShapePaths.Length];

    // The first code parts of the blocks that count as a log.
    internal static readonly string[] LogCodeParts = ["log", "logsection", "debarkedlog", "choppingblock"];

    /// <summary>
    /// Uniform scale applied about the block center in PoseToolOnStand, before any rotation.
    /// </summary>
    private static readonly float ToolScale = 0.8f;
    /// <summary>
    /// A quarter turn about Z, which PoseToolOnStand applies first to stand the item mesh on end.
    /// </summary>
    private static readonly float ToolStandUpRad = -GameMath.PIHALF;
    /// <summary>
    /// An eighth turn about X, applied after the stand-up turn and before the yaw, to give the
    /// stuck tool its lean.
    /// </summary>
    private static readonly float ToolLeanRad = -GameMath.PIHALF / 2f;

    /// <summary>
    /// Each dropped part gets an X and Z speed drawn uniformly from -0.075 to +0.075.
    /// </summary>
    private const double DropHorizontalVelocity = 0.075;
    /// <summary>
    /// Each dropped part gets an upward speed drawn from 0 up to 0.1.
    /// </summary>
    private const double DropVerticalVelocity = 0.1;
    private const string FirewoodCode = "firewood";
    private const string HalfLogCode = "halflog";
    /// <summary>
    /// Used by MakeHalfLogs as both the stack size and the drop count, so a split log always yields
    /// two half-logs in two drops.
    /// </summary>
    private const int HalfLogsPerLog = 2;
    internal const int ChopChainSteps = 3;
    /// <summary>
    /// Height of the stand's top face in block units. Laid content is lifted onto it, and the stuck
    /// tool's head is sunk just below it.
    /// </summary>
    private const float StandTopY = 0.6875f;
    /// <summary>
    /// How far below StandTopY the lowest tool vertex ends up after PoseToolOnStand.
    /// </summary>
    private const float ToolEmbedDepth = 0.08f;
    /// <summary>
    /// The lowest quarter of the posed tool's height counts as its head when the head's center is
    /// found.
    /// </summary>
    private const float ToolHeadBandFraction = 0.25f;

    // --- Handle ---
    private readonly InventoryGeneric inventory;
    /// <summary>
    /// At most one axe. The stand holds either this or a workpiece: TryPut and TryStickTool both
    /// refuse while either one is present.
    /// </summary>
    private ItemStack stuckTool;
    /// <summary>
    /// Facing taken from YawToPlayer when the tool was stuck in. It is part of the tool mesh key,
    /// so a new yaw forces a rebuild.
    /// </summary>
    private float stuckToolYaw;
    /// <summary>
    /// Null means the stand has no wood set; RebuildStandMesh then clears the stand mesh and
    /// OnTesselation falls back to the block's default mesh.
    /// </summary>
    private string wood;
    // --- Client meshes ---
    private ICoreClientAPI capi;
    /// <summary>
    /// Each cached mesh is paired with a key string; the mesh is rebuilt only when the freshly
    /// computed key differs from the stored one.
    /// </summary>
    private MeshData contentMesh;
    private string contentMeshKey;
    private MeshData toolMesh;
    private string toolMeshKey;
    private MeshData standMesh;
    private string standMeshForWood;

    // --- Fields ---
    private ChopHold chopHold;          // the current chop's snapshot (null: not chopping)
    // A hold whose owner has not ticked for this long may be taken over by another player.
    private const long ChopHoldOwnerTimeoutMs = 2000;
    /// <summary>
    /// Sent through RefuseChopHold and handled in OnReceivedServerPacket.
    /// </summary>
    private const int ChopRefusedPacketId = 2201; // server->client: our ChopBegin found another player mid-chop
    /// <summary>
    /// Fraction from 0 to 1 of the current workpiece. It resets to 0 on put, take, restock and
    /// completion, and it selects the visual stage bucket.
    /// </summary>
    private float chopProgress;
    private int chopWearCharged = -1; // server-only: wear already charged for THIS chopProgress; -1 = recompute from chopProgress
    private float contentYaw; // the laid workpiece's yaw on the stand
    private ImmersiveWoodworkingModSystem modSystem; // cached Api lookup

    /// <summary>The wood this stand is made of.</summary>
    public string Wood => wood;

    /// <summary>Paired with <see cref="Wood"/>: the domain to resolve bark/tree textures against.</summary>
    public string WoodDomain => woodDomain;

    /// <summary>
    /// Normalizes an empty wood to null and an empty domain to "game", the same rule
    /// FromTreeAttributes applies to saved values.
    /// </summary>
    internal void SetWood(string newWood, string newDomain)
    {
        wood = string.IsNullOrEmpty(newWood) ? null : newWood;
        woodDomain = string.IsNullOrEmpty(newDomain) ? "game" : newDomain;
    }

    /// <summary>
    /// Caches the mod system on first use, so it must not be read before Initialize has set Api.
    /// </summary>
    private ImmersiveWoodworkingConfig Config => (modSystem ??= Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>()).Config;

    /// <summary>
    /// Only the hold's owner gets the swing time snapshotted in the hold; any other player, or a
    /// call with no hold, gets the configured ChopSeconds.
    /// </summary>
    public float HeldChopSeconds(IPlayer byPlayer)
    {
        ChopHold hold = chopHold;
        return hold == null || hold.OwnerUid != byPlayer.PlayerUID ? Config.ChopSeconds : hold.Seconds;
    }

    public bool HasChopHold(IPlayer byPlayer)
    {
        ChopHold hold = chopHold;
        return hold != null && hold.OwnerUid == byPlayer.PlayerUID;
    }

    /// <summary>
    /// For a non-owner, a swing lands once the configured time has passed. For the owner, it counts
    /// as landed during a pause or after Done. Example: Seconds 1.0 and restock delay 0.5 give a
    /// first impact at 1.0, a pause until 1.5 and a next impact at 2.5.
    /// </summary>
    public bool SwingHasLanded(IPlayer byPlayer, float secondsUsed)
    {
        ChopHold hold = chopHold;
        if (hold == null || hold.OwnerUid != byPlayer.PlayerUID) return secondsUsed >= Config.ChopSeconds;
        if (hold.Done || hold.InDelay) return true;
        return secondsUsed >= hold.NextImpactAt;
    }

    /// <summary>
    /// Without a hold this is false, so Chop and ChopWearCost then keep the half-log stage.
    /// </summary>
    private bool HoldIsMaul => chopHold?.IsMaul ?? false;

    private float ToolTierSpeedFactor(ItemStack stack) => (modSystem ??= Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>()).ToolTierSpeedFactor(stack);

    private float ChopSharpnessFactor(ItemStack stack) => (modSystem ??= Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>()).ChopSharpnessFactor(stack);

    public bool HasContent => !inventory[0].Empty;

    public bool ContentIsChoppable() => HasContent && IsChoppable(inventory[0].Itemstack, Config);

    public bool HasTool => stuckTool != null;

    private string woodDomain = "game";

    // The axe each player swung with, keyed by the player's uid.
    private readonly Dictionary<string, (ItemSlot slot, ItemStack stack)> pendingAxes = [];

    /// <summary>
    /// One slot only. Its final id comes from LateInitialize, once the position is known.
    /// </summary>
    public BlockEntityChoppingBlock()
    {
        inventory = new InventoryGeneric(1, "choppingblock", "0", null, null); // standard capacity 1
    }

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        // The id includes the position, so every stand's inventory has its own id.
        inventory.LateInitialize("choppingblock-" + Pos, api);
        capi = api as ICoreClientAPI;
        if (capi != null)
        {
            RebuildStandMesh();
            UpdateContentMesh();
            UpdateToolMesh();
        }

        // Legacy chopping blocks are exchanged for the live block one tick after loading, server-side only.
        if (api.Side == EnumAppSide.Server && Block is BlockChoppingBlockLegacy)
        {
            // Runs 100 ms later. SelfHealFromLegacy checks the side and block type again before
            // doing anything.
            RegisterDelayedCallback(_ => SelfHealFromLegacy(), 100);
        }
    }

    /// <summary>Server-only, one-shot: swap the live stand in and carry the legacy wood over, leaving the
    /// contents untouched.</summary>
    private void SelfHealFromLegacy()
    {
        if (Api?.Side != EnumAppSide.Server) return;
        // Once the block is no longer a legacy block, a second call does nothing.
        if (Block is not BlockChoppingBlockLegacy legacy) return;
        Block stand = Api.World.GetBlock(LiveChoppingBlockCode);
        if (stand == null)
        {
            Api.World.Logger.Warning("[immersivewoodworking] Legacy chopping block at {0} could not migrate: live 'choppingblock' not found.", Pos);
            return;
        }
        Api.World.BlockAccessor.ExchangeBlock(stand.BlockId, Pos); // ExchangeBlock takes a block ID
        // Legacy blocks only stored wood from the base game, so the domain is fixed to "game".
        SetWood(legacy.LegacyWood, "game");
        MarkDirty(redrawOnClient: true);
    }

    /// <summary>
    /// Adds the content and tool meshes first. Returning true when a stand mesh exists replaces the
    /// block's default mesh; without one, the base class renders the default block.
    /// </summary>
    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
    {
        if (contentMesh != null) mesher.AddMeshData(contentMesh);
        if (toolMesh != null) mesher.AddMeshData(toolMesh);
        if (standMesh != null) { mesher.AddMeshData(standMesh); return true; }
        return base.OnTesselation(mesher, tessThreadTesselator);
    }

    private static Shape GetStandShape(ICoreClientAPI capi) => sharedStandShape ??= Shape.TryGet(capi, StandShapePath);
    private static Shape GetStageLogShape(ICoreClientAPI capi, int bucket)
    {
        // An out-of-range bucket is clamped to the nearest stage shape instead of throwing.
        bucket = GameMath.Clamp(bucket, 0, StageLogShapePaths.Length - 1);
        return sharedStageLogShapes[bucket] ??= Shape.TryGet(capi, StageLogShapePaths[bucket]);
    }

    private static Shape GetStageHalfLogShape(ICoreClientAPI capi, int bucket)
    {
        bucket = GameMath.Clamp(bucket, 0, StageHalfLogShapePaths.Length - 1);
        // Same lazy, clamped caching as GetStageLogShape, over the two half-log stages.
        return sharedStageHalfLogShapes[bucket] ??= Shape.TryGet(capi, StageHalfLogShapePaths[bucket]);
    }

    // The stand mesh is rebuilt only when the wood changes.
    private void RebuildStandMesh()
    {
        if (capi == null) return;
        // The key combines domain and wood, for example "game:oak", so the same wood name in
        // another domain still gets its own mesh.
        string key = wood == null ? null : WoodDomain + ":" + wood;
        // The wood has not changed, so the existing mesh stays.
        if (key == standMeshForWood) return;
        if (key == null)
        {
            standMesh = null; standMeshForWood = null;
            capi.World.BlockAccessor.MarkBlockDirty(Pos);
            return;
        }
        MeshData m = BuildStandMesh(capi, wood, WoodDomain);
        // If BuildStandMesh returns null, the old mesh and key stay, so the next call with this
        // wood tries again.
        if (m != null) { standMesh = m; standMeshForWood = key; capi.World.BlockAccessor.MarkBlockDirty(Pos); }
    }

    /// <summary>The stand shape tessellated with the given wood's bark and trunk textures.</summary>
    internal static MeshData BuildStandMesh(ICoreClientAPI capi, string wood, string woodDomain)
    {
        // Returns null if the stand shape asset cannot be loaded; callers then keep or fall back
        // to other meshes.
        Shape shape = GetStandShape(capi);
        if (shape == null) return null;
        AssetLocation barkTex = BarkTex(capi, wood, woodDomain);
        // The trunk texture is resolved the same way as the bark, through WoodTex, so a missing
        // custom texture falls back to the base game path.
        AssetLocation trunkTex = WoodTex(capi, woodDomain, "block/wood/treetrunk/" + wood);
        capi.Tesselator.TesselateShape("immersivewoodworking:choppingblock", shape, out MeshData mesh,
            new ChoppingBlockTexSource(capi, barkTex, trunkTex, woodDomain + ":" + wood));
        return mesh;
    }

    internal static AssetLocation BarkTex(ICoreClientAPI capi, string wood, string woodDomain) => WoodTex(capi, woodDomain, "block/wood/bark/" + wood);

    /// <summary>The wood and its domain stored on a stack, or null if it carries none.</summary>
    internal static (string wood, string domain)? StackSpecies(ItemStack stack)
    {
        // Returns null for a stack with no wood; a missing or empty domain becomes "game".
        string stackWood = stack.Attributes.GetString("wood");
        if (string.IsNullOrEmpty(stackWood)) return null;
        string domain = stack.Attributes.GetString("woodDomain", "game");
        return (stackWood, string.IsNullOrEmpty(domain) ? "game" : domain);
    }

    // The texture in the wood's own domain if it exists, else the same path in the base game.
    private static AssetLocation WoodTex(ICoreClientAPI capi, string domain, string path)
    {
        // The lookup adds the "textures/" prefix and the ".png" suffix only on a clone. The
        // returned location keeps the bare path that texture sources take. Example: domain
        // "somemod", path "block/wood/bark/oak" checks "somemod:textures/block/wood/bark/oak.png",
        // and if that file is missing returns "game:block/wood/bark/oak".
        AssetLocation loc = new(domain, path);
        if (capi.Assets.TryGet(loc.Clone().WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png"), true) != null) return loc;
        return new AssetLocation("game", path);
    }

    private void PlayChopSound(IPlayer byPlayer)
    {
        // Passing byPlayer as the dual-call player keeps the server from sending this sound to
        // that player; their client plays its own copy in ChopStrike.
        AssetLocation sound = ChopSounds[Api.World.Rand.Next(ChopSounds.Length)];
        Api.World.PlaySoundAt(sound, Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, byPlayer, true, 24f, 1f);
    }

    private void PlayStrikeSound(IPlayer byPlayer)
    {
        AssetLocation sound = StrikeSounds[Api.World.Rand.Next(StrikeSounds.Length)];
        Api.World.PlaySoundAt(sound, Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, byPlayer, true, 24f, 1f);
    }

    /// <summary>
    /// Accepts a choppable stack only onto an empty stand with no tool. The client returns true
    /// without moving anything and leaves the transfer to the server.
    /// </summary>
    public bool TryPut(ItemSlot fromSlot, IPlayer byPlayer)
    {
        if (HasContent || HasTool || !IsChoppable(fromSlot.Itemstack, Config)) return false;
        if (Api.Side != EnumAppSide.Server) return true;
        // Moves exactly one item; if nothing was moved, the put fails and no state changes.
        if (fromSlot.TryPutInto(Api.World, inventory[0], 1) <= 0) return false;
        chopProgress = 0f;
        // A fresh workpiece has had no wear charged yet, so this is set to 0 and not -1, which
        // would mean recompute.
        chopWearCharged = 0;
        // The laid workpiece faces the player who placed it.
        contentYaw = YawToPlayer(byPlayer);
        fromSlot.MarkDirty();
        UpdateContentMesh();
        MarkDirty(true);
        Api.World.PlaySoundAt(PlaceSound, Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, true, 16f, 1f);
        return true;
    }

    public bool TryTake(IPlayer byPlayer)
    {
        if (!HasContent) return false;
        if (Api.Side == EnumAppSide.Server)
        {
            // Takes the whole slot and resets progress, so the next workpiece starts clean.
            ItemStack stack = inventory[0].TakeOutWhole();
            chopProgress = 0f;
            chopWearCharged = 0;
            UpdateContentMesh();
            MarkDirty(true);
            byPlayer.InventoryManager.TryGiveItemstack(stack);
            // Whatever the player's inventory could not take is dropped one block above the
            // stand's center.
            if (stack.StackSize > 0) Api.World.SpawnItemEntity(stack, Pos.ToVec3d().Add(0.5, 1, 0.5));
            Api.World.PlaySoundAt(PlaceSound, Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, true, 16f, 1f);
        }
        return true;
    }

    public bool TryStickTool(ItemSlot fromSlot, IPlayer byPlayer)
    {
        if (HasContent || HasTool) return false;
        // Only a collectible whose tool type is Axe can be stuck in; any other item is refused on
        // both sides.
        if (fromSlot.Empty || fromSlot.Itemstack.Collectible?.Tool != EnumTool.Axe) return false;
        if (Api.Side != EnumAppSide.Server) return true;
        // Moves a single axe out of the player's slot, even from a larger stack.
        stuckTool = fromSlot.TakeOut(1);
        stuckToolYaw = YawToPlayer(byPlayer);
        fromSlot.MarkDirty();
        UpdateToolMesh();
        MarkDirty(true);
        Api.World.PlaySoundAt(PlaceSound, Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, true, 16f, 1f);
        return true;
    }

    public bool TryPullTool(IPlayer byPlayer)
    {
        if (!HasTool) return false;
        if (Api.Side == EnumAppSide.Server)
        {
            ItemStack tool = stuckTool;
            stuckTool = null;
            UpdateToolMesh();
            MarkDirty(true);
            // If the inventory refuses the axe, it is dropped above the stand instead.
            if (!byPlayer.InventoryManager.TryGiveItemstack(tool)) Api.World.SpawnItemEntity(tool, Pos.ToVec3d().Add(0.5, 1, 0.5));
            Api.World.PlaySoundAt(PlaceSound, Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, true, 16f, 1f);
        }
        return true;
    }

    /// <summary>Server-only: replaces the workpiece with its chop result, drops it and grants experience.</summary>
    public void Chop(IPlayer byPlayer)
    {
        // Runs only on the server with content present. If there is no result, for example because
        // the target item does not exist, the workpiece stays untouched.
        if (Api.Side != EnumAppSide.Server || !HasContent) return;
        ImmersiveWoodworkingModSystem system = Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>();
        ImmersiveWoodworkingConfig config = system.Config;
        ItemStack input = inventory[0].Itemstack;
        (ItemStack stack, int dropCount)? result = GetHandChopResult(Api.World, input, config, DropAmounts.Manual(config), HoldIsMaul);
        if (!result.HasValue) return;
        // The whole input is removed before drops spawn; the result amount comes from the config,
        // not from the input's stack size.
        inventory[0].TakeOutWhole();
        UpdateContentMesh();
        MarkDirty(true);
        ItemStack output = result.Value.stack;
        // The splitter bonus applies only when the output is firewood, never to half-logs or
        // sticks.
        if (IsFirewood(output) && system.TryGetSplitterYield(byPlayer, out float extra))
        {
            ApplySplitterYield(output, result.Value.dropCount, extra);
        }
        SpawnDistributed(output, result.Value.dropCount, byPlayer);
        ChopKind kind = ChopKindOf(input);
        // Experience is chosen by the input kind. Example: a half-log gives half of
        // XSkillsChopXpPerWorkpiece, and a full log gives all of it.
        float xp = kind switch
        {
            ChopKind.HalfLog => config.XSkillsChopXpPerWorkpiece * 0.5f,
            ChopKind.Log => config.XSkillsChopXpPerWorkpiece,
            ChopKind.Firewood => config.XSkillsFirewoodChopXp,
            _ => 0f,
        };
        // A maul that skips the half-log stage on a full log does two workpieces' worth of
        // splitting at once, so it gets double the per-workpiece experience.
        if (HoldIsMaul && config.HalfLogChopStage && IsFullLog(input)) xp = config.XSkillsChopXpPerWorkpiece * 2f;
        // The reason tag is the kind's enum name, for example "chop:Log".
        if (xp > 0f) system.GrantForestryXp(byPlayer, xp, "chop:" + kind);
        PlayChopSound(byPlayer);
    }

    // One strike of the current hold; returns true when it completed the workpiece.
    private bool ChopStrike(IPlayer byPlayer)
    {
        ChopHold hold = chopHold;
        if (hold == null) return false;
        float configMult = Config.ChopSpeedMultiplier;
        float metalMult = hold.MetalMult;
        float sharpMult = hold.SharpMult;
        ChopKind kind = ChopKindOf(hold.Ref);
        float kindMult = kind switch
        {
            ChopKind.HalfLog => Config.HalfLogChopSpeedMultiplier,
            ChopKind.Firewood => Config.FirewoodChopSpeedMultiplier,
            _ => 1f,
        };
        // The maul multiplier applies only to log-kind workpieces, and only while the half-log
        // stage is enabled.
        float maulMult = hold.IsMaul && Config.HalfLogChopStage && kind == ChopKind.Log ? Config.MaulChopSpeedMultiplier : 1f;
        // On the server the stand's progress counts, so a workpiece taken, laid or restocked mid-hold starts from 0.
        if (Api.Side == EnumAppSide.Server) hold.Progress = chopProgress;
        float before = hold.Progress;
        float step = metalMult * sharpMult * kindMult * maulMult * configMult;
        // Both sides feed the same inputs into the jitter, so client prediction and server
        // progress agree as long as their starting progress matches.
        float jitter = ChopJitterFactor(byPlayer, hold.WorkpieceIndex, before);
        hold.Progress += step * jitter;
        bool completed = hold.Progress >= 1f;
        if (Api.Side == EnumAppSide.Server)
        {
            // Wear is charged from the progress before and after this strike, before chopProgress
            // is reset on completion.
            WearThisStrike(byPlayer, before, hold.Progress, completed);
            chopProgress = completed ? 0f : hold.Progress;
            if (completed)
            {
                // The next workpiece starts with nothing charged, so its wear is not computed
                // again from leftover progress.
                chopWearCharged = 0;
                Chop(byPlayer);
            }
            else
            {
                // No strike sound plays if the workpiece has been taken off mid-hold.
                if (HasContent) PlayStrikeSound(byPlayer);
                MarkDirty(false);
            }
        }
        else if (completed)
        {
            // The client plays its own completion and strike sounds, because the server's calls
            // skip this player.
            PlayChopSound(byPlayer);
        }
        else
        {
            PlayStrikeSound(byPlayer);
            // Moves the predicted stage visual forward without waiting for the server.
            PredictChopStageVisual();
        }
        if (completed)
        {
            // Resets the hold for the next workpiece. The higher WorkpieceIndex also changes the
            // next jitter values.
            hold.Progress = 0f;
            hold.WorkpieceIndex++;
        }
        return completed;
    }

    // Deterministic per-strike jitter (same on server and client) from position, workpiece, player and progress.
    private float ChopJitterFactor(IPlayer byPlayer, int workpieceIndex, float before)
    {
        // An amplitude of zero or less turns jitter off with a factor of exactly 1.
        float amplitude = Config.ChopProgressJitter;
        if (amplitude <= 0f) return 1f;
        unchecked
        {
            // The start value is the 32-bit FNV offset basis read as a signed int, and each field
            // is mixed in with the FNV prime. The last two steps are multiply-xorshift mixing that
            // spreads the bits.
            int h = -2128831035;
            h = (h ^ Pos.X) * 16777619;
            h = (h ^ Pos.Y) * 16777619;
            h = (h ^ Pos.Z) * 16777619;
            h = (h ^ workpieceIndex) * 16777619;
            // Uses StableStringHash because string.GetHashCode is randomized per process in .NET,
            // which would make server and client disagree.
            h = (h ^ (int)StableStringHash(byPlayer.PlayerUID)) * 16777619;
            // Progress enters as an integer from 0 to 4096, so each strike along a workpiece
            // hashes differently.
            h = (h ^ (int)(GameMath.Clamp(before, 0f, 1f) * 4096f)) * 16777619;
            h = (h ^ (h >>> 16)) * -2048144777;
            h = (h ^ (h >>> 13)) * -1028477379;
            // The low 24 bits divided by 2^24 give a value in [0, 1).
            float unit = ((h ^ (h >>> 16)) & 0xFFFFFF) / 16777216f;
            // Maps the value to [1 - amplitude, 1 + amplitude). Example: amplitude 0.1 and unit
            // 0.75 give 1 + 0.5 × 0.1 = 1.05.
            return 1f + (unit * 2f - 1f) * amplitude;
        }
    }

    /// <summary>
    /// 32-bit FNV-1a over the UTF-16 code units, which gives the same result in every process.
    /// </summary>
    private static uint StableStringHash(string s)
    {
        uint hash = 2166136261u;
        for (int i = 0; i < s.Length; i++)
        {
            hash ^= s[i];
            hash *= 16777619u;
        }
        return hash;
    }

    /// <summary>
    /// Returns null for an empty slot or a non-axe. BeginChopHold passes that null on to IsMaul and
    /// the factor lookups.
    /// </summary>
    private static ItemStack ActiveAxe(IPlayer byPlayer)
    {
        ItemSlot slot = byPlayer.InventoryManager.ActiveHotbarSlot;
        if (slot.Empty || slot.Itemstack.Collectible?.Tool != EnumTool.Axe) return null;
        return slot.Itemstack;
    }

    /// <summary>
    /// The per-tick state machine for the owner's hold. It waits until NextImpactAt, strikes, then
    /// enters a pause that ends at RelaunchAt with a restock attempt and a new impact time. Calls
    /// from any player other than the owner return None without touching the hold.
    /// </summary>
    public ChopTickAction ChopTick(IPlayer byPlayer, float secondsUsed, float restockDelay)
    {
        ChopHold hold = chopHold;
        if (hold == null) return ChopTickAction.None;
        if (hold.OwnerUid != byPlayer.PlayerUID) return ChopTickAction.None;
        // Refreshed before every early exit below, so even an owner whose hold is Done keeps the
        // stand claimed against takeover.
        hold.LastTickMs = Api.World.ElapsedMilliseconds;
        float seconds = hold.Seconds;
        if (seconds <= 0f) return ChopTickAction.None;
        if (hold.Done) return ChopTickAction.None;
        // Stops the hold for good if the stand holds something unchoppable or a tool has been
        // stuck in.
        if (HasContent && !ContentIsChoppable())
        {
            hold.Done = true;
            return ChopTickAction.None;
        }
        if (HasTool)
        {
            hold.Done = true;
            return ChopTickAction.None;
        }
        if (hold.InDelay)
        {
            // The pause ends once the player's use time reaches RelaunchAt. A restock is tried
            // then, and the next impact is one full swing later.
            if (secondsUsed < hold.RelaunchAt) return ChopTickAction.None;
            hold.InDelay = false;
            TryAutoRestock(byPlayer, hold.Ref);
            hold.NextImpactAt = hold.RelaunchAt + seconds;
            return ChopTickAction.Relaunch;
        }
        if (secondsUsed < hold.NextImpactAt) return ChopTickAction.None;
        // CanRestock is checked only when the strike completed the workpiece. If nothing can
        // refill the stand, the hold ends here.
        if (ChopStrike(byPlayer) && !CanRestock(byPlayer, hold.Ref))
        {
            hold.Done = true;
            return ChopTickAction.None;
        }
        hold.InDelay = true;
        // A negative delay counts as zero. Example: impact at 2.0, delay 0.4 and Seconds 1.0 give
        // RelaunchAt 2.4 and a next impact at 3.4.
        hold.RelaunchAt = hold.NextImpactAt + (restockDelay > 0f ? restockDelay : 0f);
        return ChopTickAction.EnterPause;
    }

    /// <summary>
    /// Refuses only while another player's hold has ticked within the last 2000 ms; a stale hold,
    /// or the caller's own hold, is replaced. Example: owner's last tick at 10,000 ms; a call at
    /// 11,500 is refused, and one at 12,100 takes over.
    /// </summary>
    public bool BeginChopHold(float chopSeconds, IPlayer byPlayer)
    {
        long now = Api.World.ElapsedMilliseconds;
        ChopHold current = chopHold;
        if (current != null && current.OwnerUid != byPlayer.PlayerUID && now - current.LastTickMs < ChopHoldOwnerTimeoutMs)
        {
            RefuseChopHold(byPlayer);
            return false;
        }
        ItemStack axe = ActiveAxe(byPlayer);
        // The cloned content stack becomes Ref, which later decides the kind multiplier and what
        // counts as restock. Progress starts from the stand's current chopProgress.
        chopHold = new ChopHold(byPlayer.PlayerUID, now, chopSeconds, inventory[0].Itemstack?.Clone(), chopProgress,
            IsMaul(axe), ToolTierSpeedFactor(axe), ChopSharpnessFactor(axe));
        return true;
    }

    private void RefuseChopHold(IPlayer byPlayer)
    {
        // Only the server can tell the refused client. On the client, BeginChopHold just returns
        // false.
        if (Api.Side == EnumAppSide.Server && byPlayer is IServerPlayer serverPlayer)
        {
            ((ICoreServerAPI)Api).Network.SendBlockEntityPacket(serverPlayer, Pos, ChopRefusedPacketId);
        }
    }

    public override void OnReceivedServerPacket(int packetid, byte[] data)
    {
        if (packetid == ChopRefusedPacketId)
        {
            IPlayer player = capi?.World.Player;
            if (player == null) return;
            // Drops the local hold only if it belongs to this client's player, then cancels the
            // swing animation and shows the busy error.
            if (chopHold?.OwnerUid == player.PlayerUID) chopHold = null;
            BlockChoppingBlock.CancelChopAnim(player);
            capi.TriggerIngameError(this, "chopbusy", Lang.Get("immersivewoodworking:ingameerror-choppingblock-busy"));
            return;
        }
        base.OnReceivedServerPacket(packetid, data);
    }

    public void EndChopHold(IPlayer byPlayer)
    {
        // Only the owner can end its hold; calls from anyone else are ignored.
        if (chopHold == null || chopHold.OwnerUid != byPlayer.PlayerUID) return;
        chopHold = null;
        // The server marks the stand dirty so clients get the current state once the hold is gone.
        if (Api?.Side == EnumAppSide.Server) MarkDirty(false);
    }

    public void FaceContentTo(IPlayer byPlayer)
    {
        if (Api.Side != EnumAppSide.Server) return;
        ItemStack stack = inventory[0].Itemstack;
        // Only full logs and half-logs turn to face the player; firewood and other content keep
        // their yaw.
        if (!HasContent || (!IsFullLog(stack) && !IsHalfLog(stack))) return;
        float yaw = YawToPlayer(byPlayer);
        // An unchanged yaw causes no mesh rebuild and no resync.
        if (yaw == contentYaw) return;
        contentYaw = yaw;
        UpdateContentMesh();
        MarkDirty(false);
    }

    private float YawToPlayer(IPlayer byPlayer)
    {
        double dx = byPlayer.Entity.Pos.X - (Pos.X + 0.5);
        double dz = byPlayer.Entity.Pos.Z - (Pos.Z + 0.5);
        // Example: a player on the block's negative-Z side (dx 0, dz -2) gives atan2(0, 2) = 0.
        // One on the positive-X side (dx 2, dz 0) gives -π/2.
        return (float)Math.Atan2(-dx, -dz);
    }

    private bool CanRestock(IPlayer byPlayer, ItemStack justChopped)
    {
        // True only when auto restock is enabled and the player's inventory has a stack of the
        // same chop kind.
        return Config.AutoRestock && AutoRestockUtil.FindRestockSlot(byPlayer, RestockAccept(justChopped), RestockPreferred(justChopped)) != null;
    }

    private static Func<ItemStack, bool> RestockAccept(ItemStack justChopped)
    {
        ChopKind kind = ChopKindOf(justChopped);
        // A workpiece whose kind is None accepts no restock at all.
        return s => kind != ChopKind.None && ChopKindOf(s) == kind;
    }

    private static Func<ItemStack, bool> RestockPreferred(ItemStack justChopped)
    {
        // With no reference code there is no preference, and any stack of the right kind may be
        // chosen.
        if (justChopped?.Collectible?.Code == null) return null;
        ItemStack sample = justChopped;
        return s => SameChoppableSpecies(sample, s);
    }

    private static bool SameChoppableSpecies(ItemStack a, ItemStack b)
    {
        if (a.Collectible?.Code == null || !a.Collectible.Code.Equals(b.Collectible?.Code)) return false;
        // Logs and firewood differ by code, so equal codes are enough. Half-logs share one code,
        // so their wood, domain and debarked flag must also match.
        if (!IsHalfLog(a)) return true;
        return a.Attributes.GetString("wood", "") == b.Attributes.GetString("wood", "")
            && a.Attributes.GetString("woodDomain", "game") == b.Attributes.GetString("woodDomain", "game")
            && ItemHalfLog.IsDebarked(a) == ItemHalfLog.IsDebarked(b);
    }

    private void TryAutoRestock(IPlayer byPlayer, ItemStack justChopped)
    {
        // Runs only on the server, onto an empty stand with no tool. If the stand was refilled by
        // hand during the pause, nothing is taken from the inventory.
        if (Api.Side != EnumAppSide.Server || HasContent || HasTool) return;
        ItemSlot slot = AutoRestockUtil.FindRestockSlot(byPlayer, RestockAccept(justChopped), RestockPreferred(justChopped));
        if (slot == null) return;
        // Moves one item; the stand's progress and wear are reset only if something actually
        // moved.
        if (slot.TryPutInto(Api.World, inventory[0], 1) > 0)
        {
            chopProgress = 0f;
            chopWearCharged = 0;
            slot.MarkDirty();
            UpdateContentMesh();
            MarkDirty(true);
            Api.World.PlaySoundAt(PlaceSound, Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, true, 16f, 1f);
        }
    }

    // Charges the share of the workpiece's wear that this strike's progress accounts for.
    private void WearThisStrike(IPlayer byPlayer, float progressBefore, float progressAfter, bool completed)
    {
        // Charges the part of the cost for the progress reached so far. Example: cost 6 and
        // progress 0 to 0.4 gives (int)2.4 = 2. Then 0.4 to 0.8 gives 4 - 2 = 2, and completion
        // gives 6 - 4 = 2, for a total of exactly 6.
        int cost = ChopWearCost();
        if (cost <= 0) return;
        // -1 means unknown, as after loading a save without the field, so the amount already
        // charged is worked out from the progress before this strike.
        if (chopWearCharged < 0) chopWearCharged = (int)(GameMath.Clamp(progressBefore, 0f, 1f) * cost);
        int due = (completed ? cost : (int)(GameMath.Clamp(progressAfter, 0f, 1f) * cost)) - chopWearCharged;
        // A strike whose share rounds down to nothing charges nothing; the remainder is caught up
        // later.
        if (due <= 0) return;
        chopWearCharged += due;
        WearSwingAxe(byPlayer, due);
    }

    /// <summary>
    /// The wear for one workpiece depends on what the chop turns it into. With AxeDurabilityPerLog
    /// 10: splitting a log into halves costs 4, each half-log costs 3, so the full chain costs 10.
    /// A log chopped straight to firewood costs 10.
    /// </summary>
    private int ChopWearCost()
    {
        int perLog = Config.AxeDurabilityPerLog;
        if (perLog <= 0) return 0;
        ItemStack input = inventory[0].Itemstack;
        (ItemStack stack, int dropCount)? result = GetHandChopResult(Api.World, input, Config, DropAmounts.Manual(Config), HoldIsMaul);
        if (!result.HasValue) return 0;
        if (IsHalfLog(result.Value.stack)) return SplitWearCost();
        if (IsHalfLog(input)) return PerHalfLogWear();
        if (IsFullLog(input)) return perLog;
        // Other inputs, such as firewood split into sticks, scale by output size over
        // FirewoodPerLog, with at least 1. Math.Round uses banker's rounding, so 2.5 becomes 2.
        int scaled = (int)Math.Round((double)result.Value.stack.StackSize / Math.Max(1, Config.FirewoodPerLog) * perLog);
        return scaled >= 1 ? scaled : 1;
    }

    private int PerHalfLogWear()
    {
        int perLog = Config.AxeDurabilityPerLog;
        if (perLog <= 0) return 0;
        // A third of the per-log cost, with at least 1. Example: 10 gives 3, and 2 gives 1.
        int share = perLog / 3;
        return share >= 1 ? share : 1;
    }

    private int SplitWearCost()
    {
        int perLog = Config.AxeDurabilityPerLog;
        if (perLog <= 0) return 0;
        // Whatever the two half-logs do not cover. Example: 10 - 2 × 3 = 4. When perLog is 1 or 2
        // this is zero or less, so WearThisStrike charges nothing for the split.
        return perLog - 2 * PerHalfLogWear();
    }

    private void WearSwingAxe(IPlayer byPlayer, int cost)
    {
        if (cost <= 0) return;
        (ItemSlot pendingSlot, ItemStack pendingStack) = PeekPendingAxe(byPlayer);
        // Prefers the slot captured at swing start if it still holds that same stack instance and
        // it is an axe. Otherwise the current hotbar slot takes the wear.
        ItemSlot slot = pendingSlot != null && pendingSlot.Itemstack == pendingStack && pendingStack != null && pendingStack.Collectible.Tool == EnumTool.Axe
            ? pendingSlot
            : byPlayer.InventoryManager.ActiveHotbarSlot;
        // If the chosen slot holds no axe, nothing is damaged.
        if (slot.Empty || slot.Itemstack.Collectible.Tool != EnumTool.Axe) return;
        slot.Itemstack.Collectible.DamageItem(Api.World, byPlayer.Entity, slot, cost, true);
        slot.MarkDirty();
    }

    public void CapturePendingAxe(IPlayer byPlayer)
    {
        // Server-only. The captured stack is compared by reference later, so replacing the item in
        // that slot makes the capture stale.
        if (Api.Side != EnumAppSide.Server) return;
        ItemSlot slot = byPlayer.InventoryManager.ActiveHotbarSlot;
        if (!slot.Empty && slot.Itemstack.Collectible.Tool == EnumTool.Axe)
        {
            pendingAxes[byPlayer.PlayerUID] = (slot, slot.Itemstack);
        }
    }

    public void ClearPendingAxe(IPlayer byPlayer)
    {
        // Removing the entry makes WearSwingAxe fall back to the active hotbar slot.
        if (Api.Side == EnumAppSide.Server) pendingAxes.Remove(byPlayer.PlayerUID);
    }

    private (ItemSlot slot, ItemStack stack) PeekPendingAxe(IPlayer byPlayer)
    {
        if (!pendingAxes.TryGetValue(byPlayer.PlayerUID, out (ItemSlot slot, ItemStack stack) entry)) return (null, null);
        return (entry.slot, entry.stack);
    }

    /// <summary>
    /// Spawns each part from DropDistribution.SplitEvenly as its own item entity. A part goes to
    /// the player when TrySpawnAtPlayer accepts it, and otherwise is thrown from the stand's top.
    /// </summary>
    private void SpawnDistributed(ItemStack template, int dropCount, IPlayer byPlayer)
    {
        Random rand = Api.World.Rand;
        foreach (int size in DropDistribution.SplitEvenly(template.StackSize, dropCount))
        {
            ItemStack part = template.Clone();
            part.StackSize = size;
            if (DropDistribution.TrySpawnAtPlayer(Config, Api.World, byPlayer, part)) continue;
            // Each part appears at a random X and Z between 0.25 and 0.75 of the block, at height
            // 0.9.
            Vec3d spawnPos = Pos.ToVec3d().Add(0.25 + rand.NextDouble() * 0.5, 0.9, 0.25 + rand.NextDouble() * 0.5);
            Vec3d velocity = new(
                (rand.NextDouble() * 2 - 1) * DropHorizontalVelocity,
                rand.NextDouble() * DropVerticalVelocity,
                (rand.NextDouble() * 2 - 1) * DropHorizontalVelocity);
            Api.World.SpawnItemEntity(part, spawnPos, velocity);
        }
    }

    private static bool IsLog(ItemStack stack) => CodeParts.IsAny(stack?.Block?.Code, 0, LogCodeParts);

    private static bool IsFirewood(ItemStack stack) => CodeParts.EndsWith(stack?.Item?.Code, 0, FirewoodCode);

    /// <summary>
    /// An ordinal suffix match, so a code part like "pinefirewood" counts as well as "firewood"
    /// itself.
    /// </summary>
    internal static bool IsFirewoodCodePart(string part) => part != null && part.EndsWith(FirewoodCode, StringComparison.Ordinal);

    private static bool IsHalfLog(ItemStack stack) => CodeParts.Is(stack?.Item?.Code, 0, HalfLogCode);

    private static bool IsFullLog(ItemStack stack) => IsFullLogBlock(stack?.Block);

    internal static bool IsFullLogBlock(Block block)
    {
        AssetLocation code = block?.Code;
        return CodeParts.Is(code, 0, "log") || CodeParts.Is(code, 0, "debarkedlog");
    }

    internal static bool IsDebarkedLogBlock(Block block) => CodeParts.Is(block?.Code, 0, "debarkedlog");

    private static bool IsMaul(ItemStack stack) => CodeParts.Is(stack?.Collectible?.Code, 0, "maul");

    /// <summary>
    /// Logs always count and half-logs always count. Firewood counts only when
    /// AllowFirewoodToSticks is on.
    /// </summary>
    internal static bool IsChoppable(ItemStack stack, ImmersiveWoodworkingConfig config)
    {
        if (IsLog(stack)) return true;
        if (config.AllowFirewoodToSticks && IsFirewood(stack)) return true;
        return IsHalfLog(stack);
    }

    /// <summary>
    /// Checks the first code part only and ignores the config, so firewood counts here even when
    /// firewood chopping is off.
    /// </summary>
    internal static bool CouldBeChoppable(CollectibleObject obj)
    {
        if (obj?.Code == null) return false;
        string first = obj.FirstCodePart();
        return Array.IndexOf(LogCodeParts, first) >= 0 || IsFirewoodCodePart(first) || first == HalfLogCode;
    }

    /// <summary>
    /// Half-log is tested first. A stack that matches nothing is None, which stops restocking and
    /// gets no kind multiplier.
    /// </summary>
    private static ChopKind ChopKindOf(ItemStack stack)
    {
        if (IsHalfLog(stack)) return ChopKind.HalfLog;
        if (IsLog(stack)) return ChopKind.Log;
        if (IsFirewood(stack)) return ChopKind.Firewood;
        return ChopKind.None;
    }

    /// <summary>
    /// A half-log gets half of a log's firewood and drops, with integer division. Example:
    /// FirewoodPerLog 5 and 3 drops give 2 firewood in 1 drop. A drop count of 1 or less still
    /// gives one drop.
    /// </summary>
    internal static (ItemStack stack, int dropCount)? GetChopResult(IWorldAccessor world, ItemStack input, ImmersiveWoodworkingConfig config, DropAmounts amounts)
    {
        if (input == null) return null;
        if (IsHalfLog(input)) return MakeFirewood(world, ChopInputSpecies(input), amounts.FirewoodPerLog / 2, Math.Max(1, amounts.FirewoodDropCount / 2));
        if (IsLog(input)) return MakeFirewood(world, ChopInputSpecies(input), amounts.FirewoodPerLog, amounts.FirewoodDropCount);
        if (config.AllowFirewoodToSticks && IsFirewood(input)) return MakeSticks(world, amounts);
        return null;
    }

    private static (ItemStack stack, int dropCount)? MakeFirewood(IWorldAccessor world, (string wood, string domain) species, int total, int dropCount)
    {
        Item firewood = ResolveFirewood(world, species);
        if (firewood == null) return null;
        // The size is clamped to at least 1 and at most what the drops can hold. Example: 2 drops
        // with a max stack of 64 allow up to 128.
        int size = GameMath.Clamp(total, 1, dropCount * firewood.MaxStackSize);
        return (new ItemStack(firewood, size), dropCount);
    }

    // The wood's own firewood, then the base game's one for that wood, then plain firewood.
    private static Item ResolveFirewood(IWorldAccessor world, (string wood, string domain) species)
    {
        if (!string.IsNullOrEmpty(species.wood))
        {
            string path = species.wood + FirewoodCode;
            Item item = world.GetItem(new AssetLocation(species.domain, path));
            if (item != null) return item;
            if (species.domain != "game")
            {
                Item gameItem = world.GetItem(new AssetLocation("game", path));
                if (gameItem != null) return gameItem;
            }
        }
        return world.GetItem(new AssetLocation("game", FirewoodCode));
    }

    private static (string wood, string domain) ChopInputSpecies(ItemStack input)
    {
        if (!IsHalfLog(input)) return LogBlockSpecies(input.Block);
        // Half-logs carry their species in attributes; a missing domain becomes "game".
        return (input.Attributes?.GetString("wood"), input.Attributes?.GetString("woodDomain", "game") ?? "game");
    }

    private void ApplySplitterYield(ItemStack stack, int dropCount, float extra)
    {
        // The bonus is scaled by chance from the current size; the result stays within 1 and the
        // drop count times the max stack size.
        int bonus = XSkillsYield.ChanceScaled(stack.StackSize, extra, Api.World.Rand);
        if (bonus <= 0) return;
        int max = dropCount * stack.Collectible.MaxStackSize;
        stack.StackSize = GameMath.Clamp(stack.StackSize + bonus, 1, max);
    }

    internal static (ItemStack stack, int dropCount)? GetHandChopResult(IWorldAccessor world, ItemStack input, ImmersiveWoodworkingConfig config, DropAmounts amounts, bool skipHalfLogStage = false)
    {
        // With the half-log stage on, a full log splits into half-logs first, unless
        // skipHalfLogStage is set, as for a maul. Every other input goes straight to
        // GetChopResult.
        if (config.HalfLogChopStage && !skipHalfLogStage && IsFullLog(input)) return MakeHalfLogs(world, input, config);
        return GetChopResult(world, input, config, amounts);
    }

    private static (ItemStack stack, int dropCount)? MakeHalfLogs(IWorldAccessor world, ItemStack log, ImmersiveWoodworkingConfig config)
    {
        Item halfLog = world.GetItem(new AssetLocation("immersivewoodworking", HalfLogCode));
        if (halfLog == null) return null;
        ItemStack stack = new(halfLog, HalfLogsPerLog);
        (string logWood, string logDomain) = LogStackSpecies(log);
        if (logWood != null)
        {
            stack.Attributes.SetString("wood", logWood);
            stack.Attributes.SetString("woodDomain", logDomain);
        }
        // The debarked flag follows the log block, so half-logs from a debarked log are debarked
        // too.
        ItemHalfLog.StampDebarked(stack, IsDebarkedLogBlock(log.Block));
        return (stack, HalfLogsPerLog);
    }

    private static (string wood, string domain) LogStackSpecies(ItemStack log) => LogBlockSpecies(log.Block);

    internal static (string wood, string domain) LogBlockSpecies(Block block)
    {
        if (block?.Code == null) return (null, "game");
        string domain = block.Code.Domain;
        // For a code shaped like "log-grown-oak-ud" the wood is part 2. A "debarkedlog" code puts
        // the wood in part 1. The domain is always the block's own.
        return (block.FirstCodePart() == "debarkedlog" ? block.FirstCodePart(1) : block.FirstCodePart(2), domain);
    }

    internal static (ItemStack stack, int dropCount)? MakeSticks(IWorldAccessor world, DropAmounts amounts)
    {
        Item stick = world.GetItem(new AssetLocation("game", "stick"));
        if (stick == null) return null;
        // The stick count is clamped the same way MakeFirewood clamps firewood.
        int size = GameMath.Clamp(amounts.SticksPerFirewood, 1, amounts.SticksDropCount * stick.MaxStackSize);
        return (new ItemStack(stick, size), amounts.SticksDropCount);
    }

    /// <summary>Content mesh refresh: an empty slot drops the cached mesh; otherwise the mesh is rebuilt only when
    /// LaidWorkpieceIdentity changes.</summary>
    private void UpdateContentMesh()
    {
        // The server never builds content meshes.
        if (capi == null) return;
        if (!HasContent)
        {
            contentMeshKey = null;
            contentMesh = null;
            capi.World.BlockAccessor.MarkBlockDirty(Pos);
            return;
        }
        ItemStack stack = inventory[0].Itemstack;
        // The key includes progress only through its stage bucket, so strikes within one bucket
        // cause no rebuild.
        string key = LaidWorkpieceIdentity(stack, chopProgress, contentYaw);
        if (key == contentMeshKey) return;
        contentMeshKey = key;
        contentMesh = BuildLaidWorkpieceMesh(capi, stack, chopProgress, contentYaw);
        capi.World.BlockAccessor.MarkBlockDirty(Pos);
    }

    /// <summary>The laid content's cache identity: a full log keys on its code, stage bucket and yaw; a half-log
    /// on its code, wood, debarked flag, stage bucket and yaw; anything else on its code and wood.</summary>
    internal static string LaidWorkpieceIdentity(ItemStack stack, float progress, float yaw)
    {
        // Yaw is only part of the key for full logs and half-logs, since only those are re-faced.
        if (IsFullLog(stack)) return "full|" + stack.Collectible?.Code + "|" + LogStageBucket(progress) + "|" + yaw;
        return IsHalfLog(stack)
            ? "half|" + stack.Collectible?.Code + "|" + stack.Attributes.GetString("wood", "") + "|" + stack.Attributes.GetString("woodDomain", "") + "|" + (ItemHalfLog.IsDebarked(stack) ? "bare" : "bark") + "|" + HalfLogStageBucket(progress) + "|" + yaw
            : "laid|" + stack.Collectible?.Code + "|" + stack.Attributes.GetString("wood", "") + "|" + stack.Attributes.GetString("woodDomain", "");
    }

    /// <summary>Mesh for the laid content at the given chop progress: a full log gets its staged shape, a half-log
    /// its own staged shape, every other stack BuildLaidContentMesh's normal path.</summary>
    internal static MeshData BuildLaidWorkpieceMesh(ICoreClientAPI capi, ItemStack stack, float progress, float yaw)
    {
        // Each staged builder falls back to the generic laid mesh when its shape or wood is
        // missing.
        if (IsFullLog(stack)) return BuildStagedLogMesh(capi, stack, LogStageBucket(progress), yaw) ?? BuildLaidContentMesh(capi, stack);
        if (!IsHalfLog(stack)) return BuildLaidContentMesh(capi, stack);
        return BuildPlacedHalfLogMesh(capi, stack, HalfLogStageBucket(progress), yaw) ?? BuildLaidContentMesh(capi, stack);
    }

    // Client-side: advance the visual progress to the predicted hold progress and rebuild on a stage change.
    private void PredictChopStageVisual()
    {
        if (capi == null) return;
        ChopHold hold = chopHold;
        if (hold == null) return;
        ItemStack stack = inventory[0].Itemstack;
        if (stack == null) return;
        // The client's prediction only moves forward; a smaller hold progress, as after a reset,
        // is ignored here.
        if (hold.Progress < chopProgress) return;
        // -1 marks content that has no stages, so a rebuild happens only when a log's or
        // half-log's bucket actually changes. Example: 0.30 to 0.45 moves a full log from bucket 0
        // to 1.
        int bucketBefore = IsFullLog(stack) ? ChopVisualBucket : IsHalfLog(stack) ? HalfLogVisualBucket : -1;
        chopProgress = hold.Progress;
        int bucketAfter = IsFullLog(stack) ? ChopVisualBucket : IsHalfLog(stack) ? HalfLogVisualBucket : -1;
        if (bucketAfter != bucketBefore) UpdateContentMesh();
    }

    /// <summary>Lays a content mesh on top of the stand: firewood is turned on its side, then the mesh is scaled
    /// about the block center and lifted onto the stand's top.</summary>
    internal static void PoseLaidContent(MeshData mesh, ItemStack stack)
    {
        float layingScale;
        if (IsFirewood(stack))
        {
            mesh.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), GameMath.PIHALF, 0f, 0f);
            layingScale = 0.72f;
        }
        else
        {
            layingScale = 0.6375f;
        }
        mesh.Scale(new Vec3f(0.5f, 0.5f, 0.5f), layingScale, layingScale, layingScale);
        // Scaling about the center lifts a bottom at y 0 by half the lost height. The translation
        // then places it on the stand. Example: scale 0.6375 gives a gap of 0.18125 and a lift of
        // 0.50625, so the bottom sits at 0.6875.
        float bottomGap = 0.5f * (1f - layingScale);
        mesh.Translate(0f, StandTopY - bottomGap, 0f);
    }

    /// <summary>Mesh for a laid content stack: a chopping block item renders as its wood's stand, a block as its
    /// block mesh, a half-log as its own mesh, any other item as its item mesh; all posed by PoseLaidContent.</summary>
    internal static MeshData BuildLaidContentMesh(ICoreClientAPI capi, ItemStack stack)
    {
        MeshData m;
        // The branches are tried in order: a chopping block item with wood shows its stand mesh,
        // then any block, then a half-log with wood, then any item. A stack with neither block nor
        // item gets no mesh.
        if (stack.Block is BlockChoppingBlock && StackSpecies(stack) is { } species && BuildStandMesh(capi, species.wood, species.domain) is MeshData standMesh) m = standMesh;
        else if (stack.Block != null) capi.Tesselator.TesselateBlock(stack.Block, out m);
        else if (stack.Item is ItemHalfLog && stack.Attributes.GetString("wood") is string halfWood
            && ItemHalfLog.BuildHalfLogMesh(capi, halfWood, stack.Attributes.GetString("woodDomain", "game"), ItemHalfLog.IsDebarked(stack)) is MeshData halfLogMesh) m = halfLogMesh;
        else if (stack.Item != null)
        {
            capi.Tesselator.TesselateItem(stack.Item, out m, new LaidContentItemTexSource(capi, stack.Item));
            // Every render pass is forced to BlendNoCull, so the item mesh draws from both sides.
            for (int i = 0; i < m.RenderPassCount; i++) m.RenderPassesAndExtraBits[i] = (short)EnumChunkRenderPass.BlendNoCull;
        }
        else return null;
        PoseLaidContent(m, stack);
        return m;
    }

    /// <summary>The staged full-log shape for a bucket, textured with the log's wood, yawed about the block
    /// center.</summary>
    internal static MeshData BuildStagedLogMesh(ICoreClientAPI capi, ItemStack logStack, int bucket, float yaw)
    {
        Block block = logStack.Block;
        if (block == null) return null;
        Shape stageShape = GetStageLogShape(capi, bucket);
        if (stageShape == null) return null;
        string logWood = LogStackSpecies(logStack).wood;
        // A log block whose wood cannot be read returns null, and the caller falls back to the
        // plain block mesh.
        if (logWood == null) return null;
        SawInput kind = IsDebarkedLogBlock(block) ? SawInput.DebarkedLog : SawInput.Log;
        capi.Tesselator.TesselateShape("immersivewoodworking:choppingblock-log", stageShape, out MeshData mesh,
            LogTexSource.ForLog(capi, block, kind, logWood));
        if (yaw != 0) mesh.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0f, yaw, 0f);
        return mesh;
    }

    /// <summary>The half-log counterpart of <see cref="BuildStagedLogMesh"/>: one of the two staged half-log
    /// shapes, textured bark or debarked, yawed about the block center.</summary>
    internal static MeshData BuildPlacedHalfLogMesh(ICoreClientAPI capi, ItemStack stack, int bucket, float yaw)
    {
        string wood = stack.Attributes.GetString("wood");
        if (wood == null) return null;
        string woodDomain = stack.Attributes.GetString("woodDomain", "game");
        Shape stageShape = GetStageHalfLogShape(capi, bucket);
        if (stageShape == null) return null;
        bool debarked = ItemHalfLog.IsDebarked(stack);
        string barkPath = debarked ? "block/wood/debarked/" : "block/wood/bark/";
        string treePath = debarked ? "block/wood/treetrunk/debarked/" : "block/wood/treetrunk/";
        AssetLocation barkTex = WoodTex(capi, woodDomain, barkPath + wood);
        AssetLocation trunkTex = WoodTex(capi, woodDomain, treePath + wood);
        // The bark tip always uses the debarked texture, whether or not the half-log still has
        // bark.
        AssetLocation barkTipTex = WoodTex(capi, woodDomain, "block/wood/debarked/" + wood);
        capi.Tesselator.TesselateShape("immersivewoodworking:halflog-placed", stageShape, out MeshData mesh,
            new LogTexSource(capi, barkTex, trunkTex, barkTipTex, woodDomain + ":" + wood + (debarked ? " (debarked)" : "")));
        if (yaw != 0) mesh.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0f, yaw, 0f);
        return mesh;
    }

    /// <summary>Stuck tool mesh refresh, keyed on the tool's code and yaw.</summary>
    private void UpdateToolMesh()
    {
        if (capi == null) return;
        // Only item tools are rendered; a stuck block stack gives a null key and no mesh.
        Item tool = stuckTool?.Item;
        string key = tool == null ? null : tool.Code + "|" + stuckToolYaw;
        if (key == toolMeshKey) return;
        // The key is stored before the null check, so clearing the tool is also remembered and not
        // repeated.
        toolMeshKey = key;
        if (tool == null)
        {
            toolMesh = null;
            capi.World.BlockAccessor.MarkBlockDirty(Pos);
            return;
        }
        capi.Tesselator.TesselateItem(tool, out MeshData mesh, new LaidContentItemTexSource(capi, tool));
        for (int i = 0; i < mesh.RenderPassCount; i++) mesh.RenderPassesAndExtraBits[i] = (short)EnumChunkRenderPass.BlendNoCull;
        PoseToolOnStand(mesh, stuckToolYaw);
        toolMesh = mesh;
        capi.World.BlockAccessor.MarkBlockDirty(Pos);
    }

    /// <summary>Stands the tool mesh upright with a forward lean, yaws it toward the player, then seats the head
    /// (the lowest band of vertices) into the stand's top, centered over the block.</summary>
    private static void PoseToolOnStand(MeshData mesh, float yaw)
    {
        Vec3f origin = new(0.5f, 0.5f, 0.5f);
        // The transform order matters: scale, stand up, lean, then yaw, all about the block
        // center. The head search below works on the final orientation.
        if (ToolScale != 1f) mesh.Scale(origin, ToolScale, ToolScale, ToolScale);
        mesh.Rotate(origin, 0f, 0f, ToolStandUpRad);
        mesh.Rotate(origin, ToolLeanRad, 0f, 0f);
        if (yaw != 0f) mesh.Rotate(origin, 0f, yaw, 0f);
        int n = mesh.VerticesCount;
        if (n == 0) return;
        float lo = float.MaxValue, hi = float.MinValue;
        for (int i = 0; i < n; i++)
        {
            float y = mesh.xyz[i * 3 + 1];
            if (y < lo) lo = y;
            if (y > hi) hi = y;
        }
        // Example: with lowest Y 0.1 and highest 0.9, every vertex at or below 0.3 counts as head.
        float head = lo + ToolHeadBandFraction * Math.Max(0f, hi - lo);
        double cx = 0, cz = 0;
        int heads = 0;
        for (int i = 0; i < n; i++) if (mesh.xyz[i * 3 + 1] <= head) { cx += mesh.xyz[i * 3]; cz += mesh.xyz[i * 3 + 2]; heads++; }
        if (heads == 0) return;
        float centroidX = (float)(cx / heads), centroidZ = (float)(cz / heads);
        // Centers the head over the block in X and Z, and sinks the lowest vertex to StandTopY -
        // ToolEmbedDepth, which is 0.6075.
        mesh.Translate(0.5f - centroidX, StandTopY - ToolEmbedDepth - lo, 0.5f - centroidZ);
    }

    // --- Events ---
    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        // Restores the wood, inventory, tool, progress and yaw. On the client, all three meshes
        // are then rebuilt through their key checks.
        base.FromTreeAttributes(tree, worldForResolving);
        string newWood = tree.GetString("wood");
        wood = string.IsNullOrEmpty(newWood) ? null : newWood;
        string newDomain = tree.GetString("woodDomain", "game");
        woodDomain = string.IsNullOrEmpty(newDomain) ? "game" : newDomain;
        ITreeAttribute invTree = tree.GetTreeAttribute("inventory");
        if (invTree != null) inventory.FromTreeAttributes(invTree);
        stuckTool = tree.GetItemstack("stuckTool");
        stuckTool?.ResolveBlockOrItem(worldForResolving);
        stuckToolYaw = tree.GetFloat("stuckToolYaw");
        float restoredProgress = tree.GetFloat("chopProgress");
        // On the client, a locally predicted progress that is ahead of the server's value is kept.
        // Example: predicted 0.5 against received 0.4 keeps 0.5.
        chopProgress = Api?.Side == EnumAppSide.Client && chopHold is { Progress: > 0f } hold && hold.Progress >= restoredProgress ? hold.Progress : restoredProgress;
        // A missing field reads as -1, so wear is recomputed from progress on the next strike.
        chopWearCharged = tree.GetInt("chopWearCharged", -1);
        contentYaw = tree.GetFloat("contentYaw");
        if (Api?.Side == EnumAppSide.Client) // client-side mesh rebuilds (server never tessellates)
        {
            RebuildStandMesh();
            UpdateContentMesh();
            UpdateToolMesh();
        }
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        // Default values are left out: no wood, no tool, zero progress, zero wear and zero yaw are
        // not written.
        if (wood != null)
        {
            tree.SetString("wood", wood);
            tree.SetString("woodDomain", woodDomain);
        }
        if (stuckTool != null)
        {
            tree.SetItemstack("stuckTool", stuckTool);
            tree.SetFloat("stuckToolYaw", stuckToolYaw);
        }
        if (chopProgress > 0f) tree.SetFloat("chopProgress", chopProgress);
        // A value of 0 is not written, so it comes back as -1. With progress at 0 that recomputes
        // to 0 anyway.
        if (chopWearCharged > 0) tree.SetInt("chopWearCharged", chopWearCharged);
        if (HasContent && contentYaw != 0f) tree.SetFloat("contentYaw", contentYaw);
        TreeAttribute invTree = new();
        inventory.ToTreeAttributes(invTree);
        tree["inventory"] = invTree;
    }

    public override void OnStoreCollectibleMappings(Dictionary<int, AssetLocation> blockIdMapping, Dictionary<int, AssetLocation> itemIdMapping)
    {
        base.OnStoreCollectibleMappings(blockIdMapping, itemIdMapping);
        foreach (ItemSlot slot in inventory)
        {
            slot.Itemstack?.Collectible.OnStoreCollectibleMappings(Api.World, slot, blockIdMapping, itemIdMapping);
        }
        // The stuck tool is not in the inventory, so it is wrapped in a DummySlot to get the same
        // id-mapping treatment.
        stuckTool?.Collectible.OnStoreCollectibleMappings(Api.World, new DummySlot(stuckTool), blockIdMapping, itemIdMapping);
    }

    public override void OnLoadCollectibleMappings(IWorldAccessor worldForResolve, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, int schematicSeed, bool resolveImports)
    {
        base.OnLoadCollectibleMappings(worldForResolve, oldBlockIdMapping, oldItemIdMapping, schematicSeed, resolveImports);
        foreach (ItemSlot slot in inventory)
        {
            slot.Itemstack?.FixMapping(oldBlockIdMapping, oldItemIdMapping, worldForResolve);
        }
        // Fixes the stuck tool's ids after a schematic import, just like the slot contents.
        stuckTool?.FixMapping(oldBlockIdMapping, oldItemIdMapping, worldForResolve);
    }

    public override void OnBlockPlaced(ItemStack byItemStack = null)
    {
        base.OnBlockPlaced(byItemStack);
        // The wood comes from the placed item's attributes; an item with no wood leaves the stand
        // unset.
        string placedWood = byItemStack?.Attributes.GetString("wood");
        if (placedWood == null) return;
        SetWood(placedWood, byItemStack.Attributes.GetString("woodDomain", "game"));
        if (Api?.Side == EnumAppSide.Server)
        {
            // The server marks the stand dirty so clients receive the new wood; the client
            // rebuilds the stand mesh directly.
            MarkDirty(true);
            return;
        }
        RebuildStandMesh();
    }

    public override void OnBlockRemoved()
    {
        base.OnBlockRemoved();
        // Only the server drops the content and the stuck tool, both at the block's center.
        if (Api?.Side != EnumAppSide.Server) return;
        inventory.DropAll(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
        if (stuckTool != null)
        {
            Api.World.SpawnItemEntity(stuckTool, Pos.ToVec3d().Add(0.5, 0.5, 0.5));
            stuckTool = null;
        }
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder sb)
    {
        base.GetBlockInfo(forPlayer, sb);
        if (HasContent) sb.AppendLine(inventory[0].Itemstack?.GetName());
        if (HasContent && chopProgress > 0f)
        {
            // Truncates to a whole percent from 0 to 100. Example: 0.456 shows 45.
            int percent = GameMath.Clamp((int)(chopProgress * 100f), 0, 100);
            sb.AppendLine(Lang.Get("immersivewoodworking:blockinfo-choppingblock-progress", percent));
        }
    }

    // Full-log chopProgress stage bucket boundaries (thirds, see StageLogShapePaths).
    private const float ChopVisualStage1Threshold = 0.33f;
    private const float ChopVisualStage2Threshold = 0.66f;

    /// <summary>Half-log visual stage bucket: the first or second half of the chop.</summary>
    internal static int HalfLogStageBucket(float progress) => progress < 0.5f ? 0 : 1;

    // The three visual buckets a full log's chopProgress rolls through.
    internal static int LogStageBucket(float progress) => progress < ChopVisualStage1Threshold
        ? 0
        : (progress < ChopVisualStage2Threshold ? 1 : 2);

    // The visual stage bucket at the block entity's chopProgress right now.
    private int ChopVisualBucket => LogStageBucket(chopProgress);
    private int HalfLogVisualBucket => HalfLogStageBucket(chopProgress);

    // Snapshot of one player's chop: the workpiece it started on, the tool factors and the strike timing.
    private sealed class ChopHold
    {
        /// <summary>
        /// Player uid that owns the hold; only this player's ticks advance it.
        /// </summary>
        internal readonly string OwnerUid;
        /// <summary>
        /// Refreshed on every owner tick; BeginChopHold compares it with ChopHoldOwnerTimeoutMs to
        /// allow a takeover.
        /// </summary>
        internal long LastTickMs;
        internal readonly float Seconds;
        /// <summary>
        /// The workpiece as it was when the hold began. It sets the chop kind for every strike and
        /// what counts as restock.
        /// </summary>
        internal readonly ItemStack Ref;
        internal readonly bool IsMaul;
        internal readonly float MetalMult;
        internal readonly float SharpMult;
        /// <summary>
        /// The hold's own progress copy. On the server it is replaced by chopProgress before each
        /// strike; on the client it drives prediction.
        /// </summary>
        internal float Progress;
        internal int WorkpieceIndex;
        internal bool Done;
        /// <summary>
        /// Use time in seconds at which the next strike lands. It moves forward by one swing after
        /// each relaunch.
        /// </summary>
        internal float NextImpactAt;
        internal bool InDelay;
        /// <summary>
        /// Use time at which the pause after a strike ends.
        /// </summary>
        internal float RelaunchAt;

        internal ChopHold(string ownerUid, long nowMs, float seconds, ItemStack refStack, float progress, bool isMaul, float metalMult, float sharpMult)
        {
            OwnerUid = ownerUid;
            LastTickMs = nowMs;
            Seconds = seconds;
            Ref = refStack;
            Progress = progress;
            IsMaul = isMaul;
            MetalMult = metalMult;
            SharpMult = sharpMult;
            // The first strike lands after one full swing.
            NextImpactAt = seconds;
        }
    }

    /// <summary>
    /// None covers every stack that is not a log, half-log or firewood.
    /// </summary>
    private enum ChopKind
    {
        None = 0,
        Log = 1,
        Firewood = 2,
        HalfLog = 3,
    }

    /// <summary>
    /// What ChopTick reports to its caller: EnterPause after each strike that does not end the
    /// hold, and Relaunch when the pause is over.
    /// </summary>
    public enum ChopTickAction
    {
        None = 0,
        EnterPause = 1,
        Relaunch = 2,
    }
}
