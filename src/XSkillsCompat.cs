using System;
using System.Collections.Concurrent;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace ImmersiveWoodworking;

/// <summary>
/// Talks to the <c>xskillsfork</c> / <c>xskills</c> mod entirely through reflection, so that
/// IW keeps no compile-time reference to it and every consumer degrades cleanly
/// when xSkills isn't loaded — callers just check <see cref="Available"/>.
///
/// <para>Failures are non-fatal by design: a reflection miss leaves
/// <see cref="Available"/> false for the rest of the session and a single
/// `Warning` logs *why*.</para>
/// </summary>
public sealed class XSkillsCompat
{
    /// <summary>Fork's own modid.</summary>
    private const string ForkModId = "xskillsfork";
    /// <summary>Base xSkills modid.</summary>
    private const string BaseModId = "xskills";

    /// <summary>The forestry skill-code.</summary>
    public const string ForestrySkill = "forestry";

    private readonly ICoreAPI api;

    /// <summary>Volatile so the lazy-init publishes cleanly to any reader thread.</summary>
    private volatile bool initialized;
    /// <summary>
    /// Written under initLock before the volatile write to initialized, so a reader that sees
    /// initialized true also sees this value.
    /// </summary>
    private bool available;     // only written once, under initLock
    private bool warned;        // single WARNING per process

    // Cached reflection handles, populated once by TryResolve in EnsureInit.
    private object xLeveling;                       // live XLeveling mod-system instance
    private object forestrySkillTemplate;           // memoized `xLeveling.GetSkill("forestry", false)` — Skill instance
    private MethodInfo miGetSkill;                  // XLeveling.GetSkill(name, bool)
    private MethodInfo miAddAbility;                // Skill.AddAbility(Ability) → int
    private MethodInfo miSkillFindAbility;          // Skill.FindAbility(name, bool) → Ability?
    private MethodInfo miAbilityAddRequirement;     // Ability.AddRequirement(Requirement)
    private ConstructorInfo ctorAbility;            // Ability(code, displayName, description, minLevel, maxTier, values[], bool)
    private ConstructorInfo ctorSkillReq;           // SkillRequirement(Skill, level, minTier, bool)
    private ConstructorInfo ctorAbilityReq;         // AbilityRequirement(Ability, reqTier, minTier, bool)
    private MethodInfo miPlayerSetFindSkill;        // PlayerSkillSet.FindSkill(name, bool) → PlayerSkill?
    private MethodInfo miPlayerSkillAddExp;         // PlayerSkill.AddExperience(float, bool)
    private MethodInfo miPlayerSkillFindAbility;    // PlayerSkill.FindAbility(code, bool) → PlayerAbility?
    private PropertyInfo piPlayerAbilityTier;       // PlayerAbility.Tier  (int)
    private PropertyInfo piAbilityDisplayName;      // Ability.DisplayName
    private PropertyInfo piAbilityDescription;      // Ability.Description
    private PropertyInfo piPlayerSkillLevel;        // PlayerSkill.Level (int)
    private PropertyInfo piPlayerSkillExperience;   // PlayerSkill.Experience (float)
    private PropertyInfo piPlayerSkillRequiredExp;  // PlayerSkill.RequiredExperience (float)
    private MethodInfo miPlayerAbilitySkillDependentF; // PlayerAbility.SkillDependentFValue(skillLevel) → float

    // Serializes initialization across threads; the happy-path readers stay
    // lock-free via `initialized` above.
    private readonly object initLock = new();

    public XSkillsCompat(ICoreAPI api)
    {
        this.api = api;
    }

    public bool Available { get { EnsureInit(); return available; } }

    /// <summary>The live XLeveling mod-system instance, or `null` when xSkills
    /// isn't loaded/compatible.</summary>
    public object GetXLeveling() { EnsureInit(); return available ? xLeveling : null; }

