// Stand-in for VikingLib's character stats (VikingLib.Stats), written from the mod's calls: stat
// modifiers kept per character and owner, optional conditions checked when a stat is read, and a
// host API that reads a stat's resulting value.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingLib.Stats
{
    public enum StatType
    {
        WalkSpeed,
        JogSpeed,
        RunSpeed,
        AttackSpeed,
        DamagePhysical,
        DamageElemental,
        StaminaRegen,
        HealthRegen,
        EitrRegen
    }

    /// <summary>
    /// How a modifier combines: value = (base + sum of Additive) * (1 + sum of Increased) * product of Multiplier.
    /// </summary>
    public enum ModifierTier
    {
        Additive = 0,
        Increased = 1,
        Multiplier = 2
    }

    public sealed class CharacterStat
    {
        public CharacterStat(StatType type, string displayName)
        {
            Type = type;
            DisplayName = displayName;
        }

        public StatType Type { get; }
        public string DisplayName { get; }

        public override string ToString() => DisplayName;
    }

    public static class CharacterStats
    {
        public static CharacterStat WalkSpeed { get; } = new CharacterStat(StatType.WalkSpeed, "Walk Speed");
        public static CharacterStat JogSpeed { get; } = new CharacterStat(StatType.JogSpeed, "Jog Speed");
        public static CharacterStat RunSpeed { get; } = new CharacterStat(StatType.RunSpeed, "Run Speed");
        public static CharacterStat AttackSpeed { get; } = new CharacterStat(StatType.AttackSpeed, "Attack Speed");
        public static CharacterStat DamagePhysical { get; } = new CharacterStat(StatType.DamagePhysical, "Physical Damage");
        public static CharacterStat DamageElemental { get; } = new CharacterStat(StatType.DamageElemental, "Elemental Damage");
        public static CharacterStat StaminaRegen { get; } = new CharacterStat(StatType.StaminaRegen, "Stamina Regeneration");
        public static CharacterStat HealthRegen { get; } = new CharacterStat(StatType.HealthRegen, "Health Regeneration");
        public static CharacterStat EitrRegen { get; } = new CharacterStat(StatType.EitrRegen, "Eitr Regeneration");
    }

    public sealed class StatModifier
    {
        public StatModifier(StatType statType, ModifierTier tier, float value, string source, Func<Character, bool> condition = null, object owner = null)
        {
            StatType = statType;
            Tier = tier;
            Value = value;
            Source = source;
            Condition = condition;
            Owner = owner;
        }

        public StatType StatType { get; }
        public ModifierTier Tier { get; }
        public float Value { get; }
        public string Source { get; }
        public Func<Character, bool> Condition { get; }
        public object Owner { get; internal set; }

        /// <summary>True when the modifier has no condition or its condition holds for the character.</summary>
        public bool IsActiveFor(Character character) => Condition == null || Condition(character);

        public override string ToString() => $"{Source}: {StatType} {Tier} {Value}";
    }

    /// <summary>A modifier template carried by a status effect definition; scaled by stacks when applied.</summary>
    public sealed class StatModifierBlueprint
    {
        public StatModifierBlueprint(StatType? statType, ModifierTier tier, float valuePerStack, string source, Func<Character, bool> condition = null)
        {
            StatType = statType;
            Tier = tier;
            ValuePerStack = valuePerStack;
            Source = source;
            Condition = condition;
        }

        public StatType? StatType { get; }
        public ModifierTier Tier { get; }
        public float ValuePerStack { get; }
        public string Source { get; }
        public Func<Character, bool> Condition { get; }

        /// <summary>
        /// The modifier for the given stack count: additive and increased values add up per stack,
        /// a multiplier is applied once per stack. Null when the blueprint names no stat.
        /// </summary>
        public StatModifier CreateModifier(int stacks, string fallbackSource, object owner)
        {
            if (!StatType.HasValue)
            {
                return null;
            }
            int n = Math.Max(1, stacks);
            float value = Tier == ModifierTier.Multiplier ? (float)Math.Pow(ValuePerStack, n) : ValuePerStack * n;
            return new StatModifier(StatType.Value, Tier, value, Source ?? fallbackSource, Condition, owner);
        }
    }

    public static class CharacterStatManager
    {
        private static readonly Dictionary<Character, List<StatModifier>> s_modifiers =
            new Dictionary<Character, List<StatModifier>>(ReferenceEqualityComparer.Instance);

        private static List<StatModifier> ListFor(Character character, bool create)
        {
            if (character is null)
            {
                throw new ArgumentNullException(nameof(character));
            }
            if (!s_modifiers.TryGetValue(character, out List<StatModifier> list) && create)
            {
                list = new List<StatModifier>();
                s_modifiers[character] = list;
            }
            return list;
        }

        public static void AddModifier(Character character, StatModifier modifier)
        {
            if (modifier == null)
            {
                throw new ArgumentNullException(nameof(modifier));
            }
            ListFor(character, true).Add(modifier);
        }

        public static void AddIncreased(Character character, CharacterStat stat, float value, string source, Func<Character, bool> condition = null, object owner = null)
        {
            AddModifier(character, new StatModifier(stat.Type, ModifierTier.Increased, value, source, condition, owner));
        }

        /// <summary>Removes every modifier of the character that has this owner; returns how many.</summary>
        public static int RemoveModifiersByOwner(Character character, object owner)
        {
            List<StatModifier> list = ListFor(character, false);
            return list == null ? 0 : list.RemoveAll(m => ReferenceEquals(m.Owner, owner));
        }

        /// <summary>Removes the owner's modifiers, then adds the given ones under that owner.</summary>
        public static void ReplaceModifiersByOwner(Character character, object owner, List<StatModifier> modifiers)
        {
            RemoveModifiersByOwner(character, owner);
            if (modifiers == null)
            {
                return;
            }
            foreach (StatModifier modifier in modifiers)
            {
                if (modifier == null)
                {
                    continue;
                }
                if (modifier.Owner == null)
                {
                    modifier.Owner = owner;
                }
                AddModifier(character, modifier);
            }
        }

        /// <summary>Host API: every modifier registered on the character, active or not.</summary>
        public static IReadOnlyList<StatModifier> GetModifiers(Character character)
        {
            List<StatModifier> list = ListFor(character, false);
            return list == null ? Array.Empty<StatModifier>() : list.ToArray();
        }

        /// <summary>Host API: the modifiers of one stat whose condition currently holds.</summary>
        public static IReadOnlyList<StatModifier> GetActiveModifiers(Character character, StatType stat)
        {
            List<StatModifier> list = ListFor(character, false);
            if (list == null)
            {
                return Array.Empty<StatModifier>();
            }
            return list.Where(m => m.StatType == stat && m.IsActiveFor(character)).ToArray();
        }

        /// <summary>Host API: (base + sum Additive) * (1 + sum Increased) * product Multiplier over active modifiers.</summary>
        public static float GetValue(Character character, StatType stat, float baseValue)
        {
            float additive = 0f;
            float increased = 0f;
            float multiplier = 1f;
            foreach (StatModifier m in GetActiveModifiers(character, stat))
            {
                switch (m.Tier)
                {
                    case ModifierTier.Additive:
                        additive += m.Value;
                        break;
                    case ModifierTier.Increased:
                        increased += m.Value;
                        break;
                    case ModifierTier.Multiplier:
                        multiplier *= m.Value;
                        break;
                }
            }
            return (baseValue + additive) * (1f + increased) * multiplier;
        }
    }
}
