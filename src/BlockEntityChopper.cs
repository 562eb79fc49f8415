/*
 * Runs a power-driven multiblock log chopper. The master block entity stores the installed drive,
 * arm, chopping-block bed and head, plus a one-slot input inventory, and stamps ghost blocks over
 * a 23-cell footprint that is rotated to the block's facing. On the server, a 25 ms tick advances
 * an animation angle from the mechanical network's shaft angle. Each forward crossing of the
 * strike-bottom phase adds split progress, and a finished log ejects its batch out of the back and
 * wears the head; the angle is also sent to nearby clients at most once per second. On the client,
 * the same angle advances every frame and is slowly pulled toward that anchor, feeding
 * ChopperRenderer's part matrices, the sound and chip timing, and a deferred log-vanish so the log
 * disappears on the visible strike. Per-cell collision boxes are authored in one frame and rotated
 * into a table cached per facing.
 */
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

namespace ImmersiveWoodworking;

public class BlockEntityChopper : BlockEntity, ITexPositionSource
{
    /// <summary>
    /// Arm lift (from ChopperAnim.ArmLift) at or above this counts as the head being clear of the
    /// bed, which gates loading a log by hand or by auto-push.
    /// </summary>
    private const float HeadClearLiftThreshold = 0.5f;

    /// <summary>
    /// One particle template shared by every chopper. Color, velocity and position are overwritten
    /// before each spawn, so any new spawn path must set all of them too.
    /// </summary>
    private static readonly SimpleParticleProperties ChipBurst = new SimpleParticleProperties(
        6f, 12f, ColorUtil.ToRgba(255, 150, 110, 75),
        new Vec3d(), new Vec3d(), new Vec3f(), new Vec3f(),
        ParticleLife.Seconds(ChipSeconds), 1f, 0.15f, 0.4f, EnumParticleModel.Quad)
    {
        WithTerrainCollision = true,
        WindAffected = true,
        WindAffectednes = 0.3f
    };

    /// <summary>
    /// Chip velocity per axis is MinVel plus a random part of AddVel: sideways from -0.5 to 0.5,
    /// upward from 0.15 to 0.5.
    /// </summary>
    private static readonly float[] ChipMinVel = { -0.5f, 0.15f, -0.5f };
    private static readonly float[] ChipAddVel = { 1.0f, 0.35f, 1.0f };

    // Server-anchored continuous cycle angle (display/chop cadence only).
    private float prevServerStrikePh, serverAnimAngle, serverAnimAnglePrev;
    private bool serverStrikeSeeded;
    // At most one anchor packet per second.
    private long lastAnimSyncMs;
    /// <summary>
    /// Minimum gap between two anchor packets, measured on the world's elapsed-millisecond clock.
    /// </summary>
    private const long AnimSyncIntervalMs = 1000;
    /// <summary>
    /// Converts network speed into expected shaft travel. For example, speed 1 over a 25 ms tick
    /// gives 1 * 5 * 0.025 = 0.125 rad.
    /// </summary>
    private const float ShaftRadPerNetworkSpeedSecond = 5f;
    /// <summary>
    /// Wrap period for animAngleDisc. It is also the divisor that turns an angle step into a
    /// fraction of one arm cycle for phase-crossing tests.
    /// </summary>
    private const float AnimDiscPeriod = 301.5929f;

    /// <summary>
    /// Lazily built center of the master cell, used as the origin for the anchor-packet audience
    /// search.
    /// </summary>
    private Vec3d anchorAudienceCache;
    private Vec3d anchorAudience => anchorAudienceCache ??= new Vec3d(Pos.X + 0.5, Pos.InternalY + 0.5, Pos.Z + 0.5);

    /// <summary>
    /// Packet id shared by SendAnimAnchor and OnReceivedServerPacket; both sides must use the same
    /// value.
    /// </summary>
    const int AnimAnchorPacketId = 2221;
    /// <summary>
    /// Audience range for anchor packets, used both horizontally and vertically.
    /// </summary>
    const float AnimAnchorRange = 64f;

    /// <summary>
    /// Set once Initialize has read Facing from the block variant.
    /// </summary>
    internal volatile bool FacingResolved;

    private bool hasDrive;
    private bool hasArm;
    private ItemStack headStack;
    /// <summary>
    /// Split progress of the current log. Each strike adds Config.ChopperSplitPerStrike, and it
    /// returns to 0 when the log completes, is taken or discarded, or the head breaks.
    /// </summary>
    private float chopProgress;
    /// <summary>
    /// Count of finished logs. Clients compare synced values of it to detect that a log was chopped
    /// while they were not watching the slot.
    /// </summary>
    private int chopsCompleted;

    private const float ChipSeconds = 1.7f;
    /// <summary>
    /// Shifts the chip contact point 0.35 blocks below the head part's pivot, toward where the
    /// blade meets the log.
    /// </summary>
    private const double ChipContactYBias = -0.35;
    private const double ChipSpawnJitter = 0.06;
    private const int ToothCount = 16;
    private const float LoopRange = 24f;
    private const float LoopFadeSeconds = 0.4f;
    private const float FxRange = 16f;
    private const float AmbientVolume = 0.168f;
    private const float GearHitVolume = 1f;
    private const float GearHitPitchJitter = 0.06f;
    private const float ArmFallVolume = 0.7f;
    private const float ArmFallPitchJitter = 0.2f;
    private const float AxeHitVolume = 0.32f;
    private const float AxeHitPitchJitter = 0.06f;
    private const float ChopWoodVolume = 1.15f;
    private const float ChopWoodPitchJitter = 0.08f;

    /// <summary>
    /// Arm-cycle phase from the previous frame. Release and strike sounds fire when the sweep from
    /// here crosses their boundaries.
    /// </summary>
    private float prevArmPh;
    private bool armTracking;
    /// <summary>
    /// Phase advanced since the last tooth clack during the arm's rise; it is reset outside the
    /// rise.
    /// </summary>
    private float toothAccum;
    private bool toothSeeded;

    /// <summary>
    /// Collision and selection table for the current facing. It is rebuilt whenever Facing changes
    /// and replaced as a whole object, so readers never see keys and boxes from different facings.
    /// </summary>
    private volatile CellBoxTable cellBoxes;

    public const string InventoryClassName = "chopper";

    private ITexPositionSource blockTexSource;
    private ChopperRenderer renderer;
    private string rendererKey;
    /// <summary>
    /// Per-rule bounding-box centers of the mover meshes in rotated block space. A null entry means
    /// the rule is not a visible mover.
    /// </summary>
    private float[][] partPivots;
    /// <summary>
    /// The same pivots rotated back by facingMatInv into the unrotated shape space, which is what
    /// ChopperAnim.BuildMatricesFacing receives.
    /// </summary>
    private float[][] partPivotsNative;
    /// <summary>
    /// Rotation about the block center for the shape's rotateY; both matrices are null when there
    /// is no rotation.
    /// </summary>
    private float[] facingMat;
    private float[] facingMatInv;

    /// <summary>
    /// Client animation angle, wrapped to [0, ChopperCycleRevs*2π) and nudged toward the server
    /// estimate. It drives the arm, head and phase-based effects.
    /// </summary>
    private float animAngle;
    /// <summary>
    /// Unsigned angle accumulated without server correction and wrapped at AnimDiscPeriod.
    /// </summary>
    private float animAngleDisc;
    /// <summary>
    /// Signed shaft travel kept inside (-2π, 2π). It keeps the rotation direction, which
    /// FacingDriveSign flips for some facings.
    /// </summary>
    private float animAngleSigned;
    private float animAnglePrev;
    /// <summary>
    /// This frame's change in animAngle, including the convergence correction; UpdateCutEffects
    /// uses it to test phase crossings.
    /// </summary>
    private float frameAnimAdvance;
    /// <summary>
    /// Last anchor angle received from the server, or read from the synced tree.
    /// </summary>
    private float lastSyncedServerAnim;
    /// <summary>
    /// Client copy of the server angle, advanced by the local step each frame so it stays
    /// comparable with animAngle between packets.
    /// </summary>
    private float serverAnimEst;
    private bool serverAnimEstSeeded;
    /// <summary>
    /// The first anchor snaps animAngle to the server value; after that, anchors only move the
    /// estimate.
    /// </summary>
    private bool animAngleSeeded;
    /// <summary>
    /// Set after the first frame records the shaft angle, so the first measured step is zero rather
    /// than the full shaft angle.
    /// </summary>
    private bool animAnglePrimed;
    /// <summary>
    /// Fraction of the shortest-arc gap closed per frame. For example, with the estimate 1.0 rad
    /// ahead, animAngle gains an extra 0.05 rad.
    /// </summary>
    private const float AnimConvergeRate = 0.05f;

    /// <summary>
    /// Set when a synced update showed a completed chop whose split the client had not played. The
    /// log mesh stays on screen until the next visible strike or until the mechanism stops.
    /// </summary>
    private bool pendingChopVanish;
    private ItemStack pendingChopLog;
    /// <summary>
    /// Set when the client played the split effects at a strike, so the later sync of the same
    /// completion does not play them a second time.
    /// </summary>
    private bool clientSplitFiredThisLog;

    private MultiTextureMeshRef logMeshRef;
    private MultiTextureMeshRef bedMeshRef;
    private string workpieceKey;

    /// <summary>
    /// Last matrices returned by GetPartMatrices, together with the inputs they were built from.
    /// Unchanged inputs return this array without rebuilding.
    /// </summary>
    private float[][] matsCache;
    private float[][] matsCachePivots;
    private float matsCacheAngle;
    private float matsCacheAngleSigned;
    private float matsCacheAngleDisc;
    private float matsCacheWorkScale = 1f;
    private ChopperAnimState animState;

    /// <summary>
    /// State string for the interaction help. A change in it re-dirties the looked-at footprint
    /// cell so the help text refreshes.
    /// </summary>
    private string lastHelpSig;
    /// <summary>
    /// -1 means no chop count has been seen yet, so the first synced value is taken as a baseline
    /// and not as a chop.
    /// </summary>
    private int lastSeenChops = -1;

    private readonly LoopSound ambientLoop = new LoopSound(SndAmbient, AmbientVolume, LoopRange, LoopFadeSeconds);
    private readonly InventoryChopper inventory = new InventoryChopper(null, null);

    public BlockFacing Facing { get; protected set; } = BlockFacing.NORTH;

    /// <summary>
    /// Rule indices looked up by id or flag. Each is -1 when no rule matches, and every use below
    /// bounds-checks against that.
    /// </summary>
    private static readonly int ArmPartIndex = Array.FindIndex(ChopperParts.Rules, r => r.Id == "arm");
    private static readonly int HeadPartIndex = Array.FindIndex(ChopperParts.Rules, r => r.IsHead);

    private static readonly AssetLocation SndAmbient = Fx("ambient");
    private static readonly AssetLocation[] SndGearHit = { Fx("gear-hit1"), Fx("gear-hit2"), Fx("gear-hit3") };
    private static readonly AssetLocation[] SndArmFall = { Fx("arm-fall1") };
    private static readonly AssetLocation[] SndAxeHit = { Fx("dropmaul-axehit1"), Fx("dropmaul-axehit2"), Fx("dropmaul-axehit3") };
    private static readonly AssetLocation[] SndChopWood = { ChopWood("choppingwood1"), ChopWood("choppingwood2"), ChopWood("choppingwood3"), ChopWood("choppingwood4") };

    private static readonly int GearPartIndex = Array.FindIndex(ChopperParts.Rules, r => r.Id == "gearActive");
    private static readonly int LevelerPartIndex = Array.FindIndex(ChopperParts.Rules, r => r.Id == "levelerL");