    // ------------------------------------------------------------------
    // Accessors for IW's own abilities
    // ------------------------------------------------------------------

    /// <summary>Registers a new ability on the <c>forestry</c> skill and
    /// returns the live ability instance, or <c>null</c> if xSkills isn't
    /// present or AddAbility rejected the code.</summary>
    public object AddAbilityToForestry(string name, string displayName, string description,
                                       int minLevel, int maxTier, int[] values)
    {
        EnsureInit();
        if (!available) return null;
        object forestry = GetForestrySkillTemplate();
        if (forestry == null) return null;
        try
        {
            // The final false is passed as the constructor's trailing bool argument, and the same
            // false is passed to every reflected call in this class.
            object ability = ctorAbility.Invoke(new object[] { name, displayName, description, minLevel, maxTier, values, false });
            object ret = miAddAbility.Invoke(forestry, new object[] { ability });
            // A non-int result counts as rejection, like a negative index, so the ability is
            // returned only on a confirmed non-negative index.
            if ((ret is int idx ? idx : -1) < 0)
            {
                WarnOnce($"AddAbility rejected '{name}' (already registered?)");
                return null;
            }
            return ability;
        }
        catch (Exception ex) { WarnOnce($"AddAbility('{name}') threw: {ex.Message}"); return null; }
    }

    /// <summary>Adds a `SkillRequirement(forestry, level, minTier)` to
    /// `ability`. No-op if xSkills isn't present.</summary>
    public void AddSkillRequirement(object ability, int level, int minTier)
    {
        EnsureInit();
        if (!available || ability == null) return;
        object forestry = GetForestrySkillTemplate();
        if (forestry == null) return;
        try
        {
            object req = ctorSkillReq.Invoke(new object[] { forestry, level, minTier, false });
            miAbilityAddRequirement.Invoke(ability, new object[] { req });
        }
        catch (Exception ex) { WarnOnce($"AddSkillRequirement threw: {ex.Message}"); }
    }

    /// <summary>Adds an `AbilityRequirement(other, reqTier, minTier)` on another
    /// forestry ability to `ability`. No-op if xSkills isn't present or the
    /// other ability doesn't exist (logged once).</summary>
    public void AddAbilityRequirement(object ability, string otherCode, int reqTier, int minTier)
    {
        EnsureInit();
        if (!available || ability == null) return;
        object forestry = GetForestrySkillTemplate();
        if (forestry == null) return;
        try
        {
            // The requirement is added only when the other ability is already registered on
            // forestry, so abilities must be registered before anything that requires them.
            object reqAbility = miSkillFindAbility.Invoke(forestry, new object[] { otherCode, false });
            if (reqAbility == null)
            {
                WarnOnce($"sibling ability '{otherCode}' not found on forestry — requirement skipped");
                return;
            }
            object req = ctorAbilityReq.Invoke(new object[] { reqAbility, reqTier, minTier, false });
            miAbilityAddRequirement.Invoke(ability, new object[] { req });
        }
        catch (Exception ex) { WarnOnce($"AddAbilityRequirement threw: {ex.Message}"); }
    }

    /// <summary>Adds a `SkillRequirement(skill-by-name, level, minTier)` to
    /// `ability`; a missing skill is logged once and skipped.</summary>
    public void AddSkillLevelRequirement(object ability, string skillName, int level, int minTier)
    {
        EnsureInit();
        if (!available || ability == null) return;
        try
        {
            // Unlike the forestry helpers, this looks the skill up by name on every call, so it
            // works for any registered skill, not only forestry.
            object skill = miGetSkill.Invoke(xLeveling, new object[] { skillName, false });
            if (skill == null) { WarnOnce($"skill '{skillName}' not found for a skill-level requirement — requirement skipped"); return; }
            object req = ctorSkillReq.Invoke(new object[] { skill, level, minTier, false });
            miAbilityAddRequirement.Invoke(ability, new object[] { req });
        }
        catch (Exception ex) { WarnOnce($"AddSkillLevelRequirement('{skillName}') threw: {ex.Message}"); }
    }

