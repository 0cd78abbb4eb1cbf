/*
 * Drives the structural thermal graph in ThermalGraphManager. Pieces become nodes with edges to
 * the pieces they touch, heat sources feed them, and their temperatures relax toward the outdoor
 * ambient. Nodes are created on a tick, or at once for pieces a player places. They are removed on
 * destruction, teleport or a switch to fallback mode, and their temperatures are written to each
 * piece's ZDO on removal and on save. The relaxation cycle sleeps once settled and wakes on door,
 * fire, placement or ambient changes.
 */
using System;
using System.Linq;
using UnityEngine;
using VikingClimate.Common;
using VikingClimate.Configuration;
using VikingClimate.Core;
using VikingClimate.Example;
using VikingClimate.Features.Temperature;
using Xunit;

namespace VikingClimate.Tests
{
    public class GraphTests
    {
        private static ThermalGraphManager G => ThermalGraphManager.Instance;

        private static Piece Build(string name, Vector3 offset, Vector3 size, Player builder = null) =>
            Host.BuildPiece(name, World.Origin + offset, size, WearNTear.MaterialType.Wood, builder);

        /// <summary>
        /// Looks the node up by the GameObject instance ID and returns null when the piece has
        /// none.
        /// </summary>
        private static PieceThermalNode Node(Piece piece) => G.TryGetNode(piece.gameObject.GetInstanceID(), out var n) ? n : null;

        /// <summary>
        /// Single throws if zero or several nodes share the name, so names used here must be unique
        /// in the graph.
        /// </summary>
        private static PieceThermalNode Named(string name) => G.Nodes.Values.Single(n => n.PieceName == name);

        /// <summary>
        /// The temperature spread over all nodes; Max and Min throw on an empty graph.
        /// </summary>
        private static float Spread() => G.Nodes.Values.Max(n => n.CurrentTemperature) - G.Nodes.Values.Min(n => n.CurrentTemperature);

        /// <summary>
        /// The ZDO that a node's temperature is saved to, reached through the node's piece.
        /// </summary>
        private static ZDO Zdo(PieceThermalNode node) => node.PieceRef.GetComponent<ZNetView>().GetZDO();

        [Fact]
        public void J15_HutJoinsGraphOnTickFireWarmsPiecesAndPlayerFeelsDwelling()
        {
            World.Start(Heightmap.Biome.Mountain, "Snow");
            // A hut built without a player joins the graph only when a tick scans for it.
            World.Hut();
            Assert.Equal(0, G.NodeCount);
            World.Run(6f, 1f);
            AmbientThermalBreakdown b = SurvivalManager.CurrentState.Breakdown;
            // The six hut pieces become nodes and the one fire is tracked as a source. Every node
            // gets direct heat and at least one edge, and ends more than 0.3 above the outdoor
            // ambient.
            Assert.Equal(6, G.NodeCount);
            Assert.Single(G.TrackedHeatSources);
            Assert.All(G.Nodes.Values, n =>
            {
                Assert.True(n.DirectHeatFlux > 0f);
                Assert.NotEmpty(n.Edges);
                Assert.True(n.CurrentTemperature > b.OutdoorAmbient + 0.3f);
            });
            Assert.True(G.IsPlayerSheltered);
            Assert.True(G.EnclosureRatio > 0.95f);
            Assert.Equal("Dwelling Thermal Mass", b.FireSourceDescription);
            Assert.True(SurvivalManager.CurrentState.AmbientTemperature > b.OutdoorAmbient + 1f);

            Player p = World.Start(Heightmap.Biome.Mountain, "Snow");
            // In fallback mode no nodes are built at all.
            ModConfig.ThermalMassSimulationMode.Value = ThermalMassMode.Fallback;
            World.Hut(p);
            World.Run(3f, 1f);
            Assert.Equal(0, G.NodeCount);
            Assert.NotEqual("Dwelling Thermal Mass", SurvivalManager.CurrentState.Breakdown.FireSourceDescription);
        }

