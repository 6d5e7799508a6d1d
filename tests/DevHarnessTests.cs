/*
 * The dev command file (DevHarness) and the remote warp fixer (RemoteWarpFixer), as the loaded
 * plug-in runs them in frames: lines appended to devcmd.txt run in order twice a second, the file
 * is emptied and a failing line doesn't stop the next; tofinish; the parsing of pair, yaris,
 * sidecam and color; a remote car warping more than 40 m is teleported where it landed, the local
 * car never, and the record is emptied while there is no player list.
 */
using System.IO;
using Player;
using SlipSkidGauntlet.BouncyHatch;
using UnityEngine;
using Xunit;

namespace SlipSkidGauntlet.Tests
{
    public class DevHarnessTests
    {
        [Fact]
        public void CommandFileLinesRunInOrderTwiceASecondAndAFailingLineDoesNotStopTheNext()
        {
            TestGame.Start();
            // 'pair Mini' has no comma and fails, and 'bogus' is unknown, yet 'color 2', written
            // after both, still runs in the same read.
            Command("host\nmaps\npair Mini\nbogus\ncolor 2");
            TestGame.Frames(1);

            // An empty string rather than an exception shows that the file is truncated after
            // reading, not deleted.
            Assert.Equal("", File.ReadAllText(CommandFile));
            Assert.True(TestGame.Net.IsHost);
            // Each part has to be found at or after the place where the previous part was found,
            // so this fixes the order in which the five lines ran.
            AssertInOrder("[DEV] > host", "hosting local classic game", "[DEV] Mini, Gold Circuit, Canyon Run, Harbour Loop",
                "'pair Mini' failed", "[DEV] > bogus", "[DEV] unknown command", "[DEV] primary colour -> 2");

            Command("where");
            TestGame.Frames(1);
            Assert.DoesNotContain("> where", TestGame.Log);
            // One frame after a read is too soon for the next poll, so 'where' is only echoed and
            // run within the following 30 frames.
            TestGame.Frames(30);
            Assert.Contains("[DEV] state=LOBBY car=(0.00, 0.00, 0.00)", TestGame.Log);
        }

        /// <summary>
        /// Names match ignoring case and are logged in their stock spelling. A line without a comma
        /// throws IndexOutOfRangeException and an unknown name throws InvalidOperationException,
        /// and each is logged with its line.
        /// </summary>
        [Theory]
        [InlineData("pair mini,GOLD CIRCUIT", "[DEV] starting pair Mini -> Gold Circuit")]
        [InlineData("pair Mini", "'pair Mini' failed: System.IndexOutOfRangeException")]
        [InlineData("pair Mini,Nowhere", "'pair Mini,Nowhere' failed: System.InvalidOperationException")]
        public void PairMatchesNamesIgnoringCaseAndLogsAMissingNameOrComma(string line, string expected)
        {
            TestGame.Start();
            Run(line);

            Assert.Contains(expected, TestGame.Log);
            Assert.Equal(expected.Contains("starting") ? "Mini" : null, Game.GameManager.instance.selectedLevel?.name);
        }

        [Fact]
        public void ToFinishSendsTheLocalCarEightMetresBeforeTheFinishAtTwentyFiveAndLogsTheRoadThere()
        {
            TestGame.Start();
            var finish = new GameObject("Finish").AddComponent<Game.Levels.FinishLine>();
            finish.gameObject.AddComponent<Game.Levels.LevelDefinition>().finishLine = finish;
            // Rotated 90 degrees about Y, the finish faces +X, so 8 m before it is x = -8 and the
            // heading is (1, 0, 0). The logged y of 7 is 2 m above the finish's 5.
            finish.transform.SetPositionAndRotation(new Vector3(0f, 5f, 100f), Quaternion.Euler(0f, 90f, 0f));
            var road = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // On the RoadCombined layer, which the NEAR line reports, the cube spans x from -10 to
            // 30 and z from 95 to 105, so it lies under the car's new position.
            road.layer = LayerMask.NameToLayer("RoadCombined");
            road.transform.position = new Vector3(10f, 4f, 100f);
            road.transform.localScale = new Vector3(40f, 1f, 10f);
            Game.Levels.LevelManager.InitLevel();
            Run("tofinish");

            var car = Game.GameManager.Players[0].playerNetworking.carController;
            Assert.Contains("[DEV] car -> (-8.00, 7.00, 100.00) heading (1.00, 0.00, 0.00) at Finish", TestGame.Log);
            Assert.True(Vector3.Distance(new Vector3(25f, 0f, 0f), car.sphereRigidbody.velocity) < 1e-3f);
            // The profile entry for offset -4 finds the cube's top face at 4 + 1/2 = 4.50.
            Assert.Contains("PROFILE -4:4.50(Cube) ", TestGame.Log);
            Assert.Contains("[DEV] NEAR Cube trig=False on=True layer=RoadCombined", TestGame.Log);
        }

        [Theory]
        [InlineData("yaris On", true)]
        [InlineData("yaris off", false)]
        [InlineData("yaris", false)]
        public void YarisTurnsTheHatchOnOnlyForOn(string line, bool on)
        {
            TestGame.Start();
            // Starting from the opposite value proves that the command itself set the flag. Only a
            // case-insensitive 'on' gives true, and a missing argument counts as off.
            BouncyHatchManager.OnForMe.Value = !on;
            Run(line);

            Assert.Equal(on, BouncyHatchManager.OnForMe.Value);
            Assert.Contains($"[DEV] yaris = {on}", TestGame.Log);
        }