    /// <summary>
    /// Cell offsets from the master in the authored frame (x, layer y, z). Index 0 is the master
    /// itself, which is why the ghost loops start at 1. GetCells rotates each offset into world
    /// space.
    /// </summary>
    internal static readonly Vec3i[] FootprintLocal =
    {
        new Vec3i(0, 0, 0), new Vec3i(-1, 0, 1), new Vec3i(-1, 0, 0), new Vec3i(1, 0, 0), new Vec3i(1, 0, -1),
        new Vec3i(-1, 1, 1), new Vec3i(-1, 1, 0), new Vec3i(0, 1, 0), new Vec3i(1, 1, 0), new Vec3i(1, 1, -1),
        new Vec3i(-1, 2, 1), new Vec3i(-1, 2, 0), new Vec3i(0, 2, 0), new Vec3i(1, 2, 0), new Vec3i(1, 2, -1),
        new Vec3i(-1, 3, 1), new Vec3i(1, 3, 1), new Vec3i(-1, 3, 0), new Vec3i(0, 3, 0), new Vec3i(1, 3, 0),
        new Vec3i(-1, 3, -1), new Vec3i(0, 3, -1), new Vec3i(1, 3, -1)
    };

    /// <summary>
    /// The drive cell. Its ghost is the facing-specific power ghost, and its block entity carries
    /// the mechanical behavior that supplies speed and angle.
    /// </summary>
    internal static readonly Vec3i InputCellLocal = new Vec3i(-1, 3, -1);
    internal static readonly int InputCellIndex = IndexOfLocal(InputCellLocal);

    /// <summary>
    /// Hand-made boxes per footprint cell in the authored frame, in cell-local 0..1 units. Cells
    /// not listed here get a full cube.
    /// </summary>
    private static readonly (Vec3i Local, Cuboidf[] Boxes)[] CollisionOverrides =
    {
        (new Vec3i(0, 0, 0), new[]
        {
            new Cuboidf(0.188f, 0.625f, 0.188f, 0.75f, 1f, 0.812f),
            new Cuboidf(0.938f, 0f, 0f, 1f, 1f, 1f),
            new Cuboidf(0f, 0.75f, 0.375f, 0.062f, 1f, 0.562f),
            new Cuboidf(0f, 0f, 0.125f, 1f, 1f, 0.875f)
        }),
        (new Vec3i(-1, 0, 1), new[] { new Cuboidf(0.25f, 0f, 0f, 1f, 1f, 0.125f) }),
        (new Vec3i(-1, 0, 0), new[] { new Cuboidf(0.25f, 0f, 0f, 1f, 1f, 1f) }),
        (new Vec3i(1, 0, 0), new[] { new Cuboidf(0f, 0f, 0f, 0.75f, 1f, 1f) }),
        (new Vec3i(1, 0, -1), new[] { new Cuboidf(0.312f, 0f, 0.875f, 0.75f, 1f, 1f) }),
        (new Vec3i(-1, 1, 1), new[] { new Cuboidf(0.25f, 0f, 0f, 0.625f, 1f, 0.125f) }),
        (new Vec3i(-1, 1, 0), new[]
        {
            new Cuboidf(0.25f, 0f, 0f, 0.625f, 1f, 0.25f),
            new Cuboidf(0.812f, 0f, 0.312f, 1f, 1f, 0.75f),
            new Cuboidf(0.25f, 0f, 0.812f, 0.625f, 1f, 1f)
        }),
        (new Vec3i(0, 1, 0), new[] { new Cuboidf(0f, 0f, 0.125f, 1f, 1f, 0.875f) }),
        (new Vec3i(1, 1, 0), new[]
        {
            new Cuboidf(0.312f, 0f, 0.75f, 0.688f, 1f, 1f),
            new Cuboidf(0.312f, 0f, 0f, 0.688f, 1f, 0.188f),
            new Cuboidf(0f, 0f, 0.312f, 0.125f, 1f, 0.75f)
        }),
        (new Vec3i(1, 1, -1), new[] { new Cuboidf(0.312f, 0f, 0.875f, 0.688f, 1f, 1f) }),
        (new Vec3i(-1, 2, 1), new[] { new Cuboidf(0.25f, 0f, 0f, 0.688f, 1f, 0.125f) }),
        (new Vec3i(-1, 2, 0), new[]
        {
            new Cuboidf(0.25f, 0f, 0f, 1f, 1f, 0.5f),
            new Cuboidf(0.25f, 0f, 0.562f, 1f, 1f, 1f)
        }),
        (new Vec3i(0, 2, 0), new[]
        {
            new Cuboidf(0f, 0f, 0.062f, 1f, 1f, 0.438f),
            new Cuboidf(0f, 0f, 0.562f, 1f, 1f, 0.938f),
            new Cuboidf(0.312f, 0f, 0.438f, 0.625f, 1f, 0.625f)
        }),
        (new Vec3i(1, 2, 0), new[]
        {
            new Cuboidf(0f, 0f, 0f, 0.75f, 1f, 0.5f),
            new Cuboidf(0f, 0f, 0.562f, 0.75f, 1f, 1f)
        }),
        (new Vec3i(1, 2, -1), new[] { new Cuboidf(0.312f, 0f, 0.875f, 0.75f, 1f, 1f) }),
        (new Vec3i(-1, 3, 1), new[] { new Cuboidf(0.25f, 0f, 0f, 1f, 0.938f, 0.125f) }),
        (new Vec3i(1, 3, 1), new[] { new Cuboidf(0f, 0f, 0f, 0.75f, 0.938f, 0.125f) }),
        (new Vec3i(-1, 3, 0), new[] { new Cuboidf(0.25f, 0f, 0f, 1f, 0.938f, 1f) }),
        (new Vec3i(0, 3, 0), new[] { new Cuboidf(0f, 0f, 0f, 1f, 0.938f, 1f) }),
        (new Vec3i(1, 3, 0), new[] { new Cuboidf(0f, 0f, 0f, 0.75f, 0.938f, 1f) }),
        (new Vec3i(-1, 3, -1), new[] { new Cuboidf(0f, 0f, 0.125f, 1f, 0.938f, 1f) }),
        (new Vec3i(0, 3, -1), new[] { new Cuboidf(0f, 0.125f, 0.562f, 1f, 0.875f, 1f) }),
        (new Vec3i(1, 3, -1), new[] { new Cuboidf(0f, 0f, 0.875f, 0.75f, 0.938f, 1f) })
    };

    /// <summary>
    /// Parts checked by path by the generic install path. The bed and head are handled separately.
    /// </summary>
    private static readonly string[] MandatoryParts = { "chopperdrive", "chopperarm" };
    private static readonly AssetLocation ShapeLoc = new AssetLocation("immersivewoodworking", "shapes/block/chopper/chopper.json");

    /// <summary>
    /// A strike only counts when the chopper is fully assembled, the input is choppable, and the
    /// network is turning at or above the minimum torque.
    /// </summary>
    public bool CanChop() => IsComplete && IsValidInput(InputSlot.Itemstack) && EffectiveChopSpeed() > 0f;

    /// <summary>
    /// A stopped mechanism counts as clear. The server reads its own tick angle and the client
    /// reads its frame angle, so the two can briefly disagree near the threshold.
    /// </summary>
    public bool HeadClearOfBed()
    {
        if (!IsMechanismTurning()) return true;
        float angle = Api.Side == EnumAppSide.Server ? serverAnimAngle : animAngle;
        return ChopperAnim.ArmLift(angle * Config.ChopperWorkScale) >= HeadClearLiftThreshold;
    }

    /// <summary>
    /// Sends the current server angle as 4 raw float bytes to each player within AnimAnchorRange of
    /// the master cell. It does nothing when no one is near.
    /// </summary>
    private void SendAnimAnchor()
    {
        if (Api is not ICoreServerAPI sapi) return;
        var players = sapi.World.GetPlayersAround(anchorAudience, AnimAnchorRange, AnimAnchorRange);
        if (players.Length == 0) return;
        byte[] data = BitConverter.GetBytes(serverAnimAngle);
        foreach (var p in players)
            if (p is IServerPlayer sp) sapi.Network.SendBlockEntityPacket(sp, Pos, AnimAnchorPacketId, data);
    }

    /// <summary>
    /// Anchor packets under 4 bytes are ignored. A valid one resets the client's server estimate,
    /// and any other packet id goes to the base handler.
    /// </summary>
    public override void OnReceivedServerPacket(int packetid, byte[] data)
    {
        if (packetid == AnimAnchorPacketId)
        {
            if (capi == null || data == null || data.Length < 4) return;
            lastSyncedServerAnim = BitConverter.ToSingle(data, 0);
            AnchorAnimToServer();
            return;
        }
        base.OnReceivedServerPacket(packetid, data);
    }

    /// <summary>
    /// The server side of the cycle. It tracks shaft movement into serverAnimAngle, sends anchors,
    /// and adds progress once per forward crossing of the strike-bottom phase.
    /// </summary>
    private void OnChopperTick(float dt)
    {
        if (Api.Side != EnumAppSide.Server) return;
        // Clearing the seed means the next running tick only re-records angles. The time spent
        // stopped never counts as one large step.
        if (!IsComplete || EffectiveChopSpeed() <= 0f) { serverStrikeSeeded = false; return; }

        float curAngle = AngleRad;
        if (!serverStrikeSeeded)
        {
            serverAnimAnglePrev = curAngle;
            prevServerStrikePh = ChopperAnim.ArmCyclePhase(serverAnimAngle * Config.ChopperWorkScale);
            serverStrikeSeeded = true;
            return;
        }

        // Wraps the shaft delta into [-π, π] so a crossing past 2π reads as a small step. Only its
        // magnitude is used, so the arm runs forward in either drive direction.
        float diffS = curAngle - serverAnimAnglePrev;
        serverAnimAnglePrev = curAngle;
        if (diffS > MathF.PI) diffS -= 2f * MathF.PI;
        else if (diffS < -MathF.PI) diffS += 2f * MathF.PI;
        float diffSmag = diffS < 0f ? -diffS : diffS;

        float shaftDphS = NetworkSpeed * ShaftRadPerNetworkSpeedSecond * dt;
        // Above π per tick the measured delta would alias, so the speed-based estimate is used
        // instead. At normal speeds the measured shaft movement wins.
        float animDphS = shaftDphS > MathF.PI ? shaftDphS : diffSmag;
        serverAnimAngle += animDphS;
        float cycleBound = Config.ChopperCycleRevs * 2f * MathF.PI;
        serverAnimAngle = WrapPos(serverAnimAngle, cycleBound);

        long nowMsSync = Api.World.ElapsedMilliseconds;
        if (nowMsSync - lastAnimSyncMs >= AnimSyncIntervalMs)
        {
            lastAnimSyncMs = nowMsSync;
            SendAnimAnchor();
        }

        // Crossing-based fire: edge-triggered per blade strike.
        float stPh = ChopperAnim.ArmCyclePhase(serverAnimAngle * Config.ChopperWorkScale);
        float stPrev = prevServerStrikePh; prevServerStrikePh = stPh;
        // Turns the angle step into a fraction of one arm cycle for the crossing test. A zero step
        // cannot cross anything.
        float dphScaled = animDphS * Config.ChopperWorkScale / AnimDiscPeriod;
        if (dphScaled <= 0f) return;
        float t2 = ChopperAnim.ArmRiseFrac + ChopperAnim.ArmDropFrac;  // strike-bottom
        if (!CrossedForward(stPrev, dphScaled, t2)) return;

        if (!CanChop()) return;
        chopProgress += Config.ChopperSplitPerStrike;
        // Half a strike of tolerance means float sums just under 1 still finish. For example, with
        // a split of 0.3, progress 0.3, 0.6, 0.9 reaches the 0.85 threshold on the third strike.
        if (chopProgress >= 1f - Config.ChopperSplitPerStrike * 0.5f)
        {
            chopProgress = 1f;
            // A full sync is sent first so clients see chopProgress at 1 before CompletePass
            // clears the slot and resets the progress.
            MarkDirty(true);
            CompletePass();
        }
        else
        {
            MarkDirty(false);
        }
    }

