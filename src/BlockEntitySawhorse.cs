/*
 * Runs a two-block sawhorse on which players rip held logs into planks or beams and strip bark
 * from barked logs. A sawhorse is built in stages, and once complete it pairs with an adjacent
 * complete one: the lexicographically smaller position becomes master, and most public work calls
 * on the other block forward to it through GetMaster. On the server, sawyers at the axis ends and
 * debarkers at the sides each claim a slot, and the growth of each player's held seconds advances
 * progress, pays out products and can restock from their inventory. The client turns synced
 * progress into cached meshes with elements blanked, plus particles and sound.
 */
namespace ImmersiveWoodworking;

using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

/// <summary>
/// Pair-wide state (held log, progress, holds, restock, sound) is read and written on the master;
/// the slave mostly redirects, and as an IMultiblockOffset it reports the master's position through
/// GetControlBlockPos once both sides agree on the pairing.
/// </summary>
public class BlockEntitySawhorse : BlockEntity, IMultiblockOffset {
    // Memoises the per-cell pair boxes keyed by everything Boxes() varies with: pairing,
    // pair axis, master side and whether a log is held.
    //
    // volatile: the snapshot is replaced whole, so readers always see a consistent set.
    private volatile PairBoxSet pairBoxes;

    /// <summary>
    /// Fallback box, in the frame of a pair along Z, used when the block is not a BlockSawhorse or
    /// its box is null. It reaches past the cell (X from -0.115 to 1.049) and is clamped to 0..1
    /// per cell in GetPairBoxes.
    /// </summary>
    internal static readonly Cuboidf DefaultTrestleBox = new(-0.115f, 0f, 0.388f, 1.049f, 1.005f, 0.675f);

    /// <summary>
    /// Fallback log box in the Z frame; Z runs from -0.812 to 0.812, so after the one-block shift
    /// along the axis it spans 0.188 to 1.812 and straddles the seam between the two cells.
    /// </summary>
    internal static readonly Cuboidf DefaultLogBox = new(0.146f, 0.58f, -0.812f, 0.854f, 1.287f, 0.812f);

    /// <summary>
    /// Pivot for the 90° turn that maps Z-frame boxes onto a pair along X.
    /// </summary>
    private static readonly Vec3d BlockCentre = new(0.5, 0.5, 0.5);

    private static readonly AssetLocation BuildSound = new("immersivewoodworking", "sounds/place");

    /// <summary>
    /// Bit flags that BoxState ORs into the box cache key; as distinct powers of two they give each
    /// combination its own value in 0..15, and 0 means unpaired.
    /// </summary>
    private const int BoxStateInPair = 1;

    private const int BoxStateAxisX = 2;

    private const int BoxStateIsMaster = 4;

    private const int BoxStateHasLog = 8;

    // A volatile snapshot, not three independent cells: the three arrays must stay in
    // sync with the state that yielded them.
    private sealed class PairBoxSet(
        int state,
        Cuboidf[] collision,
        Cuboidf[] selection,
        Cuboidf[] particle)
    {
        /// <summary>
        /// The BoxState value these boxes were built for; Boxes() reuses the set only while it
        /// equals the current state.
        /// </summary>
        internal readonly int State = state;
        internal readonly Cuboidf[] Collision = collision;
        internal readonly Cuboidf[] Selection = selection;
        internal readonly Cuboidf[] Particle = particle;
    }

    /// <summary>
    /// One player's claim on a saw end or debark side. LastSecondsUsed holds the last secondsUsed
    /// seen so each tick adds only the difference; LastFxMs throttles that sawyer's sawdust
    /// broadcasts.
    /// </summary>
    private sealed class SawyerHold {
        public readonly string Uid;
        public float LastSecondsUsed;
        public long LastFxMs;

        public SawyerHold(string uid, float lastSecondsUsed) {
            this.Uid = uid;
            this.LastSecondsUsed = lastSecondsUsed;
        }
    }

    /// <summary>
    /// Build stage; cast to int and clamped, it indexes StageShapes for the mesh, and OnBlockBroken
    /// uses it to decide how many sticks and ropes to drop.
    /// </summary>
    private SawhorseStage stage;

    private bool inPair;

    /// <summary>
    /// Position of the partner cell; GetPartner accepts the partner only if its partnerPos points
    /// back here. Null when unpaired, and not written to the tree when null.
    /// </summary>
    private BlockPos partnerPos;

    /// <summary>
    /// True for the lexicographically smaller of the pair (IsLexLess), which holds the log and all
    /// work state.
    /// </summary>
    private bool isMaster;

    /// <summary>
    /// Axis the pair lies along: X when the partner differs in X, otherwise Z. Also the default for
    /// an unpaired block and for trees without the key.
    /// </summary>
    private EnumAxis pairAxis = EnumAxis.Z;

    /// <summary>
    /// Log on the sawhorse; only ever set on the master, since TryPutLog forwards to it and refuses
    /// a non-master.
    /// </summary>
    private ItemStack heldLog;

    /// <summary>
    /// Seconds of effective sawing, already scaled by tool and player speed, capped at SawSeconds
    /// by AdvanceSaw.
    /// </summary>
    private float sawProgress;

    /// <summary>
    /// How many StageFractions thresholds have already paid out, 0 to 4; AdvanceSaw fires each
    /// crossed threshold exactly once by comparing against StagesPassed.
    /// </summary>
    private int sawStagesFired;

    // Which side of the cut line the current rip was started from; captured when the
    // first sawyer touches an unstarted rip.
    private bool sawCutReversed;

    // The rip's mode, captured from the tool that starts the rip, so swapping tools
    // mid-rip cannot change the cut.
    private SawMode sawMode;

    // Sawyers at each end, keyed by end sign (> 0 = positive end along the pair axis,
    // < 0 = negative end). Empty when idle.
    private readonly Dictionary<int, SawyerHold> sawEnds = new();

    // Debarkers at each side, keyed by side sign (> 0 = positive side across the pair axis,
    // < 0 = negative side).
    private readonly Dictionary<int, SawyerHold> barkSides = new();

    // Render selector: one of LogStateCount shape states of the held log.
    private int visualModel = 1;

    /// <summary>
    /// Set after a log is sawn through while a replacement waits out SawRestockDelaySeconds;
    /// heldLog is null meanwhile, and ContinueSawing holds the sawyers in place instead of sawing.
    /// </summary>
    private bool restockPending;

    /// <summary>
    /// World milliseconds at which the pending saw restock may load; not saved, so the pause cannot
    /// resume after a reload.
    /// </summary>
    private long restockReadyAtMs;

    /// <summary>
    /// The log just finished, kept so the restock can look for the same kind and wood.
    /// </summary>
    private ItemStack restockFinished;

    /// <summary>
    /// Last time a waiting sawyer ticked; once more than RestockOwnerTimeoutMs old, the pause
    /// counts as stale and the next ContinueSawing abandons it.
    /// </summary>
    private long restockTickedAtMs;

    private const long RestockOwnerTimeoutMs = 2000;

    /// <summary>
    /// Debark counterparts of the four saw restock fields above, used the same way by
    /// ContinueDebarking and CompleteDebark.
    /// </summary>
    private bool barkRestockPending;

    private long barkRestockReadyAtMs;

    private ItemStack barkRestockFinished;

    private long barkRestockTickedAtMs;

    /// <summary>
    /// Resolved lazily on first use, since the mod system is not looked up during construction.
    /// </summary>
    private ImmersiveWoodworkingModSystem modSystem;

    /// <summary>
    /// Non-null only on the client; many methods return early on null to mean "not the client".
    /// </summary>
    private ICoreClientAPI capi;

    /// <summary>
    /// Block entity packet ids the server sends with no payload to refuse a hold;
    /// OnReceivedServerPacket tells the two apart, so both sides must use the same values.
    /// </summary>
    private const int RipRefusedPacketId = 2211;

    private const int StripRefusedPacketId = 2212;

    // Display only: set when the server refuses this client's hold.
    private bool ripRefusedLocally;

    private bool stripRefusedLocally;

    /// <summary>
    /// Shortest gap between broadcast effect bursts, checked through FxBroadcastDue.
    /// </summary>
    private const long WorkFxNetIntervalMs = 100;

    /// <summary>
    /// Upper bound on the seconds FxRateBudget credits per call, so a frame stall emits at most 0.1
    /// s worth of particles.
    /// </summary>
    private const float WorkFxMaxFrameSeconds = 0.1f;

    /// <summary>
    /// Seconds of effective debarking, capped at DebarkSeconds; when it is above zero, sawing is
    /// blocked, and vice versa.
    /// </summary>
    private float barkProgress;

    private int barkStagesFired;

    /// <summary>
    /// Which end the strip started from; decides the bark hide order and the direction the chip
    /// emitter travels.
    /// </summary>
    private bool barkReversed;

    /// <summary>
    /// Work zones in pair-axis offsets from the pair centre (see PlayerAxisOffset). Side: |perp| ≥
    /// 0.75 and |along| ≤ 1; end: |along| &gt; 1 and |perp| &lt; 0.75. Example: along 0.3, perp 0.9
    /// is a side; along 1.4, perp 0.2 is an end; along 0.5, perp 0.3 is neither.
    /// </summary>
    private const double SideZoneMinPerp = 0.75;

    private const double SideZoneMaxAlong = 1;

    private const double EndZoneMinAlong = 1;

    private const double EndZoneMaxPerp = 0.75;

    // Work animation codes for the three debarking tool sets.
    internal const string DebarkSpudAnim = "debarking-barkspud";

    internal const string DebarkAxeAnim = "debarking-axe";

    internal const string DebarkKnifeAnim = "debarking-knife";

    /// <summary>
    /// The three debarking animation codes in one list, for code that needs to check or cancel any
    /// of them.
    /// </summary>
    internal static readonly string[] DebarkAnimCodes = [
        DebarkSpudAnim, DebarkAxeAnim, DebarkKnifeAnim
    ];

    /// <summary>
    /// One stage at the full DebarkSeconds: the strip completes in one step when progress reaches
    /// the end.
    /// </summary>
    private static readonly double[] BarkStageFractions = [1d];

    /// <summary>
    /// Chips per second for each of the three emitters EmitBarkChips drives (two sides and the
    /// top).
    /// </summary>
    private const float BarkChipPerEmitterPerSecond = 36f;

    private const float BarkChipSeconds = 1.7f;

    /// <summary>
    /// Client-local chip template; its colour, quantity, positions and velocities are overwritten
    /// before each spawn, so every caller must set them first.
    /// </summary>
    private static readonly SimpleParticleProperties BarkChips = new(
        0f, 0f,
        ColorUtil.ToRgba(255, 120, 90, 60),
        new(),
        new(),
        new(),
        new(),
        ParticleLife.Seconds(BarkChipSeconds),
        1f, 0.15f, 0.4f, EnumParticleModel.Quad
    ) {
        WithTerrainCollision = true, WindAffected = true, WindAffectednes = 0.3f
    };

    /// <summary>
    /// Broadcast chip template with a fixed 4 to 5 chips per emitter, coloured from the log block
    /// instead of a sampled colour.
    /// </summary>
    private static readonly SimpleParticleProperties BarkChipsNet = new(
        4f, 5f,
        ColorUtil.ToRgba(255, 120, 90, 60),
        new(),
        new(),
        new(),
        new(),
        ParticleLife.Seconds(BarkChipSeconds),
        1f, 0.15f, 0.4f, EnumParticleModel.Quad
    );

    private long lastBarkChipsNetMs;

    private long lastDebarkClipNetMs;

    // How far along the log the bark chips can reach from the pair centre.
    private const double BarkEdgeAlong = 0.89;

    /// <summary>
    /// Side emitters sit 0.38 to either side of the log's centre line, spawning in a band from 0.75
    /// to 1.1 above the block base.
    /// </summary>
    private const double BarkSideOffset = 0.38;

    private const double BarkSideMinY = 0.75;

    private const double BarkSideAddY = 0.35;

    /// <summary>
    /// The top emitter spawns from 1.45 to 1.53 above the block base, with chips spread 0.16 either
    /// way across the log.
    /// </summary>
    private const double BarkTopMinY = 1.45;

    private const double BarkTopAddY = 0.08;

    private const double BarkTopPerpHalf = 0.16;

    private const double BarkAlongJitter = 0.15;

    /// <summary>
    /// Side chips fly outward at 0.2 to 0.5 and fall at 0.2 to 0.6; top chips rise at 0.1 to 0.35.
    /// All get ±0.15 along the axis.
    /// </summary>
    private const double BarkChipOutMin = 0.2;

    private const double BarkChipOutMax = 0.5;

    private const double BarkChipScatter = 0.15;

    private const double BarkChipDownMin = -0.6;

    private const double BarkChipDownMax = -0.2;

    private const double BarkChipUpMin = 0.1;

    private const double BarkChipUpMax = 0.35;

    /// <summary>
    /// Fractional chip count carried between calls by FxRateBudget, with the hold seconds it last
    /// saw.
    /// </summary>
    private float barkChipAccum;

    private float barkChipLastSeconds;

    private const float DebarkSoundVolume = 1f;

    private const float DebarkSoundRange = 16f;

    private const float DebarkSoundFadeOut = 0.3f;

    /// <summary>
    /// Broadcast debark clips are spaced at least 800 ms apart, far more sparsely than particles.
    /// </summary>
    private const long DebarkClipNetIntervalMs = 800;

    /// <summary>
    /// Non-looping clips; one is picked at random each time a clip starts or is broadcast.
    /// </summary>
    private static readonly AssetLocation[] DebarkLoopClips = [
        new("immersivewoodworking", "sounds/debark/debarking1"),
        new("immersivewoodworking", "sounds/debark/debarking2"),
        new("immersivewoodworking", "sounds/debark/debarking3"),
    ];

    /// <summary>
    /// Client-only handle on the master's current clip; replaced in UpdateDebarkSound when it stops
    /// and released on unload or removal.
    /// </summary>
    private ILoadedSound debarkSound;

    /// <summary>
    /// Last partner found by PartnerBE; dropped when the partner reports gone or the position
    /// changes.
    /// </summary>
    private BlockEntitySawhorse partnerCache;

    /// <summary>
    /// Set on unload or removal so any partner holding this object in its cache looks it up again.
    /// </summary>
    private bool gone;

    /// <summary>
    /// After the first 100 ms check, an unloaded partner chunk is retried up to four times, 1 s
    /// apart, before the pair is left as saved.
    /// </summary>
    private const int LoadResolveRetries = 4;

    private const int LoadResolveRetryMs = 1000;

    /// <summary>
    /// Number of rip shape states, equal to HideSequence's 20 entries: state n hides the first n -
    /// 1 prefixes, so the last state still shows the final entry.
    /// </summary>
    private const int LogStateCount = 20;

    /// <summary>
    /// Debark states: DebarkHideSequence has 9 entries, so states 1 to 10 hide 0 to 9 of them and
    /// the last state shows no bark.
    /// </summary>
    private const int DebarkStateCount = 10;

    /// <summary>
    /// Trestle shape per build stage, indexed by the clamped stage value in RebuildStageMesh.
    /// </summary>
    private static readonly AssetLocation[] StageShapes = [
        new("immersivewoodworking", "shapes/block/sawhorses_p1.json"),
        new("immersivewoodworking", "shapes/block/sawhorses_p2.json"),
        new("immersivewoodworking", "shapes/block/sawhorses_p3.json"),
    ];

    private static readonly AssetLocation LogShape = new("immersivewoodworking", "shapes/block/sawhorse/sawhorse_log.json");

    private static readonly AssetLocation LogQuadShape = new("immersivewoodworking", "shapes/block/sawhorse/sawhorse_log_quad.json");

    private static readonly AssetLocation DebarkShape = new("immersivewoodworking", "shapes/block/sawhorse/sawhorse_log_debarking.json");

    // Element name prefixes hidden one by one as the rip advances, forward or reversed.
    private static readonly string[] HideSequence = [
        "sawing_1_", "sawing_2_", "sawing_3_", "sawing_4_", "part_1_",
        "sawing_5_", "sawing_6_", "sawing_7_", "sawing_8_", "sawing_9_",
        "sawing_10_", "sawing_11_", "sawing_12_", "part_2_",
        "sawing_13_", "sawing_14_", "sawing_15_", "sawing_16_", "part_3_", "part_4_",
    ];

    /// <summary>
    /// The same 20 prefixes ordered from the other end (sawing_13_ to sawing_16_ and part_4_
    /// first), used when the rip started from the reversed side.
    /// </summary>
    private static readonly string[] HideSequenceReversed = [
        "sawing_13_", "sawing_14_", "sawing_15_", "sawing_16_", "part_4_",
        "sawing_5_", "sawing_6_", "sawing_7_", "sawing_8_", "sawing_9_",
        "sawing_10_", "sawing_11_", "sawing_12_", "part_3_",
        "sawing_1_", "sawing_2_", "sawing_3_", "sawing_4_", "part_2_", "part_1_",
    ];

    /// <summary>
    /// Bark strips in removal order; the reversed list runs the other way for a strip started from
    /// the other end.
    /// </summary>
    private static readonly string[] DebarkHideSequence = [
        "part_1_", "part_2_", "part_3_", "part_4_", "part_5_", "part_6_", "part_7_", "part_8_", "part_9_"
    ];

    private static readonly string[] DebarkHideSequenceReversed = [
        "part_9_", "part_8_", "part_7_", "part_6_", "part_5_", "part_4_", "part_3_", "part_2_", "part_1_"
    ];

    /// <summary>
    /// Static shapes loaded once and shared by every sawhorse; BlankBySequence changes them only
    /// around a tesselation and restores them afterwards.
    /// </summary>
    private static Shape sharedLogShape;

    private static Shape sharedLogQuadShape;

    private static Shape sharedDebarkShape;

    private static readonly Shape[] sharedStageShapes = new Shape[StageShapes.Length];

    /// <summary>
    /// Trestle mesh for the stage, pairing and axis recorded in the three stageMesh fields below.
    /// </summary>
    private MeshData stageMesh;

    /// <summary>
    /// The log mesh drawn now: one entry of logMeshes or debarkMeshes, or null with no log.
    /// </summary>
    private MeshData logMesh;

    /// <summary>
    /// Per-state rip meshes from ObjectCacheUtil, shared by every sawhorse with the same cache key
    /// and filled lazily by EnsureLogState.
    /// </summary>
    private MeshData[] logMeshes;

    /// <summary>
    /// The LogCacheKey the caches were resolved for; a different key forces BuildLogMesh.
    /// </summary>
    private string logMeshesFor;

