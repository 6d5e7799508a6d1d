/*
 * Level select and the Gauntlet start: the Pandamonium card and its navigation, the host's Start
 * and Back presses (Pandamonium, the two-map pick), the StartLevel broadcast with its mode order,
 * map list and handshake wait, and the payload load on every peer, all through the plug-in's
 * patches on the game's stand-in (a bare TCP peer or host plays the other side of the network).
 * Moves and presses are typed lines (example/'s input) from the local player's keyboard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Game;
using Game.Levels;
using Menus;
using SlipSkidGauntlet.Networking;
using SlipSkidGauntlet.Patches;
using Sounds.SplitScreenAudio;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SlipSkidGauntlet.Tests
{
    public class LevelSelectTests
    {
        private const string Panda = LevelSelectPatches.PandamoniumName;
        /// <summary>
        /// The four stock levels in list order, as the launch log prints them.
        /// </summary>
        private const string AllMaps = "Mini -> Gold Circuit -> Canyon Run -> Harbour Loop";

        [Fact]
        public void PandamoniumCardSitsAfterRandomAndShowsItselfWhenSelected()
        {
            TestGame.Start();
            var ls = Screen(host: false);
            // Random is card 4, so the added card lands at index 5, the last.
            Assert.Contains($"Added '{Panda}' under Random in LevelSelect at index 5.", TestGame.Log);
            Assert.Equal("Mini,Gold Circuit,Canyon Run,Harbour Loop,Random," + Panda, Cards(ls));
            // Blackening the preview first shows that selecting the card restores its default
            // colour.
            ls.meshLevelPreviewImage.color = Color.black;
            ExampleGame.Press("up");
            Assert.Contains("Level select: " + Panda, TestGame.Log);
            Assert.False(ls.isLockedLevelLabel.enabled);
            Assert.Equal(ls.defaultPreviewColor, ls.meshLevelPreviewImage.color);
        }

        [Fact]
        public void NavigationMovesOneCardWrapsAtTheEndAndIgnoresSidewaysAndUnownedInput()
        {
            TestGame.Start();
            var ls = Screen(host: false);
            // From the last card, down wraps to the first card, and the next down moves one card
            // on to Gold Circuit.
            ls.SelectLevel(5);
            ExampleGame.Press("down");
            Assert.Equal("Mini", ls.mainLevelTitleLabel.text);
            ExampleGame.Press("down");
            // Input with more sideways than vertical movement, and input from a device other than
            // the local keyboard, leave the selection where it was.
            ls.OnPlayerNavigate(Ctx(1f, 0.5f));
            ls.OnPlayerNavigate(Ctx(0f, -1f, new InputDevice()));
            Assert.Equal("Gold Circuit", ls.mainLevelTitleLabel.text);
        }

        [Theory]
        [InlineData(false, true, "Mini,Gold Circuit,Canyon Run,Harbour Loop," + Panda)]
        [InlineData(true, false, "Mini,Gold Circuit,Canyon Run,Harbour Loop,Random")]
        public void PandamoniumGoesLastWithoutRandomAndIsLeftOutWhenDisabled(bool random, bool enabled, string cards)
        {
            TestGame.Start();
            // With no random level, the Pandamonium card takes index 4 at the end. With the
            // plug-in disabled, it is not added.
            if (!random) LevelManager.instance.randomLevel = null;
            Plugin.EnabledConfig.Value = enabled;
            Assert.Equal(cards, Cards(Screen(host: false)));
        }

        [Fact]
        public void RebuildingTheScreenClearsThePandamoniumFlagAndAHalfMadePick()
        {
            TestGame.Start();
            var ls = Screen();
            // Starting on Pandamonium sets the flag, and picking card 0 leaves a first map
            // pending. Each rebuild of the screen clears the one set before it.
            Press(ls, 5);
            TestGame.Frames(2);
            Game.SceneManager.GoToLevelSelect();
            Assert.False(LevelSelectPatches.PandamoniumSelected);
            Press(ls, 0);
            Game.SceneManager.GoToLevelSelect();
            Assert.Null(LevelSelectPatches.PendingFirstMapName);
        }

        [Fact]
        public void HostsStartOnPandamoniumRacesEveryStockMapFromTheFirst()
        {
            TestGame.Start();
            // Card 5 is Pandamonium. Its start selects the first stock map and launches all four
            // maps in list order.
            Press(Screen(), 5);
            Assert.True(LevelSelectPatches.PandamoniumSelected);
            Assert.Equal("Mini", GameManager.instance.selectedLevel.name);
            Assert.True(Launched(AllMaps));
        }

        [Fact]
        public void HostsFirstStartPicksMapOneOnTheScreenAndTheSecondLaunchesBoth()
        {
            TestGame.Start();
            var ls = Screen();
            // The first press only records map one, plays one sound and selects no level. The
            // second press launches map one, then map two.
            int sounds = SplitScreenAudioManager.StaticClipsPlayed;
            Press(ls, 0);
            Assert.Equal(sounds + 1, SplitScreenAudioManager.StaticClipsPlayed);
            Assert.Null(GameManager.instance.selectedLevel);
            Press(ls, 2);
            Assert.True(Launched("Mini -> Canyon Run"));
        }

        [Fact]
        public void RandomNeverPicksMapOneAgain()
        {
            TestGame.Start();
            // Only Mini and Gold Circuit remain, so Random is card 2, and the two Random presses
            // in each round must pick different maps.
            LevelManager.instance.levels = LevelManager.instance.levels.Take(2).ToArray();
            var ls = Screen();
            for (int i = 0; i < 8; i++)
            {
                Press(ls, 2);
                Press(ls, 2);
                BackToTheScreen();
            }
            // Splitting on the phrase gives one more piece than the number of times it occurs, so
            // 8 means every round launched a two-map run.
            Assert.Equal(8, TestGame.Log.Split("Loading Gauntlet (2 maps)").Length - 1);
            Assert.False(Launched("Mini -> Mini") || Launched("Gold Circuit -> Gold Circuit"));
        }

        [Fact]
        public void BackWithMapOnePendingClearsItInsteadOfLeaving()
        {
            TestGame.Start();
            var ls = Screen();
            Press(ls, 0);
            // The first Back only clears the pending map and stays on the screen. The second Back
            // leaves for the lobby, where start is refused and 'jump' is not a known input.
            ExampleGame.Press("back");
            Assert.Null(LevelSelectPatches.PendingFirstMapName);
            Assert.Equal(GameManager.GameState.LEVEL_SELECT, GameManager.instance.networkVariables.state.Value);
            ExampleGame.Press("back");
            Assert.Equal(GameManager.GameState.LOBBY, GameManager.instance.networkVariables.state.Value);
            ExampleGame.Press("start");
            ExampleGame.Press("jump");
            Assert.Null(GameManager.instance.selectedLevel);
            Assert.Contains("'start': not on the level select screen.", TestGame.Log);
            Assert.Contains("Unknown input 'jump'", TestGame.Log);
        }

        [Fact]
        public void OutsideCombineModeALeftoverPickIsDroppedAndTheStockStartRuns()
        {
            TestGame.Start();
            var ls = Screen();
            Press(ls, 0);
            // Turning the two-map mode off between the presses drops the pick, and card 1 then
            // starts as a single stock level.
            Plugin.CombineTwoMapsConfig.Value = false;
            Press(ls, 1);
            Assert.Null(LevelSelectPatches.PendingFirstMapName);
            Assert.Equal("Gold Circuit", GameManager.instance.selectedLevel.name);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AClientsStartAndAHostsPressDuringATransitionRunTheStockStart(bool host)
        {
            TestGame.Start();
            var ls = Screen(host);
            // An open transition makes the host's press fall through to the stock start, as a
            // client's press does. The stock start selects the Pandamonium card's own level.
            if (host) GameManager.instance.inGameMenu.StartTransition(exit => { }, null, Color.white, 0f, 0f, 0f);
            Press(ls, 5);
            Assert.False(LevelSelectPatches.PandamoniumSelected);
            Assert.Equal(Panda, GameManager.instance.selectedLevel.name);
        }

        [Fact]
        public void PandamoniumThenThePairOutrankTheConfiguredMaps()
        {
            TestGame.Start();
            // The pair and Pandamonium each ignore this list: the pair races Mini then Gold
            // Circuit, and Pandamonium races all four maps.
            Plugin.GauntletMapsConfig.Value = "Canyon Run,Harbour Loop";
            var ls = Screen();
            Press(ls, 0);
            Press(ls, 1);
            Assert.True(Launched("Mini -> Gold Circuit"));
            BackToTheScreen();
            Press(ls, 5);
            Assert.True(Launched(AllMaps));
        }

        /// <summary>
        /// 'all' takes every level. Names match ignoring case and surrounding spaces, in the order
        /// given. An unknown name falls back to the selected card and the one after it. A single
        /// resolved map races as a stock level with no broadcast.
        /// </summary>
        [Theory]
        [InlineData("all", 4, AllMaps)]
        [InlineData("harbour loop, MINI", 4, "Harbour Loop -> Mini")]
        [InlineData("Mini,Nowhere", 4, "Mini -> Gold Circuit")]
        [InlineData("ALL", 1, null)]
        public void ConfiguredMapsResolveToAllTheListOrTheSelectedAndNextAndOneMapRacesStock(string config, int levels, string maps)
        {
            TestGame.Start();
            Plugin.GauntletMapsConfig.Value = config;
            Plugin.CombineTwoMapsConfig.Value = false;
            LevelManager.instance.levels = LevelManager.instance.levels.Take(levels).ToArray();
            Press(Screen(), 0);
            // One frame lets the stock level's scene become active.
            TestGame.Frames(1);
            Assert.True(maps == null ? !TestGame.Log.Contains("Broadcasting") && ActiveScene() == "Level_Mini" : Launched(maps));
        }

        [Fact]
        public void HostWaitsForAPeersHandshakeThenSendsItThePayload()
        {
            TestGame.Start();
            Plugin.GauntletMapsConfig.Value = "Gold Circuit,Canyon Run";
            Plugin.CombineTwoMapsConfig.Value = false;
            var ls = Screen();
            // The peer joins before the start, so the host has to wait for its mod's handshake.
            using var peer = Join();
            Press(ls, 0);
            TestGame.Frames(3);
            Assert.Contains("waiting for handshake", TestGame.Log);
            Assert.Contains("Waiting for every player's mod", Banner());
            Assert.DoesNotContain("Broadcasting", TestGame.Log);
            // A kind-3 message whose first string names the hello and whose second string is this
            // plug-in's version answers the handshake.
            Send(peer, 3, Str("SlipSkidGauntlet.VersionHello"), Str(PluginInfo.PLUGIN_VERSION));
            Until(() => TestGame.Log.Contains("Broadcasting"));
            string payload = GauntletPayload.Encode(PluginInfo.PLUGIN_VERSION, new List<string> { "Gold Circuit", "Canyon Run" });
            Assert.Contains("Broadcasting Gauntlet payload: " + payload, TestGame.Log);
            // The peer receives the StartLevel message whose second string is the same encoded
            // payload that the host logged.
            Assert.Equal(payload, ReadStartLevel(peer));
        }

        [Fact]
        public void WithoutAHandshakeWithinEightSecondsTheHostRacesMapOneNormally()
        {
            TestGame.Start();
            var ls = Screen();
            using var peer = Join();
            Press(ls, 0);
            Press(ls, 1);
            // Ten frames of 1 s each run past the eight-second wait, and the host then loads map
            // one, Mini, as a plain level.
            TestGame.Frames(10, 1f);
            Assert.Contains("A player's mod never checked in", Banner());
            Assert.DoesNotContain("Broadcasting", TestGame.Log);
            Assert.Equal("Level_Mini", ActiveScene());
        }

        [Fact]
        public void LoadLevelStartsTheGauntletForAPayloadAndLoadsALevelNameAsBefore()
        {
            TestGame.Start();
            // A plain level name loads as before, and its scene name drops the space.
            Game.SceneManager.LoadLevel("Canyon Run");
            TestGame.Frames(1);
            Assert.Equal("Level_CanyonRun", ActiveScene());
            // An encoded payload starts the Gauntlet instead and begins a menu transition.
            Game.SceneManager.LoadLevel(GauntletPayload.Encode(PluginInfo.PLUGIN_VERSION, new List<string> { "Mini", "Gold Circuit" }));
            Assert.True(Launched("Mini -> Gold Circuit"));
            Assert.True(GameManager.instance.inGameMenu.IsTransitioning);
        }

        [Theory]
        [InlineData("0.0.1", "Gold Circuit", "Payload version mismatch: host=v0.0.1")]
        [InlineData(PluginInfo.PLUGIN_VERSION, "Nowhere", "Missing stock level 'Nowhere' on local client.")]
        public void AClientLeavesOnAPayloadFromAnotherVersionOrNamingALevelItLacks(string version, string map, string reason)
        {
            TestGame.Start();
            // The listener plays the host on a free loopback port, and the plug-in connects to it
            // as a client.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TestGame.Net.Port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.True(TestGame.Net.StartClient());
            using var host = listener.AcceptTcpClient().GetStream();
            listener.Stop();
            // A kind-2 message carrying a ulong of 1 completes the client's connection.
            Send(host, 2, BitConverter.GetBytes(1UL));
            Until(() => TestGame.Net.IsConnectedClient);
            // The StartLevel payload is one the client must reject, either for its version or for
            // a map it lacks, so the client disconnects instead of loading.
            Send(host, 3, Str(Game.SceneManager.StartLevelMessage), Str(GauntletPayload.Encode(version, new List<string> { "Mini", map })));
            Until(() => !TestGame.Net.IsListening);
            Assert.Contains("Disconnecting local client to prevent lobby hang: " + reason, TestGame.Log);
            Assert.DoesNotContain("Loading Gauntlet", TestGame.Log);
        }

        // Hosts (or not) and opens the level select screen.
        private static LevelSelect Screen(bool host = true)
        {
            if (host)
            {
                // Port 0 asks for any free port. Join later connects to TestGame.Net.Port.
                TestGame.Net.Port = 0;
                Assert.True(TestGame.Net.StartHost());
            }
            Game.SceneManager.GoToLevelSelect();
            return UnityEngine.Object.FindObjectOfType<LevelSelect>();
        }

        private static InputAction.CallbackContext Ctx(float x, float y, InputDevice device = null) =>
            new InputAction.CallbackContext(InputActionPhase.Performed, device ?? Keyboard.current, new Vector2(x, y));

        private static void Press(LevelSelect ls, int card)
        {
            ls.SelectLevel(card);
            ExampleGame.Press("start");
        }

        // Lets the started race load, then returns to the level select screen.
        private static void BackToTheScreen()
        {
            TestGame.Frames(30);
            Game.SceneManager.GoToLevelSelect();
        }

        private static string Cards(LevelSelect ls) => string.Join(",", Enumerable.Range(0, ls.levelElementContainer.childCount)
            .Select(i => ls.levelElementContainer.GetChild(i).GetComponent<LevelSelectElement>().level.name));

        /// <summary>
        /// The trailing newline makes the list match as a whole, so 'Mini -&gt; Gold Circuit' does
        /// not match a log line that goes on to Canyon Run.
        /// </summary>
        private static bool Launched(string maps) => TestGame.Log.Contains("maps): " + maps + Environment.NewLine);

        /// <summary>
        /// Reads the handshake's private banner text through Harmony's Traverse.
        /// </summary>
        private static string Banner() => HarmonyLib.Traverse.Create(VersionHandshake.Instance).Field<string>("_bannerText").Value;

        private static string ActiveScene() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

        private static void Until(Func<bool> done)
        {
            // Tries up to 300 times, each a 5 ms sleep and one frame, then makes a final check
            // that fails the test if the condition never held.
            for (int i = 0; i < 300 && !done(); i++)
            {
                Thread.Sleep(5);
                TestGame.Frames(1);
            }
            Assert.True(done());
        }

        // A bare peer that joins the host and says nothing more.
        private static NetworkStream Join()
        {
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, TestGame.Net.Port);
            var s = tcp.GetStream();
            // The 5-second read timeout makes ReadStartLevel fail instead of hanging if the
            // message never comes.
            s.ReadTimeout = 5000;
            // Sends a kind-1 message with no body, then waits until the host counts two client
            // ids: itself and this peer.
            Send(s, 1);
            Until(() => TestGame.Net.ConnectedClientsIds.Count == 2);
            return s;
        }

        private static void Send(Stream s, byte kind, params byte[][] parts)
        {
            var body = parts.SelectMany(p => p).ToArray();
            // The length prefix counts the kind byte plus the body, so Send(s, 1) writes a length
            // of 1, the kind, and nothing more.
            s.Write(BitConverter.GetBytes(body.Length + 1));
            s.WriteByte(kind);
            s.Write(body);
        }

        /// <summary>
        /// A 4-byte character count followed by UTF-16 bytes: 'Mini' becomes 4 and then 8 bytes, 12
        /// bytes in all.
        /// </summary>
        private static byte[] Str(string t) => BitConverter.GetBytes(t.Length).Concat(Encoding.Unicode.GetBytes(t)).ToArray();

        /// <summary>
        /// Reverses Str: the count at the offset gives the number of characters, read as twice as
        /// many bytes starting 4 bytes later.
        /// </summary>
        private static string Text(byte[] b, int at) => Encoding.Unicode.GetString(b, at + 4, BitConverter.ToInt32(b, at) * 2);

        private static string ReadStartLevel(Stream s)
        {
            while (true)
            {
                // Each frame has 5 header bytes, the length and the kind, and the body is the
                // length minus the kind byte.
                var head = new byte[5];
                s.ReadExactly(head);
                var body = new byte[BitConverter.ToInt32(head, 0) - 1];
                s.ReadExactly(body);
                // Messages of other kinds or names are skipped. The payload is the second string,
                // which starts after the 4-byte count and the 2 bytes per character of the first
                // string.
                if (head[4] == 3 && Text(body, 0) == Game.SceneManager.StartLevelMessage)
                    return Text(body, 4 + Game.SceneManager.StartLevelMessage.Length * 2);
            }
        }
    }
}