    /// <summary>
    /// Output stack and parcel count for the current input, using the chopping block's rules with
    /// the chopper's drop amounts. Null means nothing can be produced.
    /// </summary>
    internal (ItemStack Template, int DropCount)? GetChopBatch() =>
        BlockEntityChoppingBlock.GetChopResult(Api.World, InputSlot.Itemstack, Config, DropAmounts.Chopper(Config));

    /// <summary>
    /// Without a result the log stays and only progress resets. Otherwise the batch is ejected, the
    /// input is cleared, the chop count is incremented (clients key on it), and then the head takes
    /// wear.
    /// </summary>
    private void CompletePass()
    {
        var chop = GetChopBatch();
        if (chop == null) { chopProgress = 0f; MarkDirty(true); return; }
        EjectBatch(chop.Value.Template, chop.Value.DropCount);
        InputSlot.Itemstack = null;
        InputSlot.MarkDirty();
        chopProgress = 0f;
        chopsCompleted++;
        MarkDirty(true);
        DamageHead();
    }

    /// <summary>
    /// Wear per pass is the multiplier rounded, with a minimum of 1: 1.4 gives 1 and 0.3 also gives
    /// 1. A zero or negative multiplier, or a head with max durability of 1 or less, never wears.
    /// </summary>
    private void DamageHead()
    {
        if (headStack == null) return;
        float wear = Config.ChopperHeadWearMultiplier;
        if (wear <= 0f) return;
        if (headStack.Collectible.GetMaxDurability(headStack) <= 1) return;
        int step = (int)Math.Round(wear);
        if (step < 1) step = 1;
        int next = headStack.Collectible.GetRemainingDurability(headStack) - step;
        if (next > 0)
        {
            headStack.Collectible.SetDurability(headStack, next);
            MarkDirty(false);
            return;
        }
        // Wear that reaches zero removes the head. The toolbreak sound plays, progress resets, and
        // the renderer rebuilds without the blade.
        headStack = null;
        chopProgress = 0f;
        Api.World.PlaySoundAt(new AssetLocation("game:sounds/effect/toolbreak"), Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, true, 32f);
        MarkDirty(true);
        UpdateRenderer();
    }

    // Spit the finished batch at the back, ~0.7 blocks out so items clear the footprint.
    private void EjectBatch(ItemStack template, int dropCount)
    {
        // Returns early on an empty template, so no items spawn for a zero-size result.
        int total = template.StackSize;
        if (total <= 0) return;
        int maxStack = template.Collectible.MaxStackSize;

        Vec3i backDir = Facing.Opposite.Normali;

        double backX = Pos.X + 0.5 + backDir.X * 0.7;
        double backY = Pos.Y + 0.8;
        double backZ = Pos.Z + 0.5 + backDir.Z * 0.7;

        // Unit axis along the back face.
        double sideX = backDir.Z != 0 ? 1.0 : 0.0;
        double sideZ = backDir.X != 0 ? 1.0 : 0.0;

        // A drop count below 1 is treated as one parcel.
        int[] parcels = DropDistribution.SplitEvenly(total, dropCount < 1 ? 1 : dropCount);
        var rand = Api.World.Rand;
        for (int p = 0; p < parcels.Length; p++)
        {
            // Spreads parcels evenly over ±0.2 blocks. Two parcels sit at -0.1 and +0.1; four sit
            // at -0.15, -0.05, 0.05 and 0.15.
            double jit = parcels.Length > 1 ? ((p + 0.5) / parcels.Length - 0.5) * 0.4 : 0.0;

            double spawnX = backX + sideX * jit + (rand.NextDouble() * 2 - 1) * 0.05;
            double spawnZ = backZ + sideZ * jit + (rand.NextDouble() * 2 - 1) * 0.05;
            Vec3d spawnPos = new Vec3d(spawnX, backY, spawnZ);

            double ejectJitter = (rand.NextDouble() * 2 - 1) * 0.04;
            // Items leave gently backward at 0.084, with a little sideways jitter and no vertical
            // push.
            Vec3d ejectVel = new Vec3d(backDir.X * 0.084 + sideX * ejectJitter, 0.0, backDir.Z * 0.084 + sideZ * ejectJitter);

            int remaining = parcels[p];
            // Each parcel is split into stacks no larger than the item's max stack size, and all
            // of them spawn at the parcel's position.
            while (remaining > 0)
            {
                int stack = remaining < maxStack ? remaining : maxStack;
                var piece = template.Clone();
                piece.StackSize = stack;
                Api.World.SpawnItemEntity(piece, spawnPos, ejectVel);
                remaining -= stack;
            }
        }
    }

    #region state

