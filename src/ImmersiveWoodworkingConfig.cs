/*
 * Holds the mod's woodworking tunables as a Newtonsoft-serializable object and carries them in a
 * three-field protobuf packet: a JSON string and two string arrays. Most public fields are plain
 * settings; the JsonIgnore fields are derived and are rewritten only by Sanitize. The Effective
 * properties resolve the -1 "use the shared value" overrides on every read. Sanitize must run
 * after loading and before the derived sawmill and chopper timing fields are used. It clamps every
 * range-bound setting first and then recomputes those fields from the two machine speeds.
 */
using System;
using Newtonsoft.Json;
using Vintagestory.API.Common;

namespace ImmersiveWoodworking;

/// <summary>
/// Protobuf members are numbered 1 to 3, and those numbers identify the fields when the packet is
/// serialized. The two arrays stay null unless a caller assigns them.
/// </summary>
[ProtoBuf.ProtoContract]
public class ConfigSyncPacket
{
    [ProtoBuf.ProtoMember(1)]
    public string Json = "";

    [ProtoBuf.ProtoMember(2)]
    public string[] BeamSkipWoods;

    [ProtoBuf.ProtoMember(3)]
    public string[] ProductRemap;
}

public class ImmersiveWoodworkingConfig
{
    public const int SawmillDefaultWork = 50;
    /// <summary>
    /// Lower and upper bounds of the speed band that SanitizeSpeed applies to SawmillSpeed and
    /// ChopperSpeed.
    /// </summary>
    public const float SawmillSpeedMin = 0.01f;
    public const float SawmillSpeedMax = 100f;
    /// <summary>
    /// Number of cycle revolutions at speed 1; Sanitize divides this across chopper strikes when
    /// the speed is below 1.
    /// </summary>
    public const int ChopperCycleCap = 48;
    public const float ChopperSpeedMin = 0.01f;
    public const float ChopperSpeedMax = 100f;

    public bool EnableSawmill = true;
    public bool EnableChopper = true;
    public bool EnableBarkChain = true;
    public bool AutoRestock = true;
    public bool ScaleWorkSpeedByToolTier = true;
    public bool DisableVanillaFirewoodCrafting = true;
    public bool DisableVanillaPlankCrafting = true;
    public bool DisableVanillaDebarkCrafting = true;
    public bool DisableVanillaLogTannin = true;
    public bool KeepTraitRecipes = true;
    public bool AllowVanillaSaw = true;
    public float LogRecoverThreshold = 0.25f;
    public bool HalfLogChopStage = true;
    public bool AllowFirewoodToSticks = true;
    public int FirewoodPerLog = 8;
    public int SticksPerFirewood = 2;
    public int FirewoodDropCount = 4;
    public int SticksDropCount = 2;
    public float ChopSeconds = 0.75f;
    public float ChopSpeedMultiplier = 1f;
    public float FirewoodChopSpeedMultiplier = 2.25f;
    public float HalfLogChopSpeedMultiplier = 2f;
    public float ChopProgressJitter = 0.2f;
    public float MaulChopSpeedMultiplier = 1.5f;
    public int AxeDurabilityPerLog = 3;
    public float ChopRestockDelaySeconds = 0.3f;
    public float FlotsamBreakSeconds = 1.1111112f;
    public int FlotsamFirewoodLarge = 2;
    public int FlotsamSticksLarge = 2;
    public int FlotsamFirewoodNormal = 1;
    public int FlotsamSticksNormal = 1;
    public int FlotsamFirewoodSmall;
    public int FlotsamSticksSmall = 2;
    public int PlanksPerLog = 24;
    public int BeamsPerDebarkedLog = 6;
    public int PlankDropCount = 4;
    public int BeamDropCount = 2;
    /// <summary>
    /// A value of -1 means "use the shared setting"; the matching Effective property below falls
    /// back to PlanksPerLog, BeamsPerDebarkedLog and so on.
    /// </summary>
    public int SawmillPlanksPerLog = -1;
    public int SawmillBeamsPerDebarkedLog = -1;
    public int SawmillPlankDropCount = -1;
    public int SawmillBeamDropCount = -1;
    public float SawSeconds = 6f;
    public int SawDurabilityPerStage = 1;
    public float VanillaSawSpeedMultiplier = 0.5f;
    public float SawRestockDelaySeconds = 0.3f;
    public float DebarkSeconds = 1.5f;
    public bool AllowKnifeDebark = true;
    public float KnifeDebarkSpeedMultiplier = 0.15f;
    public float AxeHammerDebarkSpeedMultiplier = 0.3f;
    public int DebarkDurabilityPerLog = 1;
    public float DebarkRestockDelaySeconds = 0.3f;
    public float BarkChanceMultKnife = 0.5f;
    public float BarkChanceMultAxeHammer = 0.75f;
    public float BarkChanceMultSpud = 1f;
    public float BarkChanceMultSpudSteelBonus = 0.25f;
    public int BarkPerLog = 3;
    public int TarPotCapacityPoints = 64;
    public int TarBirchPointsWet = 1;
    public int TarBirchPointsDry = 2;
    public int TarYield = 8;
    public float BarkDryHours = 96;
    public float SawmillSpeed = 1f;
    public float SawmillMinTorque = 0.05f;
    public float SawmillResistance = 0.085f;
    public float SawmillBladeWearMultiplier = 1f;
    public float ChopperSpeed = 1f;
    public float ChopperMinTorque = 0.05f;
    public float ChopperResistance = 0.085f;
    public float ChopperHeadWearMultiplier = 1f;