    private LogTexSource logTexSource;

    /// <summary>
    /// True for log sections, which use the quad log shape.
    /// </summary>
    private bool logIsQuad;

    // Client, lazy per state: the debarking model of a barked log.
    private MeshData[] debarkMeshes;

    /// <summary>
    /// What stageMesh was built for; UpdateMesh rebuilds it when any of the three differs.
    /// </summary>
    private SawhorseStage stageMeshStage;

    private bool stageMeshInPair;

    private EnumAxis stageMeshAxis;

    // Shortest time between two visible log state swaps.
    private const float MinSwapInterval = 0.1f;

    /// <summary>
    /// Last HelpSignature seen, so help is refreshed only when it changes.
    /// </summary>
    private string lastHelpSig;

    /// <summary>
    /// Sawdust particles per second for each of the two emitters EmitSawDust drives.
    /// </summary>
    private const float SawDustPerEmitterPerSecond = 96f;

    private const float SawDustSeconds = 1.3f;

    private float sawDustAccum;

    private float sawDustLastSeconds;

    /// <summary>
    /// Limits the stage-failure log to one report per sawhorse instance.
    /// </summary>
    private bool stageThrowLogged;

    /// <summary>
    /// Client-local sawdust template; colour and quantity are set per call, positions by
    /// SpawnDustAt.
    /// </summary>
    private static readonly SimpleParticleProperties SawDust = new(
        0f, 0f,
        ColorUtil.ToRgba(255, 170, 130, 90),
        new(),
        new(),
        new(-0.25f, -0.6f, -0.25f),
        new(0.25f, -0.05f, 0.25f),
        ParticleLife.Seconds(SawDustSeconds),
        1f, 0.1f, 0.25f, EnumParticleModel.Quad
    ) {
        WithTerrainCollision = true, WindAffected = true, WindAffectednes = 0.3f
    };

    /// <summary>
    /// Broadcast sawdust template with a fixed 10 to 12 particles per emitter.
    /// </summary>
    private static readonly SimpleParticleProperties SawDustNet = new(
        10f, 12f,
        ColorUtil.ToRgba(255, 170, 130, 90),
        new(),
        new(),
        new(-0.25f, -0.6f, -0.25f),
        new(0.25f, -0.05f, 0.25f),
        ParticleLife.Seconds(SawDustSeconds),
        1f, 0.1f, 0.25f, EnumParticleModel.Quad
    );

    /// <summary>
    /// Fractions of SawSeconds at which the rip pays out: 25%, 70%, 95% and 100%. Example with 20
    /// s: stages fire at 5, 14, 19 and 20 s, and the last also consumes the log.
    /// </summary>
    private static readonly double[] StageFractions = [0.25, 0.7, 0.95, 1d];

    // Sawdust comes off in sections along the rip; each section moves its emitters from
    // start to end points, in pair-axis space.
    private static readonly double[] SawdustSectionEnds = [0.25, 0.7, 1d];

    /// <summary>
    /// One start and end point per sawdust section in pair space (X along, Y across, Z up). The
    /// front emitter drops from about 1.2 to 0.6–0.8 high at X -0.8, and the under emitter runs
    /// along X from -0.8 to 0.81 at 0.6–0.75 high.
    /// </summary>
    private static readonly Vec3d[] FrontStart = [new(-0.8, -0.24, 1.21), new(-0.8, 0d, 1.44), new(-0.8, 0.23, 1.22)];

    private static readonly Vec3d[] FrontEnd = [new(-0.81, -0.24, 0.83), new(-0.81, 0d, 0.61), new(-0.81, 0.23, 0.82)];

    private static readonly Vec3d[] UnderStart = [new(-0.8, -0.24, 0.75), new(-0.8, 0d, 0.6), new(-0.8, 0.23, 0.75)];

    private static readonly Vec3d[] UnderEnd = [new(0.81, -0.24, 0.75), new(0.81, 0d, 0.6), new(0.81, 0.23, 0.75)];

    /// <summary>
    /// Dropped items spawn 0.3 toward the eject side with 0.12 outward speed, spread over ±0.6
    /// along the axis plus ±0.1 jitter.
    /// </summary>
    private const double SawDropEjectVelocity = 0.12;

    private const double SawDropEjectOffset = 0.3;

    private const double SawDropAlongSpread = 0.6;

    private const double SawDropAlongJitter = 0.1;

    private const int SawdustPerLog = 1;

    // --- Boxes ---

    internal Cuboidf[] GetPairCollisionBoxes() => this.Boxes().Collision;

    /// <summary>
    /// Null when unpaired, because GetPairBoxes returns null in that case.
    /// </summary>
    internal Cuboidf[] GetPairSelectionBoxes() => this.Boxes().Selection;

    /// <summary>
    /// Builds a fresh snapshot only when BoxState changes and publishes it with one write; two
    /// threads may both rebuild, but each sees a complete set matching its state.
    /// </summary>
    private PairBoxSet Boxes() {
        var state = this.BoxState();
        var boxes = this.pairBoxes;
        if (boxes != null && boxes.State == state) { return boxes; }

        var block = this.Block as BlockSawhorse;
        var hasLog = (state & BoxStateHasLog) != 0;
        boxes = new PairBoxSet(
            state,
            this.GetPairBoxes(block?.TrestleCollBox ?? DefaultTrestleBox, block?.LogCollBox ?? DefaultLogBox, hasLog),
            this.GetPairBoxes(block?.TrestleSelBox ?? DefaultTrestleBox, block?.LogSelBox ?? DefaultLogBox, hasLog),
            this.BuildParticleBoxes(hasLog));
        this.pairBoxes = boxes;
        return boxes;
    }

    /// <summary>
    /// Example: master of an X pair holding a log gives 1|2|4|8 = 15; an empty slave of a Z pair
    /// gives 1. The slave also checks the partner's log because only the master ever holds one.
    /// </summary>
    private int BoxState() {
        if (!this.inPair) { return 0; }

        var hasLog = this.heldLog != null || this.PartnerBE()?.heldLog != null;
        return BoxStateInPair
            | (this.pairAxis == EnumAxis.X ? BoxStateAxisX : 0)
            | (this.isMaster ? BoxStateIsMaster : 0)
            | (hasLog ? BoxStateHasLog : 0);
    }

    /// <summary>
    /// Builds the outline of the whole pair in the master's frame and then cuts out this cell.
    /// Example for a Z pair: trestles span Z 0.388 to 1.675, which the master clamps to 0.388..1;
    /// the slave shifts by -1 to -0.612..0.675 and clamps to 0..0.675. Y is left unclamped, so the
    /// log box can rise to 1.287.
    /// </summary>
    private Cuboidf[] GetPairBoxes(Cuboidf trestleBox, Cuboidf logBox, bool hasLog) {
        if (!this.inPair) { return null; }

        var pairAxis = this.pairAxis;
        var pairAxisX = pairAxis == EnumAxis.X ? 1 : 0;
        var pairAxisZ = pairAxis == EnumAxis.Z ? 1 : 0;

        var trestle = OrientForAxis(trestleBox, pairAxis);
        // The partner's trestle is one block further along the axis, since the master is always
        // the lower coordinate.
        var box = Union(trestle, trestle.OffsetCopy(pairAxisX, 0f, pairAxisZ));
        if (hasLog) {
            var log = OrientForAxis(logBox, pairAxis).OffsetCopy(pairAxisX, 0f, pairAxisZ);
            box = Union(box, log);
        }

        if (!this.isMaster) {
            box = box.OffsetCopy(-pairAxisX, 0f, -pairAxisZ);
        }

        box = new(
            GameMath.Clamp(box.X1, 0f, 1f),
            box.Y1,
            GameMath.Clamp(box.Z1, 0f, 1f),
            GameMath.Clamp(box.X2, 0f, 1f),
            box.Y2,
            GameMath.Clamp(box.Z2, 0f, 1f)
        );
        return [box];
    }

    internal Cuboidf[] GetParticleCollisionBoxes() => this.Boxes().Particle;

    /// <summary>
    /// Particles collide only with the log; with no pairing or no log there are no boxes.
    /// </summary>
    private Cuboidf[] BuildParticleBoxes(bool hasLog) {
        if (!this.inPair) { return []; }

        var pairAxis = this.pairAxis;
        var pairAxisX = pairAxis == EnumAxis.X ? 1 : 0;
        var pairAxisZ = pairAxis == EnumAxis.Z ? 1 : 0;

        if (!hasLog) { return []; }

        var logBox = OrientForAxis(
            (this.Block as BlockSawhorse)?.LogCollBox ?? DefaultLogBox,
            pairAxis
        )
            .OffsetCopy(pairAxisX, 0f, pairAxisZ);
        if (!this.isMaster) {
            logBox = logBox.OffsetCopy(-pairAxisX, 0f, -pairAxisZ);
        }

        logBox = new(
            GameMath.Clamp(logBox.X1, 0f, 1f),
            logBox.Y1,
            GameMath.Clamp(logBox.Z1, 0f, 1f),
            GameMath.Clamp(logBox.X2, 0f, 1f),
            logBox.Y2,
            GameMath.Clamp(logBox.Z2, 0f, 1f)
        );
        return [logBox];
    }

    /// <summary>
    /// Boxes are authored for a pair along Z; an X pair gets a 90° turn about the block centre, and
    /// Z gets a clone so callers may change the result freely.
    /// </summary>
    private static Cuboidf OrientForAxis(Cuboidf zFrame, EnumAxis axis)
        => axis != EnumAxis.X ? zFrame.Clone() : zFrame.RotatedCopy(0f, 90f, 0f, BlockCentre);

    /// <summary>
    /// Smallest box holding both inputs, corner by corner.
    /// </summary>
    private static Cuboidf Union(Cuboidf a, Cuboidf b)
        => new(
            Math.Min(a.X1, b.X1), Math.Min(a.Y1, b.Y1), Math.Min(a.Z1, b.Z1),
            Math.Max(a.X2, b.X2), Math.Max(a.Y2, b.Y2), Math.Max(a.Z2, b.Z2));

    public SawhorseStage Stage => this.stage;

    public bool InPair => this.inPair;

    public bool IsMaster => this.isMaster;

    public EnumAxis PairAxis => this.pairAxis;

    // --- Hold refusal ---

    internal bool HoldRefusedLocally {
        // Refusal flags are per master, so the slave forwards the question.
        get {
            var master = this.GetMaster();
            if (master == this) {
                return this.ripRefusedLocally || this.stripRefusedLocally;
            }

            return master.HoldRefusedLocally;
        }
    }

    internal void ClearHoldRefusal() {
        var master = this.GetMaster();
        if (master != this) {
            master.ClearHoldRefusal();
            return;
        }

        this.ripRefusedLocally = false;
        this.stripRefusedLocally = false;
    }

    private void RefuseRipHold(IPlayer byPlayer) => this.SendHoldRefusal(byPlayer, RipRefusedPacketId);

    private void RefuseStripHold(IPlayer byPlayer) => this.SendHoldRefusal(byPlayer, StripRefusedPacketId);

    /// <summary>
    /// Sends only from the server to the refused player; the packet carries no data, as the id
    /// alone tells the kind.
    /// </summary>
    private void SendHoldRefusal(IPlayer byPlayer, int packetId) {
        if (this.Api.Side == EnumAppSide.Server && byPlayer is IServerPlayer serverPlayer) {
            ((ICoreServerAPI)this.Api).Network.SendBlockEntityPacket(serverPlayer, this.Pos, packetId);
        }
    }

    /// <inheritdoc />
    public override void OnReceivedServerPacket(int packetid, byte[] data) {
        // Marks the refusal, stops a strip's sound, cancels the work animation and shows the
        // matching error; a client without a local player ignores the packet. Other ids go to the
        // base class.
        if (packetid == RipRefusedPacketId || packetid == StripRefusedPacketId) {
            var player = this.capi?.World.Player;
            if (player == null) { return; }

            var rip = packetid == RipRefusedPacketId;
            if (rip) {
                this.ripRefusedLocally = true;
            } else {
                this.stripRefusedLocally = true;
                this.StopDebarkSound();
            }

            BlockSawhorse.CancelWorkAnim(player);
            this.capi.TriggerIngameError(
                this,
                rip ? "sawendbusy" : "debarksidebusy",
                Lang.Get(rip
                    ? "immersivewoodworking:ingameerror-sawhorse-endbusy"
                    : "immersivewoodworking:ingameerror-sawhorse-sidebusy"));
            return;
        }

        base.OnReceivedServerPacket(packetid, data);
    }

    /// <summary>
    /// A zero stamp means never fired, so the first call passes. Example with 100 ms: last 1000,
    /// now 1050 returns false; now 1100 returns true and stamps 1100.
    /// </summary>
    private bool FxBroadcastDue(ref long lastMs, long minIntervalMs = WorkFxNetIntervalMs) {
        var now = this.Api.World.ElapsedMilliseconds;
        if (lastMs != 0 && now - lastMs < minIntervalMs) { return false; }

        lastMs = now;
        return true;
    }

    // Particles per frame from the seconds the hold has run, at a fixed rate; the frame
    // step is clamped so a stall does not burst.
    private int FxRateBudget(ref float accum, ref float lastSeconds, float secondsUsed, float perSecond) {
        // Example at 96 per second: dt 0.05 gives 4.8, so 4 particles and 0.8 carried; the next
        // 0.05 gives 5.6, so 5. A 1 s stall counts as 0.1 s. dt ≤ 0, as when a new hold restarts
        // its seconds, resets the carry.
        var dt = secondsUsed - lastSeconds;
        lastSeconds = secondsUsed;
        if (dt <= 0f) {
            accum = 0f;
            return 0;
        }

        accum += GameMath.Min(dt, WorkFxMaxFrameSeconds) * perSecond;
        var count = (int)accum;
        accum -= count;
        return count;
    }

    /// <summary>
    /// The first call resolves and caches the mod system; every later config read reuses it.
    /// </summary>
    private ImmersiveWoodworkingConfig Config
        => (this.modSystem ??= this.Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>()).Config;

    private float SawSeconds => this.Config.SawSeconds;

    /// <inheritdoc />
    public override void Initialize(ICoreAPI api) {
        base.Initialize(api);
        // On the client this is the first point where the mesh and help signature can be built,
        // since FromTreeAttributes may run before Api is set.
        this.capi = api as ICoreClientAPI;

        if (this.capi != null) {
            this.UpdateMesh();

            this.lastHelpSig = this.HelpSignature();
        }

        if (api.Side == EnumAppSide.Server) {
            // Holds are not saved, so after a load both hold maps are empty and a pending restock
            // has nobody to wait for; it is dropped and synced.
            if (this.restockPending || this.barkRestockPending) {
                if (this.sawEnds.Count == 0 && this.barkSides.Count == 0)
                { this.AbandonPendingRestock(); this.AbandonPendingDebarkRestock(); this.MarkDirty(true); }
            }
        }

        if (api.Side == EnumAppSide.Server && this.stage == SawhorseStage.Complete) {
            // Pairing is checked 100 ms later so neighbouring block entities have a chance to load
            // first.
            this.RegisterDelayedCallback(_ => this.ResolvePairingOnLoad(), 100);
        }
    }

