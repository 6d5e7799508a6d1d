/*
 * Gauntlet stitching: the host's `pair` start in the example, and loads through the payload that
 * Game.SceneManager.LoadLevel receives, on the example's stock levels or, where a test needs
 * another shape, on small levels the test builds into each scene in their place (tiles, start and
 * finish lines, spawner, floor kill zone, fog plane and the parts a segment switches off). Covers
 * the load and merge, the three joins, the link portal, the fall monitor, the connecting road's
 * ramp, layer fix and pass-through, the racing timer, and the rules under them: the road's gap and
 * rise search and its fall-back, the skipped segment and the missing base.
 */
using System;
using System.Linq;
using Game;
using Game.Levels;
using Obstacles;
using SlipSkidGauntlet.Networking;
using SlipSkidGauntlet.Stitching;
using UnityEngine;
using UnityEngine.SceneManagement;
using World;
using Xunit;
using USM = UnityEngine.SceneManagement.SceneManager;

namespace SlipSkidGauntlet.Tests
{
    /// <summary>
    /// Most tests go through Load, which starts a Gauntlet over the first stock level names and can
    /// swap a built Level in for a stock scene's contents as it loads; the returned array keeps the
    /// definitions as they were before stitching.
    /// </summary>
    public class StitchingTests
    {
        [Fact]
        public void HostsPairInTheExampleJoinsMiniToGoldCircuitByRoadAndTheCarSentToTheFinishPassesIntoIt()
        {
            TestGame.Start();
            TestGame.Net.Port = 0;
            TestGame.DevCommand("host");
            TestGame.DevCommand("pair Mini,Gold Circuit");
            // The host starts first and pair then names the two maps; 30 frames give the loads and
            // the stitching time to finish.
            TestGame.Frames(30);

            Assert.Contains("Connecting road: gap=30 m, rise=0 m", TestGame.Log);
            Assert.Equal(GameManager.GameState.COUNTDOWN, GameManager.instance.networkVariables.state.Value);
            // 360 s is the stock 180 s timer, as the timer test shows on leaving, times the two
            // maps.
            Assert.Equal(360UL, GameManager.instance.networkVariables.currentGameRules.Value.racingTimerSec);
            Assert.DoesNotContain("Fall at", TestGame.Log);
            // tofinish sends the car to the finish, where the road-style portal only logs the car
            // passing into the road.
            TestGame.DevCommand("tofinish");
            TestGame.Frames(30);
            Assert.Contains("Link portal: car passed into the road to 'Gold Circuit'.", TestGame.Log);
            // Shutting down leaves the transport no longer listening after the test.
            TestGame.Net.Shutdown();
        }

        [Fact]
        public void LoadStitchesEverySegmentIntoTheBaseDefinitionAndStartsTheCountdown()
        {
            TestGame.Start();
            // Built levels at x 0, 300 and -300 load in place of Mini, Gold Circuit and Canyon
            // Run, with Mini as the base.
            var d = Load(() => Level(), () => Level(x: 300f), () => Level(x: -300f));

            Assert.Equal(new[] { "Level_Mini", "Level_GoldCircuit", "Level_CanyonRun" }, Enumerable.Range(0, 3).Select(i => USM.GetSceneAt(i).name));
            Assert.Equal("GauntletSegment_1_Gold Circuit", USM.GetSceneAt(1).GetRootGameObjects().Single().name);
            // Level sets nonBatchedMesh only on tile 1, and stitching makes it that tile's
            // MeshFilter mesh.
            Assert.Same(d[1].tiles[1].nonBatchedMesh, d[1].tiles[1].GetComponent<MeshFilter>().sharedMesh);
            // The static Prop on layer 0 keeps its object but has its renderer switched off.
            Assert.False(d[1].transform.Find("Prop").GetComponent<Renderer>().enabled);
            foreach (var off in new[] { "Spawner", "Cam", "Gravity", "ObstacleMode", "Start", "Fog" })
                Assert.False(d[2].transform.Find(off).gameObject.activeSelf, off);
            // Every kill zone, the base's included, is disabled.
            Assert.All(d.SelectMany(x => x.GetComponentsInChildren<KillZone>(true)), k => Assert.False(k.enabled));
            // Each level has five tiles and every level's first tile carries SharedTile; the base
            // keeps its five while each segment adds four.
            Assert.Equal(5 + 4 + 4, d[0].tiles.Count);
            // The three checkpoints of each level are renumbered 0 to 8 in order.
            Assert.Equal(Enumerable.Range(0, 9), d[0].checkpoints.Select(c => c.index));
            Assert.Equal(new[] { 3, 3, 3 }, new[] { d[0].scorePointZones.Count, d[0].speedCameras.Count, d[0].inSceneObstacles.Count });
            Assert.Same(d[2].finishLine, d[0].finishLine);
            // Unity's == reports a destroyed object as null, so both segment definitions are
            // destroyed once merged.
            Assert.True(d[1] == null && d[2] == null);
            Assert.Equal(-27f, d[0].fogPlane.position.y, 2);
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<GauntletFallDeathMonitor>());
            Assert.True(PlayerManager.instance.players[0].loadedMap.Value);
            Assert.Same(d[0], LevelManager.instance.levelDefinition);
            Assert.Equal("Mini", GameManager.instance.selectedLevel.name);
            Assert.Equal(GameManager.GameState.COUNTDOWN, GameManager.instance.networkVariables.state.Value);
            Assert.False(GameManager.instance.inGameMenu.IsTransitioning);
        }