    /// <summary>
    /// These derived fields start at the values Sanitize computes for speed 1: wrap bound
    /// unchanged, one strike, 48 cycle revolutions, and scales of 1. Sanitize overwrites them, and
    /// because of JsonIgnore they are never read from or written to the config file.
    /// </summary>
    [JsonIgnore]
    public float SawmillWorkScale = 1f;
    [JsonIgnore]
    public float SawmillFwdWrapBound = 314.15927f;
    [JsonIgnore]
    public int ChopperStrikes = 1;
    [JsonIgnore]
    public float ChopperCycleRevs = ChopperCycleCap;
    [JsonIgnore]
    public float ChopperSplitPerStrike = 1f;
    [JsonIgnore]
    public float ChopperWorkScale = 1f;

    public int ChopperFirewoodPerLog = -1;
    public int ChopperFirewoodDropCount = -1;
    public int ChopperSticksPerFirewood = -1;
    public int ChopperSticksDropCount = -1;
    public float SharpnessSpeedFloor = 0.5f;
    public float ChopSharpnessCeiling = 1.4f;
    public bool XSkillsIntegration = true;
    public float XSkillsSawXpPerSection = 0.075f;
    public float XSkillsDebarkXpPerStrip = 0.15f;
    public float XSkillsChopXpPerWorkpiece = 0.1f;
    public float XSkillsFirewoodChopXp = 0.025f;
    public bool XSkillsCoopXpFullToBoth = true;
    public bool XSkillsSawyerYield = true;
    public bool XSkillsSplitterYield = true;
    public bool XSkillsCarefulSawyer = true;
    public bool XSkillsSwiftsawSpeed = true;
    public float XSkillsSwiftsawMaxChopSpeedBonus = 0.35f;
    public float XSkillsSwiftsawMaxSawSpeedBonus = 0.35f;
    public bool SeraphLevelingIntegration = true;
    public bool DropsAtPlayer;
    public bool RemovePitSaw;
    public bool CraftableSawhorse;

    [JsonIgnore]
    public int ChopperFirewoodPerLogEffective => ChopperFirewoodPerLog >= 0 ? ChopperFirewoodPerLog : FirewoodPerLog;

    /// <summary>
    /// The drop count is capped at the resolved per-log amount. For example, with
    /// ChopperFirewoodDropCount -1, FirewoodDropCount 4 and ChopperFirewoodPerLog 3, the result is
    /// min(4, 3) = 3.
    /// </summary>
    [JsonIgnore]
    public int ChopperFirewoodDropCountEffective => Math.Min(ChopperFirewoodDropCount >= 0 ? ChopperFirewoodDropCount : FirewoodDropCount, ChopperFirewoodPerLogEffective);

    [JsonIgnore]
    public int ChopperSticksPerFirewoodEffective => ChopperSticksPerFirewood >= 0 ? ChopperSticksPerFirewood : SticksPerFirewood;

    [JsonIgnore]
    public int ChopperSticksDropCountEffective => Math.Min(ChopperSticksDropCount >= 0 ? ChopperSticksDropCount : SticksDropCount, ChopperSticksPerFirewoodEffective);

