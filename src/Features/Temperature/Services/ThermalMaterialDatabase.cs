/*
 * Decides how the temperature system treats a piece or fire. Piece names are matched by
 * lower-cased substring, in a fixed order where the first keyword wins, to pick one of five
 * material classes. Each class's heat capacity, air loss, conductivity and absorption come from
 * config, with built-in defaults when an entry is unbound. Fire and smelter outputs are chosen the
 * same way from names, burning state is read from each object's networked data, and a layered
 * filter separates structural pieces from furniture and fittings.
 */
using System;
using UnityEngine;
using VikingClimate.Configuration;

namespace VikingClimate.Features.Temperature.Services
{
    /// <summary>
    /// Immutable bundle of the four per-material values that GetProperties hands out together.
    /// </summary>
    public readonly struct MaterialThermalProperties
    {
        public float HeatCapacity { get; }
        public float AirLoss { get; }
        public float Conductivity { get; }
        public float Absorption { get; }

        public MaterialThermalProperties(float heatCapacity, float airLoss, float conductivity, float absorption)
        {
            HeatCapacity = heatCapacity;
            AirLoss = airLoss;
            Conductivity = conductivity;
            Absorption = absorption;
        }
    }

    public static class ThermalMaterialDatabase
    {
        /// <summary>
        /// Any string other than the four named classes, including "Wood" and null, gets the wood
        /// value; the three lookups below share this shape.
        /// </summary>
        public static float GetMaterialHeatCapacity(string matType)
        {
            switch (matType)
            {
                case "Stone": return ModConfig.MatStoneHeatCapacity?.Value ?? 800f;
                case "Metal": return ModConfig.MatMetalHeatCapacity?.Value ?? 500f;
                case "CoreWood": return ModConfig.MatCoreWoodHeatCapacity?.Value ?? 400f;
                case "Crystal": return ModConfig.MatCrystalHeatCapacity?.Value ?? 60f;
                default: return ModConfig.MatWoodHeatCapacity?.Value ?? 200f;
            }
        }

        public static float GetMaterialAirLoss(string matType)
        {
            switch (matType)
            {
                case "Stone": return ModConfig.MatStoneAirLoss?.Value ?? 1.0f;
                case "Metal": return ModConfig.MatMetalAirLoss?.Value ?? 1.0f;
                case "CoreWood": return ModConfig.MatCoreWoodAirLoss?.Value ?? 2.0f;
                case "Crystal": return ModConfig.MatCrystalAirLoss?.Value ?? 3.5f;
                default: return ModConfig.MatWoodAirLoss?.Value ?? 2.0f;
            }
        }

        public static float GetMaterialConductivity(string matType)
        {
            switch (matType)
            {
                case "Stone": return ModConfig.MatStoneConductivity?.Value ?? 75f;
                case "Metal": return ModConfig.MatMetalConductivity?.Value ?? 120f;
                case "CoreWood": return ModConfig.MatCoreWoodConductivity?.Value ?? 55f;
                case "Crystal": return ModConfig.MatCrystalConductivity?.Value ?? 50f;
                default: return ModConfig.MatWoodConductivity?.Value ?? 40f;
            }
        }

        /// <summary>
        /// By default every class absorbs 1.0 except Crystal, which absorbs 0.85.
        /// </summary>
        public static float GetMaterialAbsorption(string matType)
        {
            switch (matType)
            {
                case "Stone": return ModConfig.MatStoneAbsorption?.Value ?? 1.0f;
                case "Metal": return ModConfig.MatMetalAbsorption?.Value ?? 1.0f;
                case "CoreWood": return ModConfig.MatCoreWoodAbsorption?.Value ?? 1.0f;
                case "Crystal": return ModConfig.MatCrystalAbsorption?.Value ?? 0.85f;
                default: return ModConfig.MatWoodAbsorption?.Value ?? 1.0f;
            }
        }

        public static MaterialThermalProperties GetProperties(string matType)
        {
            return new MaterialThermalProperties(
                GetMaterialHeatCapacity(matType),
                GetMaterialAirLoss(matType),
                GetMaterialConductivity(matType),
                GetMaterialAbsorption(matType)
            );
        }

