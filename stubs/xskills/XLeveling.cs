// Stand-in of the optional xSkills mod (its XLib.XLeveling part), written only from what the woodworking
// mod's XSkillsCompat looks up by reflection: skills that hold abilities with tiers and values, requirements,
// and each player's experience, levels and learned tiers. The host loads it only with `--with xskills`.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

[assembly: ModInfo("xSkills", "xskills")]

namespace XLib.XLeveling;

/// <summary>The skills of the game, on each side; a player's share of them is the "SkillSet" entity behaviour.</summary>
public class XLeveling : ModSystem
{
    readonly List<Skill> skills = new();
    public IReadOnlyList<Skill> Skills => skills;
    ILogger serverLog;

    public override void Start(ICoreAPI api)
    {
        if (api.Side == EnumAppSide.Server) serverLog = api.Logger;
        RegisterSkill(new Skill("forestry"));
    }

    // Each joining player gets their own skill set.
    public override void StartServerSide(ICoreServerAPI api)
    {
        api.Event.PlayerJoin += player =>
        {
            if (player.Entity.GetBehavior("SkillSet") == null) player.Entity.Behaviors.Add(new PlayerSkillSet(player.Entity, this));
        };
    }

    /// <summary>Adds a skill; false when one of that name exists.</summary>
    public bool RegisterSkill(Skill skill)
    {
        if (skills.Any(s => s.Name == skill.Name)) return false;
        skill.ServerLog = serverLog;
        skills.Add(skill);
        return true;
    }

    public Skill GetSkill(string name, bool allowDisabled = false) => skills.Find(s => s.Name == name && (allowDisabled || s.Enabled));
}

public class Skill
{
    public readonly string Name;
    public bool Enabled = true;
    public int MaxLevel;
    /// <summary>Experience for the next level: ExpPerLevel times the current level.</summary>
    public float ExpPerLevel;
    /// <summary>Applied to gained experience when the gain invokes the modifiers.</summary>
    public float ExpMultiplier = 1f;
    public readonly List<Ability> Abilities = new();
    /// <summary>The server's log, where what the skill receives is told; null on the client.</summary>
    internal ILogger ServerLog;

    public Skill(string name, int maxLevel = 25, float expPerLevel = 1f) { Name = name; MaxLevel = maxLevel; ExpPerLevel = expPerLevel; }

    public float RequiredExperience(int level) => ExpPerLevel * level;

    /// <summary>Adds an ability and returns its index; -1 when one of that name exists.</summary>
    public int AddAbility(Ability ability)
    {
        if (Abilities.Any(a => a.Name == ability.Name)) return -1;
        ability.Skill = this;
        Abilities.Add(ability);
        ServerLog?.Notification("[xskills] {0} ability {1} added, {2} tier(s)", Name, ability.Name, ability.MaxTier);
        return Abilities.Count - 1;
    }

    public Ability FindAbility(string name, bool allowDisabled = false) => Abilities.Find(a => a.Name == name && (allowDisabled || a.Enabled));
}

public class Ability
{
    public readonly string Name;
    public string DisplayName { get; set; }
    public string Description { get; set; }
    /// <summary>The skill level needed to learn the first tier.</summary>
    public readonly int MinLevel;
    public readonly int MaxTier;
    /// <summary>The values of each tier in turn, Values.Length / MaxTier of them per tier.</summary>
    public readonly int[] Values;
    public readonly bool HideUntilLearnable;
    public bool Enabled = true;
    public Skill Skill;
    public readonly List<Requirement> Requirements = new();

    public Ability(string name, string displayName, string description, int minLevel, int maxTier, int[] values, bool hideUntilLearnable)
    {
        Name = name; DisplayName = displayName; Description = description;
        MinLevel = minLevel; MaxTier = maxTier; Values = values ?? Array.Empty<int>(); HideUntilLearnable = hideUntilLearnable;
    }

    public int ValuesPerTier => MaxTier > 0 ? Values.Length / MaxTier : 0;

    public void AddRequirement(Requirement requirement) => Requirements.Add(requirement);
}

/// <summary>A condition on a player for holding an ability at MinimumTier or above.</summary>
public abstract class Requirement
{
    public readonly int MinimumTier;
    public readonly bool Hidden;

    protected Requirement(int minTier, bool hidden) { MinimumTier = minTier; Hidden = hidden; }

    public bool IsFulfilled(PlayerAbility playerAbility, int tier) => tier < MinimumTier || Fulfilled(playerAbility.PlayerSkill.SkillSet);

    protected abstract bool Fulfilled(PlayerSkillSet skillSet);
}

/// <summary>The player's skill at a level.</summary>
public class SkillRequirement : Requirement
{
    public readonly Skill Skill;
    public readonly int Level;

