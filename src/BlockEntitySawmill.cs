/*
 * Runs a multiblock sawmill from its keystone block entity. It keeps ghost blocks across a
 * footprint rotated to the facing, accepts the parts, a blade kit and one log, and on the server
 * turns the rotation of the mechanical-power shaft in one footprint cell into sawing progress.
 * When a pass completes it ejects planks or beams behind the machine. Installed parts, blade,
 * progress, cut mode and the one-slot inventory are persisted through ToTreeAttributes and
 * FromTreeAttributes, and every load triggers client mesh rebuilds and a help refresh. On the
 * client, GetPartMatrices, AdvanceClientFeed, UpdateMotionAudio and SyncLogMesh form a shared
 * per-frame pipeline: animation angle, client progress, sounds, sawdust and log-slice culling all
 * read the same pivots, matrices and clientProgress. Initialize must run first because it resolves
 * Facing, the client API, the tick listeners and the ghost repair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace ImmersiveWoodworking;

// The Sawmill is one multiblock machine anchored at its keystone.
//  * Core: sawing state machine, the only inventory (input log), the single input shaft cell,
//    and recovery accounting.
//  * Rendering: movers are built facingless and rotated by one shared facing matrix, so
//    rotation is correct for any placed orientation.
public class BlockEntitySawmill : BlockEntity, ITexPositionSource
{
    /// <summary>
    /// Besides naming the inventory class, this string is the name under which the renderer is
    /// registered and the type code passed to every TesselateShape call.
    /// </summary>
    public const string InventoryClassName = "sawmill";

    // ----- footprint ghosts: exactly the facing-relative footprint minus the keystone -----

    // cached cell -> box lookup; rebuilt only when Facing changes
    private volatile CellBoxTable cellBoxes;

    /// <summary>
    /// Immutable snapshot, so swapping the volatile cellBoxes reference publishes facing, keys and
    /// boxes together; a reader never sees keys of one facing paired with boxes of another.
    /// </summary>
    private sealed class CellBoxTable
    {
        /// <summary>
        /// Facing the boxes were rotated for; a mismatch with the live Facing forces a rebuild.
        /// </summary>
        internal readonly BlockFacing Facing;
        /// <summary>
        /// Packed local coordinates (see PackLocal), parallel to FootprintLocal, so Keys[i] belongs
        /// to footprint cell i.
        /// </summary>
        internal readonly int[] Keys;
        /// <summary>
        /// Boxes[i] holds the already rotated boxes for the cell whose packed key is Keys[i].
        /// </summary>
        internal readonly Cuboidf[][] Boxes;
        /// <summary>
        /// Stores the given arrays by reference; callers build fresh arrays per table and never
        /// mutate them afterwards.
        /// </summary>
        internal CellBoxTable(BlockFacing facing, int[] keys, Cuboidf[][] boxes)
        { Facing = facing; Keys = keys; Boxes = boxes; }
    }

    /// <summary>
    /// Lazily resolved ghost block shared by every non-input footprint cell.
    /// </summary>
    private Block ghostBlock;
    /// <summary>
    /// Lazily resolved power ghost; its code carries the facing, so it is cached together with
    /// whatever Facing held at first resolution.
    /// </summary>
    private Block powerGhostBlock;
    /// <summary>
    /// Cached mod system, filled either by Config or by Initialize on the client, and also used to
    /// unsubscribe from ClientConfigApplied.
    /// </summary>
    private ImmersiveWoodworkingModSystem modSystem;

    /// <summary>
    /// The world lookup runs only the first time; later calls return the cached block.
    /// </summary>
    private Block ResolveGhostBlock() => ghostBlock ??= Api.World.GetBlock(new AssetLocation("immersivewoodworking", "sawmill-ghost"));

    // Footprint cell holding the single input shaft gets the power ghost variant for the current facing.
    private Block ResolvePowerGhostBlock() => powerGhostBlock ??= Api.World.GetBlock(new AssetLocation("immersivewoodworking", "sawmill-ghostpower-" + Facing.Code));

    /// <summary>
    /// Index 0 is the keystone and is never asked for; the input shaft cell (InputCellIndex) gets
    /// the power ghost, every other index the plain ghost.
    /// </summary>
    private Block ExpectedGhostAt(int cellIndex)
        => cellIndex == InputCellIndex ? ResolvePowerGhostBlock() : ResolveGhostBlock();

    // Stamp a ghost at every footprint cell except the keystone.
    public void PlaceFootprintGhosts()
    {
        // Block edits are done by the server only; on the client this method does nothing.
        if (Api.Side != EnumAppSide.Server) return;
        // GetCells returns cells in FootprintLocal order, so index 0 is the keystone itself and
        // the loop starts at 1.
        BlockPos[] cells = GetCells(Pos, Facing);
        for (int i = 1; i < cells.Length; i++)
        {
            // Unlike EnsureFootprintGhosts this overwrites each cell without checking what is
            // there.
            StampGhost(ExpectedGhostAt(i), cells[i]);
        }
    }

    // Idempotently (re)place this sawmill's footprint ghosts: fill any empty footprint cell, re-adopt a
    // matching ghost whose principal is wrong, and replace any other sawmill ghost with the expected type.
    public void EnsureFootprintGhosts()
    {
        // Server only, matching the other footprint methods.
        if (Api.Side != EnumAppSide.Server) return;
        BlockPos[] cells = GetCells(Pos, Facing);
        // Walks the same 18 non-keystone cells as PlaceFootprintGhosts.
        for (int i = 1; i < cells.Length; i++)
        {
            BlockPos cellPos = cells[i];
            if (Api.World.BlockAccessor.GetChunkAtBlockPos(cellPos) == null) continue; // unloaded - skip, never force-load

            // Chosen per index so the input cell always expects the power variant.
            Block expected = ExpectedGhostAt(i);
            Block existing = Api.World.BlockAccessor.GetBlock(cellPos);

            // Right ghost type already present: only the ownership link may need repairing.
            if (existing.Id == expected.Id)
            {
                // A ghost whose Principal points elsewhere (or is null) is re-adopted by this
                // keystone.
                if (Api.World.BlockAccessor.GetBlockEntity(cellPos) is BEMultiblockSawmill mg && !Pos.Equals(mg.Principal))
                {
                    // Copy so the ghost holds its own position object rather than this entity's
                    // Pos.
                    mg.Principal = Pos.Copy();
                    // MarkDirty(true) syncs the new principal to clients and requests a redraw.
                    mg.MarkDirty(true);
                }
            }
            else if (existing.Id == 0 || existing is BlockSawmillGhost)
            {
                // Restore missing footprint or migrate a mismatched sawmill ghost.
                StampGhost(expected, cellPos);
            }
        }
    }

    /// <summary>
    /// Sets the block, then fetches the entity that block created to point it back at this
    /// keystone; if no BEMultiblockSawmill appears there the ownership step is skipped.
    /// </summary>
    private void StampGhost(Block ghost, BlockPos cellPos)
    {
        // Overwrites whatever block is at cellPos.
        Api.World.BlockAccessor.SetBlock(ghost.BlockId, cellPos);
        // Without a principal the ghost could not be tied to this keystone by
        // RemoveFootprintGhosts or EnsureFootprintGhosts.
        if (Api.World.BlockAccessor.GetBlockEntity(cellPos) is BEMultiblockSawmill mg) { mg.Principal = Pos.Copy(); mg.MarkDirty(true); }
    }

    // Only delete footprint ghosts still owned by this principal - another sawmill may overlap.
    public void RemoveFootprintGhosts()
    {
        // Only the server removes blocks.
        if (Api.Side != EnumAppSide.Server) return;
        // Uses the current Facing, so ghosts are found only where this facing puts them.
        BlockPos[] cells = GetCells(Pos, Facing);
        for (int i = 1; i < cells.Length; i++)
        {
            BlockPos cellPos = cells[i];
            // The block is read first so non-ghost blocks are skipped before any entity lookup.
            Block b = Api.World.BlockAccessor.GetBlock(cellPos);
            // Blocks of other types, including other mods' blocks, are left untouched.
            if (b is not BlockSawmillGhost) continue; // never remove a foreign block

            // Cleared only when the ghost's principal equals this keystone position; a ghost owned
            // by another sawmill stays.
            if (Api.World.BlockAccessor.GetBlockEntity(cellPos) is BEMultiblockSawmill mg && Pos.Equals(mg.Principal))
                Api.World.BlockAccessor.SetBlock(0, cellPos);
        }
    }

    /// <summary>
    /// Every Config read goes through the cached mod system; on first use it is fetched from the
    /// mod loader and stored in modSystem.
    /// </summary>
    private ImmersiveWoodworkingConfig Config => (modSystem ??= Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true)).Config;

    // ----- mandatory parts + optional flywheel + blade kit -----

    private static readonly string[] MandatoryParts = { "sawmillsash", "sawmillcrankshaft", "sawmilllevers", "sawmillcarriage" };
    /// <summary>
    /// This one shape file supplies the static mesh, each mover mesh and the log slice meshes.
    /// </summary>
    private static readonly AssetLocation ShapeLoc =
        new AssetLocation("immersivewoodworking", "shapes/block/sawmill/sawmill.json");
    // find the log_working_N group so cuts hide slices 1..N
    private static readonly Regex WorkingSliceRe = new Regex(@"log_working_(\d+)", RegexOptions.CultureInvariant);
    /// <summary>
    /// -1 when SawmillParts.Rules has no Log rule, in which case UpdateLogMesh returns without
    /// building anything.
    /// </summary>
    private static readonly int LogRuleIndexValue = Array.FindIndex(SawmillParts.Rules, r => r.Kind == SawmillPartKind.Log);

    // Collision boxes per footprint cell in the native (north) local frame.
    private static readonly (Vec3i, Cuboidf[])[] CollisionOverrides =
    {
        (new Vec3i(1, 0, 0), new[] { new Cuboidf(0.25f, 0, 0.125f, 0.562f, 1, 1f), new Cuboidf(0f, 0, 0.125f, 0.188f, 1f, 0.562f) }),
        (new Vec3i(-1, 0, 0), new[] { new Cuboidf(0.875f, 0, 0.125f, 1, 1, 0.75f) }),
        (new Vec3i(0, 0, 1), new[] { new Cuboidf(0.125f, 0, 0, 0.875f, 1, 1), new Cuboidf(0.938f, 0, 0.438f, 1, 1, 0.688f) }),
        (new Vec3i(0, 0, -1), new[] { new Cuboidf(0.125f, 0, 0, 0.875f, 1, 1) }),
        (new Vec3i(1, 0, 1), new[] { new Cuboidf(0f, 0, 0.438f, 0.188f, 1, 0.688f), new Cuboidf(0.25f, 0.625f, 0f, 0.375f, 1, 0.188f) }),
        (new Vec3i(1, 1, 0), new[] { new Cuboidf(0f, 0, 0.062f, 0.562f, 1, 1) }),
        (new Vec3i(-1, 1, 0), new[] { new Cuboidf(0.875f, 0, 0.125f, 1, 1, 1) }),
        (new Vec3i(0, 1, 1), new[] { new Cuboidf(0, 0, 0, 1, 1, 0.938f) }),
        (new Vec3i(0, 1, -1), new[] { new Cuboidf(0.188f, 0f, 0f, 0.812f, 0.062f, 1) }),
        (new Vec3i(1, 1, 1), new[] { new Cuboidf(0f, 0f, 0f, 0.188f, 1f, 0.75f), new Cuboidf(0.25f, 0, 0f, 0.375f, 0.438f, 0.188f) }),
        (new Vec3i(0, 2, 0), new[] { new Cuboidf(0f, 0, 0.125f, 1, 1, 0.625f) }),
        (new Vec3i(-1, 2, 0), new[] { new Cuboidf(0.875f, 0, 0.125f, 1, 1, 0.562f) }),
        (new Vec3i(1, 2, 1), new[] { new Cuboidf(0f, 0, 0, 0.312f, 1, 0.688f) }),
        (new Vec3i(1, 2, 0), new[] { new Cuboidf(0f, 0, 0.125f, 0.375f, 1, 1) }),
        (new Vec3i(0, 3, 0), new[] { new Cuboidf(0f, 0, 0.125f, 1, 0.75f, 0.625f) }),
        (new Vec3i(-1, 3, 0), new[] { new Cuboidf(0, 0, 0, 1, 0.875f, 0.875f) }),
        (new Vec3i(1, 3, 0), new[] { new Cuboidf(0f, 0, 0.125f, 0.188f, 0.75f, 0.562f) })
    };

    // part index -> mesh center of that part (world-local, facing applied)
    private float[][] partPivots;

    // part pivots in native (unrotated) space
    private float[][] partPivotsNative;

    // ----- state (synced via ToTreeAttributes/FromTreeAttributes) -----
    private bool hasSash, hasCrankshaft, hasLevers, hasCarriage, hasFlywheel;
    /// <summary>
    /// Null means no blade is installed; it is part of IsComplete, the renderer key and the metal
    /// texture lookup, and is persisted under "bladeStack".
    /// </summary>
    private ItemStack bladeStack;                      // blade kit

    // sawing progress of the current log: 1.0 completes the pass
    private float sawmillProgress;

    // cut mode, switched by the cut-mode gesture
    private SawMode sawMode;

    // client-only capi (null on server)
    private ICoreClientAPI capi;

    // ----- audio / visual effects (all client-side, none mutate shared state) -----
    internal volatile bool FacingResolved;
    // Point on the blade edge to treat as the cut (Y offset from the saw pivot).
    private const double CutPointYBias = -0.35;

    /// <summary>
    /// Lateral distance of the two outer dust emitters from the middle one, in blocks.
    /// </summary>
    private const float DustSpread = 0.15f;
    /// <summary>
    /// Zero keeps all three emitters on one line through the saw pivot.
    /// </summary>
    private const float DustAlong = 0f;
    /// <summary>
    /// Emitters sit this far above the saw pivot's Y.
    /// </summary>
    private const float DustHeight = 0.5f;
    /// <summary>
    /// Multiplies both base velocity arrays before each burst; 1 leaves them unchanged.
    /// </summary>
    private const float DustVelocity = 1f;
    /// <summary>
    /// Particles per block of sash descent; also the number of carriage feed steps in one pass, so
    /// a feed click sounds every 1/50 = 0.02 of progress.
    /// </summary>
    private const float DustQuantity = 50f;
    /// <summary>
    /// Lifetime handed to ParticleLife.Seconds for every burst.
    /// </summary>
    private const float DustLifetimeSeconds = 3.3f;
    /// <summary>
    /// Dust is emitted only while clientProgress is between this value and DustFeedEnd; outside
    /// that window the accumulator is cleared.
    /// </summary>
    private const float DustFeedStart = 0.1f;
    /// <summary>
    /// Upper end of the dust window; at 0.95 no dust spawns.
    /// </summary>
    private const float DustFeedEnd = 0.9f;
    /// <summary>
    /// One static template shared by all sawmills; SpawnDustBurst and SpawnDustAt overwrite colour,
    /// velocities, quantities, lifetime and position before every spawn, so no earlier call's
    /// values leak into a burst.
    /// </summary>
    private static readonly SimpleParticleProperties SawDust = new(
        1f, 3f,
        ColorUtil.ToRgba(255, 170, 130, 90),
        new Vec3d(), new Vec3d(),
        new Vec3f(-0.25f, -0.6f, -0.25f), new Vec3f(0.25f, -0.05f, 0.25f),
        0f, 1f, 0.1f, 0.25f,
        EnumParticleModel.Quad)
    {
        WithTerrainCollision = true,
        WindAffected = true,
        WindAffectednes = 0.3f,
    };
    /// <summary>
    /// -1 when no saw rule exists; the dust and cut-point helpers then return null.
    /// </summary>
    private static readonly int SawPartIndex =
        Array.FindIndex(SawmillParts.Rules, r => r.IsSaw);
    /// <summary>
    /// Combined with BaseDustAddVel the velocity range is X and Z -0.25..0.25 and Y -0.6..-0.05 at
    /// scale 1, so dust always falls.
    /// </summary>
    private static readonly float[] BaseDustMinVel = { -0.25f, -0.6f, -0.25f };
    /// <summary>
    /// Added on top of BaseDustMinVel by the particle system; e.g. Y: -0.6 + 0.55 = -0.05 upper
    /// bound.
    /// </summary>
    private static readonly float[] BaseDustAddVel = { 0.5f, 0.55f, 0.5f };

    /// <summary>
    /// Stroke pitch ranges over 1 ± 0.15.
    /// </summary>
    private const float StrokePitchJitter = 0.15f;
    /// <summary>
    /// Blade stroke sounds carry 16 blocks.
    /// </summary>
    private const float StrokeSoundRange = 16f;
    /// <summary>
    /// Fixed volume for every blade stroke.
    /// </summary>
    private const float StrokeSoundVolume = 0.7f;

    // blade strokes (speed is network speed)
    private float prevSashY;            // sash world Y last motion-audio frame
    private int sashDir;                // +1 ascending / -1 descending / 0 unknown
    private bool sashTracking;          // prevSashY is valid
    /// <summary>
    /// NetworkSpeed below 0.34 picks the slow stroke set.
    /// </summary>
    const float SpeedSlowMax = 0.34f;     // speed below this = slow
    const float SpeedFastMin = 0.67f;     // speed at/above this = fast
    const float SoundDelayMaxSeconds = 0.8f;        // slow downstrokes start up to 0.8 s late
    /// <summary>
    /// Shapes the downstroke delay: at speed 0.5, slowness 0.5, 0.5^1.25 ≈ 0.42, times 0.8 s gives
    /// about 336 ms; at speed 1 or more the delay is 0.
    /// </summary>
    const float SoundDelayExponent = 1.25f;

    /// <summary>
    /// Loops are audible to 24 blocks, one-shot effects to FxRange, 16 blocks.
    /// </summary>
    private const float LoopRange = 24f;
    private const float FxRange = 16f;
    private const float SlideVolume = 0.6f;
    private const float SqueakVolume = 0.35f;
    private const float CarriageVolume = 0.55f;
    private const float CarriagePitchJitter = 0.06f;
    private const float CarriageBackVolume = 0.6f;
    private const float TapVolume = 0.7f;
    private const float TapPitchJitter = 0.08f;
    private const float ClickVolume = 0.55f;
    private const float ClickPitchJitter = 0.1f;

    // ratchet clicks and carriage-feed steps
    private float sawDustAccum;
    private float ratchetAngleRef;      // input angle the ratchet accumulator refers to
    private float ratchetAccum;         // fraction of a click accumulated since the last one
    /// <summary>
    /// False means the next UpdateRatchetClick only records the angle and plays nothing.
    /// </summary>
    private bool ratchetSeeded;
    private int lastFeedStep;           // carriage feed step crossed last motion-audio frame
    /// <summary>
    /// False means the next UpdateCarriageFeed only records the step.
    /// </summary>
    private bool feedStepSeeded;
    /// <summary>
    /// Previous clientProgress sample for detecting the carriage snapping back.
    /// </summary>
    private float lastReturnSample;
    /// <summary>
    /// Seeded by InitEffects, so the first effects tick already compares.
    /// </summary>
    private bool returnSeeded;

    /// <summary>
    /// Converts network speed to expected shaft radians per second: speed 1 for dt 0.7 s predicts
    /// 3.5 rad. FeedAdvance and AdvanceAnimAngle use this prediction when it exceeds π, where the
    /// measured angle delta would alias.
    /// </summary>
    private const float ShaftRadPerNetworkSpeedSecond = 5f;

    // input-cell state: cached position of the input shaft cell
    private BlockPos inputCellPos;
    /// <summary>
    /// Facing that inputCellPos was computed for; the cache key of that position.
    /// </summary>
    private BlockFacing inputCellFacing;

    // live render state, client-only
    private ITexPositionSource blockTexSource;
    /// <summary>
    /// One renderer per entity, replaced whenever the blade or installed parts change.
    /// </summary>
    private SawmillRenderer renderer;
    private string rendererKey;                     // blade + installed parts identity of the built part meshes
    // progress window in which the log is being cut
    private const float CutStart = 0.1f, CutEnd = 0.9f;
    // orientation matrices (rotY about the block center); null at rotY 0
    private float[] facingMat;
    /// <summary>
    /// Inverse of facingMat; maps world-local pivots back into the native frame the animation works
    /// in.
    /// </summary>
    private float[] facingMatInv;
    private float animAngle;      // accumulated drive angle
    private float animAngleFwd;   // feed coordinate, wraps at the configured bound
    private float animAngleDisc;  // disc spin coordinate
    /// <summary>
    /// Shaft angle read last frame; the next frame's delta is measured from it.
    /// </summary>
    private float animAnglePrev;
    /// <summary>
    /// Client estimate of sawing progress, advanced locally from shaft rotation and overwritten
    /// with the server value on each sync.
    /// </summary>
    private float clientProgress;
    /// <summary>
    /// Shaft angle reference for AdvanceClientFeed.
    /// </summary>
    private float lastClientFeedAngle;
    /// <summary>
    /// False makes the first AdvanceClientFeed call only record the angle.
    /// </summary>
    private bool clientFeedSeeded;
    /// <summary>
    /// Index 0 is the remaining log body, index N the mesh for log_working_N; null when no log mesh
    /// exists.
    /// </summary>
    private MeshData[] logGroups;

    // log slice meshes: one mesh per slice group, culled slices are left out of the uploaded mesh
    private MultiTextureMeshRef logMeshRef;
    private int logMeshHidden = -1;     // slice count uploaded into logMeshRef (-1 = none)
    private string logMeshKey;          // block code|input kind

    // ----- cached part matrices -----
    private float[][] matsCache;                 // last final matrices handed out
    /// <summary>
    /// Reference identity of the pivot array the cached matrices used; a rebuild replaces the array
    /// and so invalidates the cache.
    /// </summary>
    private float[][] matsCachePivots;           // pivots they were built from
    /// <summary>
    /// Drive angle at the time matsCache was built.
    /// </summary>
    private float matsCacheAngle;
    /// <summary>
    /// Feed coordinate, disc angle and client progress at the time matsCache was built.
    /// </summary>
    private float matsCacheAngleFwd, matsCacheAngleDisc, matsCacheProgress;
    private float matsCacheWorkScale = 1f;       // configured animation speed multiplier in the cache identity
    /// <summary>
    /// Created once on first use and reused for every matrix build.
    /// </summary>
    private SawmillAnimState animState;

    /// <summary>
    /// Last help signature; a different signature triggers a help refresh.
    /// </summary>
    private string lastHelpSig;
    /// <summary>
    /// Server-side shaft reference for FeedAdvance in OnSawmillTick.
    /// </summary>
    private float lastFeedAngle;
    /// <summary>
    /// Server-side seed flag; OnSawmillTick sets it even while idle, keeping the reference current.
    /// </summary>
    private bool feedSeeded;
    /// <summary>
    /// Sawdust items dropped per completed pass.
    /// </summary>
    private const int SawdustPerLog = 1;

    /// <summary>
    /// Slide loop near the sash, driven by OnClientEffectsTick.
    /// </summary>
    private readonly LoopSound slideLoop = new LoopSound(SndSlide, SlideVolume, LoopRange, 0f);
    /// <summary>
    /// Squeak loop near the wheel.
    /// </summary>
    private readonly LoopSound squeakLoop = new LoopSound(SndSqueak, SqueakVolume, LoopRange, 0f);
    /// <summary>
    /// Built without id or API; LateInitialize in Initialize assigns both. Slot 0 is the only slot
    /// used.
    /// </summary>
    private readonly InventorySawmill inventory = new InventorySawmill(null, null);

    /// <summary>
    /// Each stroke set has two variants; PlayStroke picks one at random.
    /// </summary>
    private static readonly AssetLocation[] SlowDown = { Saw("sf1"), Saw("sf2") };
    private static readonly AssetLocation[] SlowUp = { Saw("sb1"), Saw("sb2") };
    private static readonly AssetLocation[] MediumDown = { Saw("mf1"), Saw("mf2") };
    private static readonly AssetLocation[] MediumUp = { Saw("mb1"), Saw("mb2") };
    private static readonly AssetLocation[] FastDown = { Saw("ff1"), Saw("ff2") };
    private static readonly AssetLocation[] FastUp = { Saw("fb1"), Saw("fb2") };
    /// <summary>
    /// One-shot effect and loop sound locations, all under sounds/saw.
    /// </summary>
    private static readonly AssetLocation SndSlide = SawFx("slide");
    private static readonly AssetLocation SndSqueak = SawFx("squeak");
    private static readonly AssetLocation SndTapTop = SawFx("tap_top");
    private static readonly AssetLocation SndTapBot = SawFx("tap_bot");
    private static readonly AssetLocation SndMetalClick = SawFx("metal_click");
    private static readonly AssetLocation SndCarriageFwd = SawFx("carriage_sliding_forward");
    private static readonly AssetLocation SndCarriageBack = SawFx("carriage_sliding_back");
    /// <summary>
    /// Rule indices looked up by id; -1 when absent, in which case position helpers return null and
    /// callers fall back to MachineCenter.
    /// </summary>
    private static readonly int WheelPartIndex = Array.FindIndex(SawmillParts.Rules, r => r.Id == "wheel");
    private static readonly int CarriagePartIndex = Array.FindIndex(SawmillParts.Rules, r => r.Id == "carriage");
    private static readonly int LeverActivePartIndex = Array.FindIndex(SawmillParts.Rules, r => r.Id == "lever_active");
    private static readonly int SashPartIndex = Array.FindIndex(SawmillParts.Rules, r => r.Id == "sash");

    /// <summary>
    /// North until Initialize reads the block's "side" variant.
    /// </summary>
    public BlockFacing Facing { get; protected set; } = BlockFacing.NORTH;

    // native local grid of the footprint
    internal static readonly Vec3i[] FootprintLocal =
    {
        new Vec3i(0, 0, 0),                                  // keystone (index 0)
        new Vec3i(1, 0, 0), new Vec3i(-1, 0, 0),
        new Vec3i(0, 0, 1), new Vec3i(0, 0, -1),
        new Vec3i(0, 1, 0),
        new Vec3i(1, 1, 0), new Vec3i(-1, 1, 0),
        new Vec3i(0, 1, 1), new Vec3i(0, 1, -1),
        new Vec3i(1, 1, 1),
        new Vec3i(0, 2, 0),
        new Vec3i(-1, 2, 0),
        new Vec3i(1, 2, 1),
        new Vec3i(1, 0, 1),
        new Vec3i(1, 2, 0),
        new Vec3i(0, 3, 0),
        new Vec3i(-1, 3, 0),
        new Vec3i(1, 3, 0),
    };

    // the cell holding the single input shaft
    internal static readonly Vec3i InputCellLocal = new Vec3i(-1, 3, 0);
    /// <summary>
    /// Position of (-1, 3, 0) in FootprintLocal, which is 17; -1 would make InputMechBehavior
    /// always null.
    /// </summary>
    internal static readonly int InputCellIndex = IndexOfLocal(InputCellLocal);

    /// <summary>
    /// The flywheel is optional and does not count toward completeness.
    /// </summary>
    public bool IsComplete => hasSash && hasCrankshaft && hasLevers && hasCarriage && bladeStack != null;
    /// <summary>
    /// Read-only view used outside this class; the field is set only by TryAddPart.
    /// </summary>
    public bool HasFlywheel => hasFlywheel;

    /// <summary>
    /// Runs on both sides. Facing must be set here before any footprint, renderer or input-cell
    /// code runs.
    /// </summary>
    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        // Null on the server; most client paths test capi and return early.
        capi = api as ICoreClientAPI;
        // The position is part of the inventory id, so each sawmill has its own inventory
        // identity.
        inventory.LateInitialize("sawmill-" + Pos, api);
        if (api.Side == EnumAppSide.Server)
        {
            // Only the server reacts to slot changes, turning them into a full sync.
            inventory.SlotModified += OnInventorySlotModified;
        }
        // Falls back to North if the variant is missing or unknown.
        Facing = BlockFacing.FromCode(Block.Variant["side"]) ?? BlockFacing.NORTH;
        // Set after Facing so anything checking the flag sees the resolved value.
        FacingResolved = true;
        if (capi != null)
        {
            // Cached block texture source for all part meshes and the non-metal textures of the
            // indexer.
            blockTexSource = capi.Tesselator.GetTextureSource(Block);
            // Building movers also fills partPivots, which dust, sounds and the cut point read.
            UpdateRenderer();
            UpdateLogMesh();
            // Starts the client estimate from whatever server progress is loaded at this point.
            clientProgress = sawmillProgress;
            InitEffects();
            // Baseline signature, so the first FromTreeAttributes after load refreshes help only
            // if something changed.
            lastHelpSig = HelpSignature();
            modSystem ??= Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true);
            // Unsubscribed again in OnBlockUnloaded and OnBlockRemoved.
            modSystem.ClientConfigApplied += OnClientConfigApplied;
        }
        if (api.Side == EnumAppSide.Server)
        {
            // Delayed by 100 ms; the guard confirms this entity is still the one at Pos before
            // repairing ghosts.
            RegisterDelayedCallback(_ =>
            {
                if (Api?.World.BlockAccessor.GetBlockEntity(Pos) == this) EnsureFootprintGhosts();
            }, 100);
            // Sawing advances every 25 ms on the server.
            RegisterGameTickListener(OnSawmillTick, 25);
        }
    }

    /// <summary>
    /// Any change to the input slot triggers a full sync to clients.
    /// </summary>
    private void OnInventorySlotModified(int slotId)
    {
        MarkDirty(true);
    }

    /// <summary>
    /// Ctrl without Shift removes things; an empty hand can only cycle the cut mode; a held item is
    /// tried as a part first and then as a log.
    /// </summary>
    public bool OnInteract(IPlayer byPlayer, BlockSelection blockSel)
    {
        // The active hotbar slot is both the item source and the emptiness test below.
        ItemSlot slot = byPlayer.InventoryManager.ActiveHotbarSlot;
        if (byPlayer.Entity.Controls.CtrlKey && !byPlayer.Entity.Controls.ShiftKey)
        {
            // Short-circuit order: a recoverable log is returned, a forfeited one discarded, and
            // only with no log at all is the blade kit taken.
            if (!TryTakeLog(byPlayer) && !DiscardLog(byPlayer))
            {
                TryTake(byPlayer);
            }
            // The interaction is claimed even when nothing was removed.
            return true;
        }
        if (slot.Empty)
        {
            // Both branches return true, since CycleSawMode always returns true; with an empty
            // hand the only effect is a mode change when the gesture matches.
            return !IsCutModeGesture(byPlayer) || CycleSawMode(byPlayer);
        }
        // Part items are consumed here; anything else is tried as a log, and the result is
        // ignored.
        if (TryAddPart(slot, byPlayer)) return true;
        TryPutLog(slot, byPlayer);
        return true;
    }

    /// <summary>
    /// The gesture needs a complete machine, Shift without Ctrl, and an empty active slot.
    /// </summary>
    internal bool IsCutModeGesture(IPlayer byPlayer)
    {
        EntityControls controls = byPlayer?.Entity?.Controls;
        if (IsComplete && controls != null && controls.ShiftKey && !controls.CtrlKey)
        {
            // A null active slot or an empty one both count as empty.
            return byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack == null;
        }
        return false;
    }

    private bool CycleSawMode(IPlayer byPlayer)
    {
        // The client claims the interaction without changing anything; the new mode arrives by
        // sync.
        if (Api.Side != EnumAppSide.Server) return true;
        // Cycles 0 → 1 → 2 → 0, so only the first three SawMode values are reachable.
        sawMode = (SawMode)(((int)sawMode + 1) % 3);
        // Full sync so clients see the new mode.
        MarkDirty(true);
        if (byPlayer is IServerPlayer splr)
        {
            // Reuses the in-game error channel to show the new mode to that player, translated
            // into their language.
            splr.SendIngameError("iwsawmode", Lang.GetL(splr.LanguageCode, "immersivewoodworking:ingameerror-sawmill-cutmode", SawModeExt.LangName(sawMode, splr.LanguageCode)));
        }
        return true;
    }

    /// <summary>
    /// Rebuilds client visuals after every load or sync; on the server the rebuild calls return
    /// early because capi is null.
    /// </summary>
    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        base.FromTreeAttributes(tree, worldForResolving);
        // Missing keys read as false, so an old or empty tree means no parts installed.
        hasSash = tree.GetBool("hasSash");
        hasCrankshaft = tree.GetBool("hasCrankshaft");
        hasLevers = tree.GetBool("hasLevers");
        hasCarriage = tree.GetBool("hasCarriage");
        hasFlywheel = tree.GetBool("hasFlywheel");
        // The blade key is written only when a blade exists, so its absence reads back as null.
        bladeStack = tree.GetItemstack("bladeStack");
        bladeStack?.ResolveBlockOrItem(worldForResolving);
        sawmillProgress = tree.GetFloat("sawmillProgress");
        // Stored as an int; an absent key gives 0, the first mode.
        sawMode = (SawMode)tree.GetInt("sawMode");
        ITreeAttribute invTree = tree.GetTreeAttribute("inventory");
        // Without an inventory subtree the inventory keeps its current contents.
        if (invTree != null)
        {
            inventory.FromTreeAttributes(invTree);
            foreach (ItemSlot slot in inventory)
            {
                // Slot stacks need their block or item resolved before names, codes or meshes are
                // read.
                slot.Itemstack?.ResolveBlockOrItem(worldForResolving);
            }
        }
        // Rebuilds the renderer only if the blade or parts changed.
        UpdateRenderer();
        // Rebuilds log meshes only if the log's block or input kind changed.
        UpdateLogMesh();
        // The server value replaces the client estimate on every sync.
        clientProgress = sawmillProgress;
        // Compares the help signature and, on change, redraws the cell the player is looking at.
        RefreshInteractionHelpOnChange();
    }

    /// <summary>
    /// Writes all state read back by FromTreeAttributes; the client-only animation and audio fields
    /// are not persisted.
    /// </summary>
    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetBool("hasSash", hasSash);
        tree.SetBool("hasCrankshaft", hasCrankshaft);
        tree.SetBool("hasLevers", hasLevers);
        tree.SetBool("hasCarriage", hasCarriage);
        tree.SetBool("hasFlywheel", hasFlywheel);
        // Skipped when no blade is installed, so the key is absent and reads back as null.
        if (bladeStack != null) tree.SetItemstack("bladeStack", bladeStack);
        tree.SetFloat("sawmillProgress", sawmillProgress);
        tree.SetInt("sawMode", (int)sawMode);
        // The inventory is serialised into its own subtree under "inventory".
        ITreeAttribute invTree = new TreeAttribute();
        inventory.ToTreeAttributes(invTree);
        tree["inventory"] = invTree;
    }

    /// <summary>
    /// An incomplete machine lists only what is missing; a complete one shows blade, flywheel,
    /// mode, log, progress and power state.
    /// </summary>
    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder sb)
    {
        base.GetBlockInfo(forPlayer, sb);
        // Without all parts and a blade no other status is shown.
        if (!IsComplete)
        {
            sb.AppendLine(Lang.Get("immersivewoodworking:blockinfo-sawmill-incomplete"));
            // One bullet per mandatory part, in MandatoryParts order.
            foreach (string code in MissingMandatoryParts())
            {
                sb.AppendLine("• " + Lang.Get("immersivewoodworking:item-" + code));
            }
            // The blade kit is mentioned only once the sash is in, matching TryAddBladeKit.
            if (HasSash && !HasBladeKit)
            {
                sb.AppendLine("• " + Lang.Get("immersivewoodworking:blockinfo-sawmill-needblades"));
            }
            return;
        }
        if (bladeStack != null)
        {
            sb.AppendLine(Lang.Get("immersivewoodworking:blockinfo-sawmill-blades", bladeStack.GetName()));
            int maxDurability = bladeStack.Collectible.GetMaxDurability(bladeStack);
            // Stacks with max durability 1 or less get no durability line, matching
            // DamageBladeKit, which never wears them.
            if (maxDurability > 1)
            {
                sb.AppendLine(Lang.Get("immersivewoodworking:blockinfo-sawmill-blade-durability", bladeStack.Collectible.GetRemainingDurability(bladeStack), maxDurability));
            }
        }
        if (hasFlywheel)
        {
            sb.AppendLine(Lang.Get("immersivewoodworking:blockinfo-sawmill-flywheel"));
        }
        sb.AppendLine(Lang.Get("immersivewoodworking:blockinfo-sawmill-cutmode", SawModeExt.LangName(sawMode)));
        ItemStack log = InputSlot.Itemstack;
        if (log != null) sb.AppendLine(log.GetName());
        if (sawmillProgress > 0f)
        {
            // Truncates and clamps, e.g. 0.537 shows as 53.
            int percent = GameMath.Clamp((int)(sawmillProgress * 100f), 0, 100);
            sb.AppendLine(Lang.Get("immersivewoodworking:blockinfo-sawmill-progress", percent));
        }
        // Here the blade is present, so zero means the network speed is below the torque
        // threshold.
        if (EffectiveSawSpeed() <= 0f)
        {
            sb.AppendLine(Lang.Get("immersivewoodworking:blockinfo-sawmill-nopower"));
            return;
        }
        // Shows the raw network speed, not the effective one.
        sb.AppendLine(Lang.Get("immersivewoodworking:blockinfo-sawmill-speed", NetworkSpeed.ToString("0.00")));
        // Powered but without a log the machine reports idle.
        if (InputEmpty)
        {
            sb.AppendLine(Lang.Get("immersivewoodworking:blockinfo-sawmill-idle"));
            return;
        }
        sb.AppendLine(Lang.Get("immersivewoodworking:blockinfo-sawmill-running"));
    }

    // ----- blade audio + engagement effects -----

    private static AssetLocation Saw(string suffix) => new AssetLocation("immersivewoodworking", "sounds/saw/sawing_" + suffix);
    /// <summary>
    /// Location helper for the non-stroke effect sounds.
    /// </summary>
    private static AssetLocation SawFx(string name) => new AssetLocation("immersivewoodworking", "sounds/saw/" + name);

    /// <summary>
    /// The sash, wheel and audio move only when the machine is complete and above the torque
    /// threshold.
    /// </summary>
    private bool IsMechanismTurning() => IsComplete && EffectiveSawSpeed() > 0f;

    /// <summary>
    /// Seeds the carriage-return sample so the first tick cannot misfire, then starts the 100 ms
    /// effects tick.
    /// </summary>
    private void InitEffects()
    {
        lastReturnSample = clientProgress;
        returnSeeded = true;
        RegisterGameTickListener(OnClientEffectsTick, 100);
    }

    /// <summary>
    /// Loops play while the mechanism turns; the carriage-return check runs every tick regardless.
    /// </summary>
    private void OnClientEffectsTick(float dt)
    {
        if (capi == null) return;
        bool turning = IsMechanismTurning();
        // Loops are placed at static part pivots, not at the animated position.
        slideLoop.Update(capi, dt, turning, PartPointWorld(SashPartIndex) ?? MachineCenter());
        squeakLoop.Update(capi, dt, turning, PartPointWorld(WheelPartIndex) ?? MachineCenter());
        DetectCarriageReturn();
    }

    /// <summary>
    /// Fed the current part matrices by the caller; strokes and ratchet need motion, the feed
    /// clicks need actual cutting.
    /// </summary>
    public void UpdateMotionAudio(float[][] mats)
    {
        if (capi == null) return;
        // Evaluated once so stroke and feed decisions in this call agree.
        bool cutting = CanSaw();
        if (IsMechanismTurning())
        {
            UpdateStrokeSound(mats, cutting);
            UpdateRatchetClick();
        }
        else
        {
            // Stopping resets tracking so the first frame after a restart only records the sash
            // height.
            if (sashTracking)
            {
                sashTracking = false;
                sashDir = 0;
                sawDustAccum = 0f;
            }
            // The next turning frame reseeds the ratchet angle instead of counting the idle
            // rotation.
            ratchetSeeded = false;
        }
        // Feed clicks only while a log is actually being cut.
        if (cutting)
        {
            UpdateCarriageFeed(mats);
            return;
        }
        // Not cutting reseeds the feed step, so resuming does not click for progress gained
        // meanwhile.
        feedStepSeeded = false;
    }

    /// <summary>
    /// Converts sash descent into whole particles: a 0.05 block drop adds 2.5, spawns 2 per emitter
    /// and keeps 0.5 for the next descent.
    /// </summary>
    private void EmitSawDustForDescent(float descend)
    {
        // Clamped so an estimate slightly above 1 still falls outside the window.
        float progress = GameMath.Clamp(clientProgress, 0f, 1f);
        // Outside the cutting window nothing spawns and no fraction is kept.
        if (progress < DustFeedStart || progress > DustFeedEnd)
        {
            sawDustAccum = 0f;
            return;
        }
        // Accumulates so slow, small descents still produce dust over time.
        sawDustAccum += descend * DustQuantity;
        int count = (int)sawDustAccum;
        if (count <= 0) return;
        // Only the whole part is spent; the fraction remains.
        sawDustAccum -= count;
        SpawnDustBurst(count);
    }

    /// <summary>
    /// Each of the three emitters gets exactly perEmitter particles coloured like the log.
    /// </summary>
    private void SpawnDustBurst(int perEmitter)
    {
        Vec3d[] emitters = SawDustWaveWorld();
        ItemStack log = InputSlot.Itemstack;
        // No saw pivot, or an input with no block, means no dust.
        if (emitters == null || log?.Block == null) return;

        // A random colour sampled from the log block's top face.
        int color = log.Block.GetRandomColor(capi, Pos, BlockFacing.UP, -1);
        // Forces full alpha on the sampled colour.
        SawDust.Color = color | unchecked((int)0xFF000000);
        float velScale = DustVelocity;
        // Both velocity vectors are rewritten every burst because the template is shared.
        SawDust.MinVelocity.Set(BaseDustMinVel[0] * velScale, BaseDustMinVel[1] * velScale, BaseDustMinVel[2] * velScale);
        SawDust.AddVelocity.Set(BaseDustAddVel[0] * velScale, BaseDustAddVel[1] * velScale, BaseDustAddVel[2] * velScale);
        // An exact count: AddQuantity 0 removes randomness.
        SawDust.MinQuantity = perEmitter;
        SawDust.AddQuantity = 0f;
        // Lifetime is set each burst as well.
        SawDust.LifeLength = ParticleLife.Seconds(DustLifetimeSeconds);
        foreach (Vec3d at in emitters)
        {
            SpawnDustAt(at);
        }
    }

    private void SpawnDustAt(Vec3d at)
    {
        // Spawn box is a 0.1 cube centred on the emitter point.
        SawDust.MinPos.Set(at.X - 0.05, at.Y - 0.05, at.Z - 0.05);
        SawDust.AddPos.Set(0.1, 0.1, 0.1);
        capi.World.SpawnParticles(SawDust);
    }

    // three emitters spread across the blade plane at the saw pivot
    private Vec3d[] SawDustWaveWorld()
    {
        // No pivots yet (no renderer built) or no saw part means no emitter points.
        if (partPivots == null || SawPartIndex < 0 || SawPartIndex >= partPivots.Length) return null;
        float[] pivot = partPivots[SawPartIndex];
        // A null pivot means the saw part was not built, for example with no blade.
        if (pivot == null) return null;

        float spread = DustSpread;
        float along = DustAlong;
        float height = DustHeight;
        // Emitters at -spread, 0 and +spread across the blade.
        float[] offsets = { -spread, 0f, spread };
        Vec3d[] points = new Vec3d[offsets.Length];
        for (int i = 0; i < offsets.Length; i++)
        {
            // Rotates the lateral offset into world axes for the current facing.
            Vec3d o = RotateLocalToFacing(offsets[i], along);
            // Y uses the pivot plus DustHeight only, because the rotated offset has no vertical
            // part.
            points[i] = new Vec3d(Pos.X + pivot[0] + o.X, Pos.Y + pivot[1] + height, Pos.Z + pivot[2] + o.Z);
        }
        return points;
    }

    /// <summary>
    /// Same rotation as RotateToFacing, in doubles: for North (0,0,-1) a local (lx, lz) becomes
    /// (-lx, -lz); for East (1,0,0) it becomes (lz, -lx).
    /// </summary>
    private Vec3d RotateLocalToFacing(double lx, double lz)
    {
        int nx = Facing.Normali.X, nz = Facing.Normali.Z;
        return new Vec3d(lx * nz + lz * nx, 0, -lx * nx + lz * nz);
    }

    /// <summary>
    /// Tracks sash height from its animated matrix and treats each direction reversal as the end of
    /// a stroke.
    /// </summary>
    private void UpdateStrokeSound(float[][] mats, bool cutting)
    {
        // Any missing matrix skips the frame without touching tracking state.
        if (mats == null || SashPartIndex < 0 || SashPartIndex >= mats.Length || mats[SashPartIndex] == null) return;
        // Element 13 is the Y translation in this column-major layout, used as the sash height.
        float sashY = mats[SashPartIndex][13];
        // The first frame only records the height.
        if (!sashTracking)
        {
            prevSashY = sashY;
            sashDir = 0;
            sashTracking = true;
            return;
        }
        float delta = sashY - prevSashY;
        // Changes under 0.0001 are ignored, so a still sash never registers a reversal.
        if (delta <= 0.0001f && delta >= -0.0001f) return;

        // Direction is the sign of the height change.
        int dir = delta > 0f ? 1 : -1;
        // A reversal after a known direction marks a dead point; turning downward means the sash
        // was at the top.
        if (sashDir != 0 && dir != sashDir)
        {
            bool atTop = dir < 0;
            Vec3d at = PartLiveWorld(mats, SashPartIndex) ?? MachineCenter();
            PlayOneShotAt(atTop ? SndTapTop : SndTapBot, at, TapVolume, FxRange, TapPitchJitter);
            // At the top the downstroke begins, so TriggerStroke gets down = true; strokes sound
            // only while cutting.
            if (cutting) TriggerStroke(atTop);
        }
        // Dust only on descent, scaled by how far the sash fell this frame.
        if (cutting && dir < 0) EmitSawDustForDescent(-delta);
        sashDir = dir;
        prevSashY = sashY;
    }

    /// <summary>
    /// Clicks once per full input turn scaled by work scale: at scale 1 one click per 2π, at scale
    /// 2 one click every π.
    /// </summary>
    private void UpdateRatchetClick()
    {
        float angle = AngleRad;
        if (!ratchetSeeded)
        {
            ratchetAngleRef = angle;
            ratchetAccum = 0f;
            ratchetSeeded = true;
            return;
        }
        float delta = angle - ratchetAngleRef;
        // Wraps the delta into (-π, π] so crossing the angle seam does not count as a near-full
        // turn.
        if (delta > MathF.PI) delta -= 2 * MathF.PI;
        else if (delta < -MathF.PI) delta += 2 * MathF.PI;
        ratchetAngleRef = angle;
        // Direction is ignored; reverse rotation clicks too.
        if (delta < 0f) delta = -delta;
        // Accumulated in turns rather than radians.
        ratchetAccum += delta * Config.SawmillWorkScale / (2 * MathF.PI);
        if (ratchetAccum >= 1f)
        {
            // Keeps only the fraction, so several whole clicks in one frame collapse into a single
            // click.
            ratchetAccum -= (float)Math.Floor(ratchetAccum);
            Vec3d at = PartPointWorld(LeverActivePartIndex) ?? MachineCenter();
            PlayOneShotAt(SndMetalClick, at, ClickVolume, FxRange, ClickPitchJitter);
        }
    }

    /// <summary>
    /// Plays a forward carriage click each time progress crosses one of 50 steps, e.g. 0.43 is step
    /// 21.
    /// </summary>
    private void UpdateCarriageFeed(float[][] mats)
    {
        int step = (int)(GameMath.Clamp(clientProgress, 0f, 1f) * DustQuantity);
        // The first call after a reset only records the step.
        if (!feedStepSeeded)
        {
            lastFeedStep = step;
            feedStepSeeded = true;
            return;
        }
        // Only increases click; a reset to zero is handled by DetectCarriageReturn.
        if (step > lastFeedStep)
        {
            Vec3d at = PartLiveWorld(mats, CarriagePartIndex) ?? MachineCenter();
            PlayOneShotAt(SndCarriageFwd, at, CarriageVolume, FxRange, CarriagePitchJitter);
        }
        lastFeedStep = step;
    }

    /// <summary>
    /// A drop from above 0.5 by more than 0.3 in one tick, as when a pass resets progress from near
    /// 1 to 0, plays the carriage-back sound.
    /// </summary>
    private void DetectCarriageReturn()
    {
        float sample = clientProgress;
        if (!returnSeeded)
        {
            lastReturnSample = sample;
            returnSeeded = true;
            return;
        }
        // Both conditions keep small corrections from server syncs from sounding.
        if (lastReturnSample > 0.5f && sample < lastReturnSample - 0.3f)
        {
            Vec3d at = PartPointWorld(CarriagePartIndex) ?? MachineCenter();
            PlayOneShotAt(SndCarriageBack, at, CarriageBackVolume, FxRange, 0f);
        }
        lastReturnSample = sample;
    }

    /// <summary>
    /// E.g. speed 0.2 is slow, 0.5 medium, 0.7 fast.
    /// </summary>
    private AssetLocation[] StrokeSoundSet(float speed, bool down)
    {
        if (speed < SpeedSlowMax) return down ? SlowDown : SlowUp;
        if (speed >= SpeedFastMin) return down ? FastDown : FastUp;
        return down ? MediumDown : MediumUp;
    }

    /// <summary>
    /// Upstrokes play at once; downstrokes wait longer the slower the network turns.
    /// </summary>
    private void TriggerStroke(bool down)
    {
        float speed = NetworkSpeed;
        AssetLocation[] set = StrokeSoundSet(speed, down);
        if (!down)
        {
            PlayStroke(set);
            return;
        }
        // Slowness 0 at speed 1 or more, 1 at speed 0.
        float slowness = GameMath.Clamp(1f - speed, 0f, 1f);
        // Delay is 0.8 s times slowness to the power 1.25, in milliseconds.
        int delayMs = (int)(SoundDelayMaxSeconds * (float)Math.Pow(slowness, SoundDelayExponent) * 1000f);
        if (delayMs <= 0)
        {
            PlayStroke(set);
            return;
        }
        capi.Event.RegisterCallback(_ =>
        {
            // Checked again when the delayed callback fires, so a stroke queued before sawing
            // stopped stays silent.
            if (capi != null && CanSaw()) PlayStroke(set);
        }, delayMs);
    }

    /// <summary>
    /// Picks a random variant with a random pitch at the blade cut point.
    /// </summary>
    private void PlayStroke(AssetLocation[] set)
    {
        // An empty set plays nothing.
        if (capi == null || set.Length == 0) return;
        Random rand = capi.World.Rand;
        AssetLocation loc = set[rand.Next(set.Length)];
        // Pitch falls in [0.85, 1.15).
        float pitch = 1f + ((float)rand.NextDouble() * 2f - 1f) * StrokePitchJitter;
        // Falls back to the machine centre when no saw pivot exists.
        Vec3d at = SawCutPointWorld() ?? MachineCenter();
        capi.World.PlaySoundAt(loc, at.X, at.Y, at.Z, null, pitch, StrokeSoundRange, StrokeSoundVolume);
    }

    /// <summary>
    /// Pitch is exactly 1 unless pitchJitter is positive.
    /// </summary>
    private void PlayOneShotAt(AssetLocation loc, Vec3d at, float volume, float range, float pitchJitter)
    {
        if (capi == null) return;
        float pitch = 1f;
        if (pitchJitter > 0f)
        {
            pitch = 1f + ((float)capi.World.Rand.NextDouble() * 2f - 1f) * pitchJitter;
        }
        capi.World.PlaySoundAt(loc, at.X, at.Y, at.Z, null, pitch, range, volume);
    }

    /// <summary>
    /// Static pivot position in world space, without animation; null when the part index or pivot
    /// is missing.
    /// </summary>
    private Vec3d PartPointWorld(int idx)
    {
        if (partPivots == null || idx < 0 || idx >= partPivots.Length) return null;
        float[] p = partPivots[idx];
        if (p == null) return null;
        return new Vec3d(Pos.X + p[0], Pos.Y + p[1], Pos.Z + p[2]);
    }

    /// <summary>
    /// Runs the pivot through the part's current matrix to get its animated position; without a
    /// matrix it falls back to the static pivot.
    /// </summary>
    private Vec3d PartLiveWorld(float[][] mats, int idx)
    {
        if (partPivots == null || idx < 0 || idx >= partPivots.Length) return null;
        float[] p = partPivots[idx];
        if (p == null) return null;
        float[] m = mats != null && idx < mats.Length ? mats[idx] : null;
        if (m == null) return new Vec3d(Pos.X + p[0], Pos.Y + p[1], Pos.Z + p[2]);
        // Column-major multiply with w = 1, matching TransformPoint.
        float x = m[0] * p[0] + m[4] * p[1] + m[8] * p[2] + m[12];
        float y = m[1] * p[0] + m[5] * p[1] + m[9] * p[2] + m[13];
        float z = m[2] * p[0] + m[6] * p[1] + m[10] * p[2] + m[14];
        return new Vec3d(Pos.X + x, Pos.Y + y, Pos.Z + z);
    }

    /// <summary>
    /// Fallback position for every sound: the keystone column, one block above its base.
    /// </summary>
    private Vec3d MachineCenter() => new Vec3d(Pos.X + 0.5, Pos.Y + 1, Pos.Z + 0.5);

    /// <summary>
    /// Resets stroke and ratchet tracking and releases both loops; called on unload and removal.
    /// </summary>
    private void DisposeSound()
    {
        sashTracking = false;
        sashDir = 0;
        ratchetSeeded = false;
        slideLoop.Dispose();
        squeakLoop.Dispose();
    }

    /// <summary>
    /// The cut point sits 0.35 below the saw pivot, not on the moving blade.
    /// </summary>
    private Vec3d SawCutPointWorld()
    {
        if (partPivots == null || SawPartIndex < 0 || SawPartIndex >= partPivots.Length) return null;
        float[] p = partPivots[SawPartIndex];
        if (p == null) return null;
        return new Vec3d(Pos.X + p[0], Pos.Y + p[1] + CutPointYBias, Pos.Z + p[2]);
    }

    // ----- footprint geometry -----

    private static int IndexOfLocal(Vec3i local)
    {
        // Linear search over the footprint table; -1 when the offset is not in it.
        for (int i = 0; i < FootprintLocal.Length; i++)
        {
            if (FootprintLocal[i].X == local.X && FootprintLocal[i].Y == local.Y && FootprintLocal[i].Z == local.Z) return i;
        }
        return -1;
    }

    /// <summary>
    /// Rotates the feed direction a quarter turn: North (0,0,-1) gives East, East (1,0,0) gives
    /// South.
    /// </summary>
    internal static BlockFacing InputFaceFor(BlockFacing feed)
    {
        // The wanted face normal is (-nz, nx) in X and Z.
        int wantX = -feed.Normali.Z;
        int wantZ = feed.Normali.X;
        foreach (BlockFacing face in BlockFacing.HORIZONTALS)
        {
            if (face.Normali.X == wantX && face.Normali.Z == wantZ) return face;
        }
        // Reached only when no horizontal face matches, e.g. for UP or DOWN, whose X and Z
        // components are both zero.
        return BlockFacing.WEST;
    }

    /// <summary>
    /// Rotates a native local offset into world axes: with North, (1,0,0) becomes (-1,0,0); with
    /// East it becomes (0,0,-1). Y is unchanged.
    /// </summary>
    internal static Vec3i RotateToFacing(Vec3i local, BlockFacing facing)
    {
        int nx = facing.Normali.X, nz = facing.Normali.Z;
        return new Vec3i(local.X * nz + local.Z * nx, local.Y, -local.X * nx + local.Z * nz);
    }

    /// <summary>
    /// Index i of the result is always the world position of FootprintLocal[i], so index 0 is the
    /// keystone.
    /// </summary>
    internal static BlockPos[] GetCells(BlockPos master, BlockFacing facing)
    {
        BlockPos[] cells = new BlockPos[FootprintLocal.Length];
        for (int i = 0; i < FootprintLocal.Length; i++)
        {
            Vec3i o = RotateToFacing(FootprintLocal[i], facing);
            cells[i] = master.AddCopy(o.X, o.Y, o.Z);
        }
        return cells;
    }

    /// <summary>
    /// Inverse of RotateToFacing, turning a world cell back into a native local offset; for North,
    /// a world offset (-1,0,0) maps to local (1,0,0).
    /// </summary>
    private Vec3i LocalOf(BlockPos cellPos)
    {
        int dx = cellPos.X - Pos.X, dy = cellPos.Y - Pos.Y, dz = cellPos.Z - Pos.Z;
        int nx = Facing.Normali.X, nz = Facing.Normali.Z;
        return new Vec3i(dx * nz - dz * nx, dy, dx * nx + dz * nz);
    }

    /// <summary>
    /// Includes the keystone itself, since FootprintLocal holds (0,0,0).
    /// </summary>
    private bool IsFootprintCell(BlockPos cellPos)
    {
        Vec3i local = LocalOf(cellPos);
        foreach (Vec3i l in FootprintLocal)
        {
            if (l.X == local.X && l.Y == local.Y && l.Z == local.Z) return true;
        }
        return false;
    }

    /// <summary>
    /// The table is rebuilt only when Facing changes; concurrent callers may each rebuild, but any
    /// table they publish is consistent.
    /// </summary>
    internal Cuboidf[] GetCellCollisionBoxes(BlockPos cellPos)
    {
        BlockFacing facing = Facing;
        CellBoxTable table = cellBoxes;
        // Reads the field once into a local, so the table used below cannot change mid-call.
        if (table == null || table.Facing != facing)
            cellBoxes = table = BuildCellBoxTable(facing);

        int dx = cellPos.X - Pos.X, dy = cellPos.Y - Pos.Y, dz = cellPos.Z - Pos.Z;
        if (!InPackRange(dx) || !InPackRange(dy) || !InPackRange(dz)) return null; // far outside footprint
        int nx = facing.Normali.X, nz = facing.Normali.Z;
        // The same inverse rotation as LocalOf, packed into the key format the table uses.
        int key = PackLocal(dx * nz - dz * nx, dy, dx * nx + dz * nz);
        int[] keys = table.Keys;
        // Linear scan over the 19 keys; a cell outside the footprint yields null.
        for (int i = 0; i < keys.Length; i++) if (keys[i] == key) return table.Boxes[i];
        return null;
    }

    // one local coordinate packed into an int, 10 bits per axis
    private static int PackLocal(int x, int y, int z) => ((x + 512) << 20) | ((y + 512) << 10) | (z + 512);
    /// <summary>
    /// -512..511 maps to 0..1023 after the +512 offset, which fits 10 bits; e.g. -1 packs as 511.
    /// </summary>
    private static bool InPackRange(int v) => v >= -512 && v <= 511;

    // runs once per facing
    private static CellBoxTable BuildCellBoxTable(BlockFacing facing)
    {
        // Keys and boxes follow FootprintLocal order, as CellBoxTable expects.
        int[] keys = new int[FootprintLocal.Length];
        Cuboidf[][] boxes = new Cuboidf[FootprintLocal.Length][];
        for (int i = 0; i < FootprintLocal.Length; i++)
        {
            Vec3i local = FootprintLocal[i];
            // Native local coordinates, so lookups must be converted into native space first.
            keys[i] = PackLocal(local.X, local.Y, local.Z);

            Cuboidf[] extremes = null;
            // Linear search over CollisionOverrides for this native cell.
            foreach ((Vec3i at, Cuboidf[] b) in CollisionOverrides)
                if (at.X == local.X && at.Y == local.Y && at.Z == local.Z) { extremes = b; break; }
            if (extremes == null)
            {
                // cells without an override get a full-cell box
                boxes[i] = new[] { ClampCell(PlaceholderCellBox()) };
                // The keystone and any other cell without an override get a full 0..1 box.
                continue;
            }
            var rotated = new Cuboidf[extremes.Length];
            // Each override box is rotated to the facing once here, not on every lookup.
            for (int j = 0; j < extremes.Length; j++) rotated[j] = OrientBox(extremes[j], facing);
            boxes[i] = rotated;
        }
        return new CellBoxTable(facing, keys, boxes);
    }

    /// <summary>
    /// Selection uses exactly the collision boxes.
    /// </summary>
    internal Cuboidf[] GetCellSelectionBoxes(BlockPos cellPos)
        => GetCellCollisionBoxes(cellPos);

    /// <summary>
    /// A new instance on each call, because ClampCell mutates its argument.
    /// </summary>
    private static Cuboidf PlaceholderCellBox() => new Cuboidf(0f, 0f, 0f, 1f, 1f, 1f);

    /// <summary>
    /// Clamps only X and Z into 0..1; Y is left as is.
    /// </summary>
    private static Cuboidf ClampCell(Cuboidf box)
    {
        box.X1 = GameMath.Clamp(box.X1, 0, 1); box.X2 = GameMath.Clamp(box.X2, 0, 1);
        box.Z1 = GameMath.Clamp(box.Z1, 0, 1); box.Z2 = GameMath.Clamp(box.Z2, 0, 1);
        return box;
    }

    // Horizontal rotation of a 0..1 box about the .5/.5 pivot by the facing.
    private static Cuboidf OrientBox(Cuboidf b, BlockFacing facing)
    {
        // Rotates both corners about the cell centre; for North (nx 0, nz -1) X maps to 1 - X, so
        // 0.25..0.562 becomes 0.438..0.75.
        int nx = facing.Normali.X, nz = facing.Normali.Z;
        float ax1 = (b.X1 - 0.5f) * nz + (b.Z1 - 0.5f) * nx + 0.5f;
        float az1 = -(b.X1 - 0.5f) * nx + (b.Z1 - 0.5f) * nz + 0.5f;
        float ax2 = (b.X2 - 0.5f) * nz + (b.Z2 - 0.5f) * nx + 0.5f;
        float az2 = -(b.X2 - 0.5f) * nx + (b.Z2 - 0.5f) * nz + 0.5f;
        // Min and max are taken again because the rotation can swap which corner is lower.
        return new Cuboidf(Math.Min(ax1, ax2), b.Y1, Math.Min(az1, az2),
            Math.Max(ax1, ax2), b.Y2, Math.Max(az1, az2));
    }

    // ----- log input handling -----

    public InventorySawmill Inventory => inventory;
    /// <summary>
    /// The only slot used; it holds the single input log.
    /// </summary>
    public ItemSlot InputSlot => inventory[0];
    /// <summary>
    /// True when slot 0 holds nothing.
    /// </summary>
    public bool InputEmpty => InputSlot.Empty;

    // accept one valid log into the empty input slot
    public bool TryPutLog(ItemSlot fromSlot, IPlayer byPlayer)
    {
        // Logs are refused until the machine is complete.
        if (!IsComplete) return false;
        // A second log is refused while one is in.
        if (!InputEmpty) return false; // one log at a time
        // Input must be a sawable kind that can make at least one product.
        if (fromSlot?.Itemstack == null || !IsValidInput(fromSlot.Itemstack)) return false;

        // Both sides return true once the checks pass; only the server moves the item.
        if (Api.Side == EnumAppSide.Server)
        {
            // Takes exactly one item from the player's stack.
            InputSlot.Itemstack = fromSlot.TakeOut(1);
            InputSlot.MarkDirty();
            fromSlot.MarkDirty();
            // Plays the block's place sound at the keystone.
            Api.World.PlaySoundAt(Block.Sounds.Place, Pos, -0.25, null, 1f);
            MarkDirty(true);
        }
        return true;
    }

    // take the input back only while it is still recoverable
    public bool TryTakeLog(IPlayer byPlayer)
    {
        // A log that has crossed the recovery threshold cannot be taken back; DiscardLog handles
        // that case.
        if (InputEmpty || !LogRecoverable) return false;

        if (Api.Side == EnumAppSide.Server)
        {
            // Taking the whole stack and resetting progress makes the next log start from zero.
            ItemStack taken = InputSlot.TakeOutWhole();
            sawmillProgress = 0;
            // If the player has no room, the log drops above the keystone.
            if (!byPlayer.InventoryManager.TryGiveItemstack(taken))
                Api.World.SpawnItemEntity(taken, Pos.ToVec3d().Add(0.5, 0.6, 0.5));
            Api.World.PlaySoundAt(Block.Sounds.Place, Pos, -0.25, null, 1f);
            MarkDirty(true);
        }
        return true;
    }

    // remove the input log once recovery is forfeited
    public bool DiscardLog(IPlayer byPlayer)
    {
        // Only for a log past the recovery threshold; it is destroyed and nothing is returned.
        if (InputEmpty || LogRecoverable) return false;

        if (Api.Side == EnumAppSide.Server)
        {
            // Clears the slot without spawning anything.
            InputSlot.Itemstack = null;
            InputSlot.MarkDirty();
            sawmillProgress = 0;
            MarkDirty(true);
        }
        return true;
    }

    /// <summary>
    /// On the server, a recoverable log drops as an item and a forfeited one is deleted.
    /// </summary>
    public override void OnBlockBroken(IPlayer byPlayer = null)
    {
        base.OnBlockBroken(byPlayer);
        // The client and an empty slot need no handling.
        if (Api?.Side != EnumAppSide.Server || InputEmpty) return;

        // Same drop point as TryTakeLog's fallback.
        if (LogRecoverable)
            Api.World.SpawnItemEntity(InputSlot.TakeOutWhole(), Pos.ToVec3d().Add(0.5, 0.6, 0.5));
        else
            InputSlot.Itemstack = null;
        // The slot is marked dirty in both branches.
        InputSlot.MarkDirty();
        // Progress returns to zero with the slot emptied.
        sawmillProgress = 0;
    }

    // the log is forfeited once progress reaches the configured threshold
    public bool LogRecoverable => sawmillProgress <= 0f || sawmillProgress < Config.LogRecoverThreshold;

    // hoppers feed from above into the input slot only
    public ItemSlot GetAutoPushIntoSlot(BlockFacing atBlockFace, ItemSlot fromSlot)
        => atBlockFace == BlockFacing.UP && IsComplete && InputEmpty && IsValidInput(fromSlot?.Itemstack) ? InputSlot : null;

    /// <summary>
    /// Both sawhorse checks must pass: a sawable input, and at least one producible product.
    /// </summary>
    private bool IsValidInput(ItemStack stack)
        => BlockEntitySawhorse.IsSawableInput(stack) && BlockEntitySawhorse.CanProduceAnySaw(Api.World, stack);

    /// <summary>
    /// Input kind of whatever is in slot 0; an empty slot goes through the same sawhorse helper.
    /// </summary>
    public SawInput InputSawKind => BlockEntitySawhorse.GetSawInput(InputSlot.Itemstack);
    /// <summary>
    /// Wood species of slot 0, or null; UpdateLogMesh treats null as no log mesh.
    /// </summary>
    public string InputWoodSpecies => BlockEntitySawhorse.GetWoodSpecies(InputSlot.Itemstack);

    /// <summary>
    /// Product template and count for the current log and mode, or null; on null CompletePass
    /// resets progress and keeps the log.
    /// </summary>
    internal (ItemStack Template, int Total)? GetPassBatch()
    {
        ItemStack log = InputSlot.Itemstack;
        SawInput kind = BlockEntitySawhorse.GetSawInput(log);
        string wood = BlockEntitySawhorse.GetWoodSpecies(log);
        // An unknown kind or species gives no batch.
        if (kind == SawInput.None || wood == null) return null;

        // Products are looked up in the log block's own asset domain.
        string domain = log.Block.Code.Domain;
        // Cut mode selects the product.
        if (BlockEntitySawhorse.ProductIsPlanks(kind, sawMode))
        {
            Item plankItem = BlockEntitySawhorse.ResolveProductItem(Api.World, domain, "plank-" + wood);
            // No matching plank item gives no batch.
            if (plankItem == null) return null;
            // The configured count is floored at 1, so a configured 0 still yields one plank.
            return (new ItemStack(plankItem), Config.SawmillPlanksPerLogEffective < 1 ? 1 : Config.SawmillPlanksPerLogEffective);
        }

        Block beamBlock = BlockEntitySawhorse.ResolveProductBlock(Api.World, domain, "supportbeam-" + wood);
        // No matching support beam block gives no batch.
        if (beamBlock == null) return null;
        // Beam count likewise has a floor of 1.
        return (new ItemStack(beamBlock), Config.SawmillBeamsPerDebarkedLogEffective < 1 ? 1 : Config.SawmillBeamsPerDebarkedLogEffective);
    }

    // ----- parts -----

    public ItemStack BladeStack => bladeStack;

    /// <summary>
    /// Returned in MandatoryParts order; an empty array means all four are in.
    /// </summary>
    internal string[] MissingMandatoryParts()
    {
        var missing = new List<string>();
        foreach (string code in MandatoryParts)
        {
            if (!IsInstalled(code)) missing.Add(code);
        }
        return missing.ToArray();
    }

    /// <summary>
    /// The blade kit is tracked apart from the mandatory parts.
    /// </summary>
    internal bool HasBladeKit => bladeStack != null;
    /// <summary>
    /// Gates installing the blade kit and the blade hint in GetBlockInfo.
    /// </summary>
    internal bool HasSash => hasSash;
    /// <summary>
    /// A flywheel needs the crankshaft and only one fits.
    /// </summary>
    internal bool CanAddFlywheel => hasCrankshaft && !hasFlywheel;

    /// <summary>
    /// Unknown codes count as not installed.
    /// </summary>
    private bool IsInstalled(string code)
    {
        switch (code)
        {
            case "sawmillsash": return hasSash;
            case "sawmillcrankshaft": return hasCrankshaft;
            case "sawmilllevers": return hasLevers;
            case "sawmillcarriage": return hasCarriage;
            default: return false;
        }
    }

    /// <summary>
    /// Unknown codes are ignored.
    /// </summary>
    private void SetInstalled(string code)
    {
        switch (code)
        {
            case "sawmillsash": hasSash = true; break;
            case "sawmillcrankshaft": hasCrankshaft = true; break;
            case "sawmilllevers": hasLevers = true; break;
            case "sawmillcarriage": hasCarriage = true; break;
        }
    }

    /// <summary>
    /// Returns false only for items that are not sawmill parts, letting OnInteract try them as a
    /// log; a refused part still returns true, so it is never treated as a log.
    /// </summary>
    private bool TryAddPart(ItemSlot slot, IPlayer byPlayer)
    {
        CollectibleObject collectible = slot.Itemstack?.Collectible;
        // Stacks with no code are not parts.
        if (collectible?.Code == null) return false;

        string path = collectible.Code.Path;
        // The flywheel is checked before the mandatory parts because it is not in MandatoryParts.
        if (path == "sawmillflywheel")
        {
            if (hasFlywheel)
            {
                // Already fitted: the player is told, nothing is consumed.
                Error("sawmill-flywheel-installed");
                return true;
            }
            if (!hasCrankshaft)
            {
                // The flywheel needs the crankshaft first.
                Error("sawmill-need-crankshaft");
                return true;
            }
            // One item is consumed unless the player is in creative mode.
            Consume(slot, byPlayer, 1);
            hasFlywheel = true;
            OnPartInstalled(byPlayer);
            return true;
        }
        // Any code whose first part is "sawmillblade" counts, whatever its variant.
        if (collectible.FirstCodePart() == "sawmillblade")
        {
            return TryAddBladeKit(slot, byPlayer);
        }
        // Anything else not in MandatoryParts is not a part.
        if (Array.IndexOf(MandatoryParts, path) < 0) return false;
        if (IsInstalled(path))
        {
            // Each mandatory part fits once.
            Error("sawmill-part-installed");
            return true;
        }
        Consume(slot, byPlayer, 1);
        SetInstalled(path);
        OnPartInstalled(byPlayer);
        return true;
    }

    /// <summary>
    /// Needs the sash and no blade already present; stores a one-item clone so the kit keeps its
    /// attributes, such as durability.
    /// </summary>
    private bool TryAddBladeKit(ItemSlot slot, IPlayer byPlayer)
    {
        ItemStack stack = slot.Itemstack;
        if (!hasSash)
        {
            Error("sawmill-need-sash");
            return true;
        }
        if (bladeStack != null)
        {
            Error("sawmill-blades-installed");
            return true;
        }
        // Cloned before taking from the slot, so the stored kit is independent of the player's
        // stack.
        ItemStack kit = stack.Clone();
        kit.StackSize = 1;
        // In creative the player keeps the kit.
        if (byPlayer.WorldData.CurrentGameMode != EnumGameMode.Creative)
        {
            slot.TakeOut(1);
            slot.MarkDirty();
        }
        bladeStack = kit;
        OnPartInstalled(byPlayer);
        return true;
    }

    // removes the blade kit
    private void TryTake(IPlayer byPlayer)
    {
        // Nothing happens without a blade.
        if (bladeStack == null) return;
        ItemStack kit = bladeStack;
        // Cleared before the renderer rebuild so the new key drops the blade.
        bladeStack = null;
        MarkDirty(true);
        UpdateRenderer();
        // Without room in the player's inventory the kit drops above the keystone.
        if (!byPlayer.InventoryManager.TryGiveItemstack(kit))
        {
            Api.World.SpawnItemEntity(kit, Pos.ToVec3d().Add(0.5, 0.6, 0.5));
        }
    }

    /// <summary>
    /// One fresh item per call, looked up by code in this mod's domain.
    /// </summary>
    private ItemStack PartStack(string code) => new ItemStack(Api.World.GetItem(new AssetLocation("immersivewoodworking", code)));

    /// <summary>
    /// Adds one item per installed part plus a clone of the blade kit to the frame drops; the log
    /// is handled in OnBlockBroken.
    /// </summary>
    public ItemStack[] AppendPartDrops(ItemStack[] frameDrops)
    {
        var drops = new List<ItemStack>();
        // A null frame drop list is treated as empty.
        if (frameDrops != null) drops.AddRange(frameDrops);
        if (hasSash) drops.Add(PartStack("sawmillsash"));
        if (hasCrankshaft) drops.Add(PartStack("sawmillcrankshaft"));
        if (hasLevers) drops.Add(PartStack("sawmilllevers"));
        if (hasCarriage) drops.Add(PartStack("sawmillcarriage"));
        if (hasFlywheel) drops.Add(PartStack("sawmillflywheel"));
        // Cloned so the drop keeps the kit's current durability.
        if (bladeStack != null) drops.Add(bladeStack.Clone());
        return drops.ToArray();
    }

    /// <summary>
    /// Creative players lose nothing.
    /// </summary>
    private static void Consume(ItemSlot slot, IPlayer byPlayer, int n)
    {
        if (byPlayer.WorldData.CurrentGameMode == EnumGameMode.Creative) return;
        slot.TakeOut(n);
        slot.MarkDirty();
    }

    /// <summary>
    /// Syncs, plays the place sound, and rebuilds the renderer so the new part shows.
    /// </summary>
    private void OnPartInstalled(IPlayer byPlayer)
    {
        // Full sync so clients rebuild with the new part flags.
        MarkDirty(true);
        Api.World.PlaySoundAt(Block.Sounds.Place, Pos, -0.25, byPlayer, 1f);
        (Api as ICoreClientAPI)?.World.Player.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
        // On the server this returns at once because capi is null.
        UpdateRenderer();
    }

    /// <summary>
    /// Shows only on the client; the server has no client API, so nothing happens there.
    /// </summary>
    private void Error(string code, params object[] args)
    {
        (Api as ICoreClientAPI)?.TriggerIngameError(this, code, Lang.Get("immersivewoodworking:" + code, args));
    }

    /// <summary>
    /// The blade kit lives outside the inventory, so it gets its own mapping call through a
    /// DummySlot.
    /// </summary>
    public override void OnStoreCollectibleMappings(Dictionary<int, AssetLocation> blockIdMapping, Dictionary<int, AssetLocation> itemIdMapping)
    {
        base.OnStoreCollectibleMappings(blockIdMapping, itemIdMapping);
        // Same treatment as inventory stacks, so saved schematics keep the blade's codes.
        bladeStack?.Collectible.OnStoreCollectibleMappings(Api.World, new DummySlot(bladeStack), blockIdMapping, itemIdMapping);
        foreach (ItemSlot slot in Inventory)
        {
            slot.Itemstack?.Collectible.OnStoreCollectibleMappings(Api.World, slot, blockIdMapping, itemIdMapping);
        }
    }

    /// <summary>
    /// Remaps stored block and item ids in the blade and the inventory when loading with different
    /// id tables.
    /// </summary>
    public override void OnLoadCollectibleMappings(IWorldAccessor worldForResolve, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, int schematicSeed, bool resolveImports)
    {
        base.OnLoadCollectibleMappings(worldForResolve, oldBlockIdMapping, oldItemIdMapping, schematicSeed, resolveImports);
        bladeStack?.FixMapping(oldBlockIdMapping, oldItemIdMapping, worldForResolve);
        foreach (ItemSlot slot in Inventory)
        {
            slot.Itemstack?.FixMapping(oldBlockIdMapping, oldItemIdMapping, worldForResolve);
        }
    }

    // ----- mechanical power -----

    public float NetworkSpeed => InputMechBehavior?.TrueSpeed ?? 0f;
    /// <summary>
    /// Zero when the input cell's power behaviour cannot be found.
    /// </summary>
    public float AngleRad => InputMechBehavior?.AngleRad ?? 0f;

    /// <summary>
    /// Zero without a blade or below the torque threshold; the flywheel halves that threshold, so
    /// with a minimum of 0.2 a speed of 0.15 runs only with a flywheel.
    /// </summary>
    public float EffectiveSawSpeed()
    {
        if (bladeStack == null) return 0f;
        float speed = NetworkSpeed;
        float minTorque = Config.SawmillMinTorque;
        if (hasFlywheel) minTorque *= 0.5f;
        // Below the threshold the machine counts as unpowered.
        if (speed < minTorque) return 0f;
        return speed;
    }

    /// <summary>
    /// Looks up the power behaviour on the input shaft cell; null if the index is invalid, the API
    /// is not ready, or no entity or behaviour is there.
    /// </summary>
    private BEBehaviorSawmillMP InputMechBehavior
    {
        get
        {
            if (InputCellIndex < 0 || Api == null) return null;
            // The input cell position is cached and recomputed only when Facing changes.
            if (inputCellPos == null || inputCellFacing != Facing)
            {
                Vec3i o = RotateToFacing(FootprintLocal[InputCellIndex], Facing);
                inputCellPos = Pos.AddCopy(o.X, o.Y, o.Z);
                inputCellFacing = Facing;
            }
            // The entity is looked up afresh on every call, so a replaced ghost is found at once.
            return Api.World.BlockAccessor.GetBlockEntity(inputCellPos)?.GetBehavior<BEBehaviorSawmillMP>();
        }
    }

    // ----- texture source: the blade's metal texture comes from the installed blade kit -----

    public Size2i AtlasSize => capi?.BlockTextureAtlas.Size ?? new Size2i(1, 1);

    /// <summary>
    /// Texture lookup for mover meshes: "metal" comes from the blade kit, everything else from the
    /// block.
    /// </summary>
    public TextureAtlasPosition this[string textureCode]
    {
        get
        {
            // Only when the blade item defines a "metal" texture; otherwise the block's own
            // "metal" is used.
            if (capi != null && textureCode == "metal"
                && bladeStack?.Item?.Textures != null && bladeStack.Item.Textures.TryGetValue("metal", out CompositeTexture metal))
            {
                return capi.BlockTextureAtlas[metal.Base];
            }
            // Unknown codes fall back to the atlas's unknown texture.
            return (blockTexSource ?? capi.Tesselator.GetTextureSource(Block))[textureCode] ?? capi.BlockTextureAtlas.UnknownTexturePosition;
        }
    }

    /// <summary>
    /// Adds the static parts to the chunk mesh; movers are drawn by the separate renderer.
    /// </summary>
    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
    {
        base.OnTesselation(mesher, tesselator);
        if (Api is not ICoreClientAPI c) return false;

        // The shape's Y rotation, baked into the mesh.
        int rotY = (int)(Block.Shape?.rotateY ?? 0);
        ITexPositionSource blockTex = blockTexSource ?? c.Tesselator.GetTextureSource(Block);
        // The cached static mesh varies only with the lever and carriage flags besides rotation.
        string mask = (hasLevers ? "L" : "") + (hasCarriage ? "R" : "");
        // Shared between all sawmills with the same rotation and mask, through the object cache.
        MeshData mesh = ObjectCacheUtil.GetOrCreate(c, "iw-sawmill-static-" + rotY + "-" + mask,
            () => BuildMesh(c, idx => SawmillParts.Rules[idx].Kind == SawmillPartKind.Static && PartVisible(idx), blockTex, rotY));
        if (mesh != null) mesher.AddMeshData(mesh, 1);
        // Returning true means this custom tesselation replaces the block's default mesh.
        return true;
    }

    /// <summary>
    /// Visibility by part id; ids not listed, such as the frame or log, are always visible.
    /// </summary>
    private bool PartVisible(int ruleIdx)
    {
        switch (SawmillParts.Rules[ruleIdx].Id)
        {
            case "rotorDefault1":
            case "rotorDefault2":
            case "rotorDefault3":
            case "rotorDefault4":
            case "mainRotorTwoway":
            case "crankpit":
                return hasCrankshaft;
            case "sash":
                return hasSash;
            case "saw":
                return bladeStack != null;
            case "lever_connector":
            case "lever_top":
            case "lever_bottom":
            case "lever_active":
            case "lever_static":
            case "wheel":
            case "passive":
                return hasLevers;
            case "carriage":
            case "spring_rotor":
            case "spring":
                return hasCarriage;
            default:
                return true;
        }
    }

    /// <summary>
    /// One letter per installed part, e.g. "SCLRB" for a complete machine; part of the renderer
    /// key.
    /// </summary>
    private string InstallMask()
        => (hasSash ? "S" : "") + (hasCrankshaft ? "C" : "") + (hasLevers ? "L" : "") + (hasCarriage ? "R" : "") + (bladeStack != null ? "B" : "");

    /// <summary>
    /// Keyed on blade code plus install mask; an equal key with an existing renderer skips the
    /// rebuild.
    /// </summary>
    public void UpdateRenderer()
    {
        // Skipped on the server and before the block is known.
        if (capi == null || Block == null || Block.BlockId == 0) return;
        string wantKey = BladeMetalKey() + "|" + InstallMask();
        if (renderer != null && wantKey == rendererKey) return;

        // The old renderer is disposed before a new one is built, so each sawmill has at most one
        // registered.
        DisposeRenderer();
        if (blockTexSource == null) blockTexSource = capi.Tesselator.GetTextureSource(Block);
        // Also fills partPivots and partPivotsNative, and returns the rule indices in the same
        // order as the meshes.
        MeshData[] movers = BuildMoverMeshes(capi, out int[] rules);

        renderer = new SawmillRenderer(capi, this, movers, rules);
        // Registered for the opaque pass and both shadow passes, so moving parts cast shadows.
        capi.Event.RegisterRenderer(renderer, EnumRenderStage.Opaque, InventoryClassName);
        capi.Event.RegisterRenderer(renderer, EnumRenderStage.ShadowFar, InventoryClassName);
        capi.Event.RegisterRenderer(renderer, EnumRenderStage.ShadowNear, InventoryClassName);
        // Stored last, after a successful build.
        rendererKey = wantKey;
    }

    private void DisposeRenderer()
    {
        renderer?.Dispose();
        renderer = null;
        rendererKey = null;
    }

    // Movers are built as one mesh per visible part so the renderer can drive each with its own matrix.
    private MeshData[] BuildMoverMeshes(ICoreClientAPI c, out int[] ruleIdx)
    {
        int rotY = (int)(Block.Shape?.rotateY ?? 0);
        if (blockTexSource == null) blockTexSource = c.Tesselator.GetTextureSource(Block);
        // A fresh pivot array; entries stay null for non-movers and hidden parts.
        partPivots = new float[SawmillParts.Rules.Length][];
        var meshes = new List<MeshData>();
        var idxs = new List<int>();
        Shape master = null;
        for (int i = 0; i < SawmillParts.Rules.Length; i++)
        {
            SawmillPartRule rule = SawmillParts.Rules[i];
            if (rule.Kind != SawmillPartKind.Mover) continue;
            if (!PartVisible(i)) continue;
            int idx = i;
            // The saw is textured through this entity's indexer to pick up the blade metal.
            ITexPositionSource tex = rule.IsSaw ? this : blockTexSource;
            // The saw's cache key includes the blade code, so different blades do not share a
            // mesh.
            string partKey = rule.IsSaw ? "iw-sawmill-part-" + rule.Id + "-" + rotY + "-" + BladeMetalKey()
                : "iw-sawmill-part-" + rule.Id + "-" + rotY;
            // Meshes are cached across sawmills; the master shape is loaded at most once per
            // build, and only on a cache miss.
            MeshData m = ObjectCacheUtil.GetOrCreate(c, partKey, () =>
            {
                if (master == null) master = Shape.TryGet(c, ShapeLoc);
                if (master == null) return null;
                // Each part works on a clone, because blanking mutates the element faces.
                Shape part = master.Clone();
                var membership = new Dictionary<ShapeElement, int>();
                ComputeMembership(part.Elements, new List<string>(), membership);
                // Blanks every element that does not belong to this part.
                BlankElements(part.Elements, el => membership[el] != idx);
                // The facing rotation is baked into the mesh, like the static mesh.
                c.Tesselator.TesselateShape(InventoryClassName, part, out MeshData partMesh, tex, new Vec3f(0, rotY, 0));
                return partMesh;
            });
            meshes.Add(m);
            idxs.Add(idx); // rule index, not mesh index
            // The bounding-box centre of the rotated mesh, so it is already in world-local,
            // facing-applied space.
            partPivots[i] = MeshCenter(m);
        }
        // Must run before the native pivots are computed, which need facingMatInv.
        BuildFacingMatrices(rotY);
        partPivotsNative = new float[partPivots.Length][];
        for (int i = 0; i < partPivots.Length; i++)
            partPivotsNative[i] = partPivots[i] == null || facingMatInv == null ? partPivots[i] : TransformPoint(facingMatInv, partPivots[i]);
        ruleIdx = idxs.ToArray();
        return meshes.ToArray();
    }

    /// <summary>
    /// Both matrices stay null at rotation 0, which readers treat as identity.
    /// </summary>
    private void BuildFacingMatrices(int rotYDeg)
    {
        facingMat = null;
        facingMatInv = null;
        if (rotYDeg == 0) return;
        // Rotates about the block centre (0.5, 0.5, 0.5), matching the tesselator's rotation.
        facingMat = new Matrixf().Translate(.5f, .5f, .5f).RotateYDeg(rotYDeg).Translate(-.5f, -.5f, -.5f).Values;
        facingMatInv = new Matrixf().Translate(.5f, .5f, .5f).RotateYDeg(-rotYDeg).Translate(-.5f, -.5f, -.5f).Values;
    }

    /// <summary>
    /// Column-major 4×4 transform of a point with w = 1.
    /// </summary>
    private static float[] TransformPoint(float[] m, float[] p) => new[]
    {
        m[0] * p[0] + m[4] * p[1] + m[8] * p[2] + m[12],
        m[1] * p[0] + m[5] * p[1] + m[9] * p[2] + m[13],
        m[2] * p[0] + m[6] * p[1] + m[10] * p[2] + m[14],
    };

    /// <summary>
    /// Returns the centre of the bounding box, not the vertex average; null for an empty mesh.
    /// </summary>
    private static float[] MeshCenter(MeshData m)
    {
        if (m == null || m.VerticesCount <= 0 || m.xyz == null) return null;
        float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
        int n = m.VerticesCount;
        for (int v = 0; v < n; v++)
        {
            float x = m.xyz[v * 3], y = m.xyz[v * 3 + 1], z = m.xyz[v * 3 + 2];
            if (x < minX) minX = x; if (y < minY) minY = y; if (z < minZ) minZ = z;
            if (x > maxX) maxX = x; if (y > maxY) maxY = y; if (z > maxZ) maxZ = z;
        }
        return new[] { (minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2 };
    }

    /// <summary>
    /// Dropping the matrix cache makes the next GetPartMatrices rebuild with the new settings; the
    /// block is also redrawn.
    /// </summary>
    private void OnClientConfigApplied()
    {
        if (capi == null) return;
        matsCache = null; matsCachePivots = null;
        capi.World.BlockAccessor.MarkBlockDirty(Pos);
    }

    // Final matrices the mover renderer uses; cached per distinct input state.
    public float[][] GetPartMatrices(float dt)
    {
        // Nothing to animate until BuildMoverMeshes has run.
        if (partPivotsNative == null) return null;
        // The angle advances before the cache check, so a change in rotation misses the cache.
        AdvanceAnimAngle(dt);
        float workScale = Config.SawmillWorkScale;
        // Cache hit only when every input is identical; pivots are compared by reference because a
        // rebuild swaps the array.
        if (ReferenceEquals(matsCachePivots, partPivotsNative) && animAngle == matsCacheAngle
            && animAngleFwd == matsCacheAngleFwd && animAngleDisc == matsCacheAngleDisc
            && clientProgress == matsCacheProgress && workScale == matsCacheWorkScale) return matsCache;
        matsCachePivots = partPivotsNative;
        matsCacheAngle = animAngle;
        matsCacheAngleFwd = animAngleFwd;
        matsCacheAngleDisc = animAngleDisc;
        matsCacheProgress = clientProgress;
        matsCacheWorkScale = workScale;
        // Animation state is created once and reused.
        if (animState == null) animState = SawmillAnimState.Create();
        // The feed coordinate is scaled by work scale, so the visual feed speeds up with the
        // configured multiplier.
        float widthFeedCoord = animAngleFwd * workScale;
        float discSpinCoord = animAngleDisc;
        // The drive angle sign depends on facing through FacingDriveSign.
        matsCache = SawmillAnim.BuildMatricesFacing(animState, partPivotsNative, animAngle * FacingDriveSign(), widthFeedCoord, discSpinCoord, clientProgress, facingMat, facingMatInv, false);
        return matsCache;
    }

    /// <summary>
    /// Advances the drive, feed and disc angles only while powered; the shaft reference is updated
    /// every call.
    /// </summary>
    private void AdvanceAnimAngle(float dt)
    {
        float inAngle = AngleRad;
        if (IsComplete && EffectiveSawSpeed() > 0f)
        {
            float raw = inAngle - animAnglePrev;
            // Wraps the raw delta into (-π, π] so crossing the angle seam does not spin the parts.
            if (raw > MathF.PI) raw -= 2 * MathF.PI;
            else if (raw < -MathF.PI) raw += 2 * MathF.PI;
            float mag = raw < 0 ? -raw : raw;
            // Predicted rotation for this frame from network speed, e.g. speed 1 over 0.7 s gives
            // 3.5 rad.
            float expected = NetworkSpeed * ShaftRadPerNetworkSpeedSecond * dt;
            float step = expected > MathF.PI ? expected : mag; // large frame jumps alias, fall back to the expected delta
            // The drive angle follows the signed shaft delta, while feed and disc use the unsigned
            // step.
            animAngle += raw;
            float period = 2f * MathF.PI * 50f; // wrap keeps matrix trig precise
            // Wrapping by 50 full turns keeps the float small without changing any trigonometric
            // result.
            if (animAngle >= period) animAngle -= period;
            else if (animAngle <= -period) animAngle += period;
            // Feed and disc only move forward.
            animAngleFwd += step;
            // A non-positive bound disables the feed wrap.
            float fBound = Config.SawmillFwdWrapBound;
            while (fBound > 0f && animAngleFwd >= fBound) animAngleFwd -= fBound;
            // The disc angle wraps at the same period as the drive angle.
            animAngleDisc += step;
            while (animAngleDisc >= period) animAngleDisc -= period;
        }
        // Updated even when idle, so powering back up does not count the idle rotation.
        animAnglePrev = inAngle;
    }

    /// <summary>
    /// North and East drive in the negative direction, South and West in the positive.
    /// </summary>
    private float FacingDriveSign() => Facing == BlockFacing.NORTH || Facing == BlockFacing.EAST ? -1f : 1f;

    /// <summary>
    /// Moves the client progress estimate forward from shaft rotation between server syncs.
    /// </summary>
    public void AdvanceClientFeed(float dt)
    {
        // client visual mirrors the server progress while sawing; holds its value otherwise
        if (!CanSaw()) { lastClientFeedAngle = AngleRad; clientFeedSeeded = true; return; }
        // Same conversion as the server tick, so the estimate tracks server progress.
        clientProgress += FeedAdvance(ref lastClientFeedAngle, ref clientFeedSeeded, dt);
        // Capped at 1; the server's reset after the pass arrives by sync.
        if (clientProgress > 1f) clientProgress = 1f;
    }

    // ----- input log slices -----

    public MultiTextureMeshRef LogMeshRef => logMeshRef;
    /// <summary>
    /// True once a log variant has built at least one group mesh.
    /// </summary>
    public bool HasLogMesh => logGroups != null;

    // number of working slices hidden at the current progress (slice 0 is never hidden)
    public int HiddenLogSliceCount
    {
        // E.g. 5 working slices (6 groups): progress 0.5 gives (0.5 - 0.1) / 0.8 = 0.5, hiding 2
        // slices.
        get
        {
            if (logGroups == null) return 0;
            // Group 0 is the remaining log, so the working slice count is one less than the group
            // count.
            int total = logGroups.Length - 1;
            if (total <= 0) return 0;
            // Maps the cutting window 0.1..0.9 onto 0..1; before 0.1 nothing is hidden, after 0.9
            // everything is.
            float window = (GameMath.Clamp(clientProgress, 0f, 1f) - CutStart) / (CutEnd - CutStart);
            int n = (int)(GameMath.Clamp(window, 0f, 1f) * total);
            return n > total ? total : n;
        }
    }

    /// <summary>
    /// Rule index of the log part, or -1.
    /// </summary>
    public int LogRuleIndex => LogRuleIndexValue;

    // Rebuilds the per-slice log meshes when the input log changes.
    public void UpdateLogMesh()
    {
        // Client only, and only when the shape has a log rule.
        if (capi == null || Block == null || Block.BlockId == 0 || LogRuleIndexValue < 0) return;
        ItemStack log = InputSlot.Itemstack;
        SawInput kind = InputSawKind;
        string wood = InputWoodSpecies;
        // The key combines the log block code with the input kind; anything unusable becomes
        // "none".
        string variant = log?.Block != null && kind != SawInput.None && wood != null
            ? log.Block.Code + "|" + kind
            : "none";
        // Same log as before: the existing meshes stay.
        if (variant == logMeshKey) return;

        DisposeLogMeshes();
        logMeshKey = variant;
        // With no usable log everything is disposed and nothing is built.
        if (variant == "none") return;

        int rotY = (int)(Block.Shape?.rotateY ?? 0);
        // Group meshes are cached across sawmills by variant and rotation.
        MeshData[] built = ObjectCacheUtil.GetOrCreate(capi,
            "iw-sawmill-log-" + variant + "-" + rotY,
            () => BuildLogGroupMeshes(capi, log.Block, kind, wood, rotY));
        // An empty build, such as a missing shape, means no log mesh.
        logGroups = built.Length == 0 ? null : built;
        // Uploads the first visible combination right away.
        SyncLogMesh();
    }

    // Re-uploads only when the hidden slice count changes.
    public void SyncLogMesh()
    {
        // Merges every group that should still be visible into one mesh and uploads it.
        if (capi == null || logGroups == null) return;
        int want = HiddenLogSliceCount;
        // -1 after a rebuild forces the first upload.
        if (want == logMeshHidden) return;

        MeshData combined = null;
        for (int g = 0; g < logGroups.Length; g++)
        {
            if (g > 0 && g <= want) continue; // culled
            MeshData gm = logGroups[g];
            if (gm == null || gm.VerticesCount == 0) continue;
            // The first group is cloned, so appending the others never changes the cached group
            // meshes.
            if (combined == null) combined = gm.Clone(); else combined.AddMeshData(gm);
        }
        // The previous upload is released before the new one replaces it.
        logMeshRef?.Dispose();
        logMeshRef = combined == null ? null : capi.Render.UploadMultiTextureMesh(combined);
        // Recorded even when nothing was uploaded, so an all-empty state is not retried every
        // frame.
        logMeshHidden = want;
    }

    // One mesh per log group, textured for the given log.
    private MeshData[] BuildLogGroupMeshes(ICoreClientAPI c, Block logBlock, SawInput kind, string wood, int rotY)
    {
        // No shape means no groups.
        Shape shape = Shape.TryGet(c, ShapeLoc);
        if (shape == null) return Array.Empty<MeshData>();

        var groupOf = new List<int>(); // flattened group id per element, depth-first
        // Section inputs keep the log_main_quad elements as group 0; other inputs keep the rest.
        FlattenLogGroups(shape.Elements, new List<string>(), groupOf, kind == SawInput.LogSection);
        int total = 0;
        // The highest slice number decides how many group meshes are built.
        for (int i = 0; i < groupOf.Count; i++) if (groupOf[i] > total) total = groupOf[i];

        // One texture source for all groups, taken from the actual log block, kind and species.
        LogTexSource varied = LogTexSource.ForLog(c, logBlock, kind, wood);

        var meshes = new MeshData[total + 1];
        // One full tesselation per group, with every element outside that group blanked; elements
        // with group -1 appear in none.
        for (int g = 0; g <= total; g++)
        {
            // Cloned per group because blanking mutates the elements.
            Shape working = shape.Clone();
            int idx = 0;
            BlankByFlatGroup(working.Elements, groupOf, ref idx, g);
            c.Tesselator.TesselateShape(InventoryClassName, working, out MeshData m,
                varied, new Vec3f(0, rotY, 0));
            meshes[g] = m;
        }
        return meshes;
    }

    /// <summary>
    /// Records one group per element in depth-first order; BlankByFlatGroup must walk the tree in
    /// exactly the same order.
    /// </summary>
    private static void FlattenLogGroups(ShapeElement[] els, List<string> chain, List<int> outGroups, bool wantQuad)
    {
        if (els == null) return;
        foreach (ShapeElement e in els)
        {
            // A null name counts as empty so the chain still lines up with the nesting depth.
            chain.Add(e.Name ?? "");
            outGroups.Add(LogGroupFor(chain, wantQuad));
            FlattenLogGroups(e.Children, chain, outGroups, wantQuad);
            // Pops the element's name after its children, keeping the chain equal to the path from
            // the root.
            chain.RemoveAt(chain.Count - 1);
        }
    }

    /// <summary>
    /// idx is shared through all recursion via ref, pairing each element with its flattened entry.
    /// </summary>
    private static void BlankByFlatGroup(ShapeElement[] els, List<int> groups, ref int idx, int keepGroup)
    {
        if (els == null) return;
        foreach (ShapeElement e in els)
        {
            if (groups[idx++] != keepGroup)
                e.FacesResolved = new ShapeElementFace[6]; // unresolved faces emit no quads
            BlankByFlatGroup(e.Children, groups, ref idx, keepGroup);
        }
    }

    /// <summary>
    /// Resetting logMeshHidden and logMeshKey makes the next UpdateLogMesh and SyncLogMesh rebuild
    /// and re-upload.
    /// </summary>
    private void DisposeLogMeshes()
    {
        logMeshRef?.Dispose();
        logMeshRef = null;
        logMeshHidden = -1;
        logGroups = null;
        logMeshKey = null;
    }

    /// <summary>
    /// Full code of the blade collectible, or "none"; part of the renderer key and the saw mesh
    /// cache key.
    /// </summary>
    private string BladeMetalKey() => bladeStack?.Collectible?.Code?.ToString() ?? "none";

    /// <summary>
    /// Tesselates only the parts keepPart accepts.
    /// </summary>
    private MeshData BuildMesh(ICoreClientAPI c, Func<int, bool> keepPart, ITexPositionSource tex, int rotY)
    {
        Shape shape = Shape.TryGet(c, ShapeLoc);
        if (shape == null) return null;
        var membership = new Dictionary<ShapeElement, int>();
        // Maps every element to its part rule index through its name path.
        ComputeMembership(shape.Elements, new List<string>(), membership);
        // Anything keepPart rejects is blanked.
        BlankElements(shape.Elements, el => !keepPart(membership[el]));
        // rotation is baked into the static mesh
        c.Tesselator.TesselateShape(InventoryClassName, shape, out MeshData mesh, tex, new Vec3f(0, rotY, 0));
        return mesh;
    }

    /// <summary>
    /// The chain holds element names from the root down to the current element, which
    /// SawmillParts.IndexFor uses to pick the rule.
    /// </summary>
    private static void ComputeMembership(ShapeElement[] els, List<string> chain, Dictionary<ShapeElement, int> outMap)
    {
        if (els == null) return;
        foreach (ShapeElement e in els)
        {
            chain.Add(e.Name ?? "");
            outMap[e] = SawmillParts.IndexFor(chain);
            ComputeMembership(e.Children, chain, outMap);
            chain.RemoveAt(chain.Count - 1);
        }
    }

    // Log group of an element: N for log_working_N, 0 for the remaining log of the wanted variant, -1 otherwise.
    private static int LogGroupFor(IReadOnlyList<string> chain, bool wantQuad)
    {
        // Elements outside the log part belong to no group.
        if (SawmillParts.Rules[SawmillParts.IndexFor(chain)].Kind != SawmillPartKind.Log) return -1;
        // Searched from the innermost name outward, so the nearest log_working_N ancestor wins.
        for (int i = chain.Count - 1; i >= 0; i--)
        {
            Match match = WorkingSliceRe.Match(chain[i]);
            // The slice number from the name, e.g. log_working_3 gives group 3.
            if (match.Success) return int.Parse(match.Groups[1].Value);
        }
        // The remaining log counts as group 0 only when its log_main_quad membership matches the
        // wanted variant.
        if (ChainHasName(chain, "log_main_quad") != wantQuad) return -1;
        return 0;
    }

    /// <summary>
    /// Prefix match on any name in the chain, ordinal and case-sensitive.
    /// </summary>
    private static bool ChainHasName(IReadOnlyList<string> chain, string prefix)
    {
        for (int i = 0; i < chain.Count; i++)
        {
            if (chain[i].StartsWith(prefix, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    // Walk the element tree, blanking every element for which blank() holds.
    private static void BlankElements(ShapeElement[] els, Func<ShapeElement, bool> blank)
    {
        // Recurses into children whether or not the parent was blanked.
        if (els == null) return;
        foreach (ShapeElement e in els)
        {
            // Six null faces make the tesselator emit no geometry for this element.
            if (blank(e)) e.FacesResolved = new ShapeElementFace[6];
            BlankElements(e.Children, blank);
        }
    }

    // ----- interaction help refresh -----

    private string HelpSignature()
        => $"{hasSash}{hasCrankshaft}{hasLevers}{hasCarriage}{bladeStack != null}{InputEmpty}{LogRecoverable}";

    /// <summary>
    /// Redraws only the cell the local player is looking at, and only if it belongs to this
    /// footprint.
    /// </summary>
    private void RefreshInteractionHelpOnChange()
    {
        if (capi == null || Block == null || Block.BlockId == 0) return;
        string sig = HelpSignature();
        if (sig == lastHelpSig) return;
        lastHelpSig = sig;
        BlockSelection sel = capi.World.Player?.CurrentBlockSelection;
        // Any footprint cell counts, keystone included.
        if (sel != null && IsFootprintCell(sel.Position))
        {
            capi.World.BlockAccessor.MarkBlockDirty(sel.Position);
        }
    }

    /// <summary>
    /// Releases client resources and the config subscription; ghosts are not touched.
    /// </summary>
    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();
        if (capi != null && modSystem != null) modSystem.ClientConfigApplied -= OnClientConfigApplied;
        DisposeRenderer();
        DisposeLogMeshes();
        DisposeSound();
    }

    /// <summary>
    /// Same client cleanup as unloading; ghost removal is done by RemoveFootprintGhosts.
    /// </summary>
    public override void OnBlockRemoved()
    {
        base.OnBlockRemoved();
        if (capi != null && modSystem != null) modSystem.ClientConfigApplied -= OnClientConfigApplied;
        DisposeRenderer();
        DisposeLogMeshes();
        DisposeSound();
    }

    // ----- sawing -----

    public bool CanSaw() => IsMechanismTurning() && BlockEntitySawhorse.SawProductResolves(Api.World, InputSlot.Itemstack, sawMode);

    // progress gained from the shaft rotation since the last call
    private float FeedAdvance(ref float lastAngle, ref bool seeded, float dt)
    {
        // Turns shaft rotation since the last call into a progress fraction of one pass.
        float angle = AngleRad;
        if (!seeded)
        {
            lastAngle = angle;
            seeded = true;
            return 0f;
        }
        float raw = angle - lastAngle;
        // Wraps the delta into (-π, π] across the angle seam.
        if (raw > MathF.PI) raw -= 2 * MathF.PI;
        else if (raw < -MathF.PI) raw += 2 * MathF.PI;
        lastAngle = angle;
        float mag = raw < 0f ? -raw : raw;
        float expected = NetworkSpeed * ShaftRadPerNetworkSpeedSecond * dt;
        // Uses the predicted rotation when it exceeds π, where the measured delta would alias.
        float step = expected > MathF.PI ? expected : mag;
        float bound = Config.SawmillFwdWrapBound;
        // A zero, negative or NaN bound gives no progress instead of dividing by it.
        if (!(bound > 0f)) return 0f;
        // E.g. a step of 0.5 rad with a bound of 20 adds 0.025 progress.
        return step / bound;
    }

    /// <summary>
    /// Server-side sawing: advances progress, syncs at milestones, and completes the pass at 1.
    /// </summary>
    private void OnSawmillTick(float dt)
    {
        if (Api.Side != EnumAppSide.Server) return;
        if (!CanSaw())
        {
            // While idle the reference follows the shaft, so restarting adds no progress for idle
            // rotation.
            lastFeedAngle = AngleRad;
            feedSeeded = true;
            return;
        }
        float before = sawmillProgress;
        bool wasRecoverable = LogRecoverable;
        sawmillProgress += FeedAdvance(ref lastFeedAngle, ref feedSeeded, dt);
        // The first progress after zero triggers a full sync.
        if (before <= 0f && sawmillProgress > 0f) MarkDirty(true);
        if (sawmillProgress >= 1f)
        {
            // Capped at exactly 1 before the pass completes.
            sawmillProgress = 1f;
            MarkDirty(true);
            CompletePass();
            return;
        }
        // Other changes sync lightly only when progress crosses a 5% bucket, e.g. 0.04 to 0.06, or
        // recoverability flips.
        if ((int)(before * 20f) != (int)(sawmillProgress * 20f) || wasRecoverable != LogRecoverable)
        {
            MarkDirty(false);
        }
    }

    /// <summary>
    /// Ejects products and sawdust, clears the log, resets progress, then wears the blade.
    /// </summary>
    private void CompletePass()
    {
        (ItemStack Template, int Total)? batch = GetPassBatch();
        // No resolvable product: progress resets and the log stays.
        if (!batch.HasValue)
        {
            sawmillProgress = 0f;
            MarkDirty(true);
            return;
        }
        EjectBatch(batch.Value.Template, batch.Value.Total);
        DropSawdust();
        // The log is consumed only after a successful batch.
        InputSlot.Itemstack = null;
        InputSlot.MarkDirty();
        sawmillProgress = 0f;
        MarkDirty(true);
        // Wear comes last, so a blade that breaks still finishes this pass.
        DamageBladeKit();
    }

    /// <summary>
    /// Wear per pass is the multiplier rounded, at least 1: 0.4 gives 1, 1.6 gives 2.
    /// </summary>
    private void DamageBladeKit()
    {
        if (bladeStack == null) return;
        float wear = Config.SawmillBladeWearMultiplier;
        // Zero or negative wear disables blade damage.
        if (wear <= 0f) return;
        // Items without real durability never wear.
        if (bladeStack.Collectible.GetMaxDurability(bladeStack) <= 1) return;
        int damage = (int)Math.Round(wear);
        if (damage < 1) damage = 1;
        int remaining = bladeStack.Collectible.GetRemainingDurability(bladeStack) - damage;
        // A blade with durability left stays; a light sync is enough.
        if (remaining > 0)
        {
            bladeStack.Collectible.SetDurability(bladeStack, remaining);
            MarkDirty(false);
            return;
        }
        // A worn-out blade disappears with the tool-break sound, and progress resets.
        bladeStack = null;
        sawmillProgress = 0f;
        Api.World.PlaySoundAt(new AssetLocation("game:sounds/effect/toolbreak"), Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, true, 32f, 1f);
        UpdateRenderer();
        MarkDirty(true);
    }

    /// <summary>
    /// The sawdust item is looked up in another mod's domain; if it is missing, nothing drops.
    /// </summary>
    private void DropSawdust()
    {
        Item sawdust = Api.World.GetItem(new AssetLocation("wearandtear", "sawdust"));
        if (sawdust == null || sawdust.IsMissing) return;
        EjectBatch(new ItemStack(sawdust), SawdustPerLog);
    }

    // Products eject behind the machine, split into the configured number of drops.
    private void EjectBatch(ItemStack template, int total)
    {
        // Nothing to eject for zero or negative counts.
        if (total <= 0) return;
        int maxStack = template.Collectible.MaxStackSize;

        // Products leave on the side opposite the facing.
        Vec3i exitNormal = Facing.Opposite.Normali;
        int maxCoord = 0;
        // The deepest -Z in the footprint is 1, so drops land 2 blocks from the keystone centre.
        foreach (Vec3i l in FootprintLocal) if (-l.Z > maxCoord) maxCoord = -l.Z;
        double dist = maxCoord + 1;
        double ox = Pos.X + 0.5 + exitNormal.X * dist, oy = Pos.Y + 0.4, oz = Pos.Z + 0.5 + exitNormal.Z * dist;
        // spread drops sideways, perpendicular to the exit direction
        double nudgeX = exitNormal.Z != 0 ? 1 : 0, nudgeZ = exitNormal.X != 0 ? 1 : 0;

        // Blocks (beams) and items (planks) use separate drop-count settings.
        int count = template.Class == EnumItemClass.Block ? Config.SawmillBeamDropCountEffective : Config.SawmillPlankDropCountEffective;
        // DropDistribution.SplitEvenly gives one size entry per drop point.
        int[] sizes = DropDistribution.SplitEvenly(total, count);
        Random rand = Api.World.Rand;
        for (int b = 0; b < sizes.Length; b++)
        {
            // Drop points are spaced sideways around the exit: with 3 drops the offsets are
            // -0.167, 0 and +0.167.
            double along = sizes.Length > 1 ? ((b + 0.5) / sizes.Length - 0.5) * 0.5 : 0;
            // A small random jitter of up to ±0.05 in X and Z.
            double jx = (rand.NextDouble() * 2 - 1) * 0.05, jz = (rand.NextDouble() * 2 - 1) * 0.05;
            Vec3d spawnPos = new Vec3d(ox + nudgeX * along + jx, oy, oz + nudgeZ * along + jz);
            // A gentle push along the exit direction.
            Vec3d linearVelocity = new Vec3d(exitNormal.X * 0.02, 0, exitNormal.Z * 0.02);
            int left = sizes[b];
            // Each drop point is split into stacks of at most the max stack size, e.g. 70 planks
            // with 64 per stack spawn as 64 and 6.
            while (left > 0)
            {
                int n = left < maxStack ? left : maxStack;
                ItemStack stack = template.Clone();
                stack.StackSize = n;
                Api.World.SpawnItemEntity(stack, spawnPos, linearVelocity);
                left -= n;
            }
        }
    }
}