    /// <inheritdoc />
    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) {
        // The log mesh goes in first; without a stage mesh, default block tesselation runs for the
        // trestle, and returning true otherwise suppresses it.
        var log = this.logMesh;
        if (log != null) { mesher.AddMeshData(log); }

        var trestle = this.stageMesh;
        if (trestle == null) {
            return base.OnTesselation(mesher, tessThreadTesselator);
        }

        mesher.AddMeshData(trestle);
        return true;
    }

    /// <summary>
    /// A sawhorse placed from material starts at Stage1 and consumes the placing item outside
    /// creative.
    /// </summary>
    public void OnBuilt(IPlayer byPlayer, ItemSlot fromSlot) {
        if (this.Api.Side != EnumAppSide.Server) { return; }

        this.stage = SawhorseStage.Stage1;
        this.ConsumeAndConfirm(byPlayer, fromSlot);
    }

    /// <summary>
    /// Placed as a finished sawhorse: nothing is consumed, and pairing is tried at once.
    /// </summary>
    public void OnPlacedAsCompleteFromItem() {
        if (this.Api.Side != EnumAppSide.Server) { return; }

        this.stage = SawhorseStage.Complete;
        this.MarkDirty(true);
        this.TryFormPair();
    }

    /// <summary>
    /// Stick takes Stage1 to Stage2; rope takes Stage2 to Complete. Any other item or stage returns
    /// false and consumes nothing; completion then tries to pair.
    /// </summary>
    public bool TryBuildStep(IPlayer byPlayer) {
        if (this.Api.Side != EnumAppSide.Server) { return false; }

        var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
        if (slot?.Itemstack == null) { return false; }

        var path = slot.Itemstack.Collectible.FirstCodePart();
        if (this.stage == SawhorseStage.Stage1 && path == "stick") {
            this.stage = SawhorseStage.Stage2;
        } else if (this.stage == SawhorseStage.Stage2 && path == "rope") {
            this.stage = SawhorseStage.Complete;
        } else { return false; }

        this.ConsumeAndConfirm(byPlayer, slot);
        if (this.stage == SawhorseStage.Complete) {
            this.TryFormPair();
        }

        return true;
    }

    /// <summary>
    /// Creative players keep the item; MarkDirty(true) resends the block so clients redraw the new
    /// stage.
    /// </summary>
    private void ConsumeAndConfirm(IPlayer byPlayer, ItemSlot fromSlot) {
        if (byPlayer.WorldData.CurrentGameMode != EnumGameMode.Creative) {
            fromSlot.TakeOut(1); fromSlot.MarkDirty();
        }

        this.Api.World.PlaySoundAt(
            BuildSound, this.Pos.X + 0.5, this.Pos.Y + 0.5, this.Pos.Z + 0.5, null, true, DebarkSoundRange
        );
        this.MarkDirty(true);
    }

    /// <summary>
    /// Fields missing from the tree fall back to defaults: stage 0, not paired, axis Z, no log, no
    /// progress. heldLog is read only if present, since ToTreeAttributes writes it only when set.
    /// </summary>
    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving) {
        base.FromTreeAttributes(tree, worldForResolving);
        this.stage = (SawhorseStage)tree.GetInt("stage");
        this.inPair = tree.GetBool("inPair");
        this.partnerPos = TreeAttributeUtil.GetBlockPos(tree, "partnerPos");
        this.isMaster = tree.GetBool("isMaster");
        this.pairAxis = (EnumAxis)tree.GetInt("pairAxis", (int)EnumAxis.Z);
        this.sawProgress = tree.GetFloat("sawProgress");
        this.sawStagesFired = tree.GetInt("sawStagesFired");
        this.sawCutReversed = tree.GetBool("sawCutReversed");
        this.sawMode = (SawMode)tree.GetInt("sawMode");
        this.barkProgress = tree.GetFloat("barkProgress");
        this.barkStagesFired = tree.GetInt("barkStagesFired");
        this.barkReversed = tree.GetBool("barkReversed");
        this.restockPending = tree.GetBool("restockPending");
        this.barkRestockPending = tree.GetBool("barkRestockPending");
        this.heldLog = tree.GetItemstack("heldLog");

        this.heldLog?.ResolveBlockOrItem(worldForResolving);
        // Api is null during the first load; Initialize builds the mesh then, so only later syncs
        // redraw here.
        if (this.Api != null && this.Api.Side == EnumAppSide.Client) {
            this.UpdateMesh();
            this.RefreshInteractionHelpOnChange();

            // No log and no pending debark restock: nothing left to play the sound for.
            if (this.heldLog == null && !this.barkRestockPending) { this.DisposeDebarkSound(); }
        }
    }

    /// <summary>
    /// Hold maps, restock timers and the finished-log templates are not written, so a reload keeps
    /// progress but not who is working or a timed restock.
    /// </summary>
    public override void ToTreeAttributes(ITreeAttribute tree) {
        base.ToTreeAttributes(tree);
        tree.SetInt("stage", (int)this.stage);
        tree.SetBool("inPair", this.inPair);
        if (this.partnerPos != null) { TreeAttributeUtil.SetBlockPos(tree, "partnerPos", this.partnerPos); }
        tree.SetBool("isMaster", this.isMaster);
        tree.SetInt("pairAxis", (int)this.pairAxis);
        tree.SetFloat("sawProgress", this.sawProgress);
        tree.SetInt("sawStagesFired", this.sawStagesFired);
        tree.SetBool("sawCutReversed", this.sawCutReversed);
        tree.SetInt("sawMode", (int)this.sawMode);
        tree.SetFloat("barkProgress", this.barkProgress);
        tree.SetInt("barkStagesFired", this.barkStagesFired);
        tree.SetBool("barkReversed", this.barkReversed);
        tree.SetBool("restockPending", this.restockPending);
        tree.SetBool("barkRestockPending", this.barkRestockPending);
        if (this.heldLog != null) { tree.SetItemstack("heldLog", this.heldLog); }
    }

    /// <summary>
    /// Keeps the held log's id mapping with the block entity when it is stored, so it can be
    /// remapped on load.
    /// </summary>
    public override void OnStoreCollectibleMappings(
        Dictionary<int, AssetLocation> blockIdMapping,
        Dictionary<int, AssetLocation> itemIdMapping) {
        base.OnStoreCollectibleMappings(blockIdMapping, itemIdMapping);
        this.heldLog?.Collectible.OnStoreCollectibleMappings(
            this.Api.World, new DummySlot(this.heldLog), blockIdMapping, itemIdMapping
        );
    }

    public override void OnLoadCollectibleMappings(
        IWorldAccessor worldForResolve,
        Dictionary<int, AssetLocation> oldBlockIdMapping,
        Dictionary<int, AssetLocation> oldItemIdMapping,
        int schematicSeed,
        bool resolveImports) {
        base.OnLoadCollectibleMappings(worldForResolve, oldBlockIdMapping, oldItemIdMapping, schematicSeed, resolveImports);
        // Remaps the held log's ids from the stored mapping.
        this.heldLog?.FixMapping(oldBlockIdMapping, oldItemIdMapping, worldForResolve);
    }

    /// <inheritdoc />
    public override void OnBlockBroken(IPlayer byPlayer = null) {
        base.OnBlockBroken(byPlayer);
        if (this.Api.Side != EnumAppSide.Server) { return; }

        // Whichever block is master drops or loses its log; the partner dissolves, which also
        // schedules it to pair with another neighbour.
        if (this.inPair) {
            var partner = this.PartnerBE();
            if (this.isMaster) { this.ReleaseHeldLog(); }
            partner?.DissolveToSingle();
            this.inPair = false;
            this.partnerPos = null;
        }

        if (byPlayer != null && byPlayer.WorldData.CurrentGameMode == EnumGameMode.Creative) { return; }

        // Returns the build materials: Stage1 gives 1 stick, Stage2 gives 2 sticks, Complete gives
        // 2 sticks and 1 rope. Creative breaking drops nothing.
        var sticks = this.stage == SawhorseStage.Stage1 ? 1 : 2;
        var ropes = this.stage == SawhorseStage.Complete ? 1 : 0;
        var at = this.Pos.ToVec3d().Add(0.5, 0.5, 0.5);
        this.SpawnMaterial("stick", sticks, at);
        this.SpawnMaterial("rope", ropes, at);
    }

    /// <summary>
    /// Looks items up in the base game domain; a missing item or zero count spawns nothing, one
    /// entity per unit.
    /// </summary>
    private void SpawnMaterial(string code, int count, Vec3d pos) {
        if (count <= 0) { return; }

        var item = this.Api.World.GetItem(new AssetLocation("game", code));
        if (item == null) { return; }

        for (var i = 0; i < count; i++) {
            this.Api.World.SpawnItemEntity(new ItemStack(item), pos);
        }
    }

    /// <inheritdoc />
    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder sb) {
        base.GetBlockInfo(forPlayer, sb);
        // Shows the master's log and progress. Example: 6 of 20 s sawn shows 30%; the debark line
        // disappears once the single bark stage has fired.
        var master = this.GetMaster();
        if (master.heldLog == null) { return; }

        sb.AppendLine(master.heldLog.GetName());
        var sawSeconds = this.SawSeconds;
        if (master.sawProgress > 0f && sawSeconds > 0f) {
            var percent = GameMath.Clamp((int)(master.sawProgress / sawSeconds * 100f), 0, 100);
            sb.AppendLine(Lang.Get("immersivewoodworking:blockinfo-sawhorse-progress", percent));
            sb.AppendLine(Lang.Get("immersivewoodworking:blockinfo-sawhorse-cutmode", SawModeExt.LangName(master.sawMode)));
        }

        var barkSeconds = this.DebarkSeconds;
        if (master.barkProgress > 0f && barkSeconds > 0f && master.barkStagesFired < BarkStageFractions.Length) {
            var percent = GameMath.Clamp((int)(master.barkProgress / barkSeconds * 100f), 0, 100);
            sb.AppendLine(Lang.Get("immersivewoodworking:blockinfo-sawhorse-debark-progress", percent));
        }
    }

    // --- Debarking ---

    internal bool IsPlayerAtAxisSide(IPlayer byPlayer) {
        // See the zone constants: a side is well across the axis and no further than one block
        // along it.
        var (along, perp) = this.PlayerAxisOffset(byPlayer);
        return Math.Abs(perp) >= SideZoneMinPerp && Math.Abs(along) <= SideZoneMaxAlong;
    }

    internal static bool IsAxe(ItemStack stack)
        => stack != null && stack.Item?.Tool == EnumTool.Axe;

    internal static bool IsHammer(ItemStack stack)
        => stack != null && stack.Item?.Tool == EnumTool.Hammer;

    internal static bool IsKnife(ItemStack stack)
        => stack != null && stack.Item?.Tool == EnumTool.Knife;

    /// <summary>
    /// A bark spud is matched by the first part of its item code, not by a tool type.
    /// </summary>
    internal static bool IsBarkSpud(ItemStack stack)
        => CodeParts.Is(stack?.Item?.Code, 0, "barkspud");

    // Bark spud, axe with a hammer in the off hand, or (if allowed) a knife.
    internal bool BarkToolIsEffective(ItemStack mainHand, ItemStack offHand) {
        // Checked in order: spud first, then axe with a hammer in the left hand, then a knife only
        // when the config allows it.
        if (IsBarkSpud(mainHand)) { return true; }
        if (IsAxe(mainHand) && IsHammer(offHand)) { return true; }
        if (this.Config.AllowKnifeDebark && IsKnife(mainHand)) { return true; }

        return false;
    }

    /// <summary>
    /// Spud speed is sharpness times tier; axe with hammer and knife use fixed config multipliers.
    /// Callers gate this with BarkToolIsEffective first.
    /// </summary>
    internal float BarkSpeedFor(ItemStack mainHand, ItemStack offHand) {
        if (IsBarkSpud(mainHand)) {
            return this.SharpnessSpeedFactor(mainHand) * this.ToolTierSpeedFactor(mainHand);
        }
        if (IsAxe(mainHand) && IsHammer(offHand)) { return this.Config.AxeHammerDebarkSpeedMultiplier; }
        if (IsKnife(mainHand)) { return this.Config.KnifeDebarkSpeedMultiplier; }

        return 1f;
    }

    /// <summary>
    /// Spud chance adds a tier bonus: example base 1.2, bonus 0.5 and fraction 0.4 give 1.4. Axe
    /// with hammer and knife use fixed config values; any other tool gives 1.
    /// </summary>
    internal float BarkChanceMultFor(ItemStack main, ItemStack off) {
        if (IsBarkSpud(main)) {
            return this.Config.BarkChanceMultSpud + this.Config.BarkChanceMultSpudSteelBonus * this.MetalTierBonusFraction(main);
        }
        if (IsAxe(main) && IsHammer(off)) { return this.Config.BarkChanceMultAxeHammer; }
        if (IsKnife(main)) { return this.Config.BarkChanceMultKnife; }

        return 1f;
    }

    /// <summary>
    /// Takes the highest multiplier among online debarkers holding an effective tool, each raised
    /// by the player's bark bonus: 1.4 with a 0.25 bonus gives 1.75. With no such debarker it
    /// returns 1.
    /// </summary>
    private double BestActiveDebarkerBarkChanceMult() {
        var mod = this.modSystem ??= this.Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>();
        var best = 1d;
        var found = false;
        foreach (var hold in this.barkSides.Values) {
            var player = this.Api.World.PlayerByUid(hold.Uid);
            if (player == null) { continue; }

            var mainHand = player.InventoryManager.ActiveHotbarSlot?.Itemstack;
            var offHand = player.Entity?.LeftHandItemSlot?.Itemstack;
            if (!this.BarkToolIsEffective(mainHand, offHand)) { continue; }

            double mult = this.BarkChanceMultFor(mainHand, offHand);
            if (mod.TryGetCarefulSawyerBarkBonus(player, out var bonus)) {
                mult *= 1d + bonus;
            }

            if (!found || mult > best) {
                best = mult;
                found = true;
            }
        }

        return found ? best : 1d;
    }

    /// <summary>
    /// Null when the hands hold no debarking tool set.
    /// </summary>
    internal static string DebarkAnimFor(ItemStack mainHand, ItemStack offHand) {
        if (IsBarkSpud(mainHand)) { return DebarkSpudAnim; }
        if (IsAxe(mainHand) && IsHammer(offHand)) { return DebarkAxeAnim; }
        if (IsKnife(mainHand)) { return DebarkKnifeAnim; }

        return null;
    }

    /// <summary>
    /// Only a barked log (code parts "log" and "placed") counts as having bark.
    /// </summary>
    internal bool HasBark => IsSawableLog(this.GetMaster().heldLog);

    internal bool BarkStarted => this.GetMaster().barkProgress > 0f;

    /// <summary>
    /// Debarking is refused once sawing has started, or when the log has no debarked form; then the
    /// player must stand at a side with an effective tool.
    /// </summary>
    internal bool CanDebarkHere(IPlayer byPlayer, ItemSlot active) {
        if (!this.HasBark || this.SawStarted) { return false; }
        if (!this.DebarkProductResolves()) { return false; }

        return this.IsPlayerAtAxisSide(byPlayer)
            && this.BarkToolIsEffective(
                active?.Itemstack,
                byPlayer?.Entity?.LeftHandItemSlot?.Itemstack);
    }

    internal bool DebarkProductResolves()
        => DebarkProductResolves(this.Api.World, this.GetMaster().heldLog);

    /// <summary>
    /// The product code is "debarkedlog-" plus the wood and the log's last code part, resolved
    /// through ResolveProductBlock and its fallbacks.
    /// </summary>
    internal static bool DebarkProductResolves(IWorldAccessor world, ItemStack log) {
        if (!IsSawableLog(log)) { return false; }

        var wood = GetWoodSpecies(log, SawInput.Log);
        if (log.Block == null || wood == null) { return false; }

        var variant = CodeParts.Last(log.Block.Code);
        return ResolveProductBlock(
                world, log.Block.Code.Domain, "debarkedlog-" + wood + "-" + variant
            )
            != null;
    }

    /// <summary>
    /// Used while a debark restock pauses with no log held: only position and tools matter then.
    /// </summary>
    private bool CanDebarkHereIgnoringLog(IPlayer byPlayer, ItemSlot active) {
        return this.IsPlayerAtAxisSide(byPlayer)
            && this.BarkToolIsEffective(
                active?.Itemstack,
                byPlayer?.Entity?.LeftHandItemSlot?.Itemstack);
    }

    private float DebarkSeconds => this.Config.DebarkSeconds;

    /// <summary>
    /// With the single fraction 1 this gives 0 until progress reaches DebarkSeconds, then 1.
    /// </summary>
    private static int BarkStagesPassed(float progress, float barkSeconds) {
        var passed = 0;
        foreach (var fraction in BarkStageFractions) {
            if (progress >= fraction * barkSeconds) { passed++; }
        }

        return passed;
    }

    /// <summary>
    /// A player exactly on the centre line counts as the positive side.
    /// </summary>
    private int PlayerSideSign(IPlayer byPlayer)
        => this.PlayerAxisOffset(byPlayer).perp >= 0d ? 1 : -1;

    /// <summary>
    /// A hit behind the pair centre along the axis marks the strip as reversed, so the bark comes
    /// off from the hit end.
    /// </summary>
    private bool HitIsBarkReversedSide(Vec3d worldHit) {
        var centreX = this.Pos.X + 0.5 + (this.pairAxis == EnumAxis.X ? 0.5 : 0d);
        var centreZ = this.Pos.Z + 0.5 + (this.pairAxis == EnumAxis.Z ? 0.5 : 0d);
        return (this.pairAxis == EnumAxis.X ? worldHit.X - centreX : worldHit.Z - centreZ) < 0d;
    }

    // Ejects away from a lone debarker; with none or two, toward the positive side.
    private (double X, double Z) DebarkAwayEjectDir() {
        // Example on a Z pair: a lone debarker on side +1 gives away -1, so items go to X -1; the
        // side axis is X for a Z pair.
        var side = this.SoleDebarkerSideSign();
        var away = side == 0 ? 1d : -side;
        return (this.pairAxis == EnumAxis.Z ? away : 0d, this.pairAxis == EnumAxis.X ? away : 0d);
    }

    /// <summary>
    /// Returns the only key when exactly one side is held, otherwise 0.
    /// </summary>
    private int SoleDebarkerSideSign() {
        if (this.barkSides.Count != 1) { return 0; }

        foreach (var side in this.barkSides.Keys) { return side; }

        return 0;
    }

    /// <summary>
    /// Linear scan; each map holds at most two holds, one per sign.
    /// </summary>
    private SawyerHold DebarkerFor(string uid) {
        foreach (var hold in this.barkSides.Values) {
            if (hold.Uid == uid) { return hold; }
        }

        return null;
    }

    /// <summary>
    /// The key is found first and removed after the loop, since removing during enumeration would
    /// break the enumerator.
    /// </summary>
    private bool ReleaseDebarker(string uid) {
        int? side = null;
        foreach (var entry in this.barkSides) {
            if (entry.Value.Uid == uid) {
                side = entry.Key;
                break;
            }
        }

        if (!side.HasValue) { return false; }

        this.barkSides.Remove(side.Value);
        return true;
    }

    /// <summary>
    /// Players no longer online lose their side; keys are collected first, then removed outside the
    /// loop.
    /// </summary>
    private void PruneOfflineDebarkers() {
        if (this.barkSides.Count == 0) { return; }

        List<int> offline = null;
        foreach (var entry in this.barkSides) {
            if (this.Api.World.PlayerByUid(entry.Value.Uid) == null) {
                (offline ??= new List<int>()).Add(entry.Key);
            }
        }

        if (offline != null) {
            foreach (var side in offline) { this.barkSides.Remove(side); }
        }
    }

    /// <summary>
    /// A side held by someone else gives null, which the caller turns into a refusal. A free side
    /// is claimed after releasing the player's other side, so one player holds one side at most;
    /// seeding with the current seconds makes the claim itself add no progress.
    /// </summary>
    private SawyerHold ClaimOrVerifySide(string uid, int sideSign, float secondsUsed) {
        this.PruneOfflineDebarkers();
        if (this.barkSides.TryGetValue(sideSign, out var hold)) {
            return hold.Uid == uid ? hold : null;
        }

        this.ReleaseDebarker(uid);
        hold = new SawyerHold(uid, secondsUsed);
        this.barkSides[sideSign] = hold;
        return hold;
    }

    /// <summary>
    /// The client returns true after the shared checks so its animation can start. The server fixes
    /// the strip direction only for an untouched strip with nobody working, then claims the
    /// player's side at 0 seconds unless another player holds it.
    /// </summary>
    public bool TryStartDebarking(IPlayer byPlayer, ItemSlot toolSlot, Vec3d hitPos) {
        var master = this.GetMaster();
        if (master != this) { return master.TryStartDebarking(byPlayer, toolSlot, hitPos); }

        if (!this.CanDebarkHere(byPlayer, toolSlot)) { return false; }
        if (this.Api.Side != EnumAppSide.Server) { return true; }

        this.PruneOfflineDebarkers();
        if (this.barkProgress <= 0f && this.barkStagesFired == 0 && this.barkSides.Count == 0) {
            var reversed = this.HitIsBarkReversedSide(hitPos);
            if (reversed != this.barkReversed) {
                this.barkReversed = reversed;
                this.MarkDirty(true);
            }
        }

        var side = this.PlayerSideSign(byPlayer);
        var uid = byPlayer.PlayerUID;
        if (this.barkSides.TryGetValue(side, out var existing) && existing.Uid != uid) { return false; }

        this.ReleaseDebarker(uid);
        this.barkSides[side] = new SawyerHold(uid, 0f);
        return true;
    }

    /// <summary>
    /// Two modes. During a fresh debark restock pause, players keep their hold without a log and a
    /// waiting holder finishes the restock once it is due. Otherwise the player must be able to
    /// debark, hold their side, and the growth in held seconds becomes bark progress.
    /// </summary>
    public bool ContinueDebarking(IPlayer byPlayer, ItemSlot toolSlot, float secondsUsed) {
        var master = this.GetMaster();
        if (master != this) { return master.ContinueDebarking(byPlayer, toolSlot, secondsUsed); }

        var uid = byPlayer.PlayerUID;
        if (this.barkRestockPending && !this.DebarkRestockPauseIsStale()) {
            // Leaving the side or dropping the tool during the pause releases the hold; if nobody
            // remains, the pause is abandoned.
            if (!this.CanDebarkHereIgnoringLog(byPlayer, toolSlot)) {
                if (this.ReleaseDebarker(uid) && this.Api.Side == EnumAppSide.Server) {
                    this.AbandonPendingDebarkRestockIfUnmanned();
                    this.MarkDirty(true);
                }

                return false;
            }

            if (this.Api.Side != EnumAppSide.Server) { return true; }

            var waiting = this.DebarkerFor(uid);
            if (waiting == null) { return false; }

            waiting.LastSecondsUsed = secondsUsed;
            this.barkRestockTickedAtMs = this.Api.World.ElapsedMilliseconds;
            if (this.Api.World.ElapsedMilliseconds >= this.barkRestockReadyAtMs) {
                this.FinishPendingDebarkRestock();
            }

            return true;
        }

        // A stale pause (no waiting holder ticked for 2 s) is dropped before normal debarking
        // resumes.
        if (this.barkRestockPending && this.Api.Side == EnumAppSide.Server) {
            this.AbandonPendingDebarkRestock();
            this.PruneOfflineDebarkers();
            this.MarkDirty(true);
        }

        if (!this.CanDebarkHere(byPlayer, toolSlot)) {
            if (this.ReleaseDebarker(uid) && this.Api.Side == EnumAppSide.Server) {
                this.MarkDirty(true);
            }

            return false;
        }

        if (this.Api.Side != EnumAppSide.Server) { return true; }

        // A hold that failed at the start, or a changed side, is claimed here; a side owned by
        // someone else sends the refusal.
        var hold = this.ClaimOrVerifySide(uid, this.PlayerSideSign(byPlayer), secondsUsed);
        if (hold == null) {
            this.RefuseStripHold(byPlayer);
            return false;
        }

        // Example: last 0.8 s, now 1.0 s gives 0.2 s; at speed 1.5 that adds 0.3 s of progress. A
        // restart where seconds drop gives no progress.
        var delta = secondsUsed - hold.LastSecondsUsed;
        hold.LastSecondsUsed = secondsUsed;
        var mainHand = toolSlot?.Itemstack;
        var offHand = byPlayer.Entity?.LeftHandItemSlot?.Itemstack;
        if (delta > 0f && this.BarkToolIsEffective(mainHand, offHand)) {
            this.AdvanceDebark(delta * this.BarkSpeedFor(mainHand, offHand), byPlayer);
        }

        return true;
    }

    /// <summary>
    /// Credits the last partial tick before releasing the hold, then drops a pending restock if
    /// nobody is left. MarkDirty(false) saves without forcing clients to redraw.
    /// </summary>
    public void StopDebarking(IPlayer byPlayer, float secondsUsed) {
        var master = this.GetMaster();
        if (master != this) {
            master.StopDebarking(byPlayer, secondsUsed);
            return;
        }

        if (this.Api.Side != EnumAppSide.Server) { return; }

        var uid = byPlayer.PlayerUID;
        var hold = this.DebarkerFor(uid);
        if (hold == null) { return; }

        var mainHand = byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack;
        var offHand = byPlayer.Entity?.LeftHandItemSlot?.Itemstack;
        var delta = secondsUsed - hold.LastSecondsUsed;
        if (delta > 0f && this.heldLog != null && this.BarkToolIsEffective(mainHand, offHand)) {
            this.AdvanceDebark(delta * this.BarkSpeedFor(mainHand, offHand), byPlayer);
        }

        this.ReleaseDebarker(uid);
        this.AbandonPendingDebarkRestockIfUnmanned();
        this.MarkDirty(false);
    }

    /// <summary>
    /// Progress is capped at DebarkSeconds, and reaching it fires the stage and completes the
    /// strip. A stage or visible model change resyncs with a redraw; a first start or a change of
    /// LogRecoverable syncs without one. Example with 10 s: 4.5 s gives (int)(4.5 / 10 × 9) = 4, so
    /// model 5.
    /// </summary>
    private void AdvanceDebark(float delta, IPlayer byPlayer) {
        if (delta <= 0f) { return; }

        var barkSeconds = this.DebarkSeconds;
        var modelBefore = this.BarkVisualFromProgress(this.barkProgress);
        var startedBefore = this.barkProgress > 0f;
        var recoverableBefore = this.LogRecoverable;
        this.barkProgress = GameMath.Min(this.barkProgress + delta, barkSeconds);

        var passed = BarkStagesPassed(this.barkProgress, barkSeconds);
        var fired = false;
        while (this.barkStagesFired < passed) {
            this.barkStagesFired++;
            fired = true;
        }

        if (fired && this.heldLog != null && this.barkStagesFired >= BarkStageFractions.Length) {
            this.CompleteDebark(byPlayer);
        }

        var modelAfter = this.heldLog != null ? this.BarkVisualFromProgress(this.barkProgress) : 1;
        var justStarted = !startedBefore && this.barkProgress > 0f;
        var recoverableChanged = recoverableBefore != this.LogRecoverable;
        if (fired || modelAfter != modelBefore) {
            this.MarkDirty(true);
            return;
        }

        if (justStarted || recoverableChanged) {
            this.MarkDirty(false);
        }
    }

    /// <summary>
    /// With no debarked product, the log stays barked and recoverable and progress resets.
    /// Otherwise the bark chance, tool wear, XP and eject direction are taken from barkSides before
    /// any reset clears it, and bark drops before the debarked log.
    /// </summary>
    private void CompleteDebark(IPlayer byPlayer) {
        var wood = GetWoodSpecies(this.heldLog);
        if (this.heldLog?.Block == null || wood == null) { return; }

        var domain = this.heldLog.Block.Code.Domain;
        var variant = this.heldLog.Block.LastCodePart();
        var debarked = ResolveProductBlock(this.Api.World, domain, "debarkedlog-" + wood + "-" + variant);
        if (debarked == null) {
            this.Api.Logger.Warning(
                "[immersivewoodworking] No debarkedlog-{0}-{1} to strip {2} into — leaving the log barked and recoverable.",
                wood, variant, this.heldLog.Block.Code);
            this.ResetDebarkState();
            return;
        }

        var chanceMult = this.BestActiveDebarkerBarkChanceMult();
        this.DamageActiveDebarkTools();
        this.GrantForestryXpToHolders(this.barkSides.Values, this.Config.XSkillsDebarkXpPerStrip, "debark");
        var (ejectX, ejectZ) = this.DebarkAwayEjectDir();
        if (this.Config.EnableBarkChain) {
            this.DropRolledBark(wood, ejectX, ejectZ, chanceMult, byPlayer);
        }

        var finished = this.heldLog;
        this.SpawnEjectedItem(new ItemStack(debarked), 0d, ejectX, ejectZ, byPlayer);
        // The timed restock is entered only if a replacement is waiting in a debarker's inventory;
        // the holds stay so those players can wait through it.
        if (this.Config.AutoRestock && this.Config.DebarkRestockDelaySeconds > 0f
            && this.PeekDebarkRestockSlot(finished) != null) {
            this.heldLog = null;
            this.barkProgress = 0f;
            this.barkStagesFired = 0;
            this.barkRestockFinished = finished;
            this.barkRestockPending = true;
            this.barkRestockReadyAtMs = this.Api.World.ElapsedMilliseconds + (long)(this.Config.DebarkRestockDelaySeconds * 1000f);
            this.barkRestockTickedAtMs = this.Api.World.ElapsedMilliseconds;
            return;
        }

        // Immediate restock, or null when none is found; ResetDebarkState clears the holds, so
        // debarkers re-claim their sides on their next tick.
        this.heldLog = this.TryAutoRestockBark(finished);
        this.ResetDebarkState();
    }

    /// <summary>
    /// The bark kind is rolled per wood with the chance multiplier, and the count comes from the
    /// table with BarkPerLog as the default. A missing item logs a warning and drops nothing.
    /// </summary>
    private void DropRolledBark(string wood, double ejectX, double ejectZ, double chanceMult, IPlayer byPlayer) {
        var mod = this.modSystem ??= this.Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>();
        var itemCode = BarkDropTable.ItemCodeForKind(mod.BarkDrops.Roll(wood, this.Api.World.Rand, chanceMult));
        var count = mod.BarkDrops.ResolveCount(wood, this.Config.BarkPerLog);
        var item = this.Api.World.GetItem(new AssetLocation("immersivewoodworking", itemCode));
        if (item == null) {
            this.Api.Logger.Warning(
                "[immersivewoodworking] Bark item immersivewoodworking:{0} not found — no bark dropped for the {1} strip.",
                itemCode, wood);
            return;
        }

        this.SpawnEjectedItem(new ItemStack(item, count), 1d, ejectX, ejectZ, byPlayer);
    }

    /// <summary>
    /// The replacement is looked up again now, so heldLog may stay null if the log left the
    /// inventory during the pause.
    /// </summary>
    private void FinishPendingDebarkRestock() {
        this.barkRestockPending = false;
        var finished = this.barkRestockFinished;
        this.barkRestockFinished = null;
        this.heldLog = this.TryAutoRestockBark(finished);
        this.MarkDirty(true);
    }

    /// <summary>
    /// Server only, with AutoRestock on; takes exactly one log from the slot found.
    /// </summary>
    private ItemStack TryAutoRestockBark(ItemStack finishedBarked) {
        if (this.Api.Side != EnumAppSide.Server || !this.Config.AutoRestock || finishedBarked == null) { return null; }

        var slot = this.PeekDebarkRestockSlot(finishedBarked);
        if (slot?.Itemstack == null) { return null; }

        var taken = slot.TakeOut(1);
        slot.MarkDirty();
        this.Api.World.PlaySoundAt(
            BuildSound, this.Pos.X + 0.5, this.Pos.Y + 0.5, this.Pos.Z + 0.5, null, true, DebarkSoundRange
        );
        return taken;
    }

    /// <summary>
    /// Accepts barked logs that have a debarked product, and also passes a same-wood test to
    /// FindRestockSlot. Debarkers are searched in map order, and the first slot found wins.
    /// </summary>
    private ItemSlot PeekDebarkRestockSlot(ItemStack finishedBarked) {
        var finishedWood = GetWoodSpecies(finishedBarked);
        Func<ItemStack, bool> accept = s => GetSawInput(s) == SawInput.Log && DebarkProductResolves(this.Api.World, s);
        Func<ItemStack, bool> sameWood = s => accept(s) && GetWoodSpecies(s) == finishedWood;
        foreach (var hold in this.barkSides.Values) {
            var player = this.Api.World.PlayerByUid(hold.Uid);
            if (player == null) { continue; }

            var slot = AutoRestockUtil.FindRestockSlot(player, accept, sameWood);
            if (slot?.Itemstack != null) { return slot; }
        }

        return null;
    }

    /// <summary>
    /// Prunes first so an offline debarker does not keep a pause alive.
    /// </summary>
    private void AbandonPendingDebarkRestockIfUnmanned() {
        this.PruneOfflineDebarkers();
        if (this.barkRestockPending && this.barkSides.Count == 0) { this.AbandonPendingDebarkRestock(); }
    }

    private void AbandonPendingDebarkRestock() {
        this.barkRestockPending = false; this.barkRestockFinished = null;
    }

    /// <summary>
    /// Always false on the client, so only the server abandons a pause.
    /// </summary>
    private bool DebarkRestockPauseIsStale()
        => this.Api.Side == EnumAppSide.Server
           && this.Api.World.ElapsedMilliseconds - this.barkRestockTickedAtMs > RestockOwnerTimeoutMs;

    /// <summary>
    /// Each online debarker with an effective tool loses DebarkDurabilityPerLog, less any
    /// careful-sawyer saving; axe and hammer both wear by the same amount.
    /// </summary>
    private void DamageActiveDebarkTools() {
        var cost = this.Config.DebarkDurabilityPerLog;
        if (cost <= 0) { return; }

        foreach (var hold in this.barkSides.Values) {
            var player = this.Api.World.PlayerByUid(hold.Uid);
            if (player == null) { continue; }

            var mainSlot = player.InventoryManager.ActiveHotbarSlot;
            var offSlot = player.Entity?.LeftHandItemSlot;
            var mainHand = mainSlot?.Itemstack;
            var offHand = offSlot?.Itemstack;
            if (!this.BarkToolIsEffective(mainHand, offHand)) { continue; }

            var damage = this.ApplyCarefulSawyer(player, cost);
            if (damage <= 0) { continue; }

            this.DamageDebarkTool(mainSlot, player, damage);
            if (IsAxe(mainHand) && IsHammer(offHand)) {
                this.DamageDebarkTool(offSlot, player, damage);
            }
        }
    }

    private void DamageDebarkTool(ItemSlot slot, IPlayer player, int cost) {
        if (slot?.Itemstack == null) { return; }

        slot.Itemstack.Collectible.DamageItem(this.Api.World, player.Entity, slot, cost);
        slot.MarkDirty();
    }

    /// <summary>
    /// Also clears the debark holds and any pending debark restock.
    /// </summary>
    private void ResetDebarkState() {
        this.barkProgress = 0f;
        this.barkStagesFired = 0;
        this.barkSides.Clear();
        this.AbandonPendingDebarkRestock();
    }

    /// <summary>
    /// Client-local chips, only while stripping has progressed and the log has a block. The sampled
    /// colour has its alpha byte forced to 0xFF so chips are opaque.
    /// </summary>
    public void SpawnBarkChips(IPlayer byPlayer, float secondsUsed) {
        var master = this.GetMaster();
        if (master != this) {
            master.SpawnBarkChips(byPlayer, secondsUsed);
            return;
        }

        if (this.capi == null) { return; }

        var budget = this.FxRateBudget(ref this.barkChipAccum, ref this.barkChipLastSeconds, secondsUsed, BarkChipPerEmitterPerSecond);
        if (budget <= 0) { return; }
        if (this.heldLog?.Block == null) { return; }
        if (this.barkProgress <= 0f) { return; }

        var color = this.heldLog.Block.GetRandomColor(this.capi, this.Pos, BlockFacing.UP);
        BarkChips.Color = color | unchecked((int)0xFF000000);
        BarkChips.MinQuantity = budget;
        BarkChips.AddQuantity = 0f;
        this.EmitBarkChips(BarkChips, null);
    }

    /// <summary>
    /// Server broadcast, independent of the client-local effect: chips at most every 100 ms, a
    /// random clip at most every 800 ms. Passing the acting player as the dual-call player marks
    /// them as the one who already runs the local effects.
    /// </summary>
    public void BroadcastDebarkFx(IPlayer byPlayer) {
        var master = this.GetMaster();
        if (master != this) {
            master.BroadcastDebarkFx(byPlayer);
            return;
        }

        if (this.Api.Side != EnumAppSide.Server || this.heldLog?.Block == null) { return; }

        if (this.barkProgress > 0f && this.FxBroadcastDue(ref this.lastBarkChipsNetMs, WorkFxNetIntervalMs)) {
            BarkChipsNet.ColorByBlock = this.heldLog.Block;
            this.EmitBarkChips(BarkChipsNet, byPlayer);
        }

        if (this.FxBroadcastDue(ref this.lastDebarkClipNetMs, DebarkClipNetIntervalMs)) {
            var clip = DebarkLoopClips[this.Api.World.Rand.Next(DebarkLoopClips.Length)];
            var at = this.DebarkSoundPos();
            this.Api.World.PlaySoundAt(clip, at.X, at.Y, at.Z, byPlayer, false, DebarkSoundRange);
        }
    }

    // Bark chips follow the strip along the log: from one edge to the other as the work
    // progresses, sprayed off both sides and the top.
    private void EmitBarkChips(SimpleParticleProperties props, IPlayer dualCallByPlayer) {
        // Centre of the pair, half a block past the master's centre along the axis; the same
        // formula appears in the other position helpers.
        var centreX = this.Pos.X + 0.5 + (this.pairAxis == EnumAxis.X ? 0.5 : 0d);
        var centreZ = this.Pos.Z + 0.5 + (this.pairAxis == EnumAxis.Z ? 0.5 : 0d);
        var alongX = this.pairAxis == EnumAxis.X ? 1d : 0d;
        var alongZ = this.pairAxis == EnumAxis.X ? 0d : 1d;
        var perpX = this.pairAxis == EnumAxis.X ? 0d : 1d;
        var perpZ = this.pairAxis == EnumAxis.X ? 1d : 0d;
        double progress = this.DebarkSeconds > 0f ? GameMath.Clamp(this.barkProgress / this.DebarkSeconds, 0f, 1f) : 0f;
        var direction = this.barkReversed ? -1d : 1d;
        // Example: progress 0 puts the emitter at +0.89, 0.5 at 0, 1 at -0.89; a reversed strip
        // flips the sign. Jitter of ±0.15 is added, then the position is clamped to ±0.89.
        var along = GameMath.Clamp(
            BarkEdgeAlong * (1d - 2d * progress) * direction
            + (this.Api.World.Rand.NextDouble() * 2d - 1d) * BarkAlongJitter,
            -BarkEdgeAlong,
            BarkEdgeAlong);
        var ex = centreX + alongX * along;
        var ez = centreZ + alongZ * along;
        this.SpawnBarkSide(props, dualCallByPlayer, ex, ez, perpX, perpZ, alongX, alongZ, -1);
        this.SpawnBarkSide(props, dualCallByPlayer, ex, ez, perpX, perpZ, alongX, alongZ, 1);
        this.SpawnBarkTop(props, dualCallByPlayer, ex, ez, perpX, perpZ, alongX, alongZ);
    }

    /// <summary>
    /// Velocities are built as a min and max per axis, then ordered. Example with perpX 1 and
    /// sideSign -1: min -0.2 and max -0.5 become MinVelocity -0.5 plus an AddVelocity of 0.3.
    /// </summary>
    private void SpawnBarkSide(
        SimpleParticleProperties props, IPlayer dualCallByPlayer, double ex, double ez,
        double perpX, double perpZ, double alongX, double alongZ, int sideSign) {
        var x = ex + perpX * sideSign * BarkSideOffset;
        var z = ez + perpZ * sideSign * BarkSideOffset;
        props.MinPos.Set(x - 0.05, this.Pos.Y + BarkSideMinY, z - 0.05);
        props.AddPos.Set(0.1, BarkSideAddY, 0.1);

        var outX = perpX * sideSign;
        var outZ = perpZ * sideSign;
        var minVelX = outX * BarkChipOutMin + alongX * -BarkChipScatter;
        var maxVelX = outX * BarkChipOutMax + alongX * BarkChipScatter;
        var minVelZ = outZ * BarkChipOutMin + alongZ * -BarkChipScatter;
        var maxVelZ = outZ * BarkChipOutMax + alongZ * BarkChipScatter;
        props.MinVelocity.Set((float)Math.Min(minVelX, maxVelX), (float)BarkChipDownMin, (float)Math.Min(minVelZ, maxVelZ));
        props.AddVelocity.Set(
            (float)Math.Abs(maxVelX - minVelX),
            (float)(BarkChipDownMax - BarkChipDownMin),
            (float)Math.Abs(maxVelZ - minVelZ));
        this.Api.World.SpawnParticles(props, dualCallByPlayer);
    }

    /// <summary>
    /// Top chips rise at 0.1 to 0.35, spread ±0.16 across the log and ±0.15 along it.
    /// </summary>
    private void SpawnBarkTop(
        SimpleParticleProperties props, IPlayer dualCallByPlayer, double ex, double ez,
        double perpX, double perpZ, double alongX, double alongZ) {
        props.MinPos.Set(ex - 0.05, this.Pos.Y + BarkTopMinY, ez - 0.05);
        props.AddPos.Set(0.1, BarkTopAddY, 0.1);

        var spreadX = perpX * BarkTopPerpHalf + alongX * BarkChipScatter;
        var spreadZ = perpZ * BarkTopPerpHalf + alongZ * BarkChipScatter;
        props.MinVelocity.Set((float)-spreadX, (float)BarkChipUpMin, (float)-spreadZ);
        props.AddVelocity.Set((float)(2d * spreadX), (float)(BarkChipUpMax - BarkChipUpMin), (float)(2d * spreadZ));
        this.Api.World.SpawnParticles(props, dualCallByPlayer);
    }

    /// <summary>
    /// Clips are not looping, so a new random clip starts each time the previous one has stopped,
    /// which makes the sound vary. No log stops the sound.
    /// </summary>
    public void UpdateDebarkSound(IPlayer byPlayer) {
        var master = this.GetMaster();
        if (master != this) {
            master.UpdateDebarkSound(byPlayer);
            return;
        }

        if (this.capi == null) { return; }

        if (this.heldLog?.Block == null) {
            this.StopDebarkSound();
            return;
        }

        if (this.debarkSound != null && !this.debarkSound.IsDisposed && !this.debarkSound.HasStopped) { return; }

        if (this.debarkSound != null && !this.debarkSound.IsDisposed) {
            this.debarkSound.Dispose();
        }

        this.debarkSound = this.StartDebarkClip();
    }

    /// <summary>
    /// DisposeOnFinish is off so UpdateDebarkSound can see HasStopped and dispose the clip itself.
    /// </summary>
    private ILoadedSound StartDebarkClip() {
        if (this.capi == null) { return null; }

        var clip = DebarkLoopClips[this.capi.World.Rand.Next(DebarkLoopClips.Length)];
        var sound = this.capi.World.LoadSound(new SoundParams {
            Location = clip,
            ShouldLoop = false,
            DisposeOnFinish = false,
            RelativePosition = false,
            Position = this.DebarkSoundPos(),
            Volume = DebarkSoundVolume,
            Range = DebarkSoundRange,
        });
        sound?.Start();
        return sound;
    }

    /// <summary>
    /// The field is cleared before the sound is released; a playing clip fades over 0.3 s and
    /// disposes itself when the fade ends.
    /// </summary>
    public void StopDebarkSound() {
        var master = this.GetMaster();
        if (master != this) {
            master.StopDebarkSound();
            return;
        }

        var sound = this.debarkSound;
        this.debarkSound = null;
        if (sound == null || sound.IsDisposed) { return; }

        if (sound.IsPlaying) {
            sound.FadeOut(DebarkSoundFadeOut, s => s.Dispose());
            return;
        }

        sound.Dispose();
    }

    /// <summary>
    /// The pair centre at 0.9 above the block base.
    /// </summary>
    private Vec3f DebarkSoundPos() {
        var centreX = this.Pos.X + 0.5 + (this.pairAxis == EnumAxis.X ? 0.5 : 0d);
        var centreZ = this.Pos.Z + 0.5 + (this.pairAxis == EnumAxis.Z ? 0.5 : 0d);
        return new Vec3f((float)centreX, this.Pos.Y + 0.9f, (float)centreZ);
    }

    /// <summary>
    /// Stops and disposes at once, with no fade, for unload, removal and log loss.
    /// </summary>
    private void DisposeDebarkSound() {
        if (this.debarkSound == null) { return; }

        if (!this.debarkSound.IsDisposed) {
            this.debarkSound.Stop();
            this.debarkSound.Dispose();
        }

        this.debarkSound = null;
    }

    /// <inheritdoc />
    public override void OnBlockUnloaded() {
        base.OnBlockUnloaded();
        // Marks this object gone so a partner's cache looks it up again.
        this.MarkGone();
        this.DisposeDebarkSound();
    }

    /// <inheritdoc />
    public override void OnBlockRemoved() {
        base.OnBlockRemoved();
        this.MarkGone();
        this.DisposeDebarkSound();
    }

    // --- Log handling ---

    public bool HasLog => this.GetMaster().heldLog != null;

    /// <summary>
    /// Reads the master, so either block of the pair reports the shared rip.
    /// </summary>
    public bool SawStarted => this.GetMaster().sawProgress > 0f;

    // Whether the log can still come off intact: neither sawing nor debarking has passed
    // the configured fraction of its work.
    internal bool LogRecoverable {
        // Compares fractions of the configured times. Example with threshold 0.5 and 20 s sawing:
        // 8 s (0.4) is recoverable, 10 s (0.5) is not. A zero time counts as fraction 1, so any
        // progress makes the log unrecoverable.
        get {
            var master = this.GetMaster();
            if (master.sawProgress <= 0f && master.barkProgress <= 0f) {
                // None of the work done yet.
                return true;
            }

            var threshold = this.Config.LogRecoverThreshold;
            var sawSeconds = this.SawSeconds;
            var barkSeconds = this.DebarkSeconds;
            var sawFraction = sawSeconds > 0f ? master.sawProgress / sawSeconds : 1f;
            var barkFraction = barkSeconds > 0f ? master.barkProgress / barkSeconds : 1f;
            return sawFraction < threshold && barkFraction < threshold;
        }
    }

    internal static bool IsPitSaw(ItemStack stack)
        => CodeParts.Is(stack?.Item?.Code, 0, "pitsaw");

    internal static bool IsSawTool(ItemStack stack)
        => stack?.Item?.Tool == EnumTool.Saw || IsPitSaw(stack);

    // With the pit saw removed any other saw works; otherwise the pit saw, and vanilla
    // saws only if the config allows them.
    internal bool SawIsEffective(ItemStack stack) {
        // With RemovePitSaw set, the pit saw no longer counts.
        if (this.Config.RemovePitSaw) {
            return !IsPitSaw(stack) && IsSawTool(stack);
        }

        return IsPitSaw(stack) || (this.Config.AllowVanillaSaw && IsSawTool(stack));
    }

    /// <summary>
    /// The pit saw scales with sharpness, other saws with a config multiplier; both scale with tool
    /// tier.
    /// </summary>
    private float SawSpeedFor(ItemStack stack)
        => (IsPitSaw(stack)
                ? this.SharpnessSpeedFactor(stack)
                : this.Config.VanillaSawSpeedMultiplier)
            * this.ToolTierSpeedFactor(stack);

    private float SharpnessSpeedFactor(ItemStack stack)
        => (this.modSystem ??= this.Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>())
            .SharpnessSpeedFactor(stack);

    private float ToolTierSpeedFactor(ItemStack stack)
        => (this.modSystem ??= this.Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>())
            .ToolTierSpeedFactor(stack);

    private float MetalTierBonusFraction(ItemStack stack)
        => (this.modSystem ??= this.Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>())
            .MetalTierBonusFraction(stack);

    /// <summary>
    /// Requires a paired master with no log, a sawable input and at least one product. The client
    /// returns true for prediction; the server takes one item and clears leftover state from the
    /// last log.
    /// </summary>
    public bool TryPutLog(ItemSlot fromSlot, IPlayer byPlayer) {
        var master = this.GetMaster();
        if (master != this) { return master.TryPutLog(fromSlot, byPlayer); }

        if (!this.inPair || !this.isMaster || this.heldLog != null) { return false; }
        if (fromSlot?.Itemstack == null || !IsSawableInput(fromSlot.Itemstack)) { return false; }
        if (!CanProcessInput(this.Api.World, fromSlot.Itemstack)) { return false; }
        if (this.Api.Side != EnumAppSide.Server) { return true; }

        this.heldLog = fromSlot.TakeOut(1);
        fromSlot.MarkDirty();
        this.ResetSawState();
        this.Api.World.PlaySoundAt(
            BuildSound, this.Pos.X + 0.5, this.Pos.Y + 0.5, this.Pos.Z + 0.5, null, true, DebarkSoundRange
        );
        this.MarkDirty(true);
        return true;
    }

    /// <summary>
    /// Allowed only while the log is recoverable; if the player's inventory is full, the log drops
    /// one block above the base.
    /// </summary>
    public bool TryTakeLog(IPlayer byPlayer) {
        var master = this.GetMaster();
        if (master != this) { return master.TryTakeLog(byPlayer); }

        if (this.heldLog == null || !this.LogRecoverable) { return false; }

        if (this.Api.Side == EnumAppSide.Server) {
            var log = this.heldLog;
            this.heldLog = null;
            this.ResetSawState();
            if (!byPlayer.InventoryManager.TryGiveItemstack(log)) {
                this.Api.World.SpawnItemEntity(log, this.Pos.ToVec3d().Add(0.5, 1d, 0.5));
            }

            this.Api.World.PlaySoundAt(
                BuildSound, this.Pos.X + 0.5, this.Pos.Y + 0.5, this.Pos.Z + 0.5, null, true, DebarkSoundRange
            );
            this.MarkDirty(true);
        }

        return true;
    }

    /// <summary>
    /// The opposite of TryTakeLog: a log past the threshold is removed with nothing dropped.
    /// </summary>
    public bool DiscardLog(IPlayer byPlayer) {
        var master = this.GetMaster();
        if (master != this) { return master.DiscardLog(byPlayer); }

        if (this.heldLog == null || this.LogRecoverable) { return false; }

        if (this.Api.Side == EnumAppSide.Server) {
            this.heldLog = null;
            this.ResetSawState();
            this.MarkDirty(true);
        }

        return true;
    }

    /// <summary>
    /// Needs "log" then "placed" as the first two code parts; GetWoodSpecies then reads the wood
    /// from part 2.
    /// </summary>
    internal static bool IsSawableLog(ItemStack stack) {
        var code = stack?.Block?.Code;
        return CodeParts.Is(code, 0, "log") && CodeParts.Is(code, 1, "placed");
    }

    internal static bool IsSawableDebarked(ItemStack stack)
        => CodeParts.Is(stack?.Block?.Code, 0, "debarkedlog");

    internal static bool IsSawableLogsection(ItemStack stack) {
        var code = stack?.Block?.Code;
        return CodeParts.Is(code, 0, "logsection") && CodeParts.Is(code, 1, "placed");
    }

    internal static bool IsSawableInput(ItemStack stack)
        => IsSawableLog(stack) || IsSawableDebarked(stack) || IsSawableLogsection(stack);

    /// <summary>
    /// Sorted by code prefix; anything else is None, which every product check rejects.
    /// </summary>
    internal static SawInput GetSawInput(ItemStack stack) {
        if (IsSawableLog(stack)) { return SawInput.Log; }
        if (IsSawableDebarked(stack)) { return SawInput.DebarkedLog; }
        if (IsSawableLogsection(stack)) { return SawInput.LogSection; }

        return SawInput.None;
    }

    /// <summary>
    /// The default product when the tool sets no mode: barked logs and sections give planks,
    /// debarked logs give beams.
    /// </summary>
    internal static bool SawsIntoPlanks(SawInput kind)
        => kind == SawInput.Log || kind == SawInput.LogSection;

    /// <summary>
    /// Checks the product the given mode would give for this input and wood.
    /// </summary>
    internal static bool SawProductResolves(IWorldAccessor world, ItemStack stack, SawMode mode) {
        var kind = GetSawInput(stack);
        if (kind == SawInput.None) { return false; }

        var wood = GetWoodSpecies(stack, kind);
        if (wood == null) { return false; }

        var domain = stack.Block.Code.Domain;
        return ProductIsPlanks(kind, mode)
            ? PlankResolves(world, domain, wood)
            : BeamResolves(world, domain, wood);
    }

    /// <summary>
    /// An explicit mode overrides the default for the input kind.
    /// </summary>
    internal static bool ProductIsPlanks(SawInput kind, SawMode mode)
        => mode switch {
            SawMode.Planks => true,
            SawMode.Beams => false,
            _ => SawsIntoPlanks(kind),
        };

    private static bool PlankResolves(IWorldAccessor world, string domain, string wood)
        => ResolveProductItem(world, domain, "plank-" + wood) != null;

    /// <summary>
    /// Some woods are skipped for beams even when a beam block exists.
    /// </summary>
    private static bool BeamResolves(IWorldAccessor world, string domain, string wood)
        => !ImmersiveWoodworkingModSystem.BeamSkippedWood(world, wood)
           && ResolveProductBlock(world, domain, "supportbeam-" + wood) != null;

    /// <summary>
    /// True if either planks or beams exist, whatever the mode.
    /// </summary>
    internal static bool CanProduceAnySaw(IWorldAccessor world, ItemStack stack) {
        var kind = GetSawInput(stack);
        if (kind == SawInput.None) { return false; }

        var wood = GetWoodSpecies(stack, kind);
        if (wood == null) { return false; }

        var domain = stack.Block.Code.Domain;
        return PlankResolves(world, domain, wood) || BeamResolves(world, domain, wood);
    }

    /// <summary>
    /// An input is accepted if it can be sawn into something or debarked.
    /// </summary>
    internal static bool CanProcessInput(IWorldAccessor world, ItemStack stack)
        => CanProduceAnySaw(world, stack) || DebarkProductResolves(world, stack);

    internal bool CanProduceAnySaw() => CanProduceAnySaw(this.Api.World, this.GetMaster().heldLog);

    internal static string GetWoodSpecies(ItemStack stack) => GetWoodSpecies(stack, GetSawInput(stack));

    /// <summary>
    /// Debarked logs carry the wood at code part 1; logs and sections at part 2, after "placed".
    /// </summary>
    internal static string GetWoodSpecies(ItemStack stack, SawInput kind)
        => kind == SawInput.None
            ? null
            : CodeParts.At(stack.Block.Code, kind == SawInput.DebarkedLog ? 1 : 2);

    /// <summary>
    /// A cheap filter by first code part before handbook stacks are built.
    /// </summary>
    internal static bool CouldBeSawable(CollectibleObject obj) {
        if (obj?.Code == null) { return false; }

        var first = obj.FirstCodePart();
        return first == "log" || first == "debarkedlog" || first == "logsection";
    }

    /// <summary>
    /// Built once per api under a fixed cache key; a collectible whose handbook stacks throw is
    /// skipped, so one failing entry does not stop the list.
    /// </summary>
    internal static ItemStack[] GetOrCreateSawableStacks(ICoreAPI api, ICoreClientAPI capi)
        => ObjectCacheUtil.GetOrCreate(api, "iwSawhorseSawableStacks", () => {
            var stacks = new List<ItemStack>();
            foreach (var collectible in api.World.Collectibles) {
                if (!CouldBeSawable(collectible)) { continue; }

                List<ItemStack> handbookStacks;
                try {
                    handbookStacks = collectible.GetHandBookStacks(capi);
                } catch {
                    continue;
                }

                if (handbookStacks == null) { continue; }

                foreach (var stack in handbookStacks) {
                    if (CanProcessInput(api.World, stack)) { stacks.Add(stack); }
                }
            }

            return stacks.ToArray();
        });

    // --- Pairing ---

    public void TryFormPair() {
        if (this.Api.Side != EnumAppSide.Server) { return; }
        if (this.stage != SawhorseStage.Complete || this.inPair) { return; }

        // Among free complete horizontal neighbours, the lexicographically smallest position wins,
        // so the choice does not depend on facing order.
        BlockEntitySawhorse best = null;
        foreach (var facing in BlockFacing.HORIZONTALS) {
            var neighbourPos = this.Pos.AddCopy(facing);
            if (this.Api.World.BlockAccessor.GetBlockEntity(neighbourPos) is BlockEntitySawhorse neighbour
                && neighbour.stage == SawhorseStage.Complete && !neighbour.inPair) {
                if (best == null || IsLexLess(neighbour.Pos, best.Pos)) {
                    best = neighbour;
                }
            }
        }

        if (best != null) { this.FormPairWith(best); }
    }

    /// <summary>
    /// Both sides get the same axis and opposite roles; the lower position is master.
    /// </summary>
    private void FormPairWith(BlockEntitySawhorse partner) {
        var axis = partner.Pos.X != this.Pos.X ? EnumAxis.X : EnumAxis.Z;
        var master = IsLexLess(this.Pos, partner.Pos);
        this.SetPair(partner.Pos, master, axis);
        partner.SetPair(this.Pos, !master, axis);
    }

    /// <summary>
    /// MarkDirty(true) syncs the new pairing so clients rebuild boxes and meshes.
    /// </summary>
    private void SetPair(BlockPos partner, bool master, EnumAxis axis) {
        this.inPair = true;
        this.partnerPos = partner;
        this.isMaster = master;
        this.pairAxis = axis;
        this.MarkDirty(true);
    }

    /// <summary>
    /// Returns this block when unpaired or master, and also when the partner is unloaded. If both
    /// sides claim to be slaves, the server dissolves both.
    /// </summary>
    public BlockEntitySawhorse GetMaster() {
        if (!this.inPair || this.isMaster) { return this; }

        var partner = this.GetPartner();
        if (partner == null) { return this; }
        if (partner.isMaster) { return partner; }

        if (this.Api.Side == EnumAppSide.Server) {
            this.DissolveToSingle();
            partner.DissolveToSingle();
        }

        return this;
    }

    /// <summary>
    /// An unloaded partner chunk is not a broken pair, so it returns null without dissolving; a
    /// partner that does not point back dissolves this side on the server.
    /// </summary>
    private BlockEntitySawhorse GetPartner() {
        if (!this.inPair || this.partnerPos == null) { return null; }
        if (this.Api.World.BlockAccessor.GetChunkAtBlockPos(this.partnerPos) == null) { return null; }

        if (this.Api.World.BlockAccessor.GetBlockEntity(this.partnerPos) is BlockEntitySawhorse partner
            && partner.inPair && partner.partnerPos != null && partner.partnerPos.Equals(this.Pos)) {
            return partner;
        }

        if (this.Api.Side == EnumAppSide.Server) { this.DissolveToSingle(); }

        return null;
    }

    /// <summary>
    /// Redirects to the master only when the master is paired back to this block; returns a copy so
    /// callers cannot move partnerPos.
    /// </summary>
    public BlockPos GetControlBlockPos(BlockPos pos) {
        if (!this.inPair || this.isMaster || this.partnerPos == null || this.Api == null) { return pos; }

        if (this.Api.World.BlockAccessor.GetBlockEntity(this.partnerPos) is not BlockEntitySawhorse partner
            || !partner.isMaster || !partner.inPair || partner.partnerPos == null
            || !partner.partnerPos.Equals(this.Pos)) {
            return pos;
        }

        return this.partnerPos.Copy();
    }

    private void MarkGone() {
        this.gone = true;
    }

    // Cached partner lookup; never dissolves the pair.
    private BlockEntitySawhorse PartnerBE()
    {
        var p = this.partnerPos;
        if (p == null) { this.partnerCache = null; return null; }
        var c = this.partnerCache;
        // The cache stays valid while the partner is loaded and still at partnerPos.
        if (c != null && !c.gone && p.Equals(c.Pos)) { return c; }

        if (this.Api.World.BlockAccessor.GetChunkAtBlockPos(p) == null) { this.partnerCache = null; return null; }   // not loaded now != dissolved
        this.partnerCache = this.Api.World.BlockAccessor.GetBlockEntity(p) as BlockEntitySawhorse;
        return this.partnerCache;
    }

    private void ResolvePairingOnLoad(int attempt = 0) {
        // A delayed callback may outlive this object, so it does nothing if another entity now
        // sits at this position.
        if (this.Api?.World.BlockAccessor.GetBlockEntity(this.Pos) != this) { return; }
        if (this.stage != SawhorseStage.Complete) { return; }
        if (!this.inPair) { this.TryFormPair(); return; }
        if (this.partnerPos == null) {
            this.DissolveToSingle();
            return;
        }

        // Partner chunk not loaded yet: retry a few times before leaving the pair as it is.
        if (this.Api.World.BlockAccessor.GetChunkAtBlockPos(this.partnerPos) == null) {
            if (attempt < LoadResolveRetries) {
                this.RegisterDelayedCallback(_ => this.ResolvePairingOnLoad(attempt + 1), LoadResolveRetryMs);
            }

            return;
        }

        // Called for its checks: a partner that no longer matches dissolves the pairing.
        this.GetPartner();
    }

    /// <summary>
    /// The log is released here too, since a dissolved master has no partner to work with; 50 ms
    /// later the block tries to pair again if it is still complete and free.
    /// </summary>
    private void DissolveToSingle() {
        if (!this.inPair) { return; }
        this.inPair = false;
        this.partnerPos = null;
        this.isMaster = false;

        this.ReleaseHeldLog();
        this.MarkDirty(true);

        // Try to pair again with another neighbour shortly after.
        if (this.Api.Side == EnumAppSide.Server && this.stage == SawhorseStage.Complete) {
            this.RegisterDelayedCallback(_ => {
                if (this.Api?.World.BlockAccessor.GetBlockEntity(this.Pos) == this
                    && this.stage == SawhorseStage.Complete && !this.inPair) {
                    this.TryFormPair();
                }
            }, 50);
        }
    }

    /// <summary>
    /// With no log, leftover holds or pending restocks are still cleared so nothing waits on a log
    /// that is gone.
    /// </summary>
    private void ReleaseHeldLog() {
        if (this.heldLog == null) {
            if (this.restockPending || this.barkRestockPending || this.sawEnds.Count > 0
                    || this.barkSides.Count > 0) {
                this.ResetSawState(); this.MarkDirty(true);
            }

            return;
        }

        // A log that is still recoverable drops; one past the threshold is lost.
        if (this.LogRecoverable) {
            this.Api.World.SpawnItemEntity(this.heldLog, this.Pos.ToVec3d().Add(0.5, 0.5, 0.5));
        }
        this.heldLog = null;
        this.ResetSawState();
        this.MarkDirty(true);
    }

    /// <summary>
    /// Compares X, then Y, then Z. Example: (3,5,7) is less than (4,5,0) because X decides first.
    /// </summary>
    private static bool IsLexLess(BlockPos a, BlockPos b) {
        if (a.X != b.X) { return a.X < b.X; }
        if (a.Y != b.Y) { return a.Y < b.Y; }
        return a.Z < b.Z;
    }

    // --- Mesh & render ---

    private void UpdateMesh() {
        if (this.capi == null) { return; }

        // The trestle is rebuilt only when the stage, pairing or axis it was built for changes.
        if (this.stageMesh == null
            || this.stage != this.stageMeshStage
            || this.inPair != this.stageMeshInPair
            || this.pairAxis != this.stageMeshAxis) {
            this.RebuildStageMesh();
        }

        // A new log, direction or axis rebuilds the textures and caches; otherwise only the state
        // for the current progress is picked.
        if (this.LogCacheKey() != this.logMeshesFor) {
            this.BuildLogMesh();
        } else {
            this.SelectLogState();
        }

        // Requests retesselation so OnTesselation picks up the new meshes.
        this.capi.World.BlockAccessor.MarkBlockDirty(this.Pos);
    }

    /// <summary>
    /// Example: a held log on an X pair, started from the reversed side and not reversed for bark,
    /// gives its code plus "|sr|bf|ax". Null with no log.
    /// </summary>
    private string LogCacheKey() {
        var code = this.heldLog?.Block?.Code?.ToString();
        return code == null ? null : code + (this.sawCutReversed ? "|sr" : "|sf") +
                                     (this.barkReversed ? "|br" : "|bf") +
                                     (this.pairAxis == EnumAxis.X ? "|ax" : "|az");
    }

    /// <summary>
    /// The shape is loaded once per stage; only a complete, paired sawhorse along X is turned 90°.
    /// </summary>
    private void RebuildStageMesh() {
        if (this.capi == null) { return; }

        var idx = GameMath.Clamp((int)this.stage, 0, StageShapes.Length - 1);
        var shape = GetStageShape(this.capi, idx);
        this.stageMesh = null;
        if (shape != null) {
            this.capi.Tesselator.TesselateShape(this.Block, shape, out var m);
            this.stageMesh = m;
        }

        if (this.stage == SawhorseStage.Complete && this.inPair && this.stageMesh != null
            && this.pairAxis == EnumAxis.X) {
            this.stageMesh.Rotate(0f, GameMath.PIHALF, 0f);
        }

        this.stageMeshStage = this.stage;
        this.stageMeshInPair = this.inPair;
        this.stageMeshAxis = this.pairAxis;
    }

    /// <summary>
    /// Clears everything first so any early return leaves no log drawn.
    /// </summary>
    private void BuildLogMesh() {
        this.logMesh = null;
        this.logMeshes = null;
        this.debarkMeshes = null;
        this.logMeshesFor = null;
        this.logTexSource = null;
        this.logIsQuad = false;
        if (this.capi == null || this.heldLog?.Block == null) { return; }

        var kind = GetSawInput(this.heldLog);
        var wood = GetWoodSpecies(this.heldLog);
        if (kind == SawInput.None || wood == null) { return; }

        this.logIsQuad = kind == SawInput.LogSection;
        var domain = this.heldLog.Block.Code?.Domain ?? "game";
        AssetLocation sideTex, endTex;
        // Debarked logs use debarked side and end textures; barked logs use bark and trunk
        // textures. The debarked texture is always passed too, for the debarking model.
        if (kind == SawInput.DebarkedLog) {
            sideTex = this.WoodTex(domain, "block/wood/debarked/" + wood);
            endTex = this.WoodTex(domain, "block/wood/treetrunk/debarked/" + wood);
        } else {
            sideTex = this.WoodTex(domain, "block/wood/bark/" + wood);
            endTex = this.WoodTex(domain, "block/wood/treetrunk/" + wood);
        }

        var debarkedTex = this.WoodTex(domain, "block/wood/debarked/" + wood);
        this.logTexSource = new LogTexSource(
            this.capi, sideTex, endTex, debarkedTex, this.heldLog.Block.Code?.ToString() ?? wood);
        this.ResolveStateCaches(kind, wood, domain);
        this.logMeshesFor = this.LogCacheKey();
        this.SelectLogState();
    }

    // State meshes are shared across sawhorses showing the same wood, kind and orientation.
    private void ResolveStateCaches(SawInput kind, string wood, string logDomain) {
        // Meshes are cached per domain, wood, kind and axis, plus the cut or strip direction. Only
        // barked logs get debark states.
        var key = logDomain + ":" + wood + "|" + kind + (this.pairAxis == EnumAxis.X ? "|x" : "|z");
        this.logMeshes = ObjectCacheUtil.GetOrCreate(
            this.capi,
            "iw-sawhorse-logstates-" + key + (this.sawCutReversed ? "|sr" : "|sf"),
            () => new MeshData[LogStateCount]);
        this.debarkMeshes = kind != SawInput.Log
            ? null
            : ObjectCacheUtil.GetOrCreate(
                this.capi,
                "iw-sawhorse-barkstates-" + key + (this.barkReversed ? "|br" : "|bf"),
                () => new MeshData[DebarkStateCount]);
    }

    /// <summary>
    /// Uses the log's own domain if the texture exists there, otherwise the same path in the game
    /// domain.
    /// </summary>
    private AssetLocation WoodTex(string domain, string path) {
        var loc = new AssetLocation(domain, path);
        if (this.capi.Assets.TryGet(loc.Clone().WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png")) != null) {
            return loc;
        }

        return new AssetLocation("game", path);
    }

    /// <summary>
    /// Blanks the first state - 1 sequence entries on the shared shape, tesselates, restores the
    /// faces, then positions and caches the mesh. Example: state 6 hides sawing_1_ to sawing_4_ and
    /// part_1_.
    /// </summary>
    private MeshData EnsureLogState(int model) {
        if (this.capi == null || this.logMeshes == null || this.logTexSource == null) { return null; }

        var state = GameMath.Clamp(model, 1, LogStateCount);
        var index = state - 1;
        var cached = this.logMeshes[index];
        if (cached != null) { return cached; }

        var shape = this.logIsQuad ? GetLogQuadShape(this.capi) : GetLogShape(this.capi);
        if (shape == null) { return null; }

        var sequence = this.sawCutReversed ? HideSequenceReversed : HideSequence;
        var saved = new List<(ShapeElement, ShapeElementFace[])>();
        BlankBySequence(shape.Elements, sequence, state - 1, saved);
        this.capi.Tesselator.TesselateShape(
            this.logIsQuad ? "immersivewoodworking:sawhorse-log-quad" : "immersivewoodworking:sawhorse-log",
            shape, out var mesh, this.logTexSource);
        // Restoring is required because the shape is shared by every sawhorse and every state.
        foreach (var (element, faces) in saved) {
            element.FacesResolved = faces;
        }

        this.PlaceLogMesh(mesh);
        this.logMeshes[index] = mesh;
        return mesh;
    }

    /// <summary>
    /// The same blank, tesselate and restore cycle for the debarking shape, with bark strip
    /// prefixes.
    /// </summary>
    private MeshData EnsureDebarkState(int model) {
        if (this.capi == null || this.debarkMeshes == null || this.logTexSource == null) { return null; }

        var state = GameMath.Clamp(model, 1, DebarkStateCount);
        var index = state - 1;
        var cached = this.debarkMeshes[index];
        if (cached != null) { return cached; }

        var shape = GetDebarkShape(this.capi);
        if (shape == null) { return null; }

        var sequence = this.barkReversed ? DebarkHideSequenceReversed : DebarkHideSequence;
        var saved = new List<(ShapeElement, ShapeElementFace[])>();
        BlankBySequence(shape.Elements, sequence, state - 1, saved);
        this.capi.Tesselator.TesselateShape(
            "immersivewoodworking:sawhorse-log-debarking", shape, out var mesh, this.logTexSource);
        foreach (var (element, faces) in saved) {
            element.FacesResolved = faces;
        }

        this.PlaceLogMesh(mesh);
        this.debarkMeshes[index] = mesh;
        return mesh;
    }

    // Hides (by blanking faces) every element whose name starts with one of the first
    // hideCount prefixes; the originals go into saved so the shared shape can be restored.
    private static void BlankBySequence(
        ShapeElement[] els, string[] sequence, int hideCount, List<(ShapeElement, ShapeElementFace[])> saved) {
        // A shape with no elements leaves nothing to blank.
        if (els == null) { return; }

        foreach (var element in els) {
            var name = element.Name ?? "";
            // The trailing underscore keeps "sawing_1_" from matching "sawing_10_". Breaking at
            // the first match saves an element once; children are still visited whether or not the
            // parent was blanked.
            for (var i = 0; i < hideCount; i++) {
                if (name.StartsWith(sequence[i], StringComparison.Ordinal)) {
                    saved.Add((element, element.FacesResolved));
                    element.FacesResolved = new ShapeElementFace[6];
                    break;
                }
            }

            BlankBySequence(element.Children, sequence, hideCount, saved);
        }
    }

    /// <summary>
    /// Loaded on first use and shared; a failed load stays null and is retried on the next call.
    /// </summary>
    private static Shape GetLogShape(ICoreClientAPI capi)
        => sharedLogShape ??= Shape.TryGet(capi, LogShape);

    private static Shape GetLogQuadShape(ICoreClientAPI capi)
        => sharedLogQuadShape ??= Shape.TryGet(capi, LogQuadShape);

    private static Shape GetDebarkShape(ICoreClientAPI capi)
        => sharedDebarkShape ??= Shape.TryGet(capi, DebarkShape);

    private static Shape GetStageShape(ICoreClientAPI capi, int idx)
        => sharedStageShapes[idx] ??= Shape.TryGet(capi, StageShapes[idx]);

    /// <summary>
    /// The debark model is shown only before sawing starts, while the bark stage is unfinished and
    /// the log is barked; otherwise the rip model for the saw progress.
    /// </summary>
    private void SelectLogState() {
        if (this.heldLog == null) {
            this.visualModel = 1;
            this.logMesh = null;
            return;
        }

        if (this.ShowDebarkModel()) {
            this.visualModel = this.BarkVisualFromProgress(this.barkProgress);
            this.logMesh = this.EnsureDebarkState(this.visualModel);
            return;
        }

        this.visualModel = this.VisualModelFromProgress(this.sawProgress);
        this.logMesh = this.EnsureLogState(this.visualModel);
    }

    private bool ShowDebarkModel()
        => this.sawProgress <= 0f
           && this.barkStagesFired < BarkStageFractions.Length
           && GetSawInput(this.heldLog) == SawInput.Log;

    /// <summary>
    /// Example with 20 s: stride 1, so 7.5 s gives state 7 and model 8. With 1 s: stride 2, so 0.37
    /// s gives 7.4, floored to 7, rounded down to 6, model 7.
    /// </summary>
    private int VisualModelFromProgress(float progress) {
        var sawSeconds = this.SawSeconds;
        if (sawSeconds <= 0f) { return 1; }

        var state = (int)(progress / sawSeconds * LogStateCount);
        var stride = SwapStride(sawSeconds);
        if (stride > 1) { state -= state % stride; }

        return GameMath.Clamp(state + 1, 1, LogStateCount);
    }

    // States skipped per swap so swaps are no more frequent than MinSwapInterval.
    private static int SwapStride(float sawSeconds) {
        // Example with 1 s: each state lasts 0.05 s, so ceil(0.1 / 0.05) = 2 and every other state
        // is skipped.
        var perState = sawSeconds / LogStateCount;
        return GameMath.Clamp((int)Math.Ceiling(MinSwapInterval / perState), 1, LogStateCount);
    }

    /// <summary>
    /// Same scheme over the 9 bark strips, clamped to 1..10.
    /// </summary>
    private int BarkVisualFromProgress(float progress) {
        var barkSeconds = this.DebarkSeconds;
        if (barkSeconds <= 0f) { return 1; }

        var steps = DebarkHideSequence.Length;
        var state = (int)(progress / barkSeconds * steps);
        var stride = DebarkSwapStride(barkSeconds);
        if (stride > 1) { state -= state % stride; }

        return GameMath.Clamp(state + 1, 1, DebarkStateCount);
    }

    private static int DebarkSwapStride(float barkSeconds) {
        var steps = DebarkHideSequence.Length;
        var perState = barkSeconds / steps;
        return GameMath.Clamp((int)Math.Ceiling(MinSwapInterval / perState), 1, steps);
    }

    /// <summary>
    /// X pairs are turned 90° and shifted one block along X; Z pairs are shifted one block along Z,
    /// matching the one-block offset the log box gets in GetPairBoxes.
    /// </summary>
    private void PlaceLogMesh(MeshData mesh) {
        if (this.pairAxis == EnumAxis.X) {
            mesh.Rotate(0f, GameMath.PIHALF, 0f);
            mesh.Translate(1f, 0f, 0f);
            return;
        }

        mesh.Translate(0f, 0f, 1f);
    }

    /// <summary>
    /// Built from the master's state, so a change on either block of the pair shows up.
    /// </summary>
    private string HelpSignature() {
        var master = this.GetMaster();
        return $"{(int)master.stage}|{master.inPair}|{master.heldLog != null}|{IsSawableLog(master.heldLog)}|{master.sawProgress > 0f}|{master.barkProgress > 0f}|{this.LogRecoverable}";
    }

    private bool IsPairCell(BlockPos pos)
        => pos.Equals(this.Pos) || (this.partnerPos != null && pos.Equals(this.partnerPos));

    // Redraws the looked-at cell when the interaction help would change.
    private void RefreshInteractionHelpOnChange() {
        // Skipped when the block is not yet set or has id 0.
        if (this.capi == null || this.Block == null || this.Block.BlockId == 0) { return; }

        var sig = this.HelpSignature();
        if (sig == this.lastHelpSig) { return; }

        this.lastHelpSig = sig;
        var selection = this.capi.World.Player?.CurrentBlockSelection;
        if (selection?.Position != null && this.IsPairCell(selection.Position)) {
            this.capi.World.BlockAccessor.MarkBlockDirty(selection.Position);
        }
    }

    // --- Sawing ---

    public bool TryStartSawing(IPlayer byPlayer, ItemSlot toolSlot, Vec3d hitPos) {
        // Forwards to the master so both cells share one rip.
        var master = this.GetMaster();
        if (master != this) { return master.TryStartSawing(byPlayer, toolSlot, hitPos); }

        if (!this.CanSawHere(byPlayer, toolSlot)) { return false; }
        if (this.Api.Side != EnumAppSide.Server) { return true; }

        this.PruneOfflineSawyers();
        // Direction and mode are captured only for an untouched rip with nobody sawing; later
        // starters join the rip as it is.
        if (this.sawProgress <= 0f && this.sawStagesFired == 0 && this.sawEnds.Count == 0) {
            var reversed = this.HitIsReversedSide(hitPos);
            var mode = CollectibleBehaviorSawMode.ModeFor(toolSlot?.Itemstack);
            var changed = reversed != this.sawCutReversed || mode != this.sawMode;
            this.sawCutReversed = reversed;
            this.sawMode = mode;
            if (changed) { this.MarkDirty(true); }
        }

        var end = this.PlayerEndSign(byPlayer);
        var uid = byPlayer.PlayerUID;
        // Each end is held by one player; the player's other end is released first, and the new
        // hold starts at 0 seconds.
        if (this.sawEnds.TryGetValue(end, out var existing) && existing.Uid != uid) { return false; }

        this.ReleaseSawyer(uid);
        this.sawEnds[end] = new SawyerHold(uid, 0f);
        return true;
    }

    /// <summary>
    /// Sawing is refused once debarking has started, or when the log gives no product in the mode
    /// that would apply.
    /// </summary>
    private bool CanSawHere(IPlayer byPlayer, ItemSlot toolSlot) {
        if (this.heldLog == null || this.BarkStarted) { return false; }
        if (!SawProductResolves(this.Api.World, this.heldLog, this.EffectiveSawMode(toolSlot?.Itemstack))) { return false; }

        return this.CanSawHereIgnoringLog(byPlayer, toolSlot);
    }

    // Once the rip has started its mode is fixed; before that the tool decides.
    private SawMode EffectiveSawMode(ItemStack tool)
        => this.sawProgress > 0f ? this.sawMode : CollectibleBehaviorSawMode.ModeFor(tool);

    /// <summary>
    /// Used during a restock pause, when there is no log to check.
    /// </summary>
    private bool CanSawHereIgnoringLog(IPlayer byPlayer, ItemSlot toolSlot)
        => this.SawIsEffective(toolSlot?.Itemstack) && this.IsPlayerAtAxisEnd(byPlayer);

    /// <summary>
    /// Client-only message for a blocked interaction. A saw gets its error first: debarking
    /// started, no product, then wrong position. A debark tool comes next; with neither tool, the
    /// player is told what tool would help, and otherwise that the log has no use.
    /// </summary>
    public void NotifyInteractBlocked(IPlayer byPlayer, ItemSlot toolSlot) {
        var master = this.GetMaster();
        if (master != this) {
            master.NotifyInteractBlocked(byPlayer, toolSlot);
            return;
        }

        if (this.Api is not ICoreClientAPI clientApi) { return; }
        if (this.heldLog == null) { return; }

        var mainHand = toolSlot?.Itemstack;
        var offHand = byPlayer.Entity?.LeftHandItemSlot?.Itemstack;
        if (this.SawIsEffective(mainHand)) {
            if (this.BarkStarted) {
                clientApi.TriggerIngameError(this, "sawlocked", Lang.Get("immersivewoodworking:ingameerror-sawhorse-lockeddebarking"));
                return;
            }

            if (!SawProductResolves(this.Api.World, this.heldLog, this.EffectiveSawMode(mainHand))) {
                clientApi.TriggerIngameError(this, "sawnoproduct", Lang.Get("immersivewoodworking:ingameerror-sawhorse-nosawproduct"));
                return;
            }

            if (!this.IsPlayerAtAxisEnd(byPlayer)) {
                clientApi.TriggerIngameError(this, "sawneedend", Lang.Get("immersivewoodworking:ingameerror-sawhorse-needend"));
            }

            return;
        }

        if (this.BarkToolIsEffective(mainHand, offHand)) {
            if (this.SawStarted) {
                clientApi.TriggerIngameError(this, "debarklocked", Lang.Get("immersivewoodworking:ingameerror-sawhorse-lockedsawing"));
                return;
            }

            if (this.HasBark && !this.DebarkProductResolves()) {
                clientApi.TriggerIngameError(this, "debarknoproduct", Lang.Get("immersivewoodworking:ingameerror-sawhorse-nodebarkproduct"));
                return;
            }

            if (this.HasBark && !this.IsPlayerAtAxisSide(byPlayer)) {
                clientApi.TriggerIngameError(this, "debarkneedside", Lang.Get("immersivewoodworking:ingameerror-sawhorse-needside"));
            }

            return;
        }

        if (this.HasBark && this.IsPlayerAtAxisSide(byPlayer) && this.DebarkProductResolves()) {
            this.NotifyDebarkToolNeeded(clientApi);
            return;
        }

        if (CanProduceAnySaw(this.Api.World, this.heldLog)) {
            this.NotifySawToolNeeded(clientApi);
            return;
        }

        clientApi.TriggerIngameError(this, "sawnouse", Lang.Get("immersivewoodworking:ingameerror-sawhorse-nouse"));
    }

    /// <summary>
    /// Explains a refused put only for a sawable input with no product; other refusals stay silent.
    /// </summary>
    public void NotifyPutBlocked(ItemSlot fromSlot) {
        var master = this.GetMaster();
        if (master != this) {
            master.NotifyPutBlocked(fromSlot);
            return;
        }

        if (this.Api is not ICoreClientAPI clientApi) { return; }
        if (!this.inPair || !this.isMaster || this.heldLog != null) { return; }

        var stack = fromSlot?.Itemstack;
        if (stack == null || !IsSawableInput(stack)) { return; }
        if (CanProcessInput(this.Api.World, stack)) { return; }

        clientApi.TriggerIngameError(this, "sawnouse", Lang.Get("immersivewoodworking:ingameerror-sawhorse-nouse"));
    }

    /// <summary>
    /// The message names any saw when other saws are allowed, otherwise the pit saw.
    /// </summary>
    private void NotifySawToolNeeded(ICoreClientAPI clientApi) {
        var text = this.Config.RemovePitSaw || this.Config.AllowVanillaSaw
            ? Lang.Get("immersivewoodworking:ingameerror-sawhorse-needsaw")
            : Lang.Get("immersivewoodworking:ingameerror-sawhorse-needpitsaw");
        clientApi.TriggerIngameError(this, "sawneedtool", text);
    }

    private void NotifyDebarkToolNeeded(ICoreClientAPI clientApi) {
        var key = this.Config.AllowKnifeDebark
            ? "immersivewoodworking:ingameerror-sawhorse-needdebarktool"
            : "immersivewoodworking:ingameerror-sawhorse-needdebarktoolnoknife";
        clientApi.TriggerIngameError(this, "debarkneedtool", Lang.Get(key));
    }

    private SawyerHold SawyerFor(string uid) {
        foreach (var hold in this.sawEnds.Values) {
            if (hold.Uid == uid) { return hold; }
        }

        return null;
    }

    /// <summary>
    /// Finds the key first and removes it after the loop, so the enumeration is not changed
    /// mid-scan.
    /// </summary>
    private bool ReleaseSawyer(string uid) {
        int? end = null;
        foreach (var entry in this.sawEnds) {
            if (entry.Value.Uid == uid) {
                end = entry.Key;
                break;
            }
        }

        if (!end.HasValue) { return false; }

        this.sawEnds.Remove(end.Value);
        return true;
    }

    /// <summary>
    /// Offline sawyers lose their end; keys are collected before removal.
    /// </summary>
    private void PruneOfflineSawyers() {
        if (this.sawEnds.Count == 0) { return; }

        List<int> offline = null;
        foreach (var entry in this.sawEnds) {
            if (this.Api.World.PlayerByUid(entry.Value.Uid) == null) {
                (offline ??= new List<int>()).Add(entry.Key);
            }
        }

        if (offline != null) {
            foreach (var end in offline) { this.sawEnds.Remove(end); }
        }
    }

    /// <summary>
    /// Same rules as ClaimOrVerifySide: another player's end gives null, a free end is claimed at
    /// the current seconds after releasing the player's other end.
    /// </summary>
    private SawyerHold ClaimOrVerifyEnd(string uid, int endSign, float secondsUsed) {
        this.PruneOfflineSawyers();
        if (this.sawEnds.TryGetValue(endSign, out var hold)) {
            return hold.Uid == uid ? hold : null;
        }

        this.ReleaseSawyer(uid);
        hold = new SawyerHold(uid, secondsUsed);
        this.sawEnds[endSign] = hold;
        return hold;
    }

    /// <summary>
    /// Which half of the pair the player stands on along the axis; exactly on the centre counts as
    /// +1.
    /// </summary>
    private int PlayerEndSign(IPlayer byPlayer) {
        var centreX = this.Pos.X + 0.5 + (this.pairAxis == EnumAxis.X ? 0.5 : 0d);
        var centreZ = this.Pos.Z + 0.5 + (this.pairAxis == EnumAxis.Z ? 0.5 : 0d);
        var offset = this.pairAxis == EnumAxis.X
            ? byPlayer.Entity.Pos.X - centreX
            : byPlayer.Entity.Pos.Z - centreZ;
        return offset >= 0d ? 1 : -1;
    }

    /// <summary>
    /// Measured from the master cell's centre across the axis. On a Z pair, a hit with X below the
    /// centre is reversed; on an X pair, a hit with Z above it is reversed.
    /// </summary>
    private bool HitIsReversedSide(Vec3d worldHit) {
        var normalX = this.pairAxis == EnumAxis.Z ? 1d : 0d;
        var normalZ = this.pairAxis == EnumAxis.X ? -1d : 0d;
        var dx = worldHit.X - (this.Pos.X + 0.5);
        var dz = worldHit.Z - (this.Pos.Z + 0.5);
        return dx * normalX + dz * normalZ < 0d;
    }

    /// <summary>
    /// Example with 20 s: 15 s passes the 5 s and 14 s thresholds but not 19 s or 20 s, giving 2.
    /// </summary>
    private static int StagesPassed(float progress, float sawSeconds) {
        var passed = 0;
        foreach (var fraction in StageFractions) {
            if (progress >= fraction * sawSeconds) { passed++; }
        }

        return passed;
    }

    /// <summary>
    /// Same two-mode flow as ContinueDebarking, for the rip. Example: 0.2 s more held, a saw speed
    /// of 1.2 and a player factor of 1.1 give 0.264 s of progress.
    /// </summary>
    public bool ContinueSawing(IPlayer byPlayer, ItemSlot toolSlot, float secondsUsed) {
        var master = this.GetMaster();
        if (master != this) { return master.ContinueSawing(byPlayer, toolSlot, secondsUsed); }

        var uid = byPlayer.PlayerUID;
        if (this.restockPending && !this.RestockPauseIsStale()) {
            if (!this.CanSawHereIgnoringLog(byPlayer, toolSlot)) {
                if (this.ReleaseSawyer(uid) && this.Api.Side == EnumAppSide.Server) {
                    this.AbandonPendingRestockIfUnmanned();
                    this.MarkDirty(true);
                }

                return false;
            }

            if (this.Api.Side != EnumAppSide.Server) { return true; }

            var waiting = this.SawyerFor(uid);
            if (waiting == null) { return false; }

            waiting.LastSecondsUsed = secondsUsed;
            this.restockTickedAtMs = this.Api.World.ElapsedMilliseconds;
            if (this.Api.World.ElapsedMilliseconds >= this.restockReadyAtMs) {
                this.FinishPendingRestock();
            }

            return true;
        }

        if (this.restockPending && this.Api.Side == EnumAppSide.Server) {
            this.AbandonPendingRestock();
            this.PruneOfflineSawyers();
            this.MarkDirty(true);
        }

        if (!this.CanSawHere(byPlayer, toolSlot)) {
            if (this.ReleaseSawyer(uid) && this.Api.Side == EnumAppSide.Server) {
                this.MarkDirty(true);
            }

            return false;
        }

        if (this.Api.Side != EnumAppSide.Server) { return true; }

        var hold = this.ClaimOrVerifyEnd(uid, this.PlayerEndSign(byPlayer), secondsUsed);
        if (hold == null) {
            this.RefuseRipHold(byPlayer);
            return false;
        }

        var delta = secondsUsed - hold.LastSecondsUsed;
        hold.LastSecondsUsed = secondsUsed;
        var tool = toolSlot?.Itemstack;
        if (delta > 0f && this.SawIsEffective(tool)) {
            this.AdvanceSaw(delta * this.SawSpeedFor(tool) * this.SwiftsawSawFactor(byPlayer), byPlayer);
        }

        return true;
    }

    /// <summary>
    /// Client-local sawdust, only while the rip has started; the alpha byte is forced opaque.
    /// </summary>
    public void SpawnSawDust(IPlayer byPlayer, float secondsUsed) {
        var master = this.GetMaster();
        if (master != this) {
            master.SpawnSawDust(byPlayer, secondsUsed);
            return;
        }

        if (this.capi == null) { return; }

        var budget = this.FxRateBudget(ref this.sawDustAccum, ref this.sawDustLastSeconds, secondsUsed, SawDustPerEmitterPerSecond);
        if (budget <= 0 || this.heldLog?.Block == null) { return; }
        if (this.sawProgress <= 0f) { return; }

        var color = this.heldLog.Block.GetRandomColor(this.capi, this.Pos, BlockFacing.UP);
        SawDust.Color = color | unchecked((int)0xFF000000);
        SawDust.MinQuantity = budget;
        SawDust.AddQuantity = 0f;
        this.EmitSawDust(SawDust, byPlayer, null);
    }

    /// <summary>
    /// Throttled per sawyer through that sawyer's own stamp, so two sawyers each broadcast on their
    /// own schedule.
    /// </summary>
    public void BroadcastSawDust(IPlayer byPlayer) {
        var master = this.GetMaster();
        if (master != this) {
            master.BroadcastSawDust(byPlayer);
            return;
        }

        if (this.Api.Side != EnumAppSide.Server || this.heldLog?.Block == null) { return; }
        if (this.sawProgress <= 0f) { return; }

        var hold = this.SawyerFor(byPlayer.PlayerUID);
        if (hold == null || !this.FxBroadcastDue(ref hold.LastFxMs, WorkFxNetIntervalMs)) { return; }

        SawDustNet.ColorByBlock = this.heldLog.Block;
        this.EmitSawDust(SawDustNet, byPlayer, byPlayer);
    }

    /// <summary>
    /// Finds the section the progress lies in and how far through it. Example at 0.5: section 1
    /// (0.25 to 0.7), t = 0.25 / 0.45 ≈ 0.56. From 0.7 on it stays in the last section.
    /// </summary>
    private void EmitSawDust(SimpleParticleProperties props, IPlayer byPlayer, IPlayer dualCallByPlayer) {
        var progress = this.SawSeconds > 0f ? GameMath.Clamp(this.sawProgress / this.SawSeconds, 0f, 1f) : 0f;
        var section = 0;
        while (section < SawdustSectionEnds.Length - 1 && progress >= SawdustSectionEnds[section]) {
            section++;
        }

        var start = section == 0 ? 0d : SawdustSectionEnds[section - 1];
        var end = SawdustSectionEnds[section];
        var t = end > start ? GameMath.Clamp((progress - start) / (end - start), 0d, 1d) : 0d;
        var endSign = this.PlayerEndSign(byPlayer);
        this.SpawnDustAt(props, this.AxisToWorld(LerpPoint(FrontStart[section], FrontEnd[section], t), endSign), dualCallByPlayer);
        this.SpawnDustAt(props, this.AxisToWorld(LerpPoint(UnderStart[section], UnderEnd[section], t), endSign), dualCallByPlayer);
    }

    /// <summary>
    /// Particles spawn in a 0.1 cube around the point.
    /// </summary>
    private void SpawnDustAt(SimpleParticleProperties props, Vec3d w, IPlayer dualCallByPlayer) {
        props.MinPos.Set(w.X - 0.05, w.Y - 0.05, w.Z - 0.05);
        props.AddPos.Set(0.1, 0.1, 0.1);
        this.Api.World.SpawnParticles(props, dualCallByPlayer);
    }

    /// <summary>
    /// Straight-line interpolation; t 0 is a, t 1 is b.
    /// </summary>
    private static Vec3d LerpPoint(Vec3d a, Vec3d b, double t)
        => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);

    // p is in pair space: X along the axis toward the sawyer's end, Y across toward the
    // cut side, Z up from the block base.
    private Vec3d AxisToWorld(Vec3d p, int endSign) {
        var centreX = this.Pos.X + 0.5 + (this.pairAxis == EnumAxis.X ? 0.5 : 0d);
        var centreZ = this.Pos.Z + 0.5 + (this.pairAxis == EnumAxis.Z ? 0.5 : 0d);
        // With the sawyer at end +1, along is -1, so a negative p.X such as FrontStart's -0.8
        // lands 0.8 toward the sawyer and a positive one lands past the centre, away from them.
        var along = (double)-endSign;
        var alongX = this.pairAxis == EnumAxis.X ? along : 0d;
        var alongZ = this.pairAxis == EnumAxis.Z ? along : 0d;
        var side = this.sawCutReversed ? -1d : 1d;
        var acrossX = (this.pairAxis == EnumAxis.Z ? -1d : 0d) * side;
        var acrossZ = (this.pairAxis == EnumAxis.X ? 1d : 0d) * side;
        return new Vec3d(
            centreX + alongX * p.X + acrossX * p.Y,
            this.Pos.Y + p.Z,
            centreZ + alongZ * p.X + acrossZ * p.Y);
    }

    /// <summary>
    /// Credits the last partial tick with the player's current tool, then releases the end and
    /// drops a pending restock if nobody is left.
    /// </summary>
    public void StopSawing(IPlayer byPlayer, float secondsUsed) {
        var master = this.GetMaster();
        if (master != this) {
            master.StopSawing(byPlayer, secondsUsed);
            return;
        }

        if (this.Api.Side != EnumAppSide.Server) { return; }

        var uid = byPlayer.PlayerUID;
        var hold = this.SawyerFor(uid);
        if (hold == null) { return; }

        var tool = byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack;
        var delta = secondsUsed - hold.LastSecondsUsed;
        if (delta > 0f && this.heldLog != null && this.SawIsEffective(tool)) {
            this.AdvanceSaw(delta * this.SawSpeedFor(tool) * this.SwiftsawSawFactor(byPlayer), byPlayer);
        }

        this.ReleaseSawyer(uid);
        this.AbandonPendingRestockIfUnmanned();
        this.MarkDirty(false);
    }

    /// <summary>
    /// Crossed stages fire one at a time; a throwing stage is logged once and still counted, so the
    /// rip cannot get stuck. After the last stage the log is consumed. Dirty rules match
    /// AdvanceDebark.
    /// </summary>
    private void AdvanceSaw(float delta, IPlayer byPlayer) {
        if (delta <= 0f) { return; }

        var sawSeconds = this.SawSeconds;
        var modelBefore = this.VisualModelFromProgress(this.sawProgress);
        var startedBefore = this.sawProgress > 0f;
        var recoverableBefore = this.LogRecoverable;
        this.sawProgress = GameMath.Min(this.sawProgress + delta, sawSeconds);

        var passed = StagesPassed(this.sawProgress, sawSeconds);
        var fired = false;
        while (this.sawStagesFired < passed) {
            try {
                this.CompleteSawStage(this.sawStagesFired, byPlayer);
            } catch (Exception e) {
                this.LogStageThrowOnce(this.sawStagesFired, e);
            }

            this.sawStagesFired++;
            fired = true;
        }

        if (fired && this.heldLog != null && this.sawStagesFired >= StageFractions.Length) {
            this.ConsumeLog(byPlayer);
        }

        var modelAfter = this.heldLog != null ? this.VisualModelFromProgress(this.sawProgress) : 1;
        var justStarted = !startedBefore && this.sawProgress > 0f;
        var recoverableChanged = recoverableBefore != this.LogRecoverable;
        if (fired || modelAfter != modelBefore) {
            this.MarkDirty(true);
            return;
        }

        if (justStarted || recoverableChanged) {
            this.MarkDirty(false);
        }
    }

    /// <summary>
    /// Logs the first stage failure on this sawhorse with its exception; later failures are silent.
    /// </summary>
    private void LogStageThrowOnce(int stage, Exception e) {
        if (this.stageThrowLogged) { return; }

        this.stageThrowLogged = true;
        this.Api.Logger.Error(
            "[immersivewoodworking] Sawhorse at {0}: sawing stage {1} threw. The stage is counted and the rip goes on; further throws on this sawhorse are not logged.",
            this.Pos, stage);
        this.Api.Logger.Error(e);
    }

    /// <summary>
    /// Resetting a rip also resets debark state and any pending restock, since both act on the same
    /// log.
    /// </summary>
    private void ResetSawState() {
        this.sawProgress = 0f;
        this.sawStagesFired = 0;
        this.sawEnds.Clear();
        this.ResetDebarkState();

        this.AbandonPendingRestock();
    }

    private void AbandonPendingRestock() {
        this.restockPending = false; this.restockFinished = null;
    }

    /// <summary>
    /// Always false on the client, so only the server abandons a pause.
    /// </summary>
    private bool RestockPauseIsStale()
        => this.Api.Side == EnumAppSide.Server
           && this.Api.World.ElapsedMilliseconds - this.restockTickedAtMs > RestockOwnerTimeoutMs;

    /// <summary>
    /// Prunes first so an offline sawyer does not keep a pause alive.
    /// </summary>
    private void AbandonPendingRestockIfUnmanned() {
        this.PruneOfflineSawyers();
        if (this.restockPending && this.sawEnds.Count == 0) { this.AbandonPendingRestock(); }
    }

    /// <summary>
    /// A stage whose product cannot be resolved pays nothing and still counts. Otherwise the stage
    /// share is dropped, every active saw wears, XP is shared and the craft is reported for each
    /// online sawyer.
    /// </summary>
    private void CompleteSawStage(int stageIndex, IPlayer byPlayer) {
        var product = this.GetSawProduct();
        if (product == null) { return; }
        var stageAmount = StageAmount(product.Value.Total, stageIndex);

        // Sawyer yield bonus adds to the stage's drop, capped by what the drops can hold.
        var yield = this.ResolveSawyerYieldFraction();
        // The cap is drops times stack size: 2 drops of a 64 stack cap the stage at 128.
        if (yield > 0f) {
            var cap = product.Value.Dropped * product.Value.Template.Collectible.MaxStackSize;
            stageAmount = Math.Min(stageAmount + XSkillsYield.ChanceScaled(stageAmount, yield, this.Api.World.Rand), cap);
        }

        this.DropStageBatch(product.Value.Template, stageAmount, product.Value.Dropped, byPlayer);

        // Every sawyer at an end wears their own saw.
        this.DamageActiveSaws();
        this.GrantForestryXpToHolders(this.sawEnds.Values, this.Config.XSkillsSawXpPerSection, "saw");
        var mod = this.modSystem ??= this.Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>();
        foreach (var holder in this.sawEnds.Values) {
            var player = this.Api.World.PlayerByUid(holder.Uid);
            if (player != null) { mod.ReportCraftToSeraph(player, product.Value.Template, stageAmount); }
        }
    }

    /// <summary>
    /// Each online sawyer with an effective saw loses SawDurabilityPerStage, less any
    /// careful-sawyer saving.
    /// </summary>
    private void DamageActiveSaws() {
        var cost = this.Config.SawDurabilityPerStage;
        if (cost <= 0) { return; }

        foreach (var hold in this.sawEnds.Values) {
            var player = this.Api.World.PlayerByUid(hold.Uid);
            var slot = player?.InventoryManager.ActiveHotbarSlot;
            if (slot?.Itemstack == null || !this.SawIsEffective(slot.Itemstack)) { continue; }

            var damage = this.ApplyCarefulSawyer(player, cost);
            if (damage <= 0) { continue; }

            slot.Itemstack.Collectible.DamageItem(this.Api.World, player.Entity, slot, damage);
            slot.MarkDirty();
        }
    }

    /// <summary>
    /// Example: cost 4 with a 0.5 save chance-scales to about 2 saved, so 2 damage; the result
    /// never goes below 0.
    /// </summary>
    private int ApplyCarefulSawyer(IPlayer player, int cost) {
        if (cost <= 0) { return cost; }

        var mod = this.modSystem ??= this.Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>();
        if (!mod.TryGetCarefulSawyerSave(player, out var save)) { return cost; }

        var saved = XSkillsYield.ChanceScaled(cost, save, this.Api.World.Rand);
        return Math.Max(0, cost - saved);
    }

    private float SwiftsawSawFactor(IPlayer player)
        => (this.modSystem ??= this.Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>())
            .SwiftsawSawFactor(player);

    // Online holders share the XP, or each get all of it if the config says so.
    private void GrantForestryXpToHolders(IEnumerable<SawyerHold> holders, float xp, string site = "?") {
        // Only online holders count. Example: 10 XP with two online gives 5 each, or 10 each when
        // the config grants the full amount.
        if (this.Api.Side != EnumAppSide.Server) { return; }

        var mod = this.modSystem ??= this.Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>();
        if (xp <= 0f) { return; }

        List<IPlayer> online = null;
        foreach (var hold in holders) {
            var player = this.Api.World.PlayerByUid(hold.Uid);
            if (player != null) {
                (online ??= new List<IPlayer>()).Add(player);
            }
        }

        if (online == null) { return; }

        var each = this.Config.XSkillsCoopXpFullToBoth ? xp : xp / online.Count;
        foreach (var player in online) {
            mod.GrantForestryXp(player, each, site);
        }
    }

    /// <summary>
    /// Sawdust drops first; then the same delayed or immediate restock choice as CompleteDebark,
    /// with holds kept during the delay.
    /// </summary>
    private void ConsumeLog(IPlayer byPlayer) {
        var finished = this.heldLog;
        this.DropSawdust(byPlayer);
        if (this.Config.AutoRestock && this.Config.SawRestockDelaySeconds > 0f && finished != null
            && this.PeekRestockSlot(finished) != null) {
            this.heldLog = null;
            this.sawProgress = 0f;
            this.sawStagesFired = 0;
            this.ResetDebarkState();
            this.restockFinished = finished;
            this.restockPending = true;
            this.restockReadyAtMs = this.Api.World.ElapsedMilliseconds + (long)(this.Config.SawRestockDelaySeconds * 1000f);
            this.restockTickedAtMs = this.Api.World.ElapsedMilliseconds;
            return;
        }

        this.heldLog = this.TryAutoRestockLog(finished);
        this.ResetSawState();
    }

    /// <summary>
    /// The replacement is looked up again now and may be missing; the rip was already zeroed when
    /// the pause began.
    /// </summary>
    private void FinishPendingRestock() {
        this.restockPending = false;
        var finished = this.restockFinished;
        this.restockFinished = null;
        this.heldLog = this.TryAutoRestockLog(finished);
        this.MarkDirty(true);
    }

    /// <summary>
    /// Server only, with AutoRestock on; takes exactly one log from the slot found.
    /// </summary>
    private ItemStack TryAutoRestockLog(ItemStack finished) {
        if (this.Api.Side != EnumAppSide.Server || !this.Config.AutoRestock || finished == null) { return null; }

        var slot = this.PeekRestockSlot(finished);
        if (slot?.Itemstack == null) { return null; }

        var taken = slot.TakeOut(1);
        slot.MarkDirty();
        this.Api.World.PlaySoundAt(
            BuildSound, this.Pos.X + 0.5, this.Pos.Y + 0.5, this.Pos.Z + 0.5, null, true, DebarkSoundRange
        );
        return taken;
    }

    /// <summary>
    /// Accepts the same input kind that produces something under the rip's captured mode; sawyers
    /// are searched in map order, and the first slot found wins.
    /// </summary>
    private ItemSlot PeekRestockSlot(ItemStack finished) {
        var finishedKind = GetSawInput(finished);
        if (finishedKind == SawInput.None) { return null; }

        var finishedWood = GetWoodSpecies(finished);
        Func<ItemStack, bool> accept = s => GetSawInput(s) == finishedKind && SawProductResolves(this.Api.World, s, this.sawMode);
        Func<ItemStack, bool> sameWood = s => accept(s) && GetWoodSpecies(s) == finishedWood;
        foreach (var hold in this.sawEnds.Values) {
            var player = this.Api.World.PlayerByUid(hold.Uid);
            if (player == null) { continue; }

            var slot = AutoRestockUtil.FindRestockSlot(player, accept, sameWood);
            if (slot?.Itemstack != null) { return slot; }
        }

        return null;
    }

    /// <summary>
    /// Returns the template, the total for the whole log and the drops per stage. Example: 12
    /// planks per log with 2 drops and a 64 stack allows up to 4 × 2 × 64 = 512, so 12 stands.
    /// </summary>
    private (ItemStack Template, int Total, int Dropped)? GetSawProduct() {
        var kind = GetSawInput(this.heldLog);
        var wood = GetWoodSpecies(this.heldLog);
        if (kind == SawInput.None || wood == null) { return null; }

        var domain = this.heldLog.Block.Code.Domain;
        var stages = StageFractions.Length;
        if (ProductIsPlanks(kind, this.sawMode)) {
            var plank = ResolveProductItem(this.Api.World, domain, "plank-" + wood);
            if (plank == null) { return null; }

            var planks = GameMath.Clamp(this.Config.PlanksPerLog, 1, stages * this.Config.PlankDropCount * plank.MaxStackSize);
            return (new ItemStack(plank), planks, this.Config.PlankDropCount);
        }

        var beam = ResolveProductBlock(this.Api.World, domain, "supportbeam-" + wood);
        if (beam == null) { return null; }

        var beams = GameMath.Clamp(this.Config.BeamsPerDebarkedLog, 1, stages * this.Config.BeamDropCount * beam.MaxStackSize);
        return (new ItemStack(beam), beams, this.Config.BeamDropCount);
    }

    // The best yield bonus among the online sawyers.
    private float ResolveSawyerYieldFraction() {
        // Only online sawyers count; the best bonus applies to the whole stage, not a sum.
        var mod = this.modSystem ??= this.Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>();
        var best = 0f;
        foreach (var hold in this.sawEnds.Values) {
            var player = this.Api.World.PlayerByUid(hold.Uid);
            if (player != null && mod.TryGetSawyerYield(player, out var yield) && yield > best) {
                best = yield;
            }
        }

        return best;
    }

    /// <summary>
    /// Tries the log's domain, then the game domain, then a remapped code.
    /// </summary>
    internal static Item ResolveProductItem(IWorldAccessor world, string domain, string path) {
        var item = world.GetItem(new AssetLocation(domain, path)) ?? world.GetItem(new AssetLocation("game", path));
        if (item != null) { return item; }

        var remapped = ImmersiveWoodworkingModSystem.RemappedProductCode(world, domain, path);
        return remapped != null ? world.GetItem(new AssetLocation(remapped)) : null;
    }

    /// <summary>
    /// Block counterpart of ResolveProductItem with the same three lookups.
    /// </summary>
    internal static Block ResolveProductBlock(IWorldAccessor world, string domain, string path) {
        var block = world.GetBlock(new AssetLocation(domain, path)) ?? world.GetBlock(new AssetLocation("game", path));
        if (block != null) { return block; }

        var remapped = ImmersiveWoodworkingModSystem.RemappedProductCode(world, domain, path);
        return remapped != null ? world.GetBlock(new AssetLocation(remapped)) : null;
    }

    // The total split over the stages; the remainder goes to the last stages.
    private static int StageAmount(int total, int stageIndex) {
        // Example: total 10 over 4 stages gives 2 each with remainder 2, so stages 2 and 3 get 3:
        // drops of 2, 2, 3, 3.
        var stages = StageFractions.Length;
        var each = total / stages;
        var remainder = total % stages;
        return each + (stageIndex >= stages - remainder ? 1 : 0);
    }

    /// <summary>
    /// Spreads the drops evenly along the axis. Example: 3 drops get along fractions -1, 0 and 1; a
    /// single drop is centred.
    /// </summary>
    private void DropStageBatch(ItemStack template, int stageAmount, int dropCount, IPlayer byPlayer) {
        var sizes = DropDistribution.SplitEvenly(stageAmount, dropCount);
        for (var i = 0; i < sizes.Length; i++) {
            var stack = template.Clone();
            stack.StackSize = sizes[i];
            var alongFrac = sizes.Length > 1 ? ((double)i / (sizes.Length - 1) - 0.5) * 2d : 0d;
            this.SpawnSawnItem(stack, alongFrac, byPlayer);
        }
    }

    /// <summary>
    /// Items eject toward the cut side: +X on a Z pair and -Z on an X pair, flipped for a reversed
    /// cut.
    /// </summary>
    private void SpawnSawnItem(ItemStack stack, double alongFrac, IPlayer byPlayer) {
        var side = this.sawCutReversed ? -1d : 1d;
        this.SpawnEjectedItem(
            stack,
            alongFrac,
            (this.pairAxis == EnumAxis.Z ? 1d : 0d) * side,
            (this.pairAxis == EnumAxis.X ? -1d : 0d) * side,
            byPlayer);
    }

    /// <summary>
    /// The config may send the stack straight to the player; otherwise it spawns one block above
    /// the base at the pair centre, 0.3 toward the eject side, and drifts outward at 0.12.
    /// </summary>
    private void SpawnEjectedItem(ItemStack stack, double alongFrac, double ejectX, double ejectZ, IPlayer byPlayer) {
        if (DropDistribution.TrySpawnAtPlayer(this.Config, this.Api.World, byPlayer, stack)) { return; }

        var rand = this.Api.World.Rand;
        var alongX = this.pairAxis == EnumAxis.X ? 1d : 0d;
        var alongZ = this.pairAxis == EnumAxis.Z ? 1d : 0d;
        var centreX = this.Pos.X + 0.5 + (this.pairAxis == EnumAxis.X ? 0.5 : 0d);
        var centreZ = this.Pos.Z + 0.5 + (this.pairAxis == EnumAxis.Z ? 0.5 : 0d);
        var along = alongFrac * SawDropAlongSpread + (rand.NextDouble() * 2d - 1d) * SawDropAlongJitter;
        var pos = new Vec3d(
            centreX + ejectX * SawDropEjectOffset + alongX * along,
            this.Pos.Y + 1d,
            centreZ + ejectZ * SawDropEjectOffset + alongZ * along);
        var velocity = new Vec3d(ejectX * SawDropEjectVelocity, 0d, ejectZ * SawDropEjectVelocity);
        this.Api.World.SpawnItemEntity(stack, pos, velocity);
    }

    /// <summary>
    /// One sawdust per log from another asset domain; if that item is absent or missing, nothing
    /// drops.
    /// </summary>
    private void DropSawdust(IPlayer byPlayer) {
        var sawdust = this.Api.World.GetItem(new AssetLocation("wearandtear", "sawdust"));
        if (sawdust == null || sawdust.IsMissing) { return; }

        this.SpawnSawnItem(new ItemStack(sawdust, SawdustPerLog), 0d, byPlayer);
    }

    // Player offset from the pair centre: along the pair axis, then across it.
    private (double along, double perp) PlayerAxisOffset(IPlayer byPlayer) {
        // Along is the offset on the pair axis, perp the offset on the other horizontal axis, both
        // from the pair centre.
        var centreX = this.Pos.X + 0.5 + (this.pairAxis == EnumAxis.X ? 0.5 : 0d);
        var centreZ = this.Pos.Z + 0.5 + (this.pairAxis == EnumAxis.Z ? 0.5 : 0d);
        var dx = byPlayer.Entity.Pos.X - centreX;
        var dz = byPlayer.Entity.Pos.Z - centreZ;
        var along = this.pairAxis == EnumAxis.X ? dx : dz;
        var perp = this.pairAxis == EnumAxis.X ? dz : dx;
        return (along, perp);
    }

    /// <summary>
    /// See the zone constants: an end is more than one block out along the axis and near the centre
    /// line.
    /// </summary>
    private bool IsPlayerAtAxisEnd(IPlayer byPlayer) {
        var (along, perp) = this.PlayerAxisOffset(byPlayer);
        return Math.Abs(along) > EndZoneMinAlong && Math.Abs(perp) < EndZoneMaxPerp;
    }
}