    /// <summary>Overrides the player-facing DisplayName/Description on the
    /// registered forestry ability `code`. No-op if xSkills isn't present or the
    /// ability doesn't exist.</summary>
    public void LocalizeForestryAbility(string code, string displayName, string description)
    {
        EnsureInit();
        if (!available) return;
        object forestry = GetForestrySkillTemplate();
        if (forestry == null) return;
        try
        {
            object ability = miSkillFindAbility.Invoke(forestry, new object[] { code, false });
            // A missing ability is skipped silently, unlike the requirement helpers, which log it.
            if (ability == null) return;
            piAbilityDisplayName.SetValue(ability, displayName);
            piAbilityDescription.SetValue(ability, description);
        }
        catch (Exception ex) { WarnOnce($"LocalizeForestryAbility('{code}') threw: {ex.Message}"); }
    }

    /// <summary>The entity's forestry `PlayerSkill`, or null when xSkills isn't
    /// present or the entity has no "SkillSet" behavior.</summary>
    public object GetForestrySkill(Entity entity)
    {
        EnsureInit();
        if (!available || entity == null) return null;
        try
        {
            // Non-player entities, or players whose SkillSet behavior is absent, yield null
            // instead of an error.
            EntityBehavior behavior = entity.GetBehavior("SkillSet");
            if (behavior == null) return null;
            return miPlayerSetFindSkill.Invoke(behavior, new object[] { ForestrySkill, false });
        }
        catch (Exception ex) { WarnOnce($"GetForestrySkill threw: {ex.Message}"); return null; }
    }

    /// <summary>Adds experience to a player skill via
    /// `PlayerSkill.AddExperience(amount, invokeModifiers)`.</summary>
    public void AddExperience(object playerSkill, float amount, bool invokeModifiers = true)
    {
        EnsureInit();
        if (!available || playerSkill == null) return;
        try { miPlayerSkillAddExp.Invoke(playerSkill, new object[] { amount, invokeModifiers }); }
        catch (Exception ex) { WarnOnce($"AddExperience threw: {ex.Message}"); }
    }

    /// <summary>The player's own instance of an ability, `null` if not found.</summary>
    public object FindAbility(object playerSkill, string code)
    {
        EnsureInit();
        if (!available || playerSkill == null) return null;
        try { return miPlayerSkillFindAbility.Invoke(playerSkill, new object[] { code, false }); }
        catch (Exception ex) { WarnOnce($"FindAbility('{code}') threw: {ex.Message}"); return null; }
    }

    /// <summary>The player's tier in an ability; 0 when xSkills is absent.</summary>
    public int AbilityTier(object playerAbility)
    {
        EnsureInit();
        if (!available || playerAbility == null) return 0;
        try
        {
            object val = piPlayerAbilityTier.GetValue(playerAbility);
            // A non-int Tier value is treated as tier 0 instead of failing.
            return val is int t ? t : 0;
        }
        catch (Exception ex) { WarnOnce($"AbilityTier threw: {ex.Message}"); return 0; }
    }

    /// <summary>`PlayerAbility.SkillDependentFValue(skillLevel)`; 0 when
    /// xSkills is absent.</summary>
    public float SkillDependentF(object playerAbility, int skillLevel = 0)
    {
        EnsureInit();
        if (!available || playerAbility == null) return 0f;
        try
        {
            object val = miPlayerAbilitySkillDependentF.Invoke(playerAbility, new object[] { skillLevel });
            // A non-float return is reported as 0 so callers can use the value directly as a
            // multiplier or bonus.
            return val is float f ? f : 0f;
        }
        catch (Exception ex) { WarnOnce($"SkillDependentF threw: {ex.Message}"); return 0f; }
    }

    // ------------------------------------------------------------------
    // internal
    // ------------------------------------------------------------------