        [Theory]
        [InlineData(true, "road")]
        [InlineData(true, " Portal ")]
        [InlineData(false, "road")]
        public void EachJoinPlacesMapTwoAsLinkMapsAndLinkStyleSay(bool link, string style)
        {
            TestGame.Start();
            Plugin.LinkMapsConfig.Value = link;
            Plugin.LinkStyleConfig.Value = style;
            // Map two is built 300 m along x, turned 90° and with its road top 1.5 m lower, so
            // each join has to turn, move and raise it.
            var d = Load(() => Level(), () => Level(x: 300f, yaw: 90f, drop: 1.5f));
            var spawn = d[1].transform.Find("Spawn");
            var portal = Portal(d);

            if (!link)
            {
                // Turned about its start to the finish's heading, put on the finish, raised 1.5 m to meet map 1's road.
                Near(new Vector3(0f, 1.5f, 70f), d[1].startLine.transform.position);
                Near(Vector3.forward, d[1].startLine.transform.forward);
                Assert.False(d[0].transform.Find("Finish").gameObject.activeSelf);
                Assert.Null(portal);
                return;
            }
            Assert.Equal("Gold Circuit", portal.NextMapName);
            // The portal's target is 0.5 m above map two's spawn.
            Near(spawn.position + Vector3.up * 0.5f, portal.TargetPosition);
            // Only the road style makes the portal record-only; " Portal ", with spaces and a
            // capital, is not taken as road.
            Assert.Equal(style == "road", portal.RecordOnly);
            if (style == "road")
            {
                // Turned to the travel direction, 30 m on, its road edge lifted to the deck.
                Near(new Vector3(0f, 2f, 114f), spawn.position);
                Assert.NotNull(GameObject.Find("Gauntlet_ConnectingRoad").GetComponent<RoadLayerFix>());
            }
            else
            {
                // With the warp, map two sits far off: its spawn lies beyond 631 m along x.
                Assert.True(spawn.position.x > 31f + 600f);
            }
        }

        [Fact]
        public void LinkPortalMovesALocalCarEnteringTheOldFinishToTheNextStartAtItsSpeed()
        {
            TestGame.Start();
            Plugin.LinkStyleConfig.Value = "portal";
            var d = Load(null, null);
            var portal = Portal(d);
            var car = Car();

            // The car is put at z 70, inside the old finish, moving at 20 m/s along +z.
            car.sphereRigidbody.position = new Vector3(0f, 0.5f, 70f);
            car.sphereRigidbody.velocity = new Vector3(0f, 0f, 20f);
            TestGame.Frames(1);

            Near(portal.TargetPosition, car.sphereRigidbody.position);
            Near(portal.TargetPosition, car.car.position);
            // Both the sphere body and the car move to the target, and the 20 m/s keeps its size
            // but turns to the target's heading.
            Near(portal.TargetRotation * Vector3.forward * 20f, car.sphereRigidbody.velocity);
            Assert.Same(portal, GauntletLinkPortal.LastPassedBy(car));
            Assert.Contains("Link portal: warped car to 'Gold Circuit'", TestGame.Log);
        }