    /// <summary>
    /// The bed and head are needed here as well as the drive and arm; every chop and mechanism
    /// check goes through this.
    /// </summary>
    public bool IsComplete => hasDrive && hasArm && hasBed && headStack != null;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);

        capi = api as ICoreClientAPI;
        // Facing comes from the block variant's "side" code and falls back to NORTH when the code
        // is unknown.
        Facing = BlockFacing.FromCode(Block.Variant["side"]) ?? BlockFacing.NORTH;
        FacingResolved = true;
        inventory.LateInitialize("chopper-" + Pos, api);
        if (api.Side == EnumAppSide.Server)
        {
            // Only the server marks the entity dirty when the input slot changes, which is how
            // inventory edits reach clients.
            inventory.SlotModified += OnInventorySlotModified;
        }

        if (api.Side == EnumAppSide.Server)
        {
            // The ghost check is delayed 100 ms and runs only if this same entity still occupies
            // Pos, so a replaced or removed chopper does not stamp ghosts.
            RegisterDelayedCallback(_ =>
            {
                if (Api?.World.BlockAccessor.GetBlockEntity(Pos) == this) EnsureFootprintGhosts();
            }, 100);
            RegisterGameTickListener(OnChopperTick, 25);
        }

        if (capi != null)
        {
            blockTexSource = capi.Tesselator.GetTextureSource(Block);
            // Client setup order matters. The anchor seeds animAngle before the renderer exists,
            // and the help and chop baselines are taken after the synced state has been read.
            AnchorAnimToServer();
            UpdateRenderer();
            UpdateLogMesh();
            InitEffects();
            lastHelpSig = HelpSignature();
            lastSeenChops = chopsCompleted;
            modSystem ??= Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true);
            // Subscribes to config changes. Both unload and removal unsubscribe.
            modSystem.ClientConfigApplied += OnClientConfigApplied;
        }
    }

    private void OnInventorySlotModified(int slotId)
    {
        MarkDirty(true);
    }

    /// <summary>
    /// Ctrl without Shift takes the log if it is still recoverable, otherwise discards it,
    /// otherwise removes the head. Any other held item tries a part install first, then loading a
    /// log. An empty hand does nothing.
    /// </summary>
    public bool OnInteract(IPlayer byPlayer, BlockSelection blockSel)
    {
        var slot = byPlayer.InventoryManager.ActiveHotbarSlot;

        if (byPlayer.Entity.Controls.CtrlKey && !byPlayer.Entity.Controls.ShiftKey)
        {
            if (!TryTakeLog(byPlayer))
                if (!DiscardLog(byPlayer))
                    TryTake(byPlayer);
            return true;
        }

        if (slot.Empty) return true;

        if (TryAddPart(slot, byPlayer)) return true;
        TryPutLog(slot, byPlayer);
        return true;
    }

    #endregion

    #region tree/inventory

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        base.FromTreeAttributes(tree, worldForResolving);

        hasDrive = tree.GetBool("hasDrive");
        hasArm = tree.GetBool("hasArm");
        hasBed = tree.GetBool("hasBed");
        bedWood = tree.GetString("bedWood");
        bedWoodDomain = tree.GetString("bedWoodDomain", "game");
        headStack = tree.GetItemstack("headStack");
        headStack?.ResolveBlockOrItem(worldForResolving);
        chopProgress = tree.GetFloat("chopProgress");

        int prevChops = tree.GetInt("chopsCompleted");
        float syncedAngle = tree.GetFloat("serverAnimAngle");
        serverAnimAngle = syncedAngle;
        lastSyncedServerAnim = syncedAngle;

        // Capture the input before the inventory read replaces it.
        ItemStack prevLog = InputSlot.Itemstack;

        var invTree = tree.GetTreeAttribute("inventory");
        if (invTree != null)
        {
            inventory.FromTreeAttributes(invTree);
            foreach (var slot in inventory)
                slot.Itemstack?.ResolveBlockOrItem(worldForResolving);
        }

        if (capi != null)
            DetectChopVanish(prevChops, prevLog);

        chopsCompleted = prevChops;
        if (capi != null) AnchorAnimToServer();

        UpdateRenderer();
        UpdateLogMesh();
        RefreshInteractionHelpOnChange();
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);

        tree.SetBool("hasDrive", hasDrive);
        tree.SetBool("hasArm", hasArm);
        tree.SetBool("hasBed", hasBed);
        // Bed species is written only when known. On read, a missing domain defaults to "game".
        if (bedWood != null)
        {
            tree.SetString("bedWood", bedWood);
            tree.SetString("bedWoodDomain", bedWoodDomain);
        }
        if (headStack != null)
            tree.SetItemstack("headStack", headStack);

        tree.SetFloat("chopProgress", chopProgress);
        tree.SetInt("chopsCompleted", chopsCompleted);
        // Persisted and synced so that a client loading the chunk seeds its animation at the
        // server's phase.
        tree.SetFloat("serverAnimAngle", serverAnimAngle);

        var invTree = new TreeAttribute();
        inventory.ToTreeAttributes(invTree);
        tree["inventory"] = invTree;
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder sb)
    {
        base.GetBlockInfo(forPlayer, sb);

        if (!IsComplete)
        {
            sb.AppendLine(Lang.Get("immersivewoodworking:blockinfo-chopper-incomplete"));
            // Lists each missing drive, arm or bed, then the head, but only once the arm is
            // present, since the head mounts on the arm.
            foreach (var missing in MissingMandatoryParts())
                sb.AppendLine("• " + Lang.Get("immersivewoodworking:" + PartLangKey(missing)));
            if (HasArm && !HasHead)
                sb.AppendLine("• " + Lang.Get("immersivewoodworking:blockinfo-chopper-needhead"));
            return;
        }

        if (headStack != null)
        {
            sb.AppendLine(Lang.Get("immersivewoodworking:blockinfo-chopper-head", headStack.GetName()));
            int headMax = headStack.Collectible.GetMaxDurability(headStack);
            if (headMax > 1)
                sb.AppendLine(Lang.Get("immersivewoodworking:blockinfo-chopper-head-durability",
                    headStack.Collectible.GetRemainingDurability(headStack), headMax));
        }

        var log = InputSlot.Itemstack;
        if (log != null)
            sb.AppendLine(log.GetName());
        if (chopProgress > 0f)
        {
            // Progress is shown as a whole percent clamped to 0..100.
            int pct = GameMath.Clamp((int)(chopProgress * 100f), 0, 100);
            sb.AppendLine(Lang.Get("immersivewoodworking:blockinfo-chopper-progress", pct));
        }
        if (EffectiveChopSpeed() <= 0f)
            sb.AppendLine(Lang.Get("immersivewoodworking:blockinfo-chopper-nopower"));
        else
        {
            sb.AppendLine(Lang.Get("immersivewoodworking:blockinfo-chopper-speed", NetworkSpeed.ToString("0.00")));
            // With a log loaded the machine reports running. Without one it reports idle if the
            // head is clear, or head-down if it is not.
            sb.AppendLine(Lang.Get(!InputEmpty ? "immersivewoodworking:blockinfo-chopper-running"
                : HeadClearOfBed() ? "immersivewoodworking:blockinfo-chopper-idle"
                : "immersivewoodworking:blockinfo-chopper-headdown"));
        }
    }

    /// <summary>
    /// The chopping block is a block and uses a block language key; the other parts are items.
    /// </summary>
    private static string PartLangKey(string code) =>
        code == "choppingblock" ? "block-choppingblock" : "item-" + code;

    private static AssetLocation Fx(string name) =>
        new AssetLocation("immersivewoodworking", "sounds/dropmaul/" + name);

    private static AssetLocation ChopWood(string name) =>
        new AssetLocation("immersivewoodworking", "sounds/chop/" + name);

    /// <summary>
    /// True when the drive, arm, bed and head are installed and the speed passes the torque
    /// minimum. It gates all client animation effects.
    /// </summary>
    private bool IsMechanismTurning() => IsComplete && EffectiveChopSpeed() > 0f;

    private void InitEffects()
    {
        RegisterGameTickListener(OnClientEffectsTick, 100);
    }

    /// <summary>
    /// Runs every 100 ms to fade the ambient loop in or out at the active gear's pivot, or at the
    /// machine center when that pivot is unknown.
    /// </summary>
    private void OnClientEffectsTick(float dt)
    {
        if (capi == null) return;
        ambientLoop.Update(capi, dt, IsMechanismTurning(), PartPointWorld(GearPartIndex) ?? MachineCenter());
    }

    /// <summary>
    /// Takes the part matrices for the current frame. It turns the frame's phase advance into tooth
    /// clacks, the arm-release sound and the strike effects.
    /// </summary>
    public void UpdateCutEffects(float[][] mats)
    {
        if (capi == null) return;             // one-shot FX live client-side only
        if (!IsMechanismTurning())
        {
            armTracking = false;
            toothSeeded = false;
            // A machine that stops with a deferred vanish pending drops the log mesh silently,
            // since the strike that would play its effects will not come.
            if (pendingChopVanish) ResolveChopVanish(fireEffects: false);
            return;
        }
        if (mats == null || ArmPartIndex < 0 || ArmPartIndex >= mats.Length || mats[ArmPartIndex] == null)
        {
            armTracking = false;
            toothSeeded = false;
            return;
        }
        float theta = animAngle * Config.ChopperWorkScale;
        float dphCycle = frameAnimAdvance * Config.ChopperWorkScale / AnimDiscPeriod;
        UpdateToothClack(theta, dphCycle);
        float ph = ChopperAnim.ArmCyclePhase(theta);

        // The first tracked frame only records the phase, so starting up never fires a sound for
        // an imagined sweep.
        if (!armTracking) { prevArmPh = ph; armTracking = true; return; }
        float startPh = prevArmPh;
        prevArmPh = ph;
        if (dphCycle <= 0f) return;
        float t1 = ChopperAnim.ArmRiseFrac;
        // Phase t1 ends the rise and releases the arm; t1 plus the drop fraction is the strike
        // bottom. Both are tested on the same sweep, so one large step can fire both.
        if (CrossedForward(startPh, dphCycle, t1)) OnArmReleased(mats);
        if (CrossedForward(startPh, dphCycle, t1 + ChopperAnim.ArmDropFrac)) OnStrikeBottom(mats);
    }

    // True iff the forward phase sweep from startPh by dph crosses boundary (mod 1).
    private static bool CrossedForward(float startPh, float dph, float boundary)
    {
        // u is how far the boundary lies ahead, mod 1. For example, start 0.9, step 0.2, boundary
        // 0.05 gives u = 0.15, which is within 0.2, so it fires. Starting exactly on the boundary
        // (u = 0) does not fire, so each boundary fires once.
        float u = boundary - startPh; u -= (float)Math.Floor(u);
        return u > 0f && u <= dph;
    }

    private void OnArmReleased(float[][] mats)
    {
        // Uses the head's live transformed pivot, falling back to the chip point and then the
        // machine center.
        Vec3d p = PartLiveWorld(mats, HeadPartIndex) ?? ChipPointWorld() ?? MachineCenter();
        PlayRandomAt(SndArmFall, p, ArmFallVolume, FxRange, ArmFallPitchJitter);
    }

    /// <summary>
    /// The axe-hit sound plays on every strike. A choppable log also gets chips and the wood sound.
    /// Without one, a pending deferred vanish is resolved here, with effects, at the moment of the
    /// visible strike.
    /// </summary>
    private void OnStrikeBottom(float[][] mats)
    {
        Vec3d strb = ChipPointWorld() ?? MachineCenter();
        PlayRandomAt(SndAxeHit, strb, AxeHitVolume, FxRange, AxeHitPitchJitter);
        if (CanChop())
        {
            SpawnChipBurst();
            PlayRandomAt(SndChopWood, strb, ChopWoodVolume, FxRange, ChopWoodPitchJitter);
            clientSplitFiredThisLog = true;  // suppress the deferred split echo
            return;
        }
        if (pendingChopVanish) ResolveChopVanish(fireEffects: true);
    }

    private void UpdateToothClack(float theta, float dphCycle)
    {
        // ToothCount clacks per lever rise, fired from the accumulator below.
        float t1 = ChopperAnim.ArmRiseFrac;
        // Clacks are spread evenly over the rise: with t1 at 0.5 they are 0.03125 of a cycle
        // apart. Outside the rise the accumulator is cleared.
        if (t1 <= 0f) return;
        float spacing = t1 / ToothCount;
        float ph = ChopperAnim.ArmCyclePhase(theta);

        if (!toothSeeded) { toothAccum = 0f; toothSeeded = true; return; }
        if (dphCycle <= 0f) return;
        if (ph >= t1) { toothAccum = 0f; return; }
        toothAccum += dphCycle;
        if (toothAccum >= spacing)
        {
            // The remainder is kept so spacing stays even across frames, but at most one clack
            // plays per call however far the phase moved.
            toothAccum %= spacing;
            Vec3d lpos = PartPointWorld(LevelerPartIndex) ?? MachineCenter();
            PlayRandomAt(SndGearHit, lpos, GearHitVolume, FxRange, GearHitPitchJitter);
        }
    }

    private void SpawnChipBurst()
    {
        Vec3d p = ChipPointWorld();
        ItemStack log = InputSlot.Itemstack;
        // Chips need a log that is a block, since the particle color comes from its block texture.
        // Item inputs or a missing head pivot produce no particles.
        if (p == null || log?.Block == null) return;
        int raw = log.Block.GetRandomColor(capi, log);
        // Forces full alpha on the sampled color.
        ChipBurst.Color = raw | unchecked((int)0xFF000000);
        ChipBurst.MinVelocity.Set(ChipMinVel[0], ChipMinVel[1], ChipMinVel[2]);
        ChipBurst.AddVelocity.Set(ChipAddVel[0], ChipAddVel[1], ChipAddVel[2]);
        // The 0.12 spawn cube starts 0.06 below the point on each axis, so it is centered on the
        // contact point.
        ChipBurst.MinPos.Set(p.X - ChipSpawnJitter, p.Y - ChipSpawnJitter, p.Z - ChipSpawnJitter);
        ChipBurst.AddPos.Set(0.12, 0.12, 0.12);
        capi.World.SpawnParticles(ChipBurst);
    }

    /// <summary>
    /// Plays the split for a log that has already left the slot, using the saved stack for color.
    /// It has the same particle setup as SpawnChipBurst, but the sound still plays when the stack
    /// has no block.
    /// </summary>
    private void SpawnDeferredChopEffects(ItemStack log)
    {
        Vec3d contact = ChipPointWorld();
        if (contact == null) return;
        if (log.Block != null)
        {
            int raw = log.Block.GetRandomColor(capi, log);
            ChipBurst.Color = raw | unchecked((int)0xFF000000);
            ChipBurst.MinVelocity.Set(ChipMinVel[0], ChipMinVel[1], ChipMinVel[2]);
            ChipBurst.AddVelocity.Set(ChipAddVel[0], ChipAddVel[1], ChipAddVel[2]);
            ChipBurst.MinPos.Set(contact.X - ChipSpawnJitter, contact.Y - ChipSpawnJitter, contact.Z - ChipSpawnJitter);
            ChipBurst.AddPos.Set(0.12, 0.12, 0.12);
            capi.World.SpawnParticles(ChipBurst);
        }
        PlayRandomAt(SndChopWood, contact, ChopWoodVolume, FxRange, ChopWoodPitchJitter);
    }

    /// <summary>
    /// Static head pivot in world space, lowered by ChipContactYBias. It returns null until a head
    /// mesh has been built.
    /// </summary>
    private Vec3d ChipPointWorld()
    {
        if (partPivots == null || HeadPartIndex < 0 || HeadPartIndex >= partPivots.Length) return null;
        float[] cp = partPivots[HeadPartIndex];
        if (cp == null) return null;
        return new Vec3d(Pos.X + cp[0], Pos.Y + cp[1] + ChipContactYBias, Pos.Z + cp[2]);
    }

    private void PlayRandomAt(AssetLocation[] set, Vec3d at, float volume, float range, float pitchJitter)
    {
        if (capi == null || set.Length == 0) return;
        var rand = capi.World.Rand;
        AssetLocation sound = set[rand.Next(set.Length)];
        // Pitch is uniform in 1 ± jitter; for example, 0.06 gives 0.94 to 1.06.
        float pitch = pitchJitter > 0f ? 1f + ((float)rand.NextDouble() * 2f - 1f) * pitchJitter : 1f;
        capi.World.PlaySoundAt(sound, at.X, at.Y, at.Z, null, pitch, range, volume);
    }

    private Vec3d PartPointWorld(int idx)
    {
        if (partPivots == null || idx < 0 || idx >= partPivots.Length) return null;
        float[] p = partPivots[idx];
        if (p == null) return null;
        return new Vec3d(Pos.X + p[0], Pos.Y + p[1], Pos.Z + p[2]);
    }

    /// <summary>
    /// Applies the part's column-major 4x4 matrix (translation in elements 12 to 14) to its pivot.
    /// Without a matrix for that part it returns the static pivot.
    /// </summary>
    private Vec3d PartLiveWorld(float[][] mats, int idx)
    {
        if (partPivots == null || idx < 0 || idx >= partPivots.Length) return null;
        float[] p = partPivots[idx];
        if (p == null) return null;
        float[] m = mats != null && idx < mats.Length ? mats[idx] : null;
        if (m == null) return new Vec3d(Pos.X + p[0], Pos.Y + p[1], Pos.Z + p[2]);
        float x = m[0] * p[0] + m[4] * p[1] + m[8] * p[2] + m[12];
        float y = m[1] * p[0] + m[5] * p[1] + m[9] * p[2] + m[13];
        float z = m[2] * p[0] + m[6] * p[1] + m[10] * p[2] + m[14];
        return new Vec3d(Pos.X + x, Pos.Y + y, Pos.Z + z);
    }

    /// <summary>
    /// One block above the master cell's center; the fallback position for sounds.
    /// </summary>
    private Vec3d MachineCenter() => new Vec3d(Pos.X + 0.5, Pos.Y + 1.0, Pos.Z + 0.5);

    /// <summary>
    /// Clearing the trackers means a reloaded chopper reseeds its phase instead of firing sounds
    /// for the gap.
    /// </summary>
    private void DisposeSound()
    {
        armTracking = false;
        toothSeeded = false;
        ambientLoop.Dispose();
    }

    #endregion

    #region footprint geometry

    /// <summary>
    /// Linear search of the footprint; -1 when the offset is not part of it.
    /// </summary>
    private static int IndexOfLocal(Vec3i local)
    {
        for (int i = 0; i < FootprintLocal.Length; i++)
            if (FootprintLocal[i].X == local.X && FootprintLocal[i].Y == local.Y && FootprintLocal[i].Z == local.Z)
                return i;
        return -1;
    }

    internal static BlockFacing InputFaceFor(BlockFacing feed)
    {
        // Turns the feed direction a quarter turn in the horizontal plane: a feed normal of
        // (0,0,-1) gives (1,0,0), the east face. WEST is returned only if no horizontal face
        // matches.
        int x = -feed.Normali.Z;
        int z = feed.Normali.X;
        foreach (var face in BlockFacing.HORIZONTALS)
            if (face.Normali.X == x && face.Normali.Z == z) return face;
        return BlockFacing.WEST;
    }

    /// <summary>
    /// Maps an authored offset to world space by the facing's normal. SOUTH (0,0,1) is the
    /// identity, and NORTH (0,0,-1) maps (x,y,z) to (-x,y,-z).
    /// </summary>
    internal static Vec3i RotateToFacing(Vec3i local, BlockFacing facing)
    {
        int fx = facing.Normali.X;
        int fz = facing.Normali.Z;
        return new Vec3i(local.X * fz + local.Z * fx, local.Y, -local.X * fx + local.Z * fz);
    }

    /// <summary>
    /// Returns world positions in FootprintLocal order, so index i here always matches cell index i
    /// there.
    /// </summary>
    internal static BlockPos[] GetCells(BlockPos master, BlockFacing facing)
    {
        var cells = new BlockPos[FootprintLocal.Length];
        for (int i = 0; i < FootprintLocal.Length; i++)
        {
            Vec3i v = RotateToFacing(FootprintLocal[i], facing);
            cells[i] = master.AddCopy(v.X, v.Y, v.Z);
        }
        return cells;
    }

    /// <summary>
    /// The inverse of RotateToFacing for this chopper's Facing: world delta back to the authored
    /// offset.
    /// </summary>
    private Vec3i LocalOf(BlockPos cellPos)
    {
        int dx = cellPos.X - Pos.X;
        int dy = cellPos.Y - Pos.Y;
        int dz = cellPos.Z - Pos.Z;
        int fx = Facing.Normali.X;
        int fz = Facing.Normali.Z;
        return new Vec3i(dx * fz - dz * fx, dy, dx * fx + dz * fz);
    }

    private bool IsFootprintCell(BlockPos cellPos)
    {
        Vec3i l = LocalOf(cellPos);
        foreach (var f in FootprintLocal)
            if (f.X == l.X && f.Y == l.Y && f.Z == l.Z) return true;
        return false;
    }

    /// <summary>
    /// Looks up boxes by the cell's authored offset, packed into one int. Positions outside the
    /// packable range, or outside the footprint, get null.
    /// </summary>
    internal Cuboidf[] GetCellCollisionBoxes(BlockPos cellPos)
    {
        BlockFacing facing = Facing;
        CellBoxTable table = cellBoxes;
        if (table == null || table.Facing != facing)
            cellBoxes = table = BuildCellBoxTable(facing);

        int dx = cellPos.X - Pos.X;
        int dy = cellPos.Y - Pos.Y;
        int dz = cellPos.Z - Pos.Z;
        // Checks the raw delta before rotating. Rotation only swaps and negates components, so the
        // rotated values stay in range too.
        if (!InPackRange(dx) || !InPackRange(dy) || !InPackRange(dz)) return null;
        int fx = facing.Normali.X;
        int fz = facing.Normali.Z;
        int key = PackLocal(dx * fz - dz * fx, dy, dx * fx + dz * fz);
        int[] keys = table.Keys;
        for (int i = 0; i < keys.Length; i++)
            if (keys[i] == key) return table.Boxes[i];
        return null;
    }

    /// <summary>
    /// Packs each coordinate, offset by 512, into 10 bits. For example, (0,0,0) packs to
    /// 512&lt;&lt;20 | 512&lt;&lt;10 | 512, so every value in -512..511 gets a distinct key.
    /// </summary>
    private static int PackLocal(int x, int y, int z) => (x + 512) << 20 | (y + 512) << 10 | (z + 512);

    private static bool InPackRange(int v) => v >= -512 && v <= 511;

    /// <summary>
    /// Keys stay in the authored frame while boxes are rotated to the given facing, matching how
    /// GetCellCollisionBoxes un-rotates the query.
    /// </summary>
    private static CellBoxTable BuildCellBoxTable(BlockFacing facing)
    {
        int[] keys = new int[FootprintLocal.Length];
        Cuboidf[][] boxes = new Cuboidf[FootprintLocal.Length][];
        for (int i = 0; i < FootprintLocal.Length; i++)
        {
            Vec3i local = FootprintLocal[i];
            keys[i] = PackLocal(local.X, local.Y, local.Z);
            Cuboidf[] found = null;
            foreach (var entry in CollisionOverrides)
            {
                if (entry.Local.X == local.X && entry.Local.Y == local.Y && entry.Local.Z == local.Z)
                {
                    found = entry.Boxes;
                    break;
                }
            }
            if (found == null)
            {
                boxes[i] = new[] { ClampCell(PlaceholderCellBox()) };
            }
            else
            {
                var oriented = new Cuboidf[found.Length];
                for (int j = 0; j < found.Length; j++)
                    oriented[j] = OrientBox(found[j], facing);
                boxes[i] = oriented;
            }
        }
        return new CellBoxTable(facing, keys, boxes);
    }

    /// <summary>
    /// Selection shapes are the same arrays as the collision shapes.
    /// </summary>
    internal Cuboidf[] GetCellSelectionBoxes(BlockPos cellPos) => GetCellCollisionBoxes(cellPos);

    private static Cuboidf PlaceholderCellBox() => new Cuboidf(0f, 0f, 0f, 1f, 1f, 1f);

    private static Cuboidf ClampCell(Cuboidf box)
    {
        box.X1 = GameMath.Clamp(box.X1, 0f, 1f);
        box.X2 = GameMath.Clamp(box.X2, 0f, 1f);
        box.Z1 = GameMath.Clamp(box.Z1, 0f, 1f);
        box.Z2 = GameMath.Clamp(box.Z2, 0f, 1f);
        return box;
    }

    /// <summary>
    /// Rotates both corners about the cell center, then takes the min and max so X1&lt;=X2 and
    /// Z1&lt;=Z2 still hold. For EAST, (0.25,0,0)-(1,1,0.125) becomes (0,0,0)-(0.125,1,0.75).
    /// </summary>
    private static Cuboidf OrientBox(Cuboidf b, BlockFacing facing)
    {
        int fx = facing.Normali.X;
        int fz = facing.Normali.Z;
        float x1 = (b.X1 - 0.5f) * fz + (b.Z1 - 0.5f) * fx + 0.5f;
        float z1 = -(b.X1 - 0.5f) * fx + (b.Z1 - 0.5f) * fz + 0.5f;
        float x2 = (b.X2 - 0.5f) * fz + (b.Z2 - 0.5f) * fx + 0.5f;
        float z2 = -(b.X2 - 0.5f) * fx + (b.Z2 - 0.5f) * fz + 0.5f;
        return new Cuboidf(Math.Min(x1, x2), b.Y1, Math.Min(z1, z2), Math.Max(x1, x2), b.Y2, Math.Max(z1, z2));
    }

    #endregion

    #region log slot mechanics (cut feed + workpiece pickup)

    public InventoryChopper Inventory => inventory;
    /// <summary>
    /// The chopper's only input slot; it holds one log at a time.
    /// </summary>
    public ItemSlot InputSlot => inventory[0];
    public bool InputEmpty => InputSlot.Empty;

    /// <summary>
    /// Requires a complete machine, an empty slot, choppable input and a raised head. The client
    /// returns true after the checks so the interaction proceeds, and only the server moves one
    /// item from the hand.
    /// </summary>
    public bool TryPutLog(ItemSlot fromSlot, IPlayer byPlayer)
    {
        if (!IsComplete) return false;
        if (!InputEmpty) return false;

        if (fromSlot?.Itemstack == null || !IsValidInput(fromSlot.Itemstack)) return false;

        if (!HeadClearOfBed())
        {
            (Api as ICoreClientAPI)?.TriggerIngameError(this, "chopperheaddown",
                Lang.Get("immersivewoodworking:ingameerror-chopper-headdown"));
            return false;
        }

        if (Api.Side != EnumAppSide.Server) return true;

        InputSlot.Itemstack = fromSlot.TakeOut(1);
        InputSlot.MarkDirty();
        fromSlot.MarkDirty();
        Api.World.PlaySoundAt(Block.Sounds.Place, Pos, -0.25, null, 1f);
        MarkDirty(true);
        return true;
    }

    /// <summary>
    /// Only a log below the recover threshold can be taken back. It resets progress and drops at
    /// the master if the player's inventory is full.
    /// </summary>
    public bool TryTakeLog(IPlayer byPlayer)
    {
        if (InputEmpty || !LogRecoverable) return false;
        if (Api.Side != EnumAppSide.Server) return true;

        ItemStack log = InputSlot.TakeOutWhole();
        chopProgress = 0f;
        if (!byPlayer.InventoryManager.TryGiveItemstack(log))
            Api.World.SpawnItemEntity(log, Pos.ToVec3d().Add(0.5, 0.6, 0.5));
        Api.World.PlaySoundAt(Block.Sounds.Place, Pos, -0.25, null, 1f);
        MarkDirty(true);
        return true;
    }

    /// <summary>
    /// The counterpart of TryTakeLog: a log past the recover threshold is destroyed instead of
    /// returned.
    /// </summary>
    public bool DiscardLog(IPlayer byPlayer)
    {
        if (InputEmpty || LogRecoverable) return false;
        if (Api.Side != EnumAppSide.Server) return true;

        InputSlot.Itemstack = null;
        InputSlot.MarkDirty();
        chopProgress = 0f;
        MarkDirty(true);
        return true;
    }

    public override void OnBlockBroken(IPlayer byPlayer = null)
    {
        base.OnBlockBroken(byPlayer);
        // On break, a recoverable log drops as an item and a partly split one is destroyed.
        if (Api?.Side != EnumAppSide.Server || InputEmpty) return;
        if (LogRecoverable) Api.World.SpawnItemEntity(InputSlot.TakeOutWhole(), Pos.ToVec3d().Add(0.5, 0.6, 0.5));
        else InputSlot.Itemstack = null;
        InputSlot.MarkDirty();
        chopProgress = 0f;
    }

    /// <summary>
    /// True for a fresh log or one whose progress is below Config.LogRecoverThreshold.
    /// </summary>
    public bool LogRecoverable => chopProgress <= 0f || chopProgress < Config.LogRecoverThreshold;

    /// <summary>
    /// Auto-push input is accepted only under the same conditions as hand loading, and only at the
    /// back-central dock.
    /// </summary>
    public ItemSlot GetAutoPushIntoSlot(BlockFacing atBlockFace, ItemSlot fromSlot, BlockPos dockCell)
    {
        if (!IsComplete || !InputEmpty || !HeadClearOfBed()) return null;
        if (!IsValidInput(fromSlot?.Itemstack)) return null;
        if (!IsBackCentralInputDock(atBlockFace, dockCell)) return null;
        return InputSlot;
    }

    private bool IsBackCentralInputDock(BlockFacing atBlockFace, BlockPos dockCell)
    {
        if (atBlockFace != Facing) return false;
        Vec3i l = LocalOf(dockCell);
        // Accepts the two cells directly above the master (local layers 1 and 2), and only from
        // the face equal to Facing.
        return l.X == 0 && l.Z == 0 && (l.Y == 1 || l.Y == 2);
    }

    private bool IsValidInput(ItemStack stack)
    {
        return BlockEntityChoppingBlock.IsChoppable(stack, Config);
    }

    public SawInput InputSawKind => BlockEntitySawhorse.GetSawInput(InputSlot.Itemstack);

    public string InputWoodSpecies => BlockEntitySawhorse.GetWoodSpecies(InputSlot.Itemstack);

    #endregion

    #region multiblock ghosts

    private Block ghostBlock;
    private Block powerGhostBlock;

    /// <summary>
    /// Ghost blocks are resolved once and cached. The power ghost's code includes the facing code.
    /// </summary>
    private Block ResolveGhostBlock() => ghostBlock ??= Api.World.GetBlock(new AssetLocation("immersivewoodworking", "chopper-ghost"));

    private Block ResolvePowerGhostBlock() => powerGhostBlock ??=
        Api.World.GetBlock(new AssetLocation("immersivewoodworking", "chopper-ghostpower-" + Facing.Code));

    private Block ExpectedGhostAt(int cellIndex) => cellIndex == InputCellIndex ? ResolvePowerGhostBlock() : ResolveGhostBlock();

    public void PlaceFootprintGhosts()
    {
        if (Api.Side != EnumAppSide.Server) return;
        var cells = GetCells(Pos, Facing);
        // Starts at 1 to skip the master cell. Every other cell is overwritten without checking
        // what is there.
        for (int i = 1; i < cells.Length; i++)
            StampGhost(ExpectedGhostAt(i), cells[i]);
    }

    private void StampGhost(Block ghost, BlockPos cellPos)
    {
        Api.World.BlockAccessor.SetBlock(ghost.BlockId, cellPos);
        if (Api.World.BlockAccessor.GetBlockEntity(cellPos) is BEMultiblockChopper cellBe)
        {
            cellBe.Principal = Pos.Copy();
            cellBe.MarkDirty(true);
        }
    }

    /// <summary>
    /// Safe to repeat. It skips cells in unloaded chunks, repoints a correct ghost that names
    /// another principal, replaces air or any chopper ghost of the wrong kind, and leaves every
    /// other block alone.
    /// </summary>
    public void EnsureFootprintGhosts()
    {
        if (Api.Side != EnumAppSide.Server) return;
        var cells = GetCells(Pos, Facing);
        for (int i = 1; i < cells.Length; i++)
        {
            var cellPos = cells[i];
            if (Api.World.BlockAccessor.GetChunkAtBlockPos(cellPos) == null) continue;
            var expected = ExpectedGhostAt(i);
            var cur = Api.World.BlockAccessor.GetBlock(cellPos);
            if (cur.Id == expected.Id)
            {
                // Heal a ghost whose Principal points elsewhere.
                if (Api.World.BlockAccessor.GetBlockEntity(cellPos) is BEMultiblockChopper cellBe && !Pos.Equals(cellBe.Principal))
                { cellBe.Principal = Pos.Copy(); cellBe.MarkDirty(true); }
            }
            else if (cur.Id == 0 || cur is BlockChopperGhost)
                StampGhost(expected, cellPos);
        }
    }

    // Removes the footprint ghosts that still name this chopper as their principal.
    public void RemoveFootprintGhosts()
    {
        if (Api.Side != EnumAppSide.Server) return;
        var cells = GetCells(Pos, Facing);
        for (int i = 1; i < cells.Length; i++)
        {
            var cellPos = cells[i];
            // Ghosts naming a different principal are left in place, so an overlapping chopper
            // keeps its cells.
            if (Api.World.BlockAccessor.GetBlock(cellPos) is not BlockChopperGhost) continue;
            if (Api.World.BlockAccessor.GetBlockEntity(cellPos) is BEMultiblockChopper cellBe
                && Pos.Equals(cellBe.Principal))
                Api.World.BlockAccessor.SetBlock(0, cellPos);
        }
    }

    #endregion

    #region parts (drive / arm / head / bed)

    // null = no head installed.
    public ItemStack HeadStack => headStack;
    private bool hasBed;
    private string bedWood;
    private string bedWoodDomain = "game";

    // First-missing order: drive before arm; the bed rides after the arm.
    internal string[] MissingMandatoryParts()
    {
        var missing = new List<string>();
        foreach (var part in MandatoryParts)
            if (!IsInstalled(part)) missing.Add(part);
        if (!hasBed) missing.Add("choppingblock");
        return missing.ToArray();
    }

    internal bool HasHead => headStack != null;
    internal bool HasArm => hasArm;

    private bool IsInstalled(string code) => code switch
    {
        "chopperdrive" => hasDrive,
        "chopperarm" => hasArm,
        _ => false,
    };

    private void SetInstalled(string code)
    {
        if (code == "chopperdrive") hasDrive = true;
        else if (code == "chopperarm") hasArm = true;
    }

    /// <summary>
    /// Returns true whenever the item was recognized as a chopper part, even if installing failed,
    /// so OnInteract does not also try to load it as a log.
    /// </summary>
    private bool TryAddPart(ItemSlot slot, IPlayer byPlayer)
    {
        var coll = slot.Itemstack?.Collectible;
        if (coll?.Code == null) return false;
        string path = coll.Code.Path;

        if (coll.Code.Domain == "immersivewoodworking" && path == "choppingblock")
        {
            if (hasBed) { Error("chopper-part-installed"); return true; }
            // The bed remembers its wood species and domain so that drops and the bed mesh
            // reproduce it.
            var species = BlockEntityChoppingBlock.StackSpecies(slot.Itemstack);
            bedWood = species?.wood;
            bedWoodDomain = species?.domain ?? "game";
            Consume(slot, byPlayer, 1);
            hasBed = true;
            OnPartInstalled(byPlayer);
            return true;
        }

        // Any collectible whose first code part is "chopperhead" is handled as a head.
        if (coll.FirstCodePart() == "chopperhead") return TryAddHead(slot, byPlayer);

        if (Array.IndexOf(MandatoryParts, path) < 0) return false;
        if (IsInstalled(path)) { Error("chopper-part-installed"); return true; }

        Consume(slot, byPlayer, 1);
        SetInstalled(path);
        OnPartInstalled(byPlayer);
        return true;
    }

    /// <summary>
    /// A head needs the arm and can only go into an empty mount. One item is cloned as the head,
    /// and it is only taken from the slot outside creative mode.
    /// </summary>
    private bool TryAddHead(ItemSlot slot, IPlayer byPlayer)
    {
        ItemStack stack = slot.Itemstack;
        if (!hasArm) { Error("chopper-need-arm"); return true; }
        if (headStack != null) { Error("chopper-head-installed"); return true; }

        ItemStack head = stack.Clone();
        head.StackSize = 1;
        if (byPlayer.WorldData.CurrentGameMode != EnumGameMode.Creative)
        {
            slot.TakeOut(1);
            slot.MarkDirty();
        }
        headStack = head;
        OnPartInstalled(byPlayer);
        return true;
    }

    /// <summary>
    /// Gives the head back, or drops it at the master if the inventory is full, and rebuilds the
    /// renderer without it.
    /// </summary>
    private void TryTake(IPlayer byPlayer)
    {
        if (headStack == null) return;
        ItemStack head = headStack;
        headStack = null;
        MarkDirty(true);
        UpdateRenderer();
        if (!byPlayer.InventoryManager.TryGiveItemstack(head))
            Api.World.SpawnItemEntity(head, Pos.ToVec3d().Add(0.5, 0.6, 0.5));
    }

    private ItemStack PartStack(string code) =>
        new ItemStack(Api.World.GetItem(new AssetLocation("immersivewoodworking", code)), 1);

    private ItemStack BedStack()
    {
        var stack = new ItemStack(Api.World.GetBlock(new AssetLocation("immersivewoodworking", "choppingblock")), 1);
        if (bedWood != null)
        {
            stack.Attributes.SetString("wood", bedWood);
            stack.Attributes.SetString("woodDomain", bedWoodDomain);
        }
        return stack;
    }

    /// <summary>
    /// Appends one stack per installed part to the frame's drops. The bed carries its wood
    /// attributes and the head keeps its worn durability.
    /// </summary>
    public ItemStack[] AppendPartDrops(ItemStack[] frameDrops)
    {
        var drops = new List<ItemStack>();
        if (frameDrops != null) drops.AddRange(frameDrops);
        if (hasDrive) drops.Add(PartStack("chopperdrive"));
        if (hasArm) drops.Add(PartStack("chopperarm"));
        if (hasBed) drops.Add(BedStack());
        if (headStack != null) drops.Add(headStack.Clone());
        return drops.ToArray();
    }

    /// <summary>
    /// Creative mode keeps the item.
    /// </summary>
    private static void Consume(ItemSlot slot, IPlayer byPlayer, int n)
    {
        if (byPlayer.WorldData.CurrentGameMode == EnumGameMode.Creative) return;
        slot.TakeOut(n);
        slot.MarkDirty();
    }

    private void OnPartInstalled(IPlayer byPlayer)
    {
        MarkDirty(true);
        Api.World.PlaySoundAt(Block.Sounds.Place, Pos, -0.25, byPlayer, 1f);
        (Api as ICoreClientAPI)?.World.Player.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
        UpdateRenderer();
    }

    private void Error(string code, params object[] args)
    {
        (Api as ICoreClientAPI)?.TriggerIngameError(this, code, Lang.Get("immersivewoodworking:" + code, args));
    }

    /// <summary>
    /// The head is outside the inventory, so it is wrapped in a slot here to take part in the
    /// collectible mapping.
    /// </summary>
    public override void OnStoreCollectibleMappings(Dictionary<int, AssetLocation> blockIdMapping, Dictionary<int, AssetLocation> itemIdMapping)
    {
        base.OnStoreCollectibleMappings(blockIdMapping, itemIdMapping);
        headStack?.Collectible.OnStoreCollectibleMappings(Api.World, new DummySlot(headStack), blockIdMapping, itemIdMapping);
        foreach (var slot in Inventory)
            slot.Itemstack?.Collectible.OnStoreCollectibleMappings(Api.World, slot, blockIdMapping, itemIdMapping);
    }

    public override void OnLoadCollectibleMappings(IWorldAccessor worldForResolve, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, int schematicSeed, bool resolveImports)
    {
        base.OnLoadCollectibleMappings(worldForResolve, oldBlockIdMapping, oldItemIdMapping, schematicSeed, resolveImports);
        headStack?.FixMapping(oldBlockIdMapping, oldItemIdMapping, worldForResolve);
        foreach (var slot in Inventory)
            slot.Itemstack?.FixMapping(oldBlockIdMapping, oldItemIdMapping, worldForResolve);
    }

    private ICoreClientAPI capi;
    private ImmersiveWoodworkingModSystem modSystem;
    private BlockPos inputCellPos;   // lazy-derived drive cell + build-facing snapshot
    private BlockFacing inputCellFacing;

    public float NetworkSpeed => InputMechBehavior?.TrueSpeed ?? 0f;
    public float AngleRad => InputMechBehavior?.AngleRad ?? 0f;

    /// <summary>
    /// Resolves the mod system lazily, so this works on the server, where Initialize never sets
    /// modSystem.
    /// </summary>
    private ImmersiveWoodworkingConfig Config => (modSystem ??= Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>(true)).Config;

    // No head or speed below the minimum torque counts as no chopping speed.
    public float EffectiveChopSpeed()
    {
        if (headStack == null) return 0f;
        float speed = NetworkSpeed;
        if (speed < Config.ChopperMinTorque) return 0f;
        return speed;
    }

    /// <summary>
    /// The drive cell's position is cached and recomputed when Facing changes. It is null before
    /// Api is set or when that cell's entity lacks the behavior, so speed and angle read as 0.
    /// </summary>
    private BEBehaviorChopperMP InputMechBehavior
    {
        get
        {
            if (InputCellIndex < 0 || Api == null) return null;
            if (inputCellPos == null || inputCellFacing != Facing)
            {
                var v = RotateToFacing(FootprintLocal[InputCellIndex], Facing);
                inputCellPos = Pos.AddCopy(v.X, v.Y, v.Z);
                inputCellFacing = Facing;
            }
            return Api.World.BlockAccessor.GetBlockEntity(inputCellPos)?.GetBehavior<BEBehaviorChopperMP>();
        }
    }

    public Size2i AtlasSize => capi?.BlockTextureAtlas.Size ?? new Size2i(1, 1);

    /// <summary>
    /// Texture source for tesselation. The code "metal" maps to the head item's metal texture;
    /// other codes use the block's textures, and unknown ones use the atlas placeholder.
    /// </summary>
    public TextureAtlasPosition this[string textureCode]
    {
        get
        {
            // The head renders in its item's own metal texture.
            if (capi != null && textureCode == "metal")
            {
                var textures = headStack?.Item?.Textures;
                if (textures != null && textures.TryGetValue("metal", out var texture))
                    return capi.BlockTextureAtlas[texture.Base];
            }
            return (blockTexSource ?? capi.Tesselator.GetTextureSource(Block))[textureCode]
                ?? capi.BlockTextureAtlas.UnknownTexturePosition;
        }
    }

    // Static housing: every Static-kind part of the shape, cached per yaw.
    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
    {
        // Only static parts go into the chunk mesh; moving parts are drawn by ChopperRenderer. The
        // mesh is cached per rotation and shared by all choppers with that rotation. Returning
        // true keeps the block's default mesh out.
        base.OnTesselation(mesher, tesselator);
        if (Api is not ICoreClientAPI c) return false;

        int rotY = (int)(Block.Shape?.rotateY ?? 0f);
        ITexPositionSource blockTex = blockTexSource ?? c.Tesselator.GetTextureSource(Block);
        MeshData mesh = ObjectCacheUtil.GetOrCreate(c, "iw-chopper-static-" + rotY,
            () => BuildMesh(c, idx => ChopperParts.Rules[idx].Kind == ChopperPartKind.Static, blockTex, rotY));
        if (mesh != null) mesher.AddMeshData(mesh, 1);
        return true;
    }

    /// <summary>
    /// Decides which mover meshes get built. Rules not listed here are always visible.
    /// </summary>
    private bool PartVisible(int ruleIdx) => ChopperParts.Rules[ruleIdx].Id switch
    {
        // Drive-off hides the gear train entirely.
        "mainRotorTwoway" or "rotorDefault" or "rotorDefault2" or "rotorDefault3" or "rotorStatic" or
            "gearPassive" or "clutch1" or "clutch2" or "gearActive" or "levelerL" or "levelerR" => hasDrive,
        "arm" => hasArm,
        // Blade: with the head installed.
        "head" => headStack != null,
        _ => true,
    };

    private string InstallMask() =>
        (hasDrive ? "D" : "") + (hasArm ? "A" : "") + (headStack != null ? "H" : "");

    private string HeadMetalKey() => headStack?.Collectible?.Code?.ToString() ?? "none";

    /// <summary>
    /// The renderer is rebuilt only when the head's item code or the installed set changes. For
    /// example, drive and arm without a head give the key "none|DA".
    /// </summary>
    public void UpdateRenderer()
    {
        if (capi == null || Block == null || Block.BlockId == 0) return;
        // Rebuild on any baked-mesh input change: head metal and install visibility.
        string key = HeadMetalKey() + "|" + InstallMask();
        if (renderer != null && key == rendererKey) return;

        DisposeRenderer();

        blockTexSource ??= capi.Tesselator.GetTextureSource(Block);

        renderer = new ChopperRenderer(capi, this, BuildMoverMeshes(capi, out var ruleIdx), ruleIdx);

        // The same renderer draws in the opaque pass and both shadow passes.
        capi.Event.RegisterRenderer(renderer, EnumRenderStage.Opaque, InventoryClassName);
        capi.Event.RegisterRenderer(renderer, EnumRenderStage.ShadowFar, InventoryClassName);
        capi.Event.RegisterRenderer(renderer, EnumRenderStage.ShadowNear, InventoryClassName);
        rendererKey = key;
    }

    private void DisposeRenderer()
    {
        renderer?.Dispose();  // deregisters + frees its private mesh refs
        renderer = null;
        rendererKey = null;
    }

    // One mesh per visible Mover rule: clone the master shape, blank every element of other parts, tesselate.
    private MeshData[] BuildMoverMeshes(ICoreClientAPI c, out int[] ruleIdx)
    {
        int rotY = (int)(Block.Shape?.rotateY ?? 0f);
        blockTexSource ??= c.Tesselator.GetTextureSource(Block);
        partPivots = new float[ChopperParts.Rules.Length][];
        var meshes = new List<MeshData>();
        var indices = new List<int>();
        Shape master = null;

        // Each part mesh comes from a fresh clone of the cached master shape, because
        // BlankElements overwrites element faces.
        MeshData BuildPart(int keep, ITexPositionSource tex)
        {
            master ??= Shape.TryGet(c, ShapeLoc);
            if (master == null) return null;
            Shape s = master.Clone();
            var partOf = new Dictionary<ShapeElement, int>();
            ComputeMembership(s.Elements, new List<string>(), partOf);
            BlankElements(s.Elements, el => partOf[el] != keep);
            c.Tesselator.TesselateShape(InventoryClassName, s, out MeshData mesh, tex, new Vec3f(0f, rotY, 0f));
            return mesh;
        }

        for (int i = 0; i < ChopperParts.Rules.Length; i++)
        {
            var rule = ChopperParts.Rules[i];
            if (rule.Kind != ChopperPartKind.Mover || !PartVisible(i)) continue;
            int idx = i;
            // The head is textured through this entity so it takes the head's metal, which is why
            // its cache key includes HeadMetalKey().
            ITexPositionSource tex = rule.IsHead ? this : blockTexSource;
            string key = rule.IsHead
                ? "iw-chopper-part-" + rule.Id + "-" + rotY + "-" + HeadMetalKey()
                : "iw-chopper-part-" + rule.Id + "-" + rotY;
            MeshData mesh = ObjectCacheUtil.GetOrCreate(c, key, () => BuildPart(idx, tex));
            meshes.Add(mesh);
            indices.Add(i);
            // The pivot is recomputed even when the mesh came from the cache.
            partPivots[i] = MeshCenter(mesh);
        }

        BuildFacingMatrices(rotY);
        partPivotsNative = new float[partPivots.Length][];
        for (int i = 0; i < partPivots.Length; i++)
            partPivotsNative[i] = partPivots[i] == null || facingMatInv == null ? partPivots[i] : TransformPoint(facingMatInv, partPivots[i]);

        ruleIdx = indices.ToArray();
        return meshes.ToArray();
    }

    /// <summary>
    /// The matrices rotate about the block center (0.5,0.5,0.5) by ±rotY degrees. With no rotation
    /// both stay null, and callers use the pivots as they are.
    /// </summary>
    private void BuildFacingMatrices(int rotYDeg)
    {
        if (rotYDeg == 0)
        {
            facingMat = null;
            facingMatInv = null;
            return;
        }
        facingMat = new Matrixf().Translate(0.5f, 0.5f, 0.5f).RotateYDeg(rotYDeg).Translate(-0.5f, -0.5f, -0.5f).Values;
        facingMatInv = new Matrixf().Translate(0.5f, 0.5f, 0.5f).RotateYDeg(-rotYDeg).Translate(-0.5f, -0.5f, -0.5f).Values;
    }

    private static float[] TransformPoint(float[] m, float[] p) => new[]
    {
        m[0] * p[0] + m[4] * p[1] + m[8] * p[2] + m[12],
        m[1] * p[0] + m[5] * p[1] + m[9] * p[2] + m[13],
        m[2] * p[0] + m[6] * p[1] + m[10] * p[2] + m[14]
    };

    /// <summary>
    /// Center of the mesh's bounding box, not the vertex average. Empty meshes give null.
    /// </summary>
    private static float[] MeshCenter(MeshData m)
    {
        if (m == null || m.VerticesCount <= 0 || m.xyz == null) return null;
        float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
        int count = m.VerticesCount;
        for (int i = 0; i < count; i++)
        {
            float x = m.xyz[i * 3];
            float y = m.xyz[i * 3 + 1];
            float z = m.xyz[i * 3 + 2];
            if (x < minX) minX = x;
            if (y < minY) minY = y;
            if (z < minZ) minZ = z;
            if (x > maxX) maxX = x;
            if (y > maxY) maxY = y;
            if (z > maxZ) maxZ = z;
        }
        return new[] { (minX + maxX) / 2f, (minY + maxY) / 2f, (minZ + maxZ) / 2f };
    }

    /// <summary>
    /// Clears the matrix cache so new work-scale or cycle settings apply on the next frame, and
    /// re-tesselates the block.
    /// </summary>
    private void OnClientConfigApplied()
    {
        if (capi == null) return;
        matsCache = null;
        matsCachePivots = null;
        capi.World.BlockAccessor.MarkBlockDirty(Pos);
    }

    /// <summary>
    /// Each call advances the animation by dt, so this belongs once per rendered frame. Unchanged
    /// inputs return the cached matrices.
    /// </summary>
    public float[][] GetPartMatrices(float dt)
    {
        if (partPivotsNative == null) return null;
        AdvanceAnimAngle(dt);
        float workScale = Config.ChopperWorkScale;
        if (matsCachePivots == partPivotsNative && animAngle == matsCacheAngle && animAngleSigned == matsCacheAngleSigned
            && animAngleDisc == matsCacheAngleDisc && workScale == matsCacheWorkScale)
            return matsCache;

        matsCachePivots = partPivotsNative;
        matsCacheAngle = animAngle;
        matsCacheAngleSigned = animAngleSigned;
        matsCacheAngleDisc = animAngleDisc;
        matsCacheWorkScale = workScale;
        animState ??= ChopperAnimState.Create();
        matsCache = ChopperAnim.BuildMatricesFacing(animState, partPivotsNative, animAngle * workScale,
            animAngleSigned * FacingDriveSign(), animAngleDisc, facingMat, facingMatInv);
        return matsCache;
    }

    /// <summary>
    /// The client twin of the server tick's angle logic, applied per frame. It also keeps the
    /// signed and unwrapped angles that the rotors use.
    /// </summary>
    private void AdvanceAnimAngle(float dt)
    {
        float curAngle = AngleRad;
        frameAnimAdvance = 0f;
        if (!animAnglePrimed)
        {
            animAnglePrev = curAngle;
            animAnglePrimed = true;
        }
        // While stopped, only the previous shaft angle is refreshed, so restarting does not jump.
        if (IsComplete && EffectiveChopSpeed() > 0f)
        {
            float diff = curAngle - animAnglePrev;
            if (diff > MathF.PI) diff -= 2f * MathF.PI;
            else if (diff < -MathF.PI) diff += 2f * MathF.PI;
            float diffMag = diff < 0f ? -diff : diff;

            float shaftDph = NetworkSpeed * ShaftRadPerNetworkSpeedSecond * dt;
            float animDph = shaftDph > MathF.PI ? shaftDph : diffMag;
            float cycleBound = Config.ChopperCycleRevs * 2f * MathF.PI;
            animAngle = WrapPos(animAngle + animDph, cycleBound);
            float advance = animDph;
            if (serverAnimEstSeeded)
            {
                // Slowly slave the local angle to the server estimate.
                serverAnimEst = WrapPos(serverAnimEst + animDph, cycleBound);
                // Closes 5% of the shortest arc per frame, so drift between packets disappears
                // without visible snapping.
                float correction = AnimConvergeRate * ShortArc(serverAnimEst - animAngle, cycleBound);
                animAngle = WrapPos(animAngle + correction, cycleBound);
                advance += correction;
            }
            frameAnimAdvance = advance;

            animAngleSigned += diff;
            if (animAngleSigned >= 2f * MathF.PI) animAngleSigned -= 2f * MathF.PI;
            else if (animAngleSigned <= -2f * MathF.PI) animAngleSigned += 2f * MathF.PI;

            animAngleDisc += animDph;
            if (animAngleDisc >= AnimDiscPeriod) animAngleDisc -= AnimDiscPeriod;
        }
        animAnglePrev = curAngle;
    }

    /// <summary>
    /// Maps any value into [0, bound); for example, -0.5 with bound 6 gives 5.5.
    /// </summary>
    private static float WrapPos(float x, float bound)
    {
        x %= bound;
        if (x < 0f) x += bound;
        return x;
    }

    /// <summary>
    /// Shortest signed offset on a loop of length bound; for example, 7 with bound 10 gives -3.
    /// </summary>
    private static float ShortArc(float x, float bound)
    {
        x %= bound;
        if (x > bound * 0.5f) x -= bound;
        else if (x < -bound * 0.5f) x += bound;
        return x;
    }

    /// <summary>
    /// Each anchor resets the estimate. Only the first one snaps animAngle; later ones let
    /// convergence catch up.
    /// </summary>
    private void AnchorAnimToServer()
    {
        if (capi == null) return;
        serverAnimEst = lastSyncedServerAnim;
        serverAnimEstSeeded = true;
        if (!animAngleSeeded)
        {
            animAngle = lastSyncedServerAnim;
            animAngleSeeded = true;
        }
    }

    /// <summary>
    /// Flips the signed rotor angle for NORTH and EAST facings.
    /// </summary>
    private float FacingDriveSign() =>
        Facing == BlockFacing.NORTH || Facing == BlockFacing.EAST ? -1f : 1f;

    public MultiTextureMeshRef LogMeshRef => logMeshRef;
    public MultiTextureMeshRef BedMeshRef => bedMeshRef;

    /// <summary>
    /// On the client, this decides whether a log that disappeared in a sync should vanish at once
    /// or wait for the next strike.
    /// </summary>
    private void DetectChopVanish(int syncedChops, ItemStack prevLog)
    {
        bool chopped = lastSeenChops >= 0 && syncedChops != lastSeenChops;
        lastSeenChops = syncedChops;
        // A log is present again, so the next cycle starts with no flag set and any pending vanish
        // is cleared silently.
        if (!InputEmpty)
        {
            clientSplitFiredThisLog = false;
            ResolveChopVanish(false);
            return;
        }
        if (chopped && prevLog?.Collectible != null && IsMechanismTurning())
        {
            // The strike already played the split for this log, so only the flag is cleared and
            // the mesh is not held back.
            if (clientSplitFiredThisLog)
            {
                clientSplitFiredThisLog = false;
                return;
            }
            pendingChopVanish = true;
            pendingChopLog = prevLog.Clone();
        }
    }

    private void ResolveChopVanish(bool fireEffects)
    {
        if (!pendingChopVanish) return;
        ItemStack log = pendingChopLog;
        pendingChopVanish = false;
        pendingChopLog = null;
        clientSplitFiredThisLog = false;
        if (fireEffects && log != null) SpawnDeferredChopEffects(log);
        UpdateLogMesh();
    }

    /// <summary>
    /// Mesh rebuilds happen only when the bed species or the log's laid identity at the current
    /// progress changes. While a chop vanish is pending, the old log stays visible.
    /// </summary>
    public void UpdateLogMesh()
    {
        if (capi == null || Block == null || Block.BlockId == 0) return;
        if (pendingChopVanish) return;

        ItemStack log = InputSlot.Itemstack;
        // A bed without a recorded species renders as oak in the game domain.
        string bedSpecies = bedWood ?? "oak";
        string bedSpeciesDomain = bedWood != null ? bedWoodDomain : "game";
        bool hasLog = log?.Collectible != null;
        string logKey = hasLog ? BlockEntityChoppingBlock.LaidWorkpieceIdentity(log, chopProgress, 0f) : "nolog";
        string key = (hasBed ? "bed:" + bedSpeciesDomain + ":" + bedSpecies : "nobed") + "|" + logKey;
        if (key == workpieceKey) return;

        DisposeWorkpieceMeshes();
        workpieceKey = key;
        int rotY = (int)(Block.Shape?.rotateY ?? 0f);

        if (hasBed)
        {
            MeshData bed = ObjectCacheUtil.GetOrCreate(capi, "iw-chopper-bed-" + bedSpeciesDomain + ":" + bedSpecies + "-" + rotY,
                () => BuildBedMesh(capi, bedSpecies, bedSpeciesDomain, rotY));
            if (bed != null && bed.VerticesCount > 0) bedMeshRef = capi.Render.UploadMultiTextureMesh(bed);
        }
        if (hasLog)
        {
            MeshData workpiece = ObjectCacheUtil.GetOrCreate(capi, "iw-chopper-log-" + logKey + "-" + rotY,
                () => BuildWorkpieceMesh(capi, log, chopProgress, rotY));
            if (workpiece != null && workpiece.VerticesCount > 0) logMeshRef = capi.Render.UploadMultiTextureMesh(workpiece);
        }
    }

    /// <summary>
    /// Rotates the cached stand mesh about the block center to match the shape's rotateY.
    /// </summary>
    private static MeshData BuildBedMesh(ICoreClientAPI c, string wood, string domain, int rotY)
    {
        MeshData mesh = BlockEntityChoppingBlock.BuildStandMesh(c, wood, domain);
        if (mesh == null) return null;
        if (rotY != 0) mesh.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0f, rotY * GameMath.DEG2RAD, 0f);
        return mesh;
    }

    private static MeshData BuildWorkpieceMesh(ICoreClientAPI c, ItemStack stack, float progress, int rotY)
    {
        MeshData mesh = BlockEntityChoppingBlock.BuildLaidWorkpieceMesh(c, stack, progress, 0f);
        if (mesh == null) return null;
        if (rotY != 0) mesh.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0f, rotY * GameMath.DEG2RAD, 0f);
        return mesh;
    }

    private void DisposeWorkpieceMeshes()
    {
        logMeshRef?.Dispose();
        logMeshRef = null;
        bedMeshRef?.Dispose();
        bedMeshRef = null;
        workpieceKey = null;
    }

    /// <summary>
    /// Builds one mesh from the whole shape, blanking elements whose part fails keepPart. It is
    /// used for the static housing.
    /// </summary>
    private MeshData BuildMesh(ICoreClientAPI c, Func<int, bool> keepPart, ITexPositionSource tex, int rotY)
    {
        Shape shape = Shape.TryGet(c, ShapeLoc);
        if (shape == null) return null;
        var partOf = new Dictionary<ShapeElement, int>();
        ComputeMembership(shape.Elements, new List<string>(), partOf);
        BlankElements(shape.Elements, el => !keepPart(partOf[el]));
        c.Tesselator.TesselateShape(InventoryClassName, shape, out MeshData mesh, tex, new Vec3f(0f, rotY, 0f));
        return mesh;
    }

    /// <summary>
    /// Walks the element tree depth-first, pushing and popping names so each element is classified
    /// by its full name path from the root.
    /// </summary>
    static void ComputeMembership(ShapeElement[] els, List<string> chain, Dictionary<ShapeElement, int> outMap)
    {
        if (els == null) return;
        foreach (var el in els)
        {
            chain.Add(el.Name ?? "");
            outMap[el] = ChopperParts.IndexFor(chain);
            ComputeMembership(el.Children, chain, outMap);
            chain.RemoveAt(chain.Count - 1);
        }
    }

    private static void BlankElements(ShapeElement[] els, Func<ShapeElement, bool> blank)
    {
        if (els == null) return;
        foreach (var el in els)
        {
            // Replacing faces with an empty six-face array hides the element. Children are tested
            // separately, so they are not hidden with their parent.
            if (blank(el)) el.FacesResolved = new ShapeElementFace[6];
            BlankElements(el.Children, blank);
        }
    }

    /// <summary>
    /// Covers every state that changes which interactions apply: installed parts, an empty input,
    /// and whether the log is recoverable.
    /// </summary>
    private string HelpSignature() =>
        $"{hasDrive}{hasArm}{hasBed}{headStack != null}{InputEmpty}{LogRecoverable}";

    private void RefreshInteractionHelpOnChange()
    {
        if (capi == null || Block == null || Block.BlockId == 0) return;
        string sig = HelpSignature();
        if (sig == lastHelpSig) return;
        lastHelpSig = sig;
        BlockSelection sel = capi.World.Player?.CurrentBlockSelection;
        // Only a footprint cell the player is looking at is re-dirtied, so its interaction help
        // refreshes.
        if (sel != null && IsFootprintCell(sel.Position))
            capi.World.BlockAccessor.MarkBlockDirty(sel.Position);
    }

    /// <summary>
    /// Unloading and removal release the same client resources: the config subscription, renderer,
    /// workpiece meshes and loop sound.
    /// </summary>
    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();
        if (capi != null && modSystem != null) modSystem.ClientConfigApplied -= OnClientConfigApplied;
        DisposeRenderer();
        DisposeWorkpieceMeshes();
        DisposeSound();
    }

    public override void OnBlockRemoved()
    {
        base.OnBlockRemoved();
        if (capi != null && modSystem != null) modSystem.ClientConfigApplied -= OnClientConfigApplied;
        DisposeRenderer();
        DisposeWorkpieceMeshes();
        DisposeSound();
    }

    #endregion

    /// <summary>
    /// Snapshot of one facing's packed keys and oriented boxes. Entry i in Keys matches entry i in
    /// Boxes and FootprintLocal.
    /// </summary>
    private sealed class CellBoxTable
    {
        internal readonly BlockFacing Facing;
        internal readonly int[] Keys;
        internal readonly Cuboidf[][] Boxes;

        internal CellBoxTable(BlockFacing facing, int[] keys, Cuboidf[][] boxes)
        {
            Facing = facing;
            Keys = keys;
            Boxes = boxes;
        }
    }
}