        [Fact]
        public void J16_PlacedJoinAtOnceDestroyedLeaveDoorAndFireWakeTeleportSavesAndClears()
        {
            Player p = World.Start();
            Piece floor = Build("wood_floor", new Vector3(0f, -0.1f, 0f), new Vector3(6f, 0.2f, 6f));
            Piece pit = Build("fire_pit", new Vector3(1.5f, 0.25f, 0f), new Vector3(1f, 0.5f, 1f));
            Fireplace fire = pit.gameObject.AddComponent<Fireplace>();
            fire.SetOn(false);
            Door door = Build("wood_door", new Vector3(-3f, 1f, 0f), new Vector3(0.2f, 2f, 1f)).gameObject.AddComponent<Door>();
            // 25 s is enough for the graph to settle, and opening the door wakes it immediately.
            World.Run(25f, 1f);
            Assert.Equal(2, G.NodeCount);
            Assert.False(G.IsCycleActive);
            door.SetState(1);
            Assert.True(G.IsCycleActive);
            World.Run(16f, 1f);
            Assert.False(G.IsCycleActive);
            // A bench placed by the player wakes the cycle even though the node count stays 2.
            Build("bench", new Vector3(-1f, 0.25f, 1f), new Vector3(1f, 0.5f, 0.4f), p);
            Assert.Equal(2, G.NodeCount);
            Assert.True(G.IsCycleActive);
            World.Run(26f, 1f);
            Assert.False(G.IsCycleActive);
            fire.SetOn(true);
            Assert.True(G.IsCycleActive);
            Assert.Single(G.TrackedHeatSources);

            // A wall placed by the player joins at once, with an edge from the floor it touches.
            Piece wall = Build("wood_wall", new Vector3(0f, 1.5f, 3f), new Vector3(6f, 3f, 0.2f), p);
            Assert.Equal(3, G.NodeCount);
            Assert.Contains(Node(floor).Edges, e => e.Target == Node(wall));
            int wallId = wall.gameObject.GetInstanceID();
            ZDO wallZdo = Zdo(Node(wall));
            float wallTemp = Node(wall).CurrentTemperature;
            // Destroying the wall removes its node, writes its last temperature to its ZDO and
            // strips edges that point to it.
            UnityEngine.Object.Destroy(wall.gameObject);
            Assert.False(G.TryGetNode(wallId, out _));
            Assert.Equal(wallTemp, wallZdo.GetFloat(ThermalGraphManager.s_zdoKeyTemp, float.NaN));
            Assert.DoesNotContain(Node(floor).Edges, e => e.Target.InstanceId == wallId);

            PieceThermalNode floorNode = Node(floor);
            // The floor is bumped so its saved value differs from anything written earlier. The
            // teleport clears the graph and must save the bumped value.
            floorNode.CurrentTemperature += 1f;
            Assert.True(p.TeleportTo(new Vector3(1000f, 30f, 0f), Quaternion.identity, true));
            Assert.Equal(0, G.NodeCount);
            Assert.Equal(floorNode.CurrentTemperature, Zdo(floorNode).GetFloat(ThermalGraphManager.s_zdoKeyTemp, float.NaN));
        }