        [Fact]
        public void FallenCarIsPutBackWhereItWasFirstSeenOrAtTheRoadPortalItPassed()
        {
            TestGame.Start();
            // No style is set here; the portal at the old finish only records, as the second step
            // shows.
            var d = Load(null, null);
            var portal = Portal(d);
            var car = Car();

            // The car was first seen at Mini's spawn, where the race put it.
            Drop(car, new Vector3(0f, -30f, 0f));
            Near(new Vector3(0f, 0.5f, 5f), car.sphereRigidbody.position);
            // Putting the car back also takes away its speed.
            Assert.Equal(Vector3.zero, car.sphereRigidbody.velocity);

            // A road's portal only records the car that enters it.
            car.sphereRigidbody.position = new Vector3(0f, 0.5f, 70f);
            TestGame.Frames(1);
            Near(new Vector3(0f, 0.5f, 70f), car.sphereRigidbody.position);
            Assert.Same(portal, GauntletLinkPortal.LastPassedBy(car));

            Drop(car, new Vector3(0f, -30f, 70f));
            // After that record the fall puts it at the portal's target, 0.5 m above map two's
            // spawn.
            Near(portal.TargetPosition, car.sphereRigidbody.position);
            Assert.Contains("after portal to Gold Circuit", TestGame.Log);
        }

        [Fact]
        public void WalledStartGetsAKickerRampAndTheRoadTakesMapOnesLayerAndLetsTheCarThroughTheWall()
        {
            TestGame.Start();
            // Map one's road is on layer 0; map two has a 3 m wall across its road at z -5, before
            // its start, and a stray tile at z -30.
            var d = Load(() => Level(layer: 0), () => Level(x: 300f, wall: true));
            var road = GameObject.Find("Gauntlet_ConnectingRoad").transform;
            var wall = d[1].transform.Find("Wall").GetComponent<Collider>();

            Assert.Contains("walled (3.0 m high from 34 m), ending in a 13 m kicker ramp", TestGame.Log);
            Assert.NotNull(road.Find("Ramp"));
            Assert.False(d[1].transform.Find("Stray").GetComponent<Renderer>().enabled);
            // The road's pass-through lists the wall; a car on the road at z 80, past map one's
            // finish, switches the wall's collider off, and back at the origin switches it on
            // again.
            Assert.Contains(wall, road.GetComponent<PathPassThrough>().Obstacles);

            Car().sphereRigidbody.position = new Vector3(0f, 0.5f, 80f);
            TestGame.Frames(1);
            Assert.False(wall.enabled);
            Car().sphereRigidbody.position = Vector3.zero;
            TestGame.Frames(1);
            Assert.True(wall.enabled);

            // Map 1's road settles on another layer: the visible pieces follow, the hidden RoadCombined colliders stay.
            d[0].tiles.ForEach(t => t.gameObject.layer = 4);
            // The 61 frames give RoadLayerFix time to see map one's tiles move to layer 4; once
            // the visible pieces follow, the component removes itself.
            TestGame.Frames(61);
            Assert.Equal(4, road.Find("KerbL").gameObject.layer);
            Assert.Equal(6, road.Find("Collision").gameObject.layer);
            Assert.Null(road.GetComponent<RoadLayerFix>());
        }

        [Fact]
        public void RacingTimerIsScaledOnceByTheMapCountOnTheHostAndPutBackOnLeaving()
        {
            TestGame.Start();
            TestGame.Net.Port = 0;
            // Hosting makes this process the one whose network rules the timer scaling changes.
            TestGame.Net.StartHost();
            var vars = GameManager.instance.networkVariables;

            Load(null, null);
            Assert.Equal(360UL, vars.currentGameRules.Value.racingTimerSec);
            Load(null, null);
            // A second Gauntlet does not double the timer again, and going to the lobby or to
            // level select restores the stock 180 s.
            Assert.Equal(360UL, vars.currentGameRules.Value.racingTimerSec);
            Game.SceneManager.GoToLobby();
            Assert.Equal(180UL, vars.currentGameRules.Value.racingTimerSec);
            Load(null, null);
            Game.SceneManager.GoToLevelSelect();
            Assert.Equal(180UL, vars.currentGameRules.Value.racingTimerSec);
            TestGame.Net.Shutdown();
        }

        [Theory]
        [InlineData(100f, 1f, "gap=120 m, rise=0 m")]
        [InlineData(100f, 0.5f, "gap=120 m, rise=0 m")]
        [InlineData(1000f, 1f, "gap=90 m, rise=-8 m")]
        [InlineData(1000f, 100f, "no clear spot within 420 m, using the warp instead")]
        public void RoadTriesWiderGapsThenRisesThenFallsBackToThePortal(float block, float thick, string expected)
        {
            TestGame.Start();
            // Map one gets a block tile beside its road at x 20, from z 75 over block metres,
            // thick metres high around y -0.5, so its top is at y 0 for thick 1, -0.25 for 0.5 and
            // 49.5 for 100.
            var d = Load(() => Level(block: block, thick: thick), () => Level(x: 300f));

            Assert.Contains(expected, TestGame.Log);
            // The portal is record-only exactly when a road was built rather than falling back to
            // the warp.
            Assert.Equal(!expected.StartsWith("no"), Portal(d).RecordOnly);
        }

