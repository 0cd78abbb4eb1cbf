/*
 * Estimates how much cold protection a player's equipped items give, capped at 0.9, and reports
 * whether one of two frost-resistance status effects is active. CalculatePlayerInsulation adds up
 * GetItemInsulation for each equipped item, keyed by its drop prefab name or its shared name.
 * GetItemInsulation resolves a value from a fixed table, then from frost resistance on the item,
 * then from name keywords for armour slots. The table is a static case-insensitive dictionary that
 * is only read after initialization.
 */
using System;
using System.Collections.Generic;

namespace VikingClimate.Features.Temperature;

public static class GearInsulationRegistry
{
    /// <summary>
    /// Keys are item prefab names matched without regard to case; the values of all equipped items
    /// are added together.
    /// </summary>
    private static readonly Dictionary<string, float> _gearInsulation = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
    {
        // Helmets
        { "HelmetLeather", 0.05f },
        { "HelmetTrollLeather", 0.07f },
        { "HelmetBronze", 0.03f },
        { "HelmetIron", 0.03f },
        { "HelmetPadded", 0.12f },
        { "HelmetDrake", 0.15f },
        { "HelmetFenris", 0.12f },
        { "HelmetMage", 0.10f },
        { "HelmetCarapace", 0.08f },
        { "HelmetFlametal", 0.06f },
        { "HelmetAshlandsMedium", 0.08f },

        // Chest
        { "ArmorRags", 0.05f },
        { "ArmorLeatherChest", 0.10f },
        { "ArmorTrollLeatherChest", 0.12f },
        { "ArmorBronzeChest", 0.08f },
        { "ArmorIronChest", 0.09f },
        { "ArmorPaddedChest", 0.22f },
        { "ArmorWolfChest", 0.30f },
        { "ArmorFenrisChest", 0.26f },
        { "ArmorMageChest", 0.18f },
        { "ArmorCarapaceChest", 0.12f },
        { "ArmorFlametalChest", 0.10f },
        { "ArmorAskChest", 0.14f },

        // Legs
        { "ArmorRagsLegs", 0.05f },
        { "ArmorLeatherLegs", 0.08f },
        { "ArmorTrollLeatherLegs", 0.10f },
        { "ArmorBronzeLegs", 0.06f },
        { "ArmorIronLegs", 0.07f },
        { "ArmorPaddedLegs", 0.18f },
        { "ArmorWolfLegs", 0.25f },
        { "ArmorFenrisLegs", 0.22f },
        { "ArmorMageLegs", 0.14f },
        { "ArmorCarapaceLegs", 0.10f },
        { "ArmorFlametalLegs", 0.08f },
        { "ArmorAskLegs", 0.12f },

        // Capes
        { "CapeDeerHide", 0.08f },
        { "CapeTrollHide", 0.10f },
        { "CapeLinen", 0.10f },
        { "CapeWolf", 0.20f },
        { "CapeLox", 0.22f },
        { "CapeFeather", 0.20f },
        { "CapeAsk", 0.22f },
        { "CapeAsh", 0.24f }
    };

    public static float CalculatePlayerInsulation(Player player, out bool hasFrostResistanceMead)
    {
        // Set before the null check, so a null player yields false and zero insulation.
        hasFrostResistanceMead = false;
        if (player == null) return 0f;

        float totalInsulation = 0f;

        // 1. Equipped Gear
        Inventory? inv = player.GetInventory();
        if (inv != null)
        {
            foreach (ItemDrop.ItemData item in inv.GetEquippedItems())
            {
                if (item?.m_shared == null) continue;

                // The drop prefab name is preferred because the table is keyed by prefab names;
                // the shared name is used when no prefab is attached.
                string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
                float itemInsulation = GetItemInsulation(prefabName, item.m_shared);
                // Example: ArmorWolfChest 0.30 + ArmorWolfLegs 0.25 + CapeWolf 0.20 + HelmetDrake
                // 0.15 = 0.90, exactly the cap.
                totalInsulation += itemInsulation;
            }
        }

        // 2. Mead Frost Resist
        SEMan? sem = player.GetSEMan();
        if (sem != null)
        {
            // Status effects are looked up by stable name hash; either name sets the flag, and
            // neither changes the insulation total.
            hasFrostResistanceMead = sem.HaveStatusEffect("FrostResist".GetStableHashCode()) || sem.HaveStatusEffect("MeadFrostResist".GetStableHashCode());
        }

        // Example: 0.30 + 0.25 + 0.24 + 0.15 = 0.94 is returned as 0.9.
        return Math.Min(0.9f, totalInsulation);
    }

    /// <summary>
    /// Lookup order: the explicit table, then frost resistance on the item, then name keywords for
    /// armour slots only; the first match wins.
    /// </summary>
    public static float GetItemInsulation(string name, ItemDrop.ItemData.SharedData shared)
    {
        if (string.IsNullOrEmpty(name)) return 0f;

        // A table entry wins even when the item also has frost modifiers.
        if (_gearInsulation.TryGetValue(name, out float val))
        {
            return val;
        }

        // Fallback: check damage modifiers for Frost resistance
        if (shared.m_damageModifiers != null)
        {
            // Only Resistant or VeryResistant frost modifiers count, both giving 0.22; other frost
            // modifiers fall through to the slot check.
            foreach (HitData.DamageModPair mod in shared.m_damageModifiers)
            {
                if (mod.m_type == HitData.DamageType.Frost)
                {
                    if (mod.m_modifier == HitData.DamageModifier.Resistant || mod.m_modifier == HitData.DamageModifier.VeryResistant)
                    {
                        return 0.22f; // Fenris style cold resist
                    }
                }
            }
        }

        // Weapons, shields, tools and other non-armour items get no keyword insulation.
        if (shared.m_itemType != ItemDrop.ItemData.ItemType.Chest && shared.m_itemType != ItemDrop.ItemData.ItemType.Legs &&
            shared.m_itemType != ItemDrop.ItemData.ItemType.Helmet && shared.m_itemType != ItemDrop.ItemData.ItemType.Shoulder)
        {
            return 0f;
        }

        // Keyword-based fallback
        string lowerName = name.ToLowerInvariant();
        // Checks run in order and the first match wins: an unlisted helmet named
        // "PaddedLeatherHood" gets 0.16 from "padded", not 0.08 from "leather".
        if (lowerName.Contains("wolf") || lowerName.Contains("fenris") || lowerName.Contains("lox"))
        {
            return 0.2f;
        }
        if (lowerName.Contains("padded"))
        {
            return 0.16f;
        }
        if (lowerName.Contains("troll") || lowerName.Contains("leather"))
        {
            return 0.08f;
        }
        if (lowerName.Contains("cape") || lowerName.Contains("cloak"))
        {
            return 0.10f;
        }
        if (lowerName.Contains("armor") || lowerName.Contains("helmet"))
        {
            return 0.05f;
        }

        // An armour-slot item whose name contains none of the keywords gets no insulation.
        return 0f;
    }
}
