/*
 * Estimates how much a player's equipped gear insulates against cold and whether a
 * frost-resistance effect is active. CalculatePlayerInsulation collects the equipped items into a
 * set and picks a key for each: the drop prefab name without "(Clone)", or else the shared name
 * token. It then sums the values GetItemInsulation returns and caps the total at 0.90.
 * GetItemInsulation consults a fixed case-insensitive table first, then falls back to item frost
 * resistance, name keywords and slot. The table is the only shared state, and it is only read
 * after type initialisation.
 */
using System;
using System.Collections.Generic;

namespace VikingClimate.Features.Temperature
{
    public static class GearInsulationRegistry
    {
        /// <summary>
        /// Each item is listed under both its prefab name and its $item name token, so either key
        /// matches. The comparer ignores case, so two keys that differ only in case count as
        /// duplicates, and the initializer would then throw when the class is first used. Values
        /// are fractions added up across slots, for example wolf chest 0.30 plus wolf legs 0.25
        /// gives 0.55.
        /// </summary>
        private static readonly Dictionary<string, float> _gearInsulation = new(StringComparer.OrdinalIgnoreCase)
        {
            // Helmets
            { "HelmetLeather", 0.05f },
            { "$item_helmet_leather", 0.05f },
            { "HelmetTrollLeather", 0.07f },
            { "$item_helmet_trollleather", 0.07f },
            { "HelmetBronze", 0.03f },
            { "$item_helmet_bronze", 0.03f },
            { "HelmetIron", 0.03f },
            { "$item_helmet_iron", 0.03f },
            { "HelmetPadded", 0.12f },
            { "$item_helmet_padded", 0.12f },
            { "HelmetDrake", 0.15f },
            { "$item_helmet_drake", 0.15f },
            { "HelmetFenris", 0.12f },
            { "$item_helmet_fenris", 0.12f },
            { "HelmetMage", 0.10f },
            { "$item_helmet_mage", 0.10f },
            { "HelmetCarapace", 0.08f },
            { "$item_helmet_carapace", 0.08f },
            { "HelmetFlametal", 0.06f },
            { "$item_helmet_flametal", 0.06f },
            { "HelmetAshlandsMedium", 0.08f },
            { "$item_helmet_ashlandsmedium", 0.08f },
            // Chest pieces
            { "ArmorRags", 0.05f },
            { "$item_chest_rags", 0.05f },
            { "$item_rags_chest", 0.05f },
            { "ArmorLeatherChest", 0.10f },
            { "$item_chest_leather", 0.10f },
            { "ArmorTrollLeatherChest", 0.12f },
            { "$item_chest_trollleather", 0.12f },
            { "ArmorBronzeChest", 0.08f },
            { "$item_chest_bronze", 0.08f },
            { "ArmorIronChest", 0.09f },
            { "$item_chest_iron", 0.09f },
            { "ArmorPaddedChest", 0.22f },
            { "$item_chest_padded", 0.22f },
            { "ArmorWolfChest", 0.30f },
            { "$item_chest_wolf", 0.30f },
            { "ArmorFenrisChest", 0.26f },
            { "$item_chest_fenris", 0.26f },
            { "ArmorMageChest", 0.18f },
            { "$item_chest_mage", 0.18f },
            { "ArmorCarapaceChest", 0.12f },
            { "$item_chest_carapace", 0.12f },
            { "ArmorFlametalChest", 0.10f },
            { "$item_chest_flametal", 0.10f },
            { "ArmorAskChest", 0.14f },
            { "$item_chest_ask", 0.14f },
            // Leg pieces
            { "ArmorRagsLegs", 0.05f },
            { "$item_legs_rags", 0.05f },
            { "$item_rags_legs", 0.05f },
            { "ArmorLeatherLegs", 0.08f },
            { "$item_legs_leather", 0.08f },
            { "ArmorTrollLeatherLegs", 0.10f },
            { "$item_legs_trollleather", 0.10f },
            { "ArmorBronzeLegs", 0.06f },
            { "$item_legs_bronze", 0.06f },
            { "ArmorIronLegs", 0.07f },
            { "$item_legs_iron", 0.07f },
            { "ArmorPaddedLegs", 0.18f },
            { "$item_legs_padded", 0.18f },
            { "ArmorWolfLegs", 0.25f },
            { "$item_legs_wolf", 0.25f },
            { "ArmorFenrisLegs", 0.22f },
            { "$item_legs_fenris", 0.22f },
            { "ArmorMageLegs", 0.14f },
            { "$item_legs_mage", 0.14f },
            { "ArmorCarapaceLegs", 0.10f },
            { "$item_legs_carapace", 0.10f },
            { "ArmorFlametalLegs", 0.08f },
            { "$item_legs_flametal", 0.08f },
            { "ArmorAskLegs", 0.12f },
            { "$item_legs_ask", 0.12f },
            // Capes (wraparound heat retention)
            { "CapeDeerHide", 0.08f },
            { "$item_cape_deerhide", 0.08f },
            { "CapeTrollHide", 0.10f },
            { "$item_cape_trollhide", 0.10f },
            { "CapeLinen", 0.10f },
            { "$item_cape_linen", 0.10f },
            { "CapeWolf", 0.20f },
            { "$item_cape_wolf", 0.20f },
            { "CapeLox", 0.22f },
            { "$item_cape_lox", 0.22f },
            { "CapeFeather", 0.20f },
            { "$item_cape_feather", 0.20f },
            { "CapeAsk", 0.22f },
            { "$item_cape_ask", 0.22f },
            { "CapeAsh", 0.24f },
            { "$item_cape_ash", 0.24f }
        };