        [Fact]
        public void SegmentWithoutAFinishIsUnloadedAndTheNextJoinsTheLastGoodFinish()
        {
            TestGame.Start();
            // Gold Circuit is built without a finish, between two stock levels.
            var d = Load(null, () => Level(x: 300f, finish: false), null);

            Assert.Contains("Skipping and unloading 'Gold Circuit'", TestGame.Log);
            // Only two scenes remain once the skipped one is unloaded, and the portal and finish
            // go on to Canyon Run.
            Assert.Equal(2, USM.sceneCount);
            Assert.Equal("Canyon Run", Portal(d).NextMapName);
            Assert.Same(d[2].finishLine, d[0].finishLine);
            Assert.Equal(GameManager.GameState.COUNTDOWN, GameManager.instance.networkVariables.state.Value);
        }

        [Fact]
        public void BaseWithoutADefinitionLogsAnErrorAndStillEndsTheTransition()
        {
            TestGame.Start();
            // A builder returning null leaves Mini's scene with its roots destroyed and no
            // definition.
            Load(() => null, () => Level());

            Assert.Contains("Base scene 'Level_Mini' has no LevelDefinition.", TestGame.Log);
            Assert.False(GameManager.instance.inGameMenu.IsTransitioning);
            // The transition still ends, but the countdown does not start.
            Assert.NotEqual(GameManager.GameState.COUNTDOWN, GameManager.instance.networkVariables.state.Value);
        }

        /// <summary>
        /// One id for every level built in this class, so the first tile of each level in a load
        /// shares it.
        /// </summary>
        private static readonly Guid SharedTile = Guid.NewGuid();

        /// <summary>
        /// Loads the first stock levels as a Gauntlet: the example's level where the builder is null,
        /// else the builder's level in its place.
        /// </summary>
        private static LevelDefinition[] Load(params Func<LevelDefinition>[] levels)
        {
            // One stock name per builder, the first being the base; a scene is named "Level_" plus
            // the name without spaces, so "Gold Circuit" matches "Level_GoldCircuit".
            var names = ExampleGame.StockLevels.Take(levels.Length).ToList();
            var defs = new LevelDefinition[levels.Length];
            void Fill(Scene s, LoadSceneMode m)
            {
                int i = names.FindIndex(n => "Level_" + n.Replace(" ", "") == s.name);
                // Scenes not named in this load are left alone.
                if (i < 0) return;
                if (levels[i] == null)
                {
                    // Without a builder, the stock scene's single root holds the definition kept
                    // for the test.
                    defs[i] = s.GetRootGameObjects().Single().GetComponent<LevelDefinition>();
                    return;
                }
                // The stock roots are destroyed at once, so they do not stay beside the builder's
                // level.
                foreach (var root in s.GetRootGameObjects()) UnityEngine.Object.DestroyImmediate(root);
                defs[i] = levels[i]();
            }
            // The handler runs as each scene loads; it is removed in finally so later loads are
            // not altered.
            USM.sceneLoaded += Fill;
            try
            {
                // The payload carries the plug-in version and the names; 30 frames let the loads
                // and the stitching finish.
                Game.SceneManager.LoadLevel(GauntletPayload.Encode(PluginInfo.PLUGIN_VERSION, names));
                TestGame.Frames(30);
            }
            finally
            {
                USM.sceneLoaded -= Fill;
            }
            return defs;
        }