        [Fact]
        public void J17_TemperaturesSavedToZdoAndRestoredPerOfflineMode()
        {
            Player p = World.Start(Heightmap.Biome.Mountain, "Snow");
            Fireplace fire = World.Hut();
            World.Run(21f, 1f);
            PieceThermalNode floor = Named("wood_floor");
            ZDO zdo = Zdo(floor);
            double now = ZNet.instance.GetTimeSeconds();
            Assert.True(zdo.GetFloat(ThermalGraphManager.s_zdoKeyTemp, float.NaN) > SurvivalManager.CurrentState.Breakdown.OutdoorAmbient + 0.5f);
            // The save time is stored as a double's bits in a long and must fall within the last
            // 10.5 s.
            Assert.InRange(BitConverter.Int64BitsToDouble(zdo.GetLong(ThermalGraphManager.s_zdoKeyTime)), now - 10.5, now);
            // Every node is bumped so the test can see Player.Save write the current values.
            foreach (PieceThermalNode n in G.Nodes.Values) n.CurrentTemperature += 1f;
            p.Save(new ZPackage());
            float saved = zdo.GetFloat(ThermalGraphManager.s_zdoKeyTemp, float.NaN);
            Assert.Equal(floor.CurrentTemperature, saved);

            // Moves 600 s ahead to midnight. Each restore clears the graph and rebuilds it from
            // the ZDO on the next tick.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 600.0);
            EnvMan.instance.SetDayFraction(0f);
            float Restore(OfflineThermalMode mode)
            {
                ModConfig.OfflineThermalBehavior.Value = mode;
                G.Clear();
                World.Run(1f, 1f);
                return Named("wood_floor").CurrentTemperature;
            }
            // Freeze, and DecayWhenUnlit with the fire lit, keep the saved value. AlwaysDecay, and
            // DecayWhenUnlit with the fire out, fall to the outdoor ambient after 600 s.
            Assert.Equal(saved, Restore(OfflineThermalMode.Freeze), 0.3f);
            Assert.Equal(saved, Restore(OfflineThermalMode.DecayWhenUnlit), 0.3f);
            float cold = SurvivalManager.CurrentState.Breakdown.OutdoorAmbient;
            Assert.True(cold < saved - 5f);
            Assert.Equal(cold, Restore(OfflineThermalMode.AlwaysDecay), 0.3f);
            fire.SetOn(false);
            Assert.Equal(cold, Restore(OfflineThermalMode.DecayWhenUnlit), 0.3f);
        }

        [Fact]
        public void J26_DebugKnobsForceConductEquilibrateSwitchSourcesAndClearOnModeSwitch()
        {
            World.Start(Heightmap.Biome.Mountain, "Snow");
            World.Hut();
            World.Run(4f, 1f);
            ModConfig.DebugFreezeStructureTemps.Value = true;
            // The freeze flag pins every node to 15 as soon as it is set, and a later forced value
            // of 40 is applied on the following ticks.
            Assert.All(G.Nodes.Values, n => Assert.Equal(15f, n.CurrentTemperature));
            ModConfig.DebugForcedStructureTemp.Value = 40f;
            World.Run(2f, 1f);
            Assert.All(G.Nodes.Values, n => Assert.Equal(40f, n.CurrentTemperature));
            ModConfig.DebugFreezeStructureTemps.Value = false;
            World.Run(2f, 1f);
            Assert.Contains(G.Nodes.Values, n => n.CurrentTemperature < 39.9f);

            Assert.True(Spread() > 0.01f);
            // Instant conduction levels all nodes as soon as it is set, without a tick.
            ModConfig.DebugInstantConduction.Value = true;
            Assert.True(Spread() < 0.001f);
            ModConfig.DebugInstantConduction.Value = false;

            ModConfig.InstantGraphEquilibrium.Value = true;
            // With instant equilibrium on, the six-piece dwelling's profile reports a uniform
            // temperature within 1 of its expected equilibrium.
            DwellingThermalProfile profile = G.GetDwellingProfile(Named("wood_floor"), SurvivalManager.CurrentState.Breakdown.OutdoorAmbient);
            Assert.Equal(6, profile.PieceCount);
            Assert.Equal(profile.ExpectedEquilibriumTemp, profile.UniformTemperature, 1f);
            ModConfig.InstantGraphEquilibrium.Value = false;

            // Turning convection off zeroes every node's direct flux, and turning raycasting on
            // brings some back.
            ModConfig.EnableHeatConvection.Value = false;
            Assert.All(G.Nodes.Values, n => Assert.Equal(0f, n.DirectHeatFlux));
            ModConfig.EnableHeatRaycasting.Value = true;
            Assert.Contains(G.Nodes.Values, n => n.DirectHeatFlux > 0f);

            // Switching to fallback empties the graph and its source list at once. Switching back
            // rebuilds all six nodes on the next tick.
            ModConfig.ThermalMassSimulationMode.Value = ThermalMassMode.Fallback;
            Assert.Equal(0, G.NodeCount);
            Assert.Empty(G.TrackedHeatSources);
            ModConfig.ThermalMassSimulationMode.Value = ThermalMassMode.StructuralGraph;
            World.Run(1f, 1f);
            Assert.Equal(6, G.NodeCount);
        }