    /// <summary>The forestry `Skill` template, resolved once then memoized.</summary>
    public object GetForestrySkillTemplate()
    {
        EnsureInit();
        if (!available) return null;
        // The memo is filled without the lock, so two threads racing here may both call GetSkill
        // and one result overwrites the other.
        if (forestrySkillTemplate != null) return forestrySkillTemplate;
        // A null result is not memoized, so a later call retries GetSkill until forestry exists.
        try { forestrySkillTemplate = miGetSkill.Invoke(xLeveling, new object[] { ForestrySkill, false }); }
        catch (Exception ex) { WarnOnce($"GetSkill(\"{ForestrySkill}\") threw: {ex.Message}"); return null; }
        return forestrySkillTemplate;
    }

    /// <summary>Resolves the reflection handles on first call and caches the
    /// result; locks `initLock` and double-checks `initialized`, so only the
    /// first entrant runs TryResolve.</summary>
    private void EnsureInit()
    {
        // Fast path: once initialized is set, later callers read available without taking the
        // lock.
        if (initialized) return;
        lock (initLock)
        {
            // Re-checked under the lock so a thread that waited behind the first initializer does
            // not run TryResolve a second time.
            if (initialized) return;
            try
            {
                available = TryResolve();
            }
            catch (Exception ex)
            {
                available = false;
                WarnOnce($"resolve threw {ex.GetType().Name}: {ex.Message}");
            }
            // Set even after a failure or exception, so resolution is attempted once per instance
            // and never retried.
            initialized = true;
        }
    }