        /// <summary>
        /// Uses m_name unless it is null (an empty m_name is still used), and otherwise the
        /// GameObject name. Branch order settles overlaps: "crystal"/"glass" is tested before
        /// stone, so a name with both "stone" and "glass" becomes Crystal. "log" matches any name
        /// containing it, "roundlog" included. Example: "Iron gate" lower-cases to "iron gate",
        /// misses the crystal and stone keywords, and gets the Metal values.
        /// </summary>
        public static void ClassifyMaterial(Piece piece, out string matType, out float heatCap, out float airLoss, out float conductivity, out float absorption)
        {
            string title = piece.m_name ?? piece.gameObject.name;
            string lower = title.ToLowerInvariant();
            
            if (lower.Contains("crystal") || lower.Contains("glass"))
            {
                matType = "Crystal";
            }
            else if (lower.Contains("stone") || lower.Contains("hearth") || lower.Contains("rock") || 
                       lower.Contains("ashland") || lower.Contains("grausten") || lower.Contains("marble") ||
                       (lower.Contains("stone") && lower.Contains("fence")))
            {
                matType = "Stone";
            }
            else if (lower.Contains("iron") || lower.Contains("metal") || lower.Contains("cage") || lower.Contains("darkmetal"))
            {
                matType = "Metal";
            }
            else if (lower.Contains("corewood") || lower.Contains("log") || lower.Contains("roundlog"))
            {
                matType = "CoreWood";
            }
            else
            {
                matType = "Wood";
            }

            var props = GetProperties(matType);
            heatCap = props.HeatCapacity;
            airLoss = props.AirLoss;
            conductivity = props.Conductivity;
            absorption = props.Absorption;
        }

        /// <summary>
        /// Keywords in the GameObject name are tested in the order hearth, brazier, bonfire, then
        /// torch/sconce; anything else counts as a campfire. Example: a name containing both
        /// "hearth" and "torch" returns the hearth output. Unlike the material lookups, these read
        /// the config values with no default.
        /// </summary>
        public static float GetFireplacePower(Fireplace fp)
        {
            string lower = fp.gameObject.name.ToLowerInvariant();
            if (lower.Contains("hearth")) return ModConfig.FireOutputHearth.Value;
            if (lower.Contains("brazier")) return ModConfig.FireOutputBrazier.Value;
            if (lower.Contains("bonfire")) return ModConfig.FireOutputBonfire.Value;
            if (lower.Contains("groundtorch") || lower.Contains("sconce") || lower.Contains("torch")) return ModConfig.FireOutputTorch.Value;
            return ModConfig.FireOutputCampfire.Value;
        }

        /// <summary>
        /// Uses m_name when set, otherwise the GameObject name. "kiln" is tested before "blast",
        /// and any other name gets the plain smelter output.
        /// </summary>
        public static float GetSmelterPower(Smelter sm)
        {
            string lower = (sm.m_name ?? sm.gameObject.name).ToLowerInvariant();
            if (lower.Contains("kiln")) return ModConfig.FireOutputKiln.Value;
            if (lower.Contains("blast")) return ModConfig.FireOutputBlastFurnace.Value;
            return ModConfig.FireOutputSmelter.Value;
        }

        /// <summary>
        /// Lit means IsBurning, or failing that a synced state of on plus fuel above 0 or infinite
        /// fuel. A missing state reads as 1 (on), leaving fuel to decide. No valid ZNetView or ZDO,
        /// or any exception while reading, gives false.
        /// </summary>
        public static bool IsFireplaceLit(Fireplace fp)
        {
            if (fp == null || !fp || fp.gameObject == null) return false;
            try
            {
                var zn = fp.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid() && zn.GetZDO() != null)
                {
                    if (fp.IsBurning()) return true;

                    var zdo = zn.GetZDO();
                    if (zdo != null)
                    {
                        bool isOn = zdo.GetInt(ZDOVars.s_state, 1) == 1;
                        float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
                        if (isOn && (fuel > 0f || fp.m_infiniteFuel)) return true;
                    }
                }
            }
            catch (Exception) {}
            
