/*
 * Multiplayer over the loopback transport: the version handshake (hello, ack, resends, refusal of
 * another version, the hello timeout, the reset when a session stops), the hatchback choices (the
 * host's table sent to every client without ids that left and shown on each other player's car on
 * every copy, a client's copy replaced by each table and cleared on stop), and a level start that
 * reaches a client in the same breath as its id.
 * The test process hosts through the dev command `host` or joins a bare host; the other side is a
 * second copy of example/ or a bare peer speaking the stand-in's wire protocol.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Player;
using SlipSkidGauntlet.BouncyHatch;
using SlipSkidGauntlet.Networking;
using Xunit;

namespace SlipSkidGauntlet.Tests
{
    public class MultiplayerTests
    {
        /// <summary>
        /// Named messages travel as kind-3 frames whose body is the name as a Str followed by the
        /// payload; Say sends them and Named picks them out by exactly these strings.
        /// </summary>
        private const string Hello = "SlipSkidGauntlet.VersionHello", Ack = "SlipSkidGauntlet.VersionAck";
        /// <summary>
        /// A State payload is one byte, where 1 turns the sender's hatchback on; a Table payload is
        /// the whole id-to-flag table in the layout ParseTable reads.
        /// </summary>
        private const string State = "SlipSkidGauntlet.BouncyState", Table = "SlipSkidGauntlet.BouncyTable";

        [Fact]
        public void JoiningCopySaysHelloTheHostVerifiesAndAcksItAndStoppingForgetsIt()
        {
            TestGame.Start();
            Host();
            var output = new StringBuilder();
            using var copy = Copy(output);
            try
            {
                // The 30 s wait covers the second dotnet process starting and joining; on failure
                // the copy's output so far becomes the assertion message.
                Assert.True(Until(() => Read(output).Contains($"Host acknowledged handshake (v{PluginInfo.PLUGIN_VERSION})"), 30), Read(output));
                Assert.Contains($"Hello from client 1: v{PluginInfo.PLUGIN_VERSION}", TestGame.Log);
                Assert.Contains($"Client 1 verified (v{PluginInfo.PLUGIN_VERSION})", TestGame.Log);
                Assert.True(VersionHandshake.AreAllClientsVerified());
                // The host, id 0, counts as connected but not as verified; only the copy, client
                // 1, is in the verified list.
                Assert.Contains("connected=[0,1] verified=[1]", VersionHandshake.Describe());

                TestGame.Net.Shutdown();
                // Shutting the session down empties the verified list before any further frame
                // runs.
                Assert.Contains("verified=[]", VersionHandshake.Describe());
            }
            finally
            {
                // Disposing a Process does not end it, so the copy is killed here even when an
                // assertion above fails.
                copy.Kill();
            }
        }

        [Fact]
        public void HatchbackChoicesReachTheOtherPlayersCarsOnEveryCopyAndALeaverTakesItsCar()
        {
            TestGame.Start();
            Host();
            var output = new StringBuilder();
            using var copy = Copy(output);
            try
            {
                // Waiting for the copy's ack first makes the copy client 1, so the bare peer
                // joined next becomes client 2.
                Assert.True(Until(() => Read(output).Contains("Host acknowledged"), 30), Read(output));
                var peer = Join();
                peer.Say(State, new byte[] { 1 });
                // The copy's own choice and the host's are off, so a hatchback built there is client 2's car.
                Assert.True(Until(() => Read(output).Contains("Yaris built on Car")), Read(output));
                peer.Dispose();
                // After the peer drops, the host is back to two ids, itself and the copy.
                Assert.True(Until(() => TestGame.Net.ConnectedClientsIds.Count == 2));
                // The pause gives the host's next table time to reach the copy.
                Thread.Sleep(300);
                // The copy reads commands from the devcmd file in its own folder; its answer to
                // hatch must report no hatchback on, since client 2's car left with its owner.
                File.AppendAllText(Cmd(TestGame.Folder + "-copy"), "hatch\n");
                // The echo shows the copy has read the command; the pause after it lets the answer
                // reach the collected output.
                Assert.True(Until(() => Read(output).Contains("> hatch")));
                Thread.Sleep(300);
                Assert.DoesNotContain("hatch on", Read(output));

                File.AppendAllText(Cmd(TestGame.Folder + "-copy"), "yaris on\n");
                // With the peer gone, the host's list holds exactly one network player, the copy's
                // car, owned by client 1; the test then waits until that car's hatch component is
                // active.
                var remote = Game.PlayerManager.instance.players.Single(p => p.type == PlayerData.PlayerType.NETWORK_PLAYER);
                Assert.Equal(1ul, remote.OwnerClientId);
                Assert.True(Until(() => remote.playerNetworking.carController.car.GetComponent<BouncyHatchCar>()?.IsActive == true));
            }
            finally
            {
                copy.Kill();
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HostRefusesAnotherVersionWithTheMismatchAsReasonOnlyWhenEnabled(bool enabled)
        {
            TestGame.Start();
            // The setting is changed before hosting and before the peer's hello arrives.
            Plugin.EnabledConfig.Value = enabled;
            Host();
            using var peer = Join();
            // The hello's payload is the client's version as a Str.
            peer.Say(Hello, Str("0.9"));

            Assert.True(Until(() => TestGame.Log.Contains("Hello from client 1: v0.9")));
            if (enabled)
            {
                Assert.True(Until(() => peer.Closed));
                // Refusal means a kind-4 reason naming both versions, a closed connection, and
                // only the host's own id 0 left connected.
                Assert.Equal($"SlipSkidGauntlet version mismatch: host has v{PluginInfo.PLUGIN_VERSION}, you have v0.9.", peer.Reason);
                Assert.Equal(new ulong[] { 0 }, TestGame.Net.ConnectedClientsIds);
            }
            else
            {
                // With refusal off, ten frames give the host time to act on the hello; the client
                // stays connected but unverified, so not all clients are verified.
                TestGame.Frames(10);
                Assert.Contains("Client 1 has v0.9 (host Enabled=false, allowing join)", TestGame.Log);
                Assert.False(peer.Closed);
                Assert.False(VersionHandshake.AreAllClientsVerified());
            }
        }

        [Fact]
        public void HostDisconnectsAClientThatNeverSaysHelloOnceTheTimeoutPasses()
        {
            TestGame.Start();
            Plugin.HandshakeTimeoutSecondsConfig.Value = 5f;
            Host();
            using var peer = Join();

            // With a 5 s timeout, nine frames of 0.5 s bring the clock to 4.5 s, and the short
            // sleep lets any close reach the reader thread, so the peer must still be open.
            TestGame.Frames(9, 0.5f);
            Thread.Sleep(100);
            Assert.False(peer.Closed);
            // Two more frames reach 5.5 s, past the timeout, so the host drops the silent client
            // with a reason.
            TestGame.Frames(2, 0.5f);
            Assert.True(Until(() => peer.Closed));
            Assert.Contains("is required to join this lobby (no handshake received)", peer.Reason);
        }

        [Fact]
        public void ClientSaysHelloInABurstThenEverySecondUntilTheAck()
        {
            TestGame.Start();
            using var host = BareHost();

            // 24 frames of 0.1 s are 2.4 s of game time, in which the burst must give at least
            // five hellos; the next 2 s must add more through the resends.
            TestGame.Frames(24, 0.1f);
            int burst = Settled(() => host.Named(Hello).Count);
            Assert.True(burst >= 5, $"{burst} hellos in 2.4 s");
            TestGame.Frames(20, 0.1f);
            Assert.True(Settled(() => host.Named(Hello).Count) > burst);

            // After an ack with the same version the resends stop: 3 s more of frames leave the
            // count taken after the ack unchanged.
            host.Say(Ack, Str(PluginInfo.PLUGIN_VERSION));
            Assert.True(Until(() => TestGame.Log.Contains($"Host acknowledged handshake (v{PluginInfo.PLUGIN_VERSION})")));
            int acked = Settled(() => host.Named(Hello).Count);
            TestGame.Frames(30, 0.1f);
            Assert.Equal(acked, Settled(() => host.Named(Hello).Count));
        }

        [Fact]
        public void AClientLoadsALevelStartThatArrivesWithItsIdBeforeItsFirstFrame()
        {
            TestGame.Start();
            // The bare host sends the level start right after the client id, before the game has
            // run a frame as a client.
            using var host = BareHost("Canyon Run");
            TestGame.Frames(1);

            // One frame is enough for the scene named "Level_" plus the level name without spaces
            // to be active.
            Assert.Equal("Level_CanyonRun", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void ClientTakesEachTableWholeAndWhenDroppedShowsTheReasonAndClearsIt()
        {
            TestGame.Start();
            using var host = BareHost();
            host.Say(Table, OneEntry(0));
            Assert.True(Until(() => BouncyHatchManager.HeardFrom(0)));
            host.Say(Table, OneEntry(1));
            // Each Table replaces the client's copy whole: the second lists only id 1, so id 0 is
            // no longer heard from.
            Assert.True(Until(() => BouncyHatchManager.HeardFrom(1) && !BouncyHatchManager.HeardFrom(0)));

            // A kind-4 frame carries the reason; half-closing the send side then ends the game's
            // stream, so the client stops listening.
            host.Send(4, Str("go away"));
            host.Tcp.Client.Shutdown(SocketShutdown.Send);
            Assert.True(Until(() => !TestGame.Net.IsListening));
            // One more frame lets the client clear its table and set the banner.
            TestGame.Frames(1);

            Assert.False(BouncyHatchManager.HeardFrom(1));
            // The banner text is a private instance field, read by reflection; it shows the reason
            // with the plug-in's name in brackets before it.
            var banner = typeof(VersionHandshake).GetField("_bannerText", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal("[SlipSkidGauntlet] go away", banner.GetValue(VersionHandshake.Instance));
        }

        [Fact]
        public void HostSendsEveryClientTheWholeTableWithoutClientsThatLeft()
        {
            TestGame.Start();
            Host();
            using var a = Join();
            var b = Join();
            b.Say(State, new byte[] { 1 });
            // Only b, client 2, sends a state, so a waits for a table of two entries: the host's
            // id 0 off and id 2 on.
            Assert.True(Until(() => a.Named(Table).Select(ParseTable).Any(t => t.Count == 2 && t[0] == false && t[2])));

            b.Dispose();
            Assert.True(Until(() => TestGame.Net.ConnectedClientsIds.Count == 2));
            using var late = Join();
            Assert.True(Until(() => late.Named(Table).Count > 0));
            // The newcomer's latest table holds only the host's entry, without the id of b, which
            // left.
            Assert.Equal(new Dictionary<ulong, bool> { [0] = false }, ParseTable(late.Named(Table).Last()));
        }

        /// <summary>
        /// Commands go one per line into this file under the plug-in's folder of the given game
        /// folder; the copy's folder gets its own file.
        /// </summary>
        private static string Cmd(string folder) => Path.Combine(folder, "BepInEx", "plugins", PluginInfo.PLUGIN_NAME, "devcmd.txt");

        /// <summary>Hosts on a free port through the dev command, as a player would.</summary>
        private static void Host()
        {
            // Port 0 lets the system choose a free port; Join and Copy later read Port to reach
            // this host.
            TestGame.Net.Port = 0;
            File.AppendAllText(Cmd(TestGame.Folder), "host\n");
            Assert.True(Until(() => TestGame.Net.IsListening));
        }

        /// <summary>Runs frames (about real time) until done or the seconds have passed.</summary>
        private static bool Until(Func<bool> done, int seconds = 10)
        {
            // Each pass runs one frame and then sleeps 15 ms, so frames roughly follow the wall
            // clock; the final call to done decides, so a condition met as time runs out still
            // counts, and a timeout returns false for the caller's Assert.True to report.
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < seconds * 1000)
            {
                TestGame.Frames(1);
                Thread.Sleep(15);
            }
            return done();
        }

        private static int Settled(Func<int> count)
        {
            // The pause lets the Peer's reader thread take in frames already on the wire, so
            // compared counts are settled totals.
            Thread.Sleep(150);
            return count();
        }

        private static string Read(StringBuilder output)
        {
            // Output lines arrive on another thread, which appends under this same lock.
            lock (output) return output.ToString();
        }

        /// <summary>A second copy of example/ joining the test's host, its output collected.</summary>
        private static Process Copy(StringBuilder output)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            // The copy runs the example assembly in the test's folder plus "-copy", so its config
            // and devcmd file are separate, and joins the host's loopback port.
            foreach (var arg in new[] { typeof(ExampleGame).Assembly.Location, TestGame.Folder + "-copy", "--join", $"127.0.0.1:{TestGame.Net.Port}", "--frames", "1200" })
                start.ArgumentList.Add(arg);
            var copy = new Process { StartInfo = start };
            copy.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            copy.Start();
            // Reading must start after Start; from then on the handler above appends each line.
            copy.BeginOutputReadLine();
            return copy;
        }

        /// <summary>A bare client joined to the test's host.</summary>
        private static Peer Join()
        {
            // The count before connecting is the baseline, so the wait below ends once the host
            // has taken this connection as one more client.
            int before = TestGame.Net.ConnectedClientsIds.Count;
            var peer = new Peer(new TcpClient("127.0.0.1", TestGame.Net.Port));
            // The connection's first frame is kind 1 with an empty body.
            peer.Send(1, Array.Empty<byte>());
            Assert.True(Until(() => TestGame.Net.ConnectedClientsIds.Count == before + 1));
            return peer;
        }

        /// <summary>A bare host the test's game joins as client 1, sending a level start right after the id if asked.</summary>
        private static Peer BareHost(string startLevel = null)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system choose a free port, copied into the transport's Port before
            // StartClient so the game dials this listener.
            TestGame.Net.Port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.True(TestGame.Net.StartClient());
            // AcceptTcpClient blocks until the game connects; only this one connection is wanted,
            // so the listener stops right after.
            var peer = new Peer(listener.AcceptTcpClient());
            listener.Stop();
            // Kind 2 carries the client id as an 8-byte ulong, here 1.
            peer.Send(2, BitConverter.GetBytes(1ul));
            if (startLevel != null)
            {
                peer.Say(Game.SceneManager.StartLevelMessage, Str(startLevel));
                // The level start follows the id on the same stream, and the pause lets both
                // arrive before the game's next frame runs.
                Thread.Sleep(200);
            }
            Assert.True(Until(() => TestGame.Net.IsConnectedClient));
            return peer;
        }

        /// <summary>
        /// A Str is the character count as an Int32 followed by UTF-16 bytes, two per character;
        /// "0.9" becomes 4 + 6 = 10 bytes, the layout the Peer's reader decodes.
        /// </summary>
        private static byte[] Str(string s) => BitConverter.GetBytes(s.Length).Concat(Encoding.Unicode.GetBytes(s)).ToArray();

        /// <summary>
        /// A one-entry table: count 1, the 8-byte id, then flag byte 1, 13 bytes in all.
        /// </summary>
        private static byte[] OneEntry(ulong id) => BitConverter.GetBytes(1).Concat(BitConverter.GetBytes(id)).Append((byte)1).ToArray();

        private static Dictionary<ulong, bool> ParseTable(byte[] p)
        {
            var table = new Dictionary<ulong, bool>();
            // Each entry takes 9 bytes after the 4-byte count, id first and flag last, so entry
            // 1's id starts at 13 and its flag sits at 21; a repeated id keeps its last flag.
            for (int i = 0; i < BitConverter.ToInt32(p, 0); i++)
                table[BitConverter.ToUInt64(p, 4 + i * 9)] = p[12 + i * 9] != 0;
            return table;
        }

        /// <summary>The other end of a connection, speaking the stand-in's frames; a thread collects what arrives.</summary>
        private sealed class Peer : IDisposable
        {
            public readonly TcpClient Tcp;
            /// <summary>
            /// Every frame received, in arrival order; the reader thread appends and the test
            /// thread reads, both under a lock on this list.
            /// </summary>
            private readonly List<(byte Kind, string Text, byte[] Body)> _got = new List<(byte, string, byte[])>();
            /// <summary>
            /// Written by the reader thread and read by the test thread, hence volatile.
            /// </summary>
            public volatile bool Closed;

            public Peer(TcpClient tcp)
            {
                Tcp = tcp;
                new Thread(() =>
                {
                    try
                    {
                        var s = tcp.GetStream();
                        while (true)
                        {
                            // A frame is an Int32 length, which counts the kind byte, then that
                            // many bytes; Fill waits for all of them.
                            var f = Fill(s, BitConverter.ToInt32(Fill(s, 4), 0));
                            // Kinds 3 and 4 begin with a Str at offset 1; their body is what
                            // follows it, from 5 plus two bytes per character, while other kinds
                            // keep everything after the kind byte.
                            string text = f[0] is 3 or 4 ? Encoding.Unicode.GetString(f, 5, BitConverter.ToInt32(f, 1) * 2) : null;
                            lock (_got) _got.Add((f[0], text, f[0] is 3 or 4 ? f[(5 + text.Length * 2)..] : f[1..]));
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure, including end of stream after Dispose or a close from the
                        // other side, ends the loop and marks the peer closed; the thread is a
                        // background one, so it never keeps the test process alive.
                        Closed = true;
                    }
                }) { IsBackground = true }.Start();
            }

            public string Reason
            {
                // The text of the last kind-4 frame, or null when none has come, as the default
                // tuple's Text is null.
                get { lock (_got) return _got.LastOrDefault(m => m.Kind == 4).Text; }
            }

            public List<byte[]> Named(string name)
            {
                // Payloads of kind-3 frames with this name, in arrival order, returned as a new
                // list usable outside the lock.
                lock (_got) return _got.Where(m => m.Kind == 3 && m.Text == name).Select(m => m.Body).ToList();
            }

            /// <summary>
            /// The length prefix is the body length plus one for the kind byte, so an empty body
            /// still gives a length of 1.
            /// </summary>
            public void Send(byte kind, byte[] body) => Tcp.GetStream().Write(BitConverter.GetBytes(body.Length + 1).Append(kind).Concat(body).ToArray());

            public void Say(string name, byte[] payload) => Send(3, Str(name).Concat(payload).ToArray());

            /// <summary>
            /// Closing ends the stream, so the reader thread stops too and sets Closed.
            /// </summary>
            public void Dispose() => Tcp.Close();

            private static byte[] Fill(Stream s, int n)
            {
                var b = new byte[n];
                // Stream.Read may return fewer bytes than asked, so the loop reads until n are in;
                // a read of 0 means the other side closed and ends the reader through
                // EndOfStreamException.
                for (int r = 0, k; r < n; r += k)
                    if ((k = s.Read(b, r, n - r)) == 0) throw new EndOfStreamException();
                return b;
            }
        }
    }
}