    private bool TryResolve()
    {
        // Checking both modids lets either the fork or the base xSkills enable the bridge; with
        // neither enabled this returns false without logging, so absence stays silent.
        if (!api.ModLoader.IsModEnabled(ForkModId) && !api.ModLoader.IsModEnabled(BaseModId))
            return false; // not present — not even worth a warning.

        // The mod system is looked up by full type name, so a renamed or moved XLeveling class
        // disables the bridge the same way as a missing mod.
        object xl = api.ModLoader.GetModSystem("XLib.XLeveling.XLeveling");
        if (xl == null) return false;

        // Every other xSkills type is resolved from this one assembly, so the bridge only works
        // when all of them ship together with XLeveling.
        Assembly asm = xl.GetType().Assembly;

        Type tXL = xl.GetType();
        Type tSkill = asm.GetType("XLib.XLeveling.Skill");
        Type tAbility = asm.GetType("XLib.XLeveling.Ability");
        Type tRequirement = asm.GetType("XLib.XLeveling.Requirement");
        Type tSkillReq = asm.GetType("XLib.XLeveling.SkillRequirement");
        Type tAbilityReq = asm.GetType("XLib.XLeveling.AbilityRequirement");
        Type tPSSet = asm.GetType("XLib.XLeveling.PlayerSkillSet");
        Type tPSkill = asm.GetType("XLib.XLeveling.PlayerSkill");
        Type tPAbil = asm.GetType("XLib.XLeveling.PlayerAbility");
        if (tSkill == null || tAbility == null || tRequirement == null || tSkillReq == null || tAbilityReq == null
            || tPSSet == null || tPSkill == null || tPAbil == null)
        {
            WarnOnce("one or more XLib.XLeveling types not found (fork API changed?)");
            return false;
        }

        // Each lookup passes exact parameter types, so an overload whose signature changes
        // resolves to null and fails the member check below rather than binding to the wrong
        // method.
        miGetSkill = tXL.GetMethod("GetSkill", new[] { typeof(string), typeof(bool) });
        miAddAbility = tSkill.GetMethod("AddAbility", new[] { tAbility });
        miSkillFindAbility = tSkill.GetMethod("FindAbility", new[] { typeof(string), typeof(bool) });
        miAbilityAddRequirement = tAbility.GetMethod("AddRequirement", new[] { tRequirement });

        ctorAbility = tAbility.GetConstructor(new[] { typeof(string), typeof(string), typeof(string), typeof(int), typeof(int), typeof(int[]), typeof(bool) });
        ctorSkillReq = tSkillReq.GetConstructor(new[] { tSkill, typeof(int), typeof(int), typeof(bool) });
        ctorAbilityReq = tAbilityReq.GetConstructor(new[] { tAbility, typeof(int), typeof(int), typeof(bool) });

        miPlayerSetFindSkill = tPSSet.GetMethod("FindSkill", new[] { typeof(string), typeof(bool) });
        miPlayerSkillAddExp = tPSkill.GetMethod("AddExperience", new[] { typeof(float), typeof(bool) });
        miPlayerSkillFindAbility = tPSkill.GetMethod("FindAbility", new[] { typeof(string), typeof(bool) });
        piPlayerAbilityTier = tPAbil.GetProperty("Tier");
        miPlayerAbilitySkillDependentF = tPAbil.GetMethod("SkillDependentFValue", new[] { typeof(int) });

        piAbilityDisplayName = tAbility.GetProperty("DisplayName");
        piAbilityDescription = tAbility.GetProperty("Description");

        // All handles the public methods invoke without a null check must be present; one miss
        // leaves Available false for the whole session.
        if (miGetSkill == null || miAddAbility == null || miSkillFindAbility == null
            || miAbilityAddRequirement == null || ctorAbility == null || ctorSkillReq == null
            || ctorAbilityReq == null || miPlayerSetFindSkill == null
            || miPlayerSkillAddExp == null || miPlayerSkillFindAbility == null || piPlayerAbilityTier == null
            || miPlayerAbilitySkillDependentF == null || piAbilityDisplayName == null || piAbilityDescription == null)
        {
            WarnOnce("one or more XLib.XLeveling members not found (fork API changed?)");
            return false;
        }

        // Only used for diagnostic logging (DescribeSkill).
        piPlayerSkillLevel = tPSkill.GetProperty("Level");
        piPlayerSkillExperience = tPSkill.GetProperty("Experience");
        piPlayerSkillRequiredExp = tPSkill.GetProperty("RequiredExperience");

        // xLeveling is assigned only after every required handle resolved, so a non-null value
        // implies a complete set.
        xLeveling = xl;
        return true;
    }

    /// <summary>Diagnostic-only: pulls Level/Experience/RequiredExperience off a
    /// `PlayerSkill` instance for a log line. "?" placeholders if anything's
    /// null/missing, never a crash on a log-only path.</summary>
    public string DescribeSkill(object playerSkill)
    {
        // This does not call EnsureInit, so before the first other call it always returns "?".
        if (!available || playerSkill == null) return "?";
        if (piPlayerSkillLevel == null || piPlayerSkillExperience == null) return "?";
        try
        {
            object lvl = piPlayerSkillLevel.GetValue(playerSkill);
            object exp = piPlayerSkillExperience.GetValue(playerSkill);
            // RequiredExperience is optional; its absence shows "?" after the slash while level
            // and experience still print.
            object req = piPlayerSkillRequiredExp?.GetValue(playerSkill);
            return $"lvl={(lvl is int l ? l.ToString() : "?")} exp={(exp is float e ? e.ToString("0.####") : "?")}/{(req is float r ? r.ToString("0.#") : "?")}";
        }
        catch { return "?"; }
    }

    /// <summary>Once-per-process warning — a miss is permanent for the session,
    /// so IW logs *why* once instead of on every call.</summary>
    private void WarnOnce(string reason)
    {
        // The flag is not locked, so concurrent first failures could log more than once; the guard
        // only stops later repeats.
        if (warned) return;
        warned = true;
        api.Logger.Warning("[immersivewoodworking] xSkills integration disabled/degraded: {0}. IW runs normally without it.", reason);
    }
}
