/*
 * Checks the plugin's start-up and shutdown against live BepInEx and Harmony state. Loading writes
 * the config file, registers every thermal tier and applies the mod's patches, and destroying the
 * plugin removes those patches. ModConfig.Init is also checked for carrying values over from an
 * old config file. Each test puts back any global state it swaps before it returns.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using VikingClimate.Configuration;
using VikingClimate.Example;
using VikingClimate.Features.Temperature;
using VikingLib.StatusEffects;
using Xunit;

namespace VikingClimate.Tests
{
    public class PluginTests
    {
        [Fact]
        public void J1_LoadingBindsSettingsRegistersTiersAndPatches_DestroyUnpatches()
        {
            World.Start();
            string cfg = Path.Combine(Paths.ConfigPath, "com.vallerex.vikingclimate.cfg");
            Assert.Contains("Enabled = true", File.ReadAllText(cfg));
            Assert.All(ThermalStatusEffects.AllThermalIds, id => Assert.True(StatusEffectRegistry.IsRegistered(id)));
            Assert.Equal(8, ThermalStatusEffects.AllThermalIds.Length);

            // Counts only methods whose patch owners include the mod's GUID, so patches from other
            // Harmony owners in the process don't change the expected 19.
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(VikingClimatePlugin.ModGuid)).ToList();
            Assert.Equal(19, patched.Count);

            UnityEngine.Object.DestroyImmediate(Host.Plugin);
            Assert.Empty(Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(VikingClimatePlugin.ModGuid)));
            // Re-applies the patches after the unpatch check, because later tests in the same
            // process depend on the patched game methods.
            new Harmony(VikingClimatePlugin.ModGuid).PatchAll(typeof(VikingClimatePlugin).Assembly);
        }

        [Fact]
        public void J25_OldSectionValuesCarryOverAndStaleKeysArePurged()
        {
            World.Start();
            string path = Path.Combine(Path.GetTempPath(), "vc-migrate-" + System.Guid.NewGuid() + ".cfg");
            // The old file has "Enabled = false" under the renumbered header "[1 - General]", plus
            // a stale key in a section that no longer exists.
            File.WriteAllText(path, "[1 - General]\nEnabled = false\n\n[Old Section]\nGone = 3\n");
            try
            {
                var config = new ConfigFile(path, true);
                ModConfig.Init(config);
                Assert.False(ModConfig.ModEnabled.Value);
                // The value from "[1 - General]" reaches ModEnabled, and the file is rewritten
                // under "[01 - General]" with neither the old header nor the stale "Old Section"
                // key.
                Assert.DoesNotContain(new ConfigDefinition("Old Section", "Gone"), config.Keys);
                string text = File.ReadAllText(path);
                Assert.Contains("[01 - General]", text);
                Assert.DoesNotContain("[1 - General]", text);
                Assert.DoesNotContain("Gone", text);
            }
            finally
            {
                // Rebinds ModConfig to the plugin's own config file so later tests don't read the
                // deleted temporary one.
                ModConfig.Init(Host.Plugin.Config);
                File.Delete(path);
            }
        }
    }
}