        [Fact]
        public void Relaxation_HeatFlowsHotToColdOnlyAcrossTouchingBoundsAndStaysInBand()
        {
            World.Start();
            // Wall a spans z −2..2 and b spans 2..6, so they share a face and get edges both ways.
            // Wall c spans 6.5..10.5, 0.5 m from b, and stays unconnected.
            Piece a = Build("wood_wall_a", new Vector3(8f, 1.5f, 0f), new Vector3(0.2f, 3f, 4f));
            Piece b = Build("wood_wall_b", new Vector3(8f, 1.5f, 4f), new Vector3(0.2f, 3f, 4f));
            Piece c = Build("wood_wall_c", new Vector3(8f, 1.5f, 8.5f), new Vector3(0.2f, 3f, 4f));
            World.Run(1f, 1f);
            float ambient = SurvivalManager.CurrentState.Breakdown.OutdoorAmbient;
            Assert.Contains(Node(a).Edges, e => e.Target == Node(b));
            Assert.Contains(Node(b).Edges, e => e.Target == Node(a));
            Assert.Empty(Node(c).Edges);
            Assert.Equal(ambient, Node(b).CurrentTemperature, 0.01f);

            Node(a).CurrentTemperature = ambient + 40f;
            Node(c).CurrentTemperature = ambient + 200f;
            World.Run(3f, 1f);
            // a cools and b warms, with b staying below a.
            float hot = Node(a).CurrentTemperature, warmed = Node(b).CurrentTemperature;
            Assert.True(hot < ambient + 40f);
            Assert.True(warmed > ambient + 0.5f);
            Assert.True(warmed < hot);
            // conduction moves heat, it does not create it
            Assert.True(ambient + 40f - hot >= warmed - ambient);
            // c has no neighbours, yet after 3 s it is at most 95 above ambient, down from 200
            // above.
            Assert.True(Node(c).CurrentTemperature <= ambient + 95f);
        }

        [Fact]
        public void Relaxation_SettledGraphWakesWhenTheAmbientMoves()
        {
            World.Start();
            Piece wall = Build("wood_wall", new Vector3(8f, 1.5f, 0f), new Vector3(0.2f, 3f, 4f));
            // 40 s lets the lone wall settle and the cycle sleep. Dropping the forced ambient 10
            // below the wall's temperature must wake it.
            World.Run(40f, 1f);
            Assert.False(G.IsCycleActive);
            float settled = Node(wall).CurrentTemperature;
            ModConfig.DebugFreezeAmbientTemp.Value = true;
            ModConfig.DebugForcedAmbientTemp.Value = settled - 10f;
            World.Run(10f, 1f);
            Assert.True(Node(wall).CurrentTemperature < settled - 0.5f);
        }

        [Fact]
        public void Dwelling_ClosedHutShelters_OpenShedAndRooflessBoxDoNot()
        {
            (bool sheltered, float ratio, string source) Probe(Action<Player> build)
            {
                // Each probe starts a fresh world, builds, and runs 2 s before reading shelter,
                // enclosure ratio and fire source.
                Player p = World.Start(Heightmap.Biome.Mountain, "Snow");
                build(p);
                World.Run(2f, 1f);
                return (G.IsPlayerSheltered, G.EnclosureRatio, SurvivalManager.CurrentState.Breakdown.FireSourceDescription);
            }
            Vector3 wallNS = new Vector3(6f, 3f, 0.2f), wallEW = new Vector3(0.2f, 3f, 6f);
            var hut = Probe(p => World.Hut());
            // Floor, roof and one wall give partial enclosure without shelter.
            var shed = Probe(p =>
            {
                Build("wood_floor", new Vector3(0f, -0.1f, 0f), new Vector3(6f, 0.2f, 6f));
                Build("wood_roof", new Vector3(0f, 3.1f, 0f), new Vector3(6.4f, 0.2f, 6.4f));
                Build("wood_wall_n", new Vector3(0f, 1.5f, 3f), wallNS);
            });
            // Four walls and a floor with no roof leave the ratio at exactly 0.
            var roofless = Probe(p =>
            {
                Build("wood_floor", new Vector3(0f, -0.1f, 0f), new Vector3(6f, 0.2f, 6f));
                Build("wood_wall_n", new Vector3(0f, 1.5f, 3f), wallNS);
                Build("wood_wall_s", new Vector3(0f, 1.5f, -3f), wallNS);
                Build("wood_wall_e", new Vector3(3f, 1.5f, 0f), wallEW);
                Build("wood_wall_w", new Vector3(-3f, 1.5f, 0f), wallEW);
            });
            Assert.True(hut.sheltered);
            Assert.True(hut.ratio > 0.95f);
            Assert.Equal("Dwelling Thermal Mass", hut.source);
            Assert.False(shed.sheltered);
            Assert.InRange(shed.ratio, 0.05f, 0.79f);
            Assert.NotEqual("Dwelling Thermal Mass", shed.source);
            Assert.False(roofless.sheltered);
            Assert.Equal(0f, roofless.ratio);
        }