        [Theory]
        [InlineData("sidecam 6", 6f)]
        [InlineData("sidecam far", 4f)]
        [InlineData("sidecam", 4f)]
        public void SidecamPutsTheMainCameraBesideTheCarBeforeItRendersAndOffAgain(string line, float distance)
        {
            TestGame.Start();
            Run(line);

            // With the car at the origin, the camera sits at (0.8, 0.35, 0.6) times the distance,
            // for example (4.8, 2.1, 3.6) for 6. 'far' or no number falls back to 4.
            var expected = new Vector3(0.8f, 0.35f, 0.6f) * distance;
            Assert.True(Vector3.Distance(expected, Camera.main.transform.position) < 1e-3f, Camera.main.transform.position.ToString());
            Run("sidecam");
            // A bare 'sidecam' turned the side camera off, so a camera moved by hand stays put
            // through the next frame.
            Camera.main.transform.position = Vector3.zero;
            TestGame.Frames(1);
            Assert.Equal(Vector3.zero, Camera.main.transform.position);
            Assert.Contains("[DEV] sidecam off", TestGame.Log);
        }

        [Fact]
        public void SidecamWithoutALocalCarIsRefused()
        {
            TestGame.Start();
            // With the players cleared there is no local car, and the camera keeps its starting
            // position of (0, 3, -8).
            Game.PlayerManager.instance.players.Clear();
            Run("sidecam 6");

            Assert.Contains("[DEV] no car/cam", TestGame.Log);
            Assert.Equal(new Vector3(0f, 3f, -8f), Camera.main.transform.position);
        }

        [Theory]
        [InlineData("color 5", 5)]
        [InlineData("color red", 0)]
        public void ColorSetsTheOwnedPlayersPrimaryColourForAnIndexOnly(string line, int colour)
        {
            TestGame.Start();
            var remote = ExampleGame.AddPlayer("Remote", PlayerData.PlayerType.NETWORK_PLAYER, 1);
            // Reversing puts the remote player first, so the command has to find the owned player
            // rather than take index 0. The local player is now at index 1.
            Game.GameManager.Players.Reverse();
            Run(line);

            Assert.Equal(colour, Game.GameManager.Players[1].primaryColor);
            Assert.Equal(0, remote.primaryColor);
            // 'red' is not an index, so the colour stays 0 and nothing about the primary colour is
            // logged.
            Assert.Equal(colour != 0, TestGame.Log.Contains("primary colour"));
        }

        [Fact]
        public void ARemoteCarWarpingOverFortyMetresIsTeleportedWhereItLandedAndTheLocalCarNever()
        {
            TestGame.Start();
            var local = Game.GameManager.Players[0].playerNetworking.carController;
            var remote = ExampleGame.AddPlayer("Remote", PlayerData.PlayerType.NETWORK_PLAYER, 1).playerNetworking.carController;
            remote.car.rotation = Quaternion.Euler(0f, 90f, 0f);
            remote.sphereRigidbody.velocity = new Vector3(1f, 2f, 3f);
            TestGame.Frames(1);

            // 39 m stays under the 40 m limit, and the local car is skipped however far it moves.
            Warp(remote, 39f);
            Warp(local, 50f);
            TestGame.Frames(1);
            Assert.DoesNotContain("Snapped", TestGame.Log);

            // The distance is measured from the position recorded last frame: z goes from 39 to
            // 89, a 50 m jump, which is over the limit.
            var landed = Warp(remote, 50f);
            TestGame.Frames(1);
            // The car body moves to where the rigidbody landed, while its rotation and the
            // rigidbody's velocity are kept.
            Assert.Equal(landed, remote.car.position);
            Assert.Equal(Quaternion.Euler(0f, 90f, 0f), remote.car.rotation);
            Assert.Equal(new Vector3(1f, 2f, 3f), remote.sphereRigidbody.velocity);
            Assert.Equal(Vector3.zero, local.car.position);
            Assert.Single(TestGame.Log.Split('\n'), l => l.Contains("Snapped"));
            Assert.Contains("Snapped Remote 1's car body after a 50 m warp.", TestGame.Log);
        }

        [Fact]
        public void TheWarpRecordIsEmptiedWhileThereIsNoPlayerList()
        {
            TestGame.Start();
            var pm = Game.PlayerManager.instance;
            var remote = ExampleGame.AddPlayer("Remote", PlayerData.PlayerType.NETWORK_PLAYER, 1).playerNetworking.carController;
            TestGame.Frames(1);
            var players = pm.players;
            // A frame with no player list empties the record, so the next frame only records
            // positions again and has nothing to compare the 50 m jump with.
            pm.players = null;
            TestGame.Frames(1);
            pm.players = players;

            Warp(remote, 50f);
            TestGame.Frames(1);
            Assert.DoesNotContain("Snapped", TestGame.Log);
        }

        private static string CommandFile => Path.Combine(TestGame.Folder, "BepInEx", "plugins", "SlipSkidGauntlet", "devcmd.txt");

        private static void Command(string lines) => File.AppendAllText(CommandFile, lines + "\n");

        /// <summary>Types one line and runs the frame that reads it.</summary>
        private static void Run(string line) => TestGame.DevCommand(line);

        /// <summary>
        /// Only the rigidbody moves, not the car body. The compound assignment's value is the new
        /// position, which the warp test uses as where the car landed.
        /// </summary>
        private static Vector3 Warp(SphereCarController car, float metres) =>
            car.sphereRigidbody.position += new Vector3(0f, 0f, metres);

        private static void AssertInOrder(params string[] parts)
        {
            // Each search starts where the previous part was found, so a part that appears only
            // before the one ahead of it fails the check.
            int at = 0;
            foreach (var part in parts)
            {
                at = TestGame.Log.IndexOf(part, at);
                Assert.True(at >= 0, $"'{part}' missing or out of order in:\n{TestGame.Log}");
            }
        }
    }
}
