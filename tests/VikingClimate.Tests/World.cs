using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using VikingClimate.Core;
using VikingClimate.Example;
using VikingClimate.Features.Temperature;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VikingClimate.Tests
{
    /// <summary>
    /// The one world setup the tests share: the plugin is loaded once per run through the example
    /// host, and each test gets a fresh world with every setting back at its default.
    /// </summary>
    internal static class World
    {
        public static readonly Vector3 Origin = new Vector3(0f, 30f, 0f);

        public static Player Start(Heightmap.Biome biome = Heightmap.Biome.Meadows, string environment = "Clear", float dayFraction = 0.5f)
        {
            // Loaded once: a plugin destroyed by a test stays destroyed, as Awake must not run twice.
            if ((object)Host.Plugin == null)
            {
                Host.LoadPlugin(typeof(VikingClimatePlugin).Assembly);
            }
            if (Player.m_localPlayer != null)
            {
                TemperatureSystem.ResetStatusOnDeath(Player.m_localPlayer);
            }
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>().Where(g => g.transform.parent == null && g != Host.Plugin.gameObject))
            {
                Object.DestroyImmediate(go);
            }
            foreach (ConfigDefinition key in Host.Plugin.Config.Keys)
            {
                ConfigEntryBase entry = Host.Plugin.Config[key];
                entry.BoxedValue = entry.DefaultValue;
            }
            ThermalGraphManager.Instance.Clear();
            SurvivalManager.PendingDeathRespawn = false;
            SurvivalManager.CurrentState.BodyWarmth = 22f;
            SurvivalManager.CurrentState.AmbientTemperature = 20f;

            Host.CreateWorld(biome, environment, dayFraction);
            EnvMan.instance.m_dayLengthSec = 0f;
            return Host.SpawnPlayer(Origin);
        }

        public static Fireplace Hut(Player builder = null) => Host.BuildHut(Origin, builder);

        public static void Run(float seconds, float dt = 0.1f) => Host.Run(seconds, dt);
    }
}