    public SkillRequirement(Skill skill, int level, int minTier, bool hidden) : base(minTier, hidden) { Skill = skill; Level = level; }

    protected override bool Fulfilled(PlayerSkillSet skillSet) => skillSet.FindSkill(Skill.Name, true)?.Level >= Level;
}

/// <summary>Another ability learned to a tier.</summary>
public class AbilityRequirement : Requirement
{
    public readonly Ability Ability;
    public readonly int Tier;

    public AbilityRequirement(Ability ability, int reqTier, int minTier, bool hidden) : base(minTier, hidden) { Ability = ability; Tier = reqTier; }

    protected override bool Fulfilled(PlayerSkillSet skillSet) => skillSet.FindSkill(Ability.Skill.Name, true)?.FindAbility(Ability.Name, true)?.Tier >= Tier;
}

/// <summary>A player's skills: the entity behaviour "SkillSet".</summary>
public class PlayerSkillSet : EntityBehavior
{
    public readonly List<PlayerSkill> PlayerSkills;

    public PlayerSkillSet(Entity entity, XLeveling xLeveling) : base(entity)
    {
        PlayerSkills = xLeveling.Skills.Select(s => new PlayerSkill(s, this)).ToList();
    }

    public override string PropertyName() => "SkillSet";

    public PlayerSkill FindSkill(string name, bool allowDisabled = false) => PlayerSkills.Find(p => p.Skill.Name == name && (allowDisabled || p.Skill.Enabled));
}

/// <summary>A player's level and experience in one skill; each level gained gives an ability point.</summary>
public class PlayerSkill
{
    public readonly Skill Skill;
    public readonly PlayerSkillSet SkillSet;
    public int Level { get; private set; } = 1;
    public float Experience { get; private set; }
    public int AbilityPoints { get; private set; }
    public float RequiredExperience => Skill.RequiredExperience(Level);
    readonly List<PlayerAbility> abilities = new();

    public PlayerSkill(Skill skill, PlayerSkillSet skillSet) { Skill = skill; SkillSet = skillSet; }

    public void AddExperience(float experience, bool invokeModifiers = true)
    {
        if (experience <= 0f || Level >= Skill.MaxLevel) return;
        Experience += invokeModifiers ? experience * Skill.ExpMultiplier : experience;
        while (Level < Skill.MaxLevel && Experience >= RequiredExperience)
        {
            Experience -= RequiredExperience;
            Level++;
            AbilityPoints++;
        }
        Skill.ServerLog?.Notification("[xskills] +{0} {1} experience: level {2}, experience {3}", experience, Skill.Name, Level, Experience);
    }

    /// <summary>The player's own instance of one of the skill's abilities, at tier 0 until learned.</summary>
    public PlayerAbility FindAbility(string name, bool allowDisabled = false)
    {
        var ability = Skill.FindAbility(name, allowDisabled);
        if (ability == null) return null;
        var own = abilities.Find(a => a.Ability == ability);
        if (own == null) abilities.Add(own = new PlayerAbility(ability, this));
        return own;
    }

    internal void SpendPoint() => AbilityPoints--;
}

/// <summary>A player's tier in one ability.</summary>
public class PlayerAbility
{
    public readonly Ability Ability;
    public readonly PlayerSkill PlayerSkill;
    public int Tier { get; private set; }

    public PlayerAbility(Ability ability, PlayerSkill playerSkill) { Ability = ability; PlayerSkill = playerSkill; }

    /// <summary>Whether the next tier can be learned: a free ability point, the ability's level and every requirement.</summary>
    public bool CanLearn => Tier < Ability.MaxTier && PlayerSkill.AbilityPoints > 0 && PlayerSkill.Level >= Ability.MinLevel
        && Ability.Requirements.All(r => r.IsFulfilled(this, Tier + 1));

    /// <summary>Spends an ability point on the next tier.</summary>
    public bool Learn()
    {
        if (!CanLearn) return false;
        Tier++;
        PlayerSkill.SpendPoint();
        return true;
    }

    /// <summary>One of the current tier's values; 0 below tier 1.</summary>
    public int Value(int index) => Tier > 0 ? Ability.Values[(Tier - 1) * Ability.ValuesPerTier + index] : 0;

    /// <summary>
    /// A share that grows with the skill level, from the three tier values starting at <paramref name="index"/>:
    /// base percent plus percent per level times the level, capped by the third; 0 below tier 1.
    /// </summary>
    public float SkillDependentFValue(int index = 0)
        => Tier > 0 ? Math.Min(Value(index) + Value(index + 1) * PlayerSkill.Level, Value(index + 2)) / 100f : 0f;
}
