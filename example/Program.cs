using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using VikingClimate.Core;
using VikingClimate.Features.Temperature;
using VikingLib.StatusEffects;

namespace VikingClimate.Example
{
    /// <summary>
    /// Starts the mod as BepInEx and the game would: a snowy mountain evening, a hut with a lit
    /// fire pit, the player outside it for five game minutes and then inside for ten. Prints each
    /// game minute what the mod computed.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // No PNG overrides ship with the mod, and the asset loader warns on every look-up of a
            // missing one (each frame for the tier icon), so warnings are kept off the console.
            ManualLogSource.ConsoleLevels = LogLevel.All & ~LogLevel.Warning;
            Host.LoadPlugin(typeof(VikingClimatePlugin).Assembly);
            int patched = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(VikingClimatePlugin.ModGuid));
            System.Console.WriteLine($"{Host.Plugin.Config.Keys.Count} settings bound in {Host.Plugin.Config.ConfigFilePath}; {patched} game methods patched");
            Host.CreateWorld(Heightmap.Biome.Mountain, "Snow", 0.7f);
            EnvMan.instance.m_dayLengthSec = 0f;

            Vector3 hut = new Vector3(0f, 100f, 0f);
            Player player = Host.SpawnPlayer(hut + new Vector3(20f, 0f, 0f));
            Host.BuildHut(hut, player);

            for (int minute = 1; minute <= 15; minute++)
            {
                if (minute == 6)
                {
                    player.transform.position = hut + new Vector3(-1f, 0f, 0f);
                    System.Console.WriteLine("-- the player walks into the hut --");
                }
                Host.Run(60f);
                Print(minute, player);
            }
        }

        private static void Print(int minute, Player player)
        {
            SurvivalState state = SurvivalManager.CurrentState;
            string tier = ThermalStatusEffects.AllThermalIds.FirstOrDefault(id => StatusEffectRegistry.GetActive(player, id) != null) ?? "none";
            string hud = string.Join(" ", Hud.instance.GetComponentsInChildren<TextMeshProUGUI>(true).Select(t => t.text));
            System.Console.WriteLine($"minute {minute,2}: ambient {state.AmbientTemperature,6:F1} °C  body {state.BodyWarmth,6:F1} °C  tier {tier,-24} HUD [{hud}]");
        }
    }
}