        /// <summary>
        /// A level 70 m long along +z from its start at the origin, road top at -drop: four 20 m tiles
        /// (the first with a shared id) and a side tile at x 20, then placed at x and turned by yaw.
        /// </summary>
        private static LevelDefinition Level(float x = 0f, float yaw = 0f, float drop = 0f, bool finish = true,
            bool wall = false, float block = 0f, float thick = 1f, int layer = 6)
        {
            // Parts are built at local positions and the root is placed at x and turned by yaw
            // only at the end, so every part moves and turns with it.
            var root = new GameObject("Level");
            var def = root.AddComponent<LevelDefinition>();
            GameObject Add(string name, float px, float py, float pz, GameObject g = null)
            {
                g ??= new GameObject();
                g.name = name;
                g.transform.SetParent(root.transform);
                g.transform.localPosition = new Vector3(px, py, pz);
                return g;
            }
            GameObject Box(string name, float px, float py, float pz, float sx, float sy, float sz, int l)
            {
                var g = Add(name, px, py, pz, GameObject.CreatePrimitive(PrimitiveType.Cube));
                g.transform.localScale = new Vector3(sx, sy, sz);
                g.layer = l;
                return g;
            }
            void Tile(float px, float pz, float sx, float sz, float sy = 1f) =>
                def.tiles.Add(Box("Tile", px, -0.5f - drop, pz, sx, sy, sz, layer).AddComponent<LevelTileObject>());

            def.startLine = Add("Start", 0f, 0f, 0f).AddComponent<StartLine>();
            if (finish)
            {
                def.finishLine = Add("Finish", 0f, 0f, 70f).AddComponent<FinishLine>();
                var col = def.finishLine.gameObject.AddComponent<BoxCollider>();
                // The trigger is 14 m wide, 4 m high and 2 m deep, so a car at z 70 is inside it.
                col.size = new Vector3(14f, 4f, 2f);
                col.isTrigger = true;
            }
            for (int i = 0; i < 4; i++) Tile(0f, 20f * i, 14f, 20f);
            // The side tile at x 20, centred on z 30 and 80 m long, runs z -10 to 70 beside the
            // road.
            Tile(20f, 30f, 14f, 80f);
            def.tiles[0].id = SharedTile;
            def.tiles[1].nonBatchedMesh = new Mesh();
            // The block starts 5 m past the finish, at z 75, and runs block metres on.
            if (block > 0f) Tile(20f, 75f + block / 2f, 14f, block, thick);
            if (wall)
            {
                // Centred 1.5 m above the road top with a height of 3, the wall rises from the
                // road top to 3 m above it.
                Box("Wall", 0f, 1.5f - drop, -5f, 14f, 3f, 2f, 6);
                Box("Stray", 0f, -0.5f - drop, -30f, 6f, 1f, 6f, layer).AddComponent<LevelTileObject>();
            }
            Box("Prop", 30f, 1f, 0f, 2f, 2f, 2f, 0).isStatic = true;
            Add("Spawner", 0f, 0f, 0f).AddComponent<RandomPositionPlayerSpawner>().spawnPoints.Add(Add("Spawn", 0f, 0.5f, 5f).transform);
            Add("Floor", 0f, -30f, 0f).AddComponent<KillZone>();
            def.fogPlane = Add("Fog", 0f, -10f, 0f).transform;
            for (int i = 0; i < 3; i++) def.checkpoints.Add(Add("CP", 0f, 0f, 20f * i).AddComponent<CheckPoint>());
            // Indexes come from list order, 0 to 2.
            def.checkpoints.ForEach(c => c.index = def.checkpoints.IndexOf(c));
            def.scorePointZones.Add(Add("Zone", 0f, 0f, 10f).AddComponent<ScorePointZone>());
            def.speedCameras.Add(Add("Speed", 0f, 0f, 30f).AddComponent<SpeedCamera>());
            def.inSceneObstacles.Add(Add("Obstacle", 5f, 0f, 40f).AddComponent<Obstacle>());
            Add("Cam", 0f, 5f, 0f).AddComponent<Camera>();
            Add("Gravity", 0f, -20f, 0f).AddComponent<GravityShapeInfinitePlane>();
            Add("ObstacleMode", 0f, 0f, 0f).AddComponent<ObstacleLevelDefinition>();
            root.transform.position = new Vector3(x, 0f, 0f);
            root.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            return def;
        }

        /// <summary>
        /// The portal sits on map one's Finish object.
        /// </summary>
        private static GauntletLinkPortal Portal(LevelDefinition[] d) => d[0].transform.Find("Finish").GetComponent<GauntletLinkPortal>();

        private static Player.SphereCarController Car() => PlayerManager.instance.players[0].playerNetworking.carController;

        private static void Drop(Player.SphereCarController car, Vector3 at)
        {
            car.sphereRigidbody.position = at;
            car.sphereRigidbody.velocity = Vector3.down * 20f;
            TestGame.Frames(1);
        }

        /// <summary>
        /// Vectors count as equal within 1 cm.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True((expected - actual).magnitude < 0.01f, $"expected {expected}, got {actual}");
    }
}