        [Fact]
        public void Restore_ReadsLegacyKeysAsFallback_CurrentKeyWinsEvenAtZero_RecentSaveKept()
        {
            World.Start(Heightmap.Biome.Mountain, "Snow");
            ModConfig.OfflineThermalBehavior.Value = OfflineThermalMode.AlwaysDecay;
            // At net time 1000 there are three cases. The legacy temperature with no time is taken
            // unchanged (5). The legacy save from 400 is 600 s old and decays fully to ambient.
            // The current-key save from 960 is 40 s old and restores its 0 over the legacy 5, so
            // zero is not treated as missing.
            ZNet.instance.SetNetTime(1000.0);
            Piece legacyNoTime = Build("wood_wall_a", new Vector3(10f, 1.5f, 0f), new Vector3(0.2f, 3f, 2f));
            Piece legacyOld = Build("wood_wall_b", new Vector3(10f, 1.5f, 5f), new Vector3(0.2f, 3f, 2f));
            Piece current = Build("wood_wall_c", new Vector3(10f, 1.5f, 10f), new Vector3(0.2f, 3f, 2f));
            ZDO z1 = legacyNoTime.GetComponent<ZNetView>().GetZDO(), z2 = legacyOld.GetComponent<ZNetView>().GetZDO(), z3 = current.GetComponent<ZNetView>().GetZDO();
            z1.Set(ThermalGraphManager.s_legacyZdoKeyTemp, 5f);
            z2.Set(ThermalGraphManager.s_legacyZdoKeyTemp, 5f);
            z2.Set(ThermalGraphManager.s_legacyZdoKeyTime, BitConverter.DoubleToInt64Bits(400.0));
            z3.Set(ThermalGraphManager.s_zdoKeyTemp, 0f);
            z3.Set(ThermalGraphManager.s_zdoKeyTime, BitConverter.DoubleToInt64Bits(960.0));
            z3.Set(ThermalGraphManager.s_legacyZdoKeyTemp, 5f);
            World.Run(1f, 1f);
            float ambient = SurvivalManager.CurrentState.Breakdown.OutdoorAmbient;
            Assert.Equal(5f, Node(legacyNoTime).CurrentTemperature, 0.3f);
            Assert.Equal(ambient, Node(legacyOld).CurrentTemperature, 0.3f);
            Assert.Equal(0f, Node(current).CurrentTemperature, 0.3f);
        }

        [Fact]
        public void Rescan_PrunesNodesOfPiecesDestroyedWhileTheModWasOff()
        {
            Player p = World.Start();
            Build("wood_floor", new Vector3(0f, -0.1f, 0f), new Vector3(6f, 0.2f, 6f));
            Piece wall = Build("wood_wall", new Vector3(0f, 1.5f, 3f), new Vector3(6f, 3f, 0.2f));
            World.Run(1f, 1f);
            int wallId = wall.gameObject.GetInstanceID();
            // Destroying the wall while the mod is off leaves its node behind. Moving the player
            // 20 m and ticking starts a rescan that prunes it.
            ModConfig.ModEnabled.Value = false;
            UnityEngine.Object.Destroy(wall.gameObject);
            ModConfig.ModEnabled.Value = true;
            Assert.Equal(2, G.NodeCount);
            p.transform.position = World.Origin + new Vector3(20f, 0f, 0f);
            World.Run(1f, 1f);
            Assert.False(G.TryGetNode(wallId, out _));
            Assert.Equal(1, G.NodeCount);
        }
    }
}
