// The example host: it does what BepInEx and the game do for the mod, through the stand-ins. It
// loads the plugin as BepInEx's chainloader does, sets up a world, spawns the local player, builds
// pieces and runs frames through the Unity stand-in's loop.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace VikingClimate.Example
{
    public static class Host
    {
        public static BaseUnityPlugin Plugin { get; private set; }

        /// <summary>
        /// Loads the [BepInPlugin] class of the assembly on a GameObject of its own, so Awake runs,
        /// with VikingLib and Jotunn listed as loaded and the config under ./BepInEx/config.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Assembly modAssembly)
        {
            Paths.BepInExRootPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
            Chainloader.RegisterPlugin("com.vallerex.vikinglib", "VikingLib");
            Chainloader.RegisterPlugin(Jotunn.Main.ModGuid, "Jotunn");

            Type pluginType = modAssembly.GetTypes().Single(t => t.GetCustomAttribute<BepInPlugin>() != null);
            Plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(pluginType);
            Chainloader.PluginInfos[Plugin.Info.Metadata.GUID] = Plugin.Info;
            return Plugin;
        }

        /// <summary>The game's managers, one biome everywhere, a weather and a time of day.</summary>
        public static void CreateWorld(Heightmap.Biome biome, string environment, float dayFraction)
        {
            GameObject main = new GameObject("_GameMain");
            main.AddComponent<ZNet>();
            main.AddComponent<ZNetScene>();
            main.AddComponent<ZoneSystem>();
            main.AddComponent<EnvMan>();
            main.AddComponent<MaterialMan>();
            new GameObject("Main Camera").AddComponent<GameCamera>();
            WorldGenerator.Initialize(biome);
            EnvMan.instance.SetEnvironment(environment);
            EnvMan.instance.SetDayFraction(dayFraction);
            new GameObject("Hud").AddComponent<Hud>();
        }

        public static Player SpawnPlayer(Vector3 position)
        {
            GameObject go = new GameObject("Player");
            go.layer = LayerMask.NameToLayer("character");
            go.transform.position = position;
            Player player = go.AddComponent<Player>();
            player.OnSpawned();
            return player;
        }

        /// <summary>A building piece: a box collider on the piece layer, placed by the player when one is given.</summary>
        public static Piece BuildPiece(string name, Vector3 position, Vector3 size, WearNTear.MaterialType material, Player builder = null)
        {
            GameObject go = new GameObject(name);
            go.layer = LayerMask.NameToLayer("piece");
            go.transform.position = position;
            go.AddComponent<BoxCollider>().size = size;
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = name;
            go.AddComponent<WearNTear>().m_materialType = material;
            if (builder != null)
            {
                builder.PlacePiece(piece, position, Quaternion.identity);
            }
            return piece;
        }

        /// <summary>
        /// A closed 6 x 6 m wooden hut (floor, four walls, roof) around the point, with a lit fire
        /// pit 1.5 m from its centre.
        /// </summary>
        public static Fireplace BuildHut(Vector3 center, Player builder = null)
        {
            var wood = WearNTear.MaterialType.Wood;
            BuildPiece("wood_floor", center + new Vector3(0f, -0.1f, 0f), new Vector3(6f, 0.2f, 6f), wood, builder);
            BuildPiece("wood_roof", center + new Vector3(0f, 3.1f, 0f), new Vector3(6.4f, 0.2f, 6.4f), wood, builder);
            BuildPiece("wood_wall_n", center + new Vector3(0f, 1.5f, 3f), new Vector3(6f, 3f, 0.2f), wood, builder);
            BuildPiece("wood_wall_s", center + new Vector3(0f, 1.5f, -3f), new Vector3(6f, 3f, 0.2f), wood, builder);
            BuildPiece("wood_wall_e", center + new Vector3(3f, 1.5f, 0f), new Vector3(0.2f, 3f, 6f), wood, builder);
            BuildPiece("wood_wall_w", center + new Vector3(-3f, 1.5f, 0f), new Vector3(0.2f, 3f, 6f), wood, builder);

            Piece pit = BuildPiece("fire_pit", center + new Vector3(1.5f, 0.25f, 0f), new Vector3(1f, 0.5f, 1f), WearNTear.MaterialType.Stone);
            pit.m_comfort = 1;
            pit.m_comfortGroup = Piece.ComfortGroup.Fire;
            Fireplace fire = pit.gameObject.AddComponent<Fireplace>();
            fire.m_infiniteFuel = true;
            builder?.PlacePiece(pit, pit.transform.position, Quaternion.identity);
            return fire;
        }

        /// <summary>Runs frames of dt seconds for the given game time.</summary>
        public static void Run(float seconds, float dt = 0.1f)
        {
            for (float t = 0f; t < seconds - dt * 0.5f; t += dt)
            {
                EngineLoop.RunFrame(dt);
            }
        }
    }
}