    [JsonIgnore]
    public int SawmillPlanksPerLogEffective => SawmillPlanksPerLog >= 0 ? SawmillPlanksPerLog : PlanksPerLog;

    /// <summary>
    /// Unlike the chopper drop counts, the sawmill drop counts are not capped against the per-log
    /// amounts.
    /// </summary>
    [JsonIgnore]
    public int SawmillPlankDropCountEffective => SawmillPlankDropCount >= 0 ? SawmillPlankDropCount : PlankDropCount;

    [JsonIgnore]
    public int SawmillBeamsPerDebarkedLogEffective => SawmillBeamsPerDebarkedLog >= 0 ? SawmillBeamsPerDebarkedLog : BeamsPerDebarkedLog;

    [JsonIgnore]
    public int SawmillBeamDropCountEffective => SawmillBeamDropCount >= 0 ? SawmillBeamDropCount : BeamDropCount;

    /// <summary>
    /// The order of steps matters. The shared counts are fixed before the overrides, so the capped
    /// overrides at the end read valid Effective amounts. The speeds are clamped before the derived
    /// fields, so 1/speed is finite and positive.
    /// </summary>
    public void Sanitize(ILogger logger = null)
    {
        ChopSeconds = Math.Clamp(ChopSeconds, 0.1f, 2f);
        if (FirewoodPerLog < 1) FirewoodPerLog = 1;
        if (SticksPerFirewood < 1) SticksPerFirewood = 1;
        if (FirewoodDropCount < 1) FirewoodDropCount = 1;
        // This cap runs after FirewoodPerLog is raised to at least 1, which leaves
        // FirewoodDropCount within [1, FirewoodPerLog]. The sticks pair below follows the same
        // pattern.
        if (FirewoodDropCount > FirewoodPerLog) FirewoodDropCount = FirewoodPerLog;
        if (SticksDropCount < 1) SticksDropCount = 1;
        if (SticksDropCount > SticksPerFirewood) SticksDropCount = SticksPerFirewood;

        // Zero is kept as is and negative values become 0. Values of 1 or 2 are raised to 3, so a
        // nonzero cost is never below 3.
        if (AxeDurabilityPerLog < 0)
        {
            AxeDurabilityPerLog = 0;
        }
        else if (AxeDurabilityPerLog > 0 && AxeDurabilityPerLog < 3)
        {
            AxeDurabilityPerLog = 3;
        }

        ChopSpeedMultiplier = Math.Clamp(ChopSpeedMultiplier, 0.05f, 10f);
        FirewoodChopSpeedMultiplier = Math.Clamp(FirewoodChopSpeedMultiplier, 1f, 10f);
        HalfLogChopSpeedMultiplier = Math.Clamp(HalfLogChopSpeedMultiplier, 1f, 10f);
        ChopProgressJitter = Math.Clamp(ChopProgressJitter, 0f, 0.5f);
        MaulChopSpeedMultiplier = Math.Clamp(MaulChopSpeedMultiplier, 0.05f, 10f);
        FlotsamBreakSeconds = Math.Clamp(FlotsamBreakSeconds, 0.1f, 30f);
        if (FlotsamFirewoodLarge < 0) FlotsamFirewoodLarge = 0;
        if (FlotsamSticksLarge < 0) FlotsamSticksLarge = 0;
        if (FlotsamFirewoodNormal < 0) FlotsamFirewoodNormal = 0;
        if (FlotsamSticksNormal < 0) FlotsamSticksNormal = 0;
        if (FlotsamFirewoodSmall < 0) FlotsamFirewoodSmall = 0;
        if (FlotsamSticksSmall < 0) FlotsamSticksSmall = 0;

        SawSeconds = Math.Clamp(SawSeconds, 0.1f, 30f);
        if (PlanksPerLog < 1) PlanksPerLog = 1;
        if (BeamsPerDebarkedLog < 1) BeamsPerDebarkedLog = 1;
        if (PlankDropCount < 1) PlankDropCount = 1;
        if (BeamDropCount < 1) BeamDropCount = 1;

        // The per-log overrides are sanitized first because the two capped drop-count overrides
        // below read ChopperFirewoodPerLogEffective and ChopperSticksPerFirewoodEffective.
        ChopperFirewoodPerLog = SanitizeOverrideMin1(ChopperFirewoodPerLog);
        ChopperSticksPerFirewood = SanitizeOverrideMin1(ChopperSticksPerFirewood);
        SawmillPlanksPerLog = SanitizeOverrideMin1(SawmillPlanksPerLog);
        SawmillBeamsPerDebarkedLog = SanitizeOverrideMin1(SawmillBeamsPerDebarkedLog);
        SawmillPlankDropCount = SanitizeOverrideMin1(SawmillPlankDropCount);
        SawmillBeamDropCount = SanitizeOverrideMin1(SawmillBeamDropCount);
        ChopperFirewoodDropCount = SanitizeOverrideCapped(ChopperFirewoodDropCount, ChopperFirewoodPerLogEffective);
        ChopperSticksDropCount = SanitizeOverrideCapped(ChopperSticksDropCount, ChopperSticksPerFirewoodEffective);

        if (SawDurabilityPerStage < 0) SawDurabilityPerStage = 0;
        VanillaSawSpeedMultiplier = Math.Clamp(VanillaSawSpeedMultiplier, 0.05f, 1f);
        LogRecoverThreshold = Math.Clamp(LogRecoverThreshold, 0f, 1f);
        ChopRestockDelaySeconds = Math.Clamp(ChopRestockDelaySeconds, 0f, 10f);
        SawRestockDelaySeconds = Math.Clamp(SawRestockDelaySeconds, 0f, 10f);
        DebarkSeconds = Math.Clamp(DebarkSeconds, 0.1f, 30f);
        KnifeDebarkSpeedMultiplier = Math.Clamp(KnifeDebarkSpeedMultiplier, 0.05f, 1f);
        AxeHammerDebarkSpeedMultiplier = Math.Clamp(AxeHammerDebarkSpeedMultiplier, 0.05f, 1f);
        if (DebarkDurabilityPerLog < 0) DebarkDurabilityPerLog = 0;
        DebarkRestockDelaySeconds = Math.Clamp(DebarkRestockDelaySeconds, 0f, 10f);

        if (SawmillMinTorque < 0f) SawmillMinTorque = 0f;
        if (SawmillResistance < 0f) SawmillResistance = 0f;
        if (SawmillBladeWearMultiplier < 0f) SawmillBladeWearMultiplier = 0f;
        if (ChopperMinTorque < 0f) ChopperMinTorque = 0f;
        if (ChopperResistance < 0f) ChopperResistance = 0f;
        ChopperHeadWearMultiplier = Math.Clamp(ChopperHeadWearMultiplier, 0f, 100f);
        SharpnessSpeedFloor = Math.Clamp(SharpnessSpeedFloor, 0.05f, 1f);
        ChopSharpnessCeiling = Math.Clamp(ChopSharpnessCeiling, 1f, 5f);

        if (XSkillsSawXpPerSection < 0f) XSkillsSawXpPerSection = 0f;
        if (XSkillsDebarkXpPerStrip < 0f) XSkillsDebarkXpPerStrip = 0f;
        if (XSkillsChopXpPerWorkpiece < 0f) XSkillsChopXpPerWorkpiece = 0f;
        if (XSkillsFirewoodChopXp < 0f) XSkillsFirewoodChopXp = 0f;
        XSkillsSwiftsawMaxChopSpeedBonus = Math.Clamp(XSkillsSwiftsawMaxChopSpeedBonus, 0f, 0.5f);
        if (XSkillsSwiftsawMaxSawSpeedBonus < 0f) XSkillsSwiftsawMaxSawSpeedBonus = 0f;

        BarkChanceMultKnife = Math.Clamp(BarkChanceMultKnife, 0f, 1f);
        BarkChanceMultAxeHammer = Math.Clamp(BarkChanceMultAxeHammer, 0f, 1f);
        BarkChanceMultSpud = Math.Clamp(BarkChanceMultSpud, 0f, 1f);
        BarkChanceMultSpudSteelBonus = Math.Clamp(BarkChanceMultSpudSteelBonus, 0f, 1f);
        if (BarkPerLog < 1) BarkPerLog = 1;

        // These steps keep 1 ≤ TarBirchPointsWet ≤ TarBirchPointsDry ≤ TarPotCapacityPoints. For
        // example, with capacity 64, wet 0 and dry 100, wet becomes 1 and dry becomes 64.
        TarPotCapacityPoints = Math.Clamp(TarPotCapacityPoints, 1, 10000);
        if (TarBirchPointsWet < 1) TarBirchPointsWet = 1;
        if (TarBirchPointsWet > TarPotCapacityPoints) TarBirchPointsWet = TarPotCapacityPoints;
        if (TarBirchPointsDry < TarBirchPointsWet) TarBirchPointsDry = TarBirchPointsWet;
        if (TarBirchPointsDry > TarPotCapacityPoints) TarBirchPointsDry = TarPotCapacityPoints;
        TarYield = Math.Clamp(TarYield, 1, 1000);
        BarkDryHours = Math.Clamp(BarkDryHours, 0.1f, 100000f);

        // Each speed goes through SanitizeSpeed, which can log a warning, and is written back to
        // the field.
        SawmillSpeed = SanitizeSpeed(SawmillSpeed, SawmillSpeedMin, SawmillSpeedMax, "SawmillSpeed", logger);
        ChopperSpeed = SanitizeSpeed(ChopperSpeed, ChopperSpeedMin, ChopperSpeedMax, "ChopperSpeed", logger);

        // WorkScale ends up equal to SawmillSpeed, apart from float rounding, while the wrap bound
        // shrinks as speed rises. For example, speed 2 gives revScale 0.5, WorkScale 2 and wrap
        // bound 157.079635.
        float sawmillRevScale = 1f / SawmillSpeed;
        SawmillWorkScale = 1f / sawmillRevScale;
        SawmillFwdWrapBound = 314.15927f * sawmillRevScale;

        // At low speed the cycle is split into several strikes. For example, speed 0.4 gives
        // revScale 2.5 and strikes = ceil(2.5) = 3, so CycleRevs = 48 × 2.5 / 3 = 40, the split
        // per strike is 1/3 and WorkScale = 48 / 40 = 1.2. At speed 2 there is one strike,
        // CycleRevs is 24 and WorkScale is 2.
        float chopperRevScale = 1f / ChopperSpeed;
        int strikes = (int)Math.Ceiling(chopperRevScale);
        if (strikes < 1) strikes = 1;
        ChopperStrikes = strikes;
        ChopperCycleRevs = ChopperCycleCap * chopperRevScale / strikes;
        ChopperSplitPerStrike = 1f / strikes;
        ChopperWorkScale = ChopperCycleCap / ChopperCycleRevs;
    }