            return false;
        }

        /// <summary>
        /// Windmill-driven smelters never count. After IsActive, the fallback needs fuel unless
        /// m_maxFuel is 0, and queued ore unless m_maxOre is 0. Example: m_maxFuel 0, fuel 0 and 3
        /// queued give fuelMet and oreMet true, so the smelter counts as active; with 0 queued it
        /// does not. Exceptions read as inactive.
        /// </summary>
        public static bool IsSmelterActive(Smelter sm)
        {
            if (sm == null || !sm || sm.gameObject == null || sm.m_windmill != null) return false;
            try
            {
                var zn = sm.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid() && zn.GetZDO() != null)
                {
                    if (sm.IsActive()) return true;

                    var zdo = zn.GetZDO();
                    if (zdo != null)
                    {
                        float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
                        int queued = zdo.GetInt(ZDOVars.s_queued, 0);
                        bool fuelMet = sm.m_maxFuel == 0 || fuel > 0f;
                        bool oreMet = sm.m_maxOre == 0 || queued > 0;
                        return fuelMet && oreMet;
                    }
                }
            }
            catch (Exception) { }
            
            return false;
        }

        /// <summary>
        /// Tests run top to bottom and the first decisive one wins. Fires, smelters, functional
        /// components and Furniture are rejected first, then anything on the name deny list. After
        /// that, a stone fence, the name allow list, a building category, or a supporting WearNTear
        /// of a listed material accepts the piece. Only the GameObject name is tested, not m_name.
        /// </summary>
        public static bool IsStructuralPiece(Piece piece)
        {
            if (piece == null || piece.gameObject == null) return false;

            string nameLower = piece.gameObject.name.ToLowerInvariant();
            // Stone fences escape the fence rejection below and are accepted outright.
            bool isStoneFence = nameLower.Contains("stone") && nameLower.Contains("fence");

            if (piece.GetComponent<Fireplace>() != null || piece.GetComponent<Smelter>() != null)
            {
                return false;
            }

            if (piece.GetComponent<CraftingStation>() != null ||
                piece.GetComponent<StationExtension>() != null ||
                piece.GetComponent<Bed>() != null ||
                piece.GetComponent<Chair>() != null ||
                piece.GetComponent<Container>() != null ||
                piece.GetComponent<Sign>() != null ||
                piece.GetComponent<ItemStand>() != null ||
                piece.GetComponent<Plant>() != null ||
                piece.GetComponent<CookingStation>() != null ||
                piece.GetComponent<Fermenter>() != null ||
                piece.GetComponent<Ship>() != null ||
                piece.GetComponent<TeleportWorld>() != null)
            {
                return false;
            }

            if (piece.m_category == Piece.PieceCategory.Furniture)
            {
                return false;
            }

            // Denials run before the allow list, so a name containing both "wall" and "bench" is
            // rejected. Substring matching means "bed" or "sign" anywhere in the name is enough.
            if (nameLower.Contains("portal") || nameLower.Contains("teleport") ||
                (nameLower.Contains("fence") && !isStoneFence) || 
                nameLower.Contains("stakewall") || nameLower.Contains("palisade") || 
                nameLower.Contains("sharpstakes") || nameLower.Contains("hedge") ||
                nameLower.Contains("rug") || nameLower.Contains("carpet") || 
                nameLower.Contains("bed") || nameLower.Contains("chair") || 
                nameLower.Contains("stool") || nameLower.Contains("bench") || 
                nameLower.Contains("throne") || nameLower.Contains("table") || 
                nameLower.Contains("itemstand") || nameLower.Contains("banner") || 
                nameLower.Contains("sign") || nameLower.Contains("target") || 
                nameLower.Contains("stack") || nameLower.Contains("pile") || 
                nameLower.Contains("chest") || nameLower.Contains("barrel") || 
                nameLower.Contains("torch") || nameLower.Contains("sconce") || 
                nameLower.Contains("candle") || nameLower.Contains("lantern") || 
                nameLower.Contains("cart") || nameLower.Contains("trophy") || 
                nameLower.Contains("bath") || nameLower.Contains("beehive") || 
                nameLower.Contains("trap"))
            {
                return false;
            }

            if (isStoneFence)
            {
                return true;
            }

            if (nameLower.Contains("roof") || nameLower.Contains("wall") || 
                nameLower.Contains("floor") || nameLower.Contains("beam") || 
                nameLower.Contains("pillar") || nameLower.Contains("pole") || 
                nameLower.Contains("post") || nameLower.Contains("column") || 
                nameLower.Contains("stair") || nameLower.Contains("ladder") || 
                nameLower.Contains("step") || nameLower.Contains("arch") || 
                nameLower.Contains("door") || nameLower.Contains("gate") || 
                nameLower.Contains("crystal") || nameLower.Contains("glass") || 
                nameLower.Contains("window") ||
                nameLower.Contains("shingle") || nameLower.Contains("thatch") || 
                nameLower.Contains("slate") ||
                nameLower.Contains("scale_") || nameLower.Contains("stave_") || 
                nameLower.Contains("stone_") || nameLower.Contains("grausten_") || 
                nameLower.Contains("marble_") || nameLower.Contains("dvergr_"))
            {
                return true;
            }

            if (piece.m_category == Piece.PieceCategory.BuildingWorkbench || piece.m_category == Piece.PieceCategory.BuildingStonecutter)
            {
                return true;
            }

            // Catches any category whose enum name contains one of these keywords, beyond the two
            // listed above.
            string catStr = piece.m_category.ToString().ToLowerInvariant();
            if (catStr.Contains("build") || catStr.Contains("floor") || catStr.Contains("wall") || catStr.Contains("roof") || catStr.Contains("arch"))
            {
                return true;
            }

            // For names no list matched: a WearNTear that supports other pieces and uses one of
            // these materials counts as structural, and other materials fall through to false.
            var wnt = piece.GetComponent<WearNTear>();
            if (wnt != null && wnt.m_supports)
            {
                var mat = wnt.m_materialType;
                if (mat == WearNTear.MaterialType.Wood || mat == WearNTear.MaterialType.Stone ||
                    mat == WearNTear.MaterialType.Iron || mat == WearNTear.MaterialType.HardWood ||
                    mat == WearNTear.MaterialType.Marble || mat == WearNTear.MaterialType.Ashstone ||
                    mat == WearNTear.MaterialType.ElderWood)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the world-space box around the non-trigger colliders of the piece and its
        /// children, or a 1 m cube at the piece's position when there are no colliders.
        /// </summary>
        public static Bounds CalculatePieceBounds(Piece piece)
        {
            var cols = piece.GetComponentsInChildren<Collider>();
            if (cols.Length == 0)
            {
                return new Bounds(piece.transform.position, Vector3.one);
            }
            
            // Bounds start at the first solid collider; with only triggers, the first collider is used.
            int first = System.Array.FindIndex(cols, c => !c.isTrigger);
            var b = cols[Mathf.Max(first, 0)].bounds;
            // When every collider is a trigger, FindIndex gives -1, so cols[0] seeds the box and
            // this loop starts at 0 but skips every trigger. Example: [trigger, solid A, solid B]
            // gives first = 1; the box starts as A and encapsulates B.
            for (int k = first + 1; k < cols.Length; k++)
            {
                if (!cols[k].isTrigger)
                {
                    b.Encapsulate(cols[k].bounds);
                }
            }
            return b;
        }

        /// <summary>
        /// True when "roof" appears in the GameObject name or in m_name; a null or empty m_name is
        /// skipped.
        /// </summary>
        public static bool IsRoofPiece(Piece piece)
        {
            if (piece == null || piece.gameObject == null) return false;
            
            // Check GameObject name
            string goName = piece.gameObject.name.ToLowerInvariant();
            if (goName.Contains("roof")) return true;
            
            // Check Piece.m_name
            if (!string.IsNullOrEmpty(piece.m_name))
            {
                string mName = piece.m_name.ToLowerInvariant();
                if (mName.Contains("roof")) return true;
            }
            
            return false;
        }
    }
}
