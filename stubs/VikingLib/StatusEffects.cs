// Stand-in for VikingLib's status effects (VikingLib.StatusEffects), written from the mod's calls: a
// builder makes a definition and its effect, the registry keeps effects by id, and Apply/Remove put
// the effect on a character's SEMan and its stat modifiers (owner = the effect on the SEMan) on the
// character's stats.
using System;
using System.Collections.Generic;
using UnityEngine;
using VikingLib.Stats;

namespace VikingLib.StatusEffects
{
    public class VikingStatusEffectDefinition
    {
        public VikingStatusEffectDefinition(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("A status effect needs an id.", nameof(id));
            }
            Name = id;
            DisplayName = id;
        }

        /// <summary>The effect's id (also the effect object's name).</summary>
        public string Name { get; }
        public string DisplayName { get; set; }
        public string Tooltip { get; set; } = "";
        public Sprite Icon { get; set; }
        /// <summary>Seconds the effect lasts; 0 means until removed.</summary>
        public float Duration { get; set; }
        public int MaxStacks { get; set; } = 1;
        public List<StatModifierBlueprint> Modifiers { get; } = new List<StatModifierBlueprint>();
    }

    public class VikingStatusEffect : StatusEffect
    {
        public VikingStatusEffectDefinition Definition { get; internal set; }

        /// <summary>Stacks given by the last Apply.</summary>
        public int Stacks { get; internal set; }

        /// <summary>Leaving the SEMan (removed, expired, cleared) takes this effect's modifiers off its character.</summary>
        public override void Stop()
        {
            base.Stop();
            if (m_character is not null)
            {
                CharacterStatManager.RemoveModifiersByOwner(m_character, this);
            }
        }
    }

    public sealed class StatusEffectBuilder
    {
        private readonly VikingStatusEffectDefinition _definition;

        private StatusEffectBuilder(string id)
        {
            _definition = new VikingStatusEffectDefinition(id);
        }

        public static StatusEffectBuilder Create(string id) => new StatusEffectBuilder(id);

        public StatusEffectBuilder WithName(string name)
        {
            _definition.DisplayName = name;
            return this;
        }

        public StatusEffectBuilder WithTooltip(string tooltip)
        {
            _definition.Tooltip = tooltip ?? "";
            return this;
        }

        public StatusEffectBuilder WithIcon(Sprite icon)
        {
            _definition.Icon = icon;
            return this;
        }

        public StatusEffectBuilder WithDuration(float seconds)
        {
            _definition.Duration = Math.Max(0f, seconds);
            return this;
        }

        public StatusEffectBuilder WithMaxStacks(int maxStacks = 1)
        {
            _definition.MaxStacks = Math.Max(1, maxStacks);
            return this;
        }

        /// <summary>Makes the effect without registering it.</summary>
        public VikingStatusEffect Build()
        {
            var effect = ScriptableObject.CreateInstance<VikingStatusEffect>();
            effect.name = _definition.Name;
            effect.m_name = _definition.DisplayName;
            effect.m_tooltip = _definition.Tooltip;
            effect.m_icon = _definition.Icon;
            effect.m_ttl = _definition.Duration;
            effect.Definition = _definition;
            return effect;
        }

        public VikingStatusEffect BuildAndRegister()
        {
            VikingStatusEffect effect = Build();
            StatusEffectRegistry.Register(effect);
            return effect;
        }
    }

    public static class StatusEffectRegistry
    {
        private static readonly Dictionary<string, VikingStatusEffect> s_effects = new Dictionary<string, VikingStatusEffect>(StringComparer.Ordinal);

        // The effect instance each character carries per id, as returned by its SEMan.
        private static readonly Dictionary<Character, Dictionary<string, VikingStatusEffect>> s_active =
            new Dictionary<Character, Dictionary<string, VikingStatusEffect>>(ReferenceEqualityComparer.Instance);

        /// <summary>Registers the effect under its definition's id, replacing an earlier one with that id.</summary>
        public static void Register(VikingStatusEffect effect)
        {
            if (effect?.Definition == null)
            {
                throw new ArgumentException("Only built effects with a definition can be registered.", nameof(effect));
            }
            s_effects[effect.Definition.Name] = effect;
        }

        public static bool IsRegistered(string id) => id != null && s_effects.ContainsKey(id);

        public static VikingStatusEffect Get(string id)
        {
            return id != null && s_effects.TryGetValue(id, out VikingStatusEffect effect) ? effect : null;
        }

        /// <summary>
        /// Puts the effect on the character's SEMan (or refreshes it) and its modifiers on the
        /// character's stats, scaled by stacks (at most the definition's MaxStacks). The duration
        /// (0: until removed) becomes the effect's m_ttl; a negative one keeps the definition's.
        /// </summary>
        public static void Apply(Character character, string id, int stacks, float duration)
        {
            VikingStatusEffect template = Get(id);
            if (character is null || template == null)
            {
                return;
            }
            SEMan seman = character.GetSEMan();
            if (seman == null)
            {
                return;
            }

            VikingStatusEffect instance = FindActive(character, id);
            if (instance == null)
            {
                StatusEffect added = seman.AddStatusEffect(template, true);
                instance = added as VikingStatusEffect ?? FindOnSEMan(seman, id);
                if (instance == null)
                {
                    // The SEMan refused the effect.
                    return;
                }
            }
            else
            {
                instance.ResetTime();
            }

            VikingStatusEffectDefinition definition = instance.Definition ?? template.Definition;
            instance.Stacks = Math.Min(Math.Max(1, stacks), Math.Max(1, definition.MaxStacks));
            instance.m_ttl = duration < 0f ? definition.Duration : duration;

            var modifiers = new List<StatModifier>();
            foreach (StatModifierBlueprint blueprint in definition.Modifiers)
            {
                StatModifier modifier = blueprint?.CreateModifier(instance.Stacks, instance.name, instance);
                if (modifier != null)
                {
                    modifiers.Add(modifier);
                }
            }
            CharacterStatManager.ReplaceModifiersByOwner(character, instance, modifiers);
            ActiveFor(character)[id] = instance;
        }

        /// <summary>Takes the effect off the character's SEMan and its modifiers off the character's stats.</summary>
        public static void Remove(Character character, string id)
        {
            VikingStatusEffect template = Get(id);
            if (character is null || id == null)
            {
                return;
            }
            SEMan seman = character.GetSEMan();
            VikingStatusEffect instance = null;
            if (s_active.TryGetValue(character, out Dictionary<string, VikingStatusEffect> active) && active.TryGetValue(id, out instance))
            {
                active.Remove(id);
            }
            instance ??= seman == null ? null : FindOnSEMan(seman, id);

            if (instance != null)
            {
                CharacterStatManager.RemoveModifiersByOwner(character, instance);
            }
            StatusEffect effect = (StatusEffect)instance ?? template;
            if (seman != null && effect != null)
            {
                seman.RemoveStatusEffect(effect.NameHash(), false);
            }
        }

        /// <summary>Host API: the effect instance the character currently carries under this id, or null.</summary>
        public static VikingStatusEffect GetActive(Character character, string id)
        {
            return character is null ? null : FindActive(character, id);
        }

        private static Dictionary<string, VikingStatusEffect> ActiveFor(Character character)
        {
            if (!s_active.TryGetValue(character, out Dictionary<string, VikingStatusEffect> active))
            {
                active = new Dictionary<string, VikingStatusEffect>(StringComparer.Ordinal);
                s_active[character] = active;
            }
            return active;
        }

        // The tracked instance, if the SEMan still has it; a stale one (removed by other means) is
        // dropped together with its modifiers.
        private static VikingStatusEffect FindActive(Character character, string id)
        {
            if (!s_active.TryGetValue(character, out Dictionary<string, VikingStatusEffect> active)
                || !active.TryGetValue(id, out VikingStatusEffect instance))
            {
                return null;
            }
            SEMan seman = character.GetSEMan();
            if (seman != null && seman.GetStatusEffects().Contains(instance))
            {
                return instance;
            }
            active.Remove(id);
            CharacterStatManager.RemoveModifiersByOwner(character, instance);
            return null;
        }

        private static VikingStatusEffect FindOnSEMan(SEMan seman, string id)
        {
            foreach (StatusEffect effect in seman.GetStatusEffects())
            {
                if (effect is VikingStatusEffect viking && viking.Definition != null && viking.Definition.Name == id)
                {
                    return viking;
                }
            }
            return null;
        }
    }
}