    /// <summary>
    /// Writing the test as !(value &gt; 0f) also catches NaN, since comparisons with NaN are false,
    /// so NaN resets to 1 as zero and negatives do. Positive infinity is pinned to max. With no
    /// logger, the warnings are skipped and the value is still corrected.
    /// </summary>
    private static float SanitizeSpeed(float value, float min, float max, string name, ILogger logger)
    {
        if (!(value > 0f))
        {
            logger?.Warning("[immersivewoodworking] {0}={1} is not a positive speed multiplier - reset to the default 1.0.", name, value);
            return 1f;
        }
        if (value < min)
        {
            logger?.Warning("[immersivewoodworking] {0}={1} is below the plausibility band [{2}, {3}] - pinned to {2} (below it the machine is a near-frozen crawl). The config file is rewritten with the pinned value.", name, value, min, max);
            return min;
        }
        if (value > max)
        {
            logger?.Warning("[immersivewoodworking] {0}={1} is above the plausibility band [{2}, {3}] - pinned to {3} (above it a log costs under half a revolution and the derived wrap/divisor lose safety). The config file is rewritten with the pinned value.", name, value, min, max);
            return max;
        }
        return value;
    }

    /// <summary>
    /// Every value below -1 collapses to -1 (fall back), zero becomes 1 and positive values pass
    /// through. For example, -5 gives -1, 0 gives 1 and 7 gives 7.
    /// </summary>
    private static int SanitizeOverrideMin1(int v)
    {
        if (v < -1) return -1;
        if (v == 0) return 1;
        return v;
    }

    /// <summary>
    /// The cap applies only when effectiveAmount is at least 1. For example, an override of 10 with
    /// an effective per-log amount of 8 gives 8, 0 gives 1, and -3 gives -1.
    /// </summary>
    private static int SanitizeOverrideCapped(int v, int effectiveAmount)
    {
        if (v <= -1) return -1;
        if (v < 1) v = 1;
        if (effectiveAmount >= 1 && v > effectiveAmount) v = effectiveAmount;
        return v;
    }
}