        /// <summary>
        /// Returns the summed insulation of the distinct equipped items, from 0 to 0.90, and sets
        /// the out flag when a frost-resistance status effect is found. A null player gives 0 and
        /// false.
        /// </summary>
        public static float CalculatePlayerInsulation(Player player, out bool hasFrostResistanceMead)
        {
            hasFrostResistanceMead = false;

            if (player == null)
            {
                return 0.0f;
            }

            float totalInsulation = 0.0f;
            // A set, so an item that appears more than once in the equipped list adds its value
            // only once.
            var processedItems = new HashSet<ItemDrop.ItemData>();

            Inventory inv = player.GetInventory();
            if (inv != null)
            {
                List<ItemDrop.ItemData> equipped = inv.GetEquippedItems();
                for (int i = 0; i < equipped.Count; i++)
                {
                    ItemDrop.ItemData? item = equipped[i];
                    // Entries without shared data are skipped and contribute nothing.
                    if (item?.m_shared == null)
                    {
                        continue;
                    }

                    processedItems.Add(item);
                }
            }

            foreach (ItemDrop.ItemData item in processedItems)
            {
                // Spawned prefabs carry a "(Clone)" suffix; stripping it lets names match table
                // keys such as ArmorWolfChest.
                string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name.Replace("(Clone)", "").Trim() : string.Empty;
                string itemName = item.m_shared != null ? item.m_shared.m_name : string.Empty;
                // The prefab name takes priority, and the name token is used only when the item
                // has no drop prefab.
                string itemKey = !string.IsNullOrEmpty(prefabName) ? prefabName : itemName;
                totalInsulation += GetItemInsulation(itemKey, item.m_shared);
            }

            SEMan seMan = player.GetSEMan();
            if (seMan != null)
            {
                // The listed effect names are checked by stable hash first; stat effects are
                // scanned only when none of them is present.
                if (seMan.HaveStatusEffect("Potion_frostresist".GetStableHashCode()) ||
                    seMan.HaveStatusEffect("FrostResist".GetStableHashCode()) ||
                    seMan.HaveStatusEffect("MeadFrostResist".GetStableHashCode()))
                {
                    hasFrostResistanceMead = true;
                }
                else
                {
                    List<StatusEffect> statusEffects = seMan.GetStatusEffects();
                    for (int i = 0; i < statusEffects.Count; i++)
                    {
                        // Any stat effect that makes Frost damage Resistant or VeryResistant also
                        // counts, whatever its name.
                        if (statusEffects[i] is SE_Stats se_stats && se_stats.m_mods != null)
                        {
                            for (int j = 0; j < se_stats.m_mods.Count; j++)
                            {
                                HitData.DamageModPair mod = se_stats.m_mods[j];
                                if (mod.m_type == HitData.DamageType.Frost && (mod.m_modifier == HitData.DamageModifier.Resistant || mod.m_modifier == HitData.DamageModifier.VeryResistant))
                                {
                                    hasFrostResistanceMead = true;
                                    // Stops at the first matching modifier, and the check below
                                    // then ends the loop over effects as well.
                                    break;
                                }
                            }

                            if (hasFrostResistanceMead)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            // Example: wolf chest 0.30, wolf legs 0.25, lox cape 0.22 and drake helmet 0.15 sum to
            // 0.92, which is capped to 0.90.
            return Math.Min(0.90f, totalInsulation);
        }

        /// <summary>
        /// Tries each source in order and returns the first match: exact key, key without
        /// "(Clone)", name token, localized name, frost resistance on the item, then for armour
        /// slots only name keywords and item type. If nothing matches, the result is 0.
        /// </summary>
        public static float GetItemInsulation(string name, ItemDrop.ItemData.SharedData? shared)
        {
            // With neither a name nor shared data there is nothing to look up.
            if (string.IsNullOrEmpty(name) && shared == null)
            {
                return 0.0f;
            }

            if (!string.IsNullOrEmpty(name) && _gearInsulation.TryGetValue(name, out float insulationByName))
            {
                return insulationByName;
            }

            if (!string.IsNullOrEmpty(name))
            {
                // Covers callers that pass a raw spawned name; CalculatePlayerInsulation has
                // already stripped the suffix.
                string cleanName = name.Replace("(Clone)", "").Trim();
                if (_gearInsulation.TryGetValue(cleanName, out insulationByName))
                {
                    return insulationByName;
                }
            }

            if (shared != null && !string.IsNullOrEmpty(shared.m_name))
            {
                // Matches the $item token keys in the table.
                if (_gearInsulation.TryGetValue(shared.m_name, out insulationByName))
                {
                    return insulationByName;
                }

                if (Localization.instance != null)
                {
                    // Matches only if some table key equals the localised display text.
                    string localizedName = Localization.instance.Localize(shared.m_name);
                    if (!string.IsNullOrEmpty(localizedName) && _gearInsulation.TryGetValue(localizedName, out insulationByName))
                    {
                        return insulationByName;
                    }
                }
            }

            if (shared?.m_damageModifiers != null)
            {
                for (int i = 0; i < shared.m_damageModifiers.Count; i++)
                {
                    HitData.DamageModPair mod = shared.m_damageModifiers[i];
                    // Any frost-resistant piece gets a flat 0.22 whatever its slot. This runs
                    // before the slot filter below, so a resistant item outside the armour slots
                    // still scores.
                    if (mod.m_type == HitData.DamageType.Frost && mod.m_modifier != HitData.DamageModifier.Normal)
                    {
                        if (mod.m_modifier == HitData.DamageModifier.Resistant || mod.m_modifier == HitData.DamageModifier.VeryResistant)
                        {
                            return 0.22f;
                        }
                    }
                }
            }

            // Weapons, shields, tools and other non-armour items get no keyword or slot insulation.
            if (shared != null && shared.m_itemType != ItemDrop.ItemData.ItemType.Chest && shared.m_itemType != ItemDrop.ItemData.ItemType.Legs &&
                shared.m_itemType != ItemDrop.ItemData.ItemType.Helmet && shared.m_itemType != ItemDrop.ItemData.ItemType.Shoulder)
            {
                return 0.0f;
            }

            // Builds one lower-case string from the key, the name token and, when available, its
            // localised text. The substring tests below run in order and the first hit wins, so a
            // name containing both "wolf" and "iron" scores 0.20.
            string nameLower = (name + " " + (shared?.m_name ?? string.Empty)).ToLowerInvariant();
            if (Localization.instance != null && shared != null && !string.IsNullOrEmpty(shared.m_name))
            {
                nameLower += " " + Localization.instance.Localize(shared.m_name).ToLowerInvariant();
            }

            if (nameLower.Contains("wolf") || nameLower.Contains("fenris") || nameLower.Contains("lox"))
            {
                return 0.20f;
            }

            if (nameLower.Contains("padded"))
            {
                return 0.16f;
            }

            // Example: an unlisted "ArmorIronScaleChest" contains "iron" and "chest" and gets
            // 0.09.
            if (nameLower.Contains("iron"))
            {
                if (nameLower.Contains("chest") || nameLower.Contains("scale") || (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Chest))
                {
                    return 0.09f;
                }

                if (nameLower.Contains("leg") || nameLower.Contains("greaves") || (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Legs))
                {
                    return 0.07f;
                }

                if (nameLower.Contains("helmet") || nameLower.Contains("helm") || (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet))
                {
                    return 0.03f;
                }

                // Reached only when shared is null or the slot is Shoulder, because the other
                // armour slots were matched by type above. The same holds for the bronze, carapace
                // and flametal defaults below.
                return 0.07f;
            }

            if (nameLower.Contains("bronze"))
            {
                if (nameLower.Contains("chest") || nameLower.Contains("cuirass") || (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Chest))
                {
                    return 0.08f;
                }

                if (nameLower.Contains("leg") || nameLower.Contains("leggings") || (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Legs))
                {
                    return 0.06f;
                }

                if (nameLower.Contains("helmet") || nameLower.Contains("helm") || (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet))
                {
                    return 0.03f;
                }

                return 0.05f;
            }

            if (nameLower.Contains("carapace"))
            {
                if (nameLower.Contains("chest") || (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Chest))
                {
                    return 0.12f;
                }

                if (nameLower.Contains("leg") || (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Legs))
                {
                    return 0.10f;
                }

                if (nameLower.Contains("helmet") || nameLower.Contains("helm") || (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet))
                {
                    return 0.08f;
                }

                return 0.08f;
            }

            if (nameLower.Contains("flametal"))
            {
                if (nameLower.Contains("chest") || (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Chest))
                {
                    return 0.10f;
                }

                if (nameLower.Contains("leg") || (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Legs))
                {
                    return 0.08f;
                }

                if (nameLower.Contains("helmet") || nameLower.Contains("helm") || (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet))
                {
                    return 0.06f;
                }

                return 0.07f;
            }

            // Troll and leather pieces share one value regardless of slot.
            if (nameLower.Contains("troll") || nameLower.Contains("leather"))
            {
                return 0.08f;
            }

            // Capes and cloaks missing from the table land here, which is ahead of the 0.06
            // Shoulder fallback below.
            if (nameLower.Contains("cape") || nameLower.Contains("cloak"))
            {
                return 0.10f;
            }

            // Generic armour words give a small 0.05 when no material keyword matched.
            if (nameLower.Contains("armor") || nameLower.Contains("helmet") || nameLower.Contains("chest") || nameLower.Contains("legs"))
            {
                return 0.05f;
            }

            // Last resort by slot.
            if (shared != null)
            {
                // Only armour-slot items get this far with shared data, so one of these four cases
                // always returns; a shoulder item with no keyword match gets 0.06.
                switch (shared.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.Chest:
                        return 0.05f;
                    case ItemDrop.ItemData.ItemType.Legs:
                        return 0.04f;
                    case ItemDrop.ItemData.ItemType.Helmet:
                        return 0.03f;
                    case ItemDrop.ItemData.ItemType.Shoulder:
                        return 0.06f;
                }
            }

            // Reached only when shared data is null and no keyword matched.
            return 0.0f;
        }
    }
}
