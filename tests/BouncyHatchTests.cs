/*
 * The bouncing hatchback and its music: choosing the look (F7, the car selection pills, the `yaris`
 * command, pressed and clicked as typed lines of example/'s input), the restyle of the local car and
 * of its lobby preview (the placeholders, the OBJ reader, the fit, the model's texture and the
 * player's colour, the beat, the wheels), and the song (WAV and MP3 decoding, the radio's
 * rendering, the borrowed carrier and the distance mix).
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using Game;
using HarmonyLib;
using Menus.UI;
using Player;
using SlipSkidGauntlet.BouncyHatch;
using Sounds.SplitScreenAudio;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;
using Object = UnityEngine.Object;

namespace SlipSkidGauntlet.Tests
{
    /// <summary>
    /// Drives the game headlessly through TestGame frames and typed input from ExampleGame, then
    /// checks the config file, the log, transforms, textures and rendered audio blocks. Each test
    /// begins with TestGame.Start, and most then switch the look on through
    /// BouncyHatchManager.OnForMe before running frames. Some state outlives a single test:
    /// YarisModel's private caches, which ResetModel clears before and after any test that swaps
    /// the model or its texture, and _grabbed, which a Harmony postfix on Texture2D.SetPixels32
    /// fills. Audio checks add a Tap filter behind the CarRadio, and Listen turns Tap's last stereo
    /// block into a gain and a pan.
    /// </summary>
    public class BouncyHatchTests
    {
        /// <summary>
        /// WriteSong stores each sample as 0x2000 = 8192, and 8192 / 32768 = 0.25. Listen divides
        /// by this level to get a gain of 1 for an unmixed song.
        /// </summary>
        private const float V = 0.25f; // the test songs' level

        [Fact]
        public void F7ThePillsAndTheYarisCommandChooseTheLookAndSaveIt()
        {
            TestGame.Start();
            ExampleGame.Press("f7");
            // One frame is enough for the key to toggle the value and for the config file to be
            // rewritten.
            TestGame.Frames(1);
            Assert.True(BouncyHatchManager.OnForMe.Value);
            Assert.Contains("OnForMe = true", File.ReadAllText(Cfg));
            // The test expects a click at (880, 92), on the pill row, to turn the look off again.
            Click(880, 92);
            Assert.False(BouncyHatchManager.OnForMe.Value);
            Assert.Contains("OnForMe = false", File.ReadAllText(Cfg));
            // The command reaches the game as a line appended to devcmd.txt in the plugin folder,
            // so it is acted on in a later frame rather than at once.
            File.AppendAllText(Path.Combine(Paths.PluginPath, PluginInfo.PLUGIN_NAME, "devcmd.txt"), "yaris on\n");
            TestGame.Frames(31);
            Assert.True(BouncyHatchManager.OnForMe.Value);
            ExampleGame.Press("f7");
            TestGame.Frames(1);
            Assert.False(BouncyHatchManager.OnForMe.Value);
        }

        [Fact]
        public void ThePillsTakeALeftClickOnlyWhileTheSelectorIsOpenAndOnlyOnAPill()
        {
            TestGame.Start();
            Game.SceneManager.GoToLevelSelect();
            TestGame.Frames(16);
            // This click is at the lobby pill's position but lands on the level select screen, so
            // it must not change the setting.
            Click(1000, 92);
            Game.SceneManager.GoToLobby();
            TestGame.Frames(16);
            // These two clicks miss: x 960 is beside the pill, and y 1080 - 92 is the same height
            // measured from the other edge, because clicks use a bottom-left origin.
            Click(960, 92);
            Click(1000, 1080 - 92);
            Assert.False(BouncyHatchManager.OnForMe.Value);
            Click(1000, 92);
            Assert.True(BouncyHatchManager.OnForMe.Value);
            Assert.Contains("Car model: Yaris", TestGame.Log);
        }

        [Fact]
        public void TheLocalCarIsRestyledWithinHalfASecondKeptHiddenRestoredWhenOffAndDroppedWhenItLeaves()
        {
            TestGame.Start();
            var car = LocalCar();
            // The car's own renderers are captured before the restyle so the test can check later
            // that they are hidden and then restored.
            var meshes = car.GetComponentsInChildren<Renderer>();
            TestGame.Frames(1);
            BouncyHatchManager.OnForMe.Value = true;
            // A frame defaults to 1/60 s (see the radio test), so 31 frames is just over half a
            // second.
            TestGame.Frames(31);
            var yaris = car.Find("BouncyHatch_Yaris");
            Assert.True(yaris.gameObject.activeSelf);
            Assert.Contains("Yaris built on Car: hiding 5 car meshes.", TestGame.Log);
            // One mesh is switched back on by hand, and a single frame later it must be hidden
            // again.
            meshes[0].enabled = true;
            TestGame.Frames(1);
            Assert.All(meshes, r => Assert.False(r.enabled));
            BouncyHatchManager.OnForMe.Value = false;
            TestGame.Frames(31);
            Assert.False(yaris.gameObject.activeSelf);
            Assert.All(meshes, r => Assert.True(r.enabled));
            Object.Destroy(PlayerManager.instance.players[0].gameObject);
            PlayerManager.instance.players.Clear();
            // With the player's object destroyed and removed from the list, the manager's private
            // _cars dictionary must be empty after 31 frames.
            TestGame.Frames(31);
            Assert.Empty((IDictionary)Field(typeof(BouncyHatchManager), "_cars").GetValue(BouncyHatchManager.Instance));
        }

        [Fact]
        public void TheEmbeddedPlaceholdersAreABodyOnTheGroundAWheelOnItsAxleAndAGreyPaintMask()
        {
            TestGame.Start(false);
            // Clears the cached model so Load reads the embedded placeholders again.
            ResetModel();
            Assert.True(YarisModel.Load());
            // Vector3 == is the approximate comparison. The body box is 1.7 by 1.5 by 3.61 with
            // its lowest point at y 0, and its six distinct normals are those of a box's faces.
            Assert.True(YarisModel.Body.bounds.size == new Vector3(1.7f, 1.5f, 3.61f));
            Assert.Equal(0f, YarisModel.Body.bounds.min.y);
            Assert.Equal(6, YarisModel.Body.normals.Distinct().Count());
            Assert.True(YarisModel.Wheel.bounds.center == Vector3.zero);
            Assert.Equal(0.309f, YarisModel.Wheel.bounds.extents.y, 4);
            Assert.All(YarisModel.Texture.GetPixels32(), p => Assert.Equal(new Color32(208, 208, 208, 255), p));
        }

        [Fact]
        public void TheObjReaderFansEachFaceAndDefaultsAMissingUvToZeroAndAMissingNormalToUp()
        {
            TestGame.Start(false);
            // The first face has five corners and must be fanned into (0,1,2), (0,2,3), (0,3,4).
            // Every face corner becomes its own vertex, so the next faces use 5 to 10. The "# own"
            // and "o Body" lines and the \r\n line ending must be ignored.
            File.WriteAllText(Path.Combine(HatchDir, "yaris_body.obj"), "# own\no Body\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\n" +
                "v 0 2 0\r\nvt 0.5 0.25\nvn 0 0 -1\nf 1/1/1 2/1/1 3/1/1 4/1/1 5/1/1\nf 1//1 2//1 3//1\nf 1/1 2/1 3/1\n");
            ResetModel();
            try
            {
                Assert.True(YarisModel.Load());
                var m = YarisModel.Body;
                Assert.Equal(new[] { 0, 1, 2, 0, 2, 3, 0, 3, 4, 5, 6, 7, 8, 9, 10 }, m.triangles);
                // uv[4] is the fifth corner of the first face. uv[5] belongs to "1//1", which has
                // no texture index, so it is zero. normals[8] belongs to "1/1", which has no
                // normal index, so it is up.
                Assert.Equal(new[] { new Vector2(0.5f, 0.25f), Vector2.zero, new Vector2(0.5f, 0.25f) }, new[] { m.uv[4], m.uv[5], m.uv[8] });
                Assert.Equal(new[] { new Vector3(0, 0, -1), new Vector3(0, 0, -1), Vector3.up }, new[] { m.normals[4], m.normals[5], m.normals[8] });
                // Only the body file is replaced, so the wheel still comes from the 24-vertex
                // placeholder.
                Assert.Equal(24, YarisModel.Wheel.vertexCount);
            }
            finally
            {
                ResetModel();
            }
        }

        [Theory]
        [InlineData(true, 2.6f / 2.361f)]
        [InlineData(false, 4f / 3.61f)]
        public void TheBodyIsFittedToTheFourWheelsElseToTheCarsBoundsAndRestsOnTheGround(bool wheels, float scale)
        {
            TestGame.Start();
            var car = LocalCar();
            foreach (Transform part in car)
            {
                // Every part is raised by 1, so a body resting on the ground must sit at local y
                // 1. Renaming every part to "Part" removes the wheel names and forces the fallback
                // fit.
                part.localPosition += Vector3.up;
                part.name = wheels ? part.name : "Part";
            }
            // With hop and squish at zero, the body's height and scale stay fixed and can be
            // compared exactly.
            BouncyHatchManager.HopHeight.Value = 0f;
            BouncyHatchManager.Squish.Value = 0f;
            BouncyHatchManager.OnForMe.Value = true;
            TestGame.Frames(2);
            var yaris = car.Find("BouncyHatch_Yaris");
            Assert.Equal(scale, yaris.localScale.y, 3);
            Assert.Equal(1f, yaris.localPosition.y, 3);
            Assert.True(yaris.localRotation * Vector3.forward == Vector3.forward);
        }

        [Fact]
        public void TheBodyWearsTheModelsTextureTintedByThePlayersColourWhereAlphaMasksItCachedPerColour()
        {
            TestGame.Start();
            var player = PlayerManager.instance.players[0];
            var yellow = new Color32(250, 200, 30, 255);
            ResetModel();
            var src = Enumerable.Repeat(new Color32(208, 208, 208, 255), 64).ToArray();
            src[1] = new Color32(100, 60, 20, 0);
            src[2] = new Color32(208, 208, 208, 128);
            var harmony = new Harmony("tests.tint");
            // The postfix records the pixel array the tint writes, so its colours can be checked
            // directly.
            harmony.Patch(AccessTools.Method(typeof(Texture2D), nameof(Texture2D.SetPixels32)), postfix: new HarmonyMethod(typeof(BouncyHatchTests), nameof(Grab)));
            try
            {
                Assert.True(YarisModel.Load());
                // This is set after Load so the tint reads these 64 pixels: an opaque grey, a
                // brown with alpha 0 and a grey with alpha 128.
                Field(typeof(YarisModel), "_src").SetValue(null, src);
                BouncyHatchManager.OnForMe.Value = true;
                TestGame.Frames(2);
                var body = LocalCar().Find("BouncyHatch_Yaris/BouncyHatch_Body").GetComponent<Renderer>().sharedMaterial;
                Assert.Same(YarisModel.Texture, body.GetTexture("_BaseMap"));
                player.SetPrimaryColor(2);
                TestGame.Frames(31);
                var tinted = body.GetTexture("_BaseMap");
                // Colour 2 is the yellow above, and FA C8 1E is 250, 200, 30 in hex. The expected
                // pixels are: the opaque grey becomes yellow, the alpha-0 pixel keeps its own
                // colour made opaque, and the half-alpha pixel lands about halfway between grey
                // and yellow.
                Assert.Equal("YarisTex_FAC81E", tinted.name);
                Assert.Equal(new[] { yellow, new Color32(100, 60, 20, 255), new Color32(229, 203, 118, 255) }, _grabbed.Take(3));
                player.SetPrimaryColor(5);
                TestGame.Frames(31);
                Assert.Equal("YarisTex_963CC8", body.GetTexture("_BaseMap").name);
                player.SetPrimaryColor(10);
                _grabbed = null;
                TestGame.Frames(31);
                // Colour 10 must give the same texture object as colour 2, taken from the cache,
                // with no new SetPixels32 call.
                Assert.Same(tinted, body.GetTexture("_BaseMap"));
                Assert.Null(_grabbed);
            }
            finally
            {
                harmony.UnpatchAll("tests.tint");
                ResetModel();
            }
        }

        [Theory]
        [InlineData(false, 136f, 0.1086f)]
        [InlineData(true, 60f, 0.25f)]
        public void TheBodyHopsAndSquashesOnTheBeatOfTheBuiltInTrackElseOfTheSetTiming(bool song, float bpm, float first)
        {
            TestGame.Start();
            if (song)
            {
                WriteSong();
            }
            BouncyHatchManager.Bpm.Value = 60f;
            BouncyHatchManager.FirstBeatSeconds.Value = 0.25f;
            BouncyHatchManager.OnForMe.Value = true;
            // Without music.wav the built-in track's fixed 136 bpm and 0.1086 s first beat apply.
            // With the song, the configured 60 bpm and 0.25 s apply.
            WaitFor(song ? "music decoded" : "music: built-in");
            var bm = BouncyHatchManager.Instance;
            var yaris = LocalCar().Find("BouncyHatch_Yaris");
            bool squashed = false;
            for (int i = 0; i < 60; i++)
            {
                TestGame.Frames(1, 0.037f);
                double beats = (bm.SongTime() - first) * bpm / 60.0;
                // The phase is the fractional part of the beats since the first beat, and -1
                // before it. For example, SongTime 1.0 at 60 bpm with first beat 0.25 gives 0.75
                // beats, so p = 0.75.
                float p = beats < 0 ? -1f : (float)(beats - Math.Floor(beats));
                Assert.Equal(p, bm.BeatPhase(), 3);
                // The hop is a parabola in p: zero at each beat and highest at p = 0.5, where it
                // is 0.6 × 1.101 ≈ 0.661. At p = 0.25 it is 0.6 × 1.101 × 0.75 ≈ 0.496.
                Assert.Equal(p < 0 ? 0f : 0.6f * 2.6f / 2.361f * (1f - (2f * p - 1f) * (2f * p - 1f)), yaris.localPosition.y, 3);
                squashed |= yaris.localScale.y < yaris.localScale.x;
            }
            Assert.True(squashed);
        }

        [Fact]
        public void TheWheelsSpinWithTheCarsTravelAndTheFrontPairSteersIntoATurn()
        {
            TestGame.Start();
            var car = LocalCar();
            BouncyHatchManager.OnForMe.Value = true;
            TestGame.Frames(2);
            for (int i = 1; i <= 8; i++)
            {
                // For the first three frames the car drives straight 0.1 per frame. After that its
                // yaw grows by one degree per frame, so the front wheels should steer.
                car.rotation = Quaternion.Euler(0f, i > 3 ? i : 0f, 0f);
                car.position += car.forward * 0.1f;
                TestGame.Frames(1);
                if (i == 3)
                {
                    var up = car.Find("BouncyHatch_Yaris/BouncyHatch_WheelBL").localRotation * Vector3.up;
                    // After 0.3 of travel, the back wheel has turned 0.3 / r radians, where r =
                    // 0.309 × 1.101 is the scaled wheel radius. Its up vector's z is the sine of
                    // that angle.
                    Assert.Equal(Mathf.Sin(0.3f / (0.309f * 2.6f / 2.361f)), up.z, 3);
                }
            }
            Assert.True((car.Find("BouncyHatch_Yaris/BouncyHatch_WheelFL").localRotation * Vector3.right).z < -0.1f);
            // The back wheel never steers, so its right axis keeps a zero z.
            Assert.Equal(0f, (car.Find("BouncyHatch_Yaris/BouncyHatch_WheelBL").localRotation * Vector3.right).z, 4);
        }

        [Fact]
        public void AMusicWavIsDecodedAndPlayedOnABorrowedCarrierInTheMusicGroupAtTheMeasuredRate()
        {
            TestGame.Start();
            WriteSong();
            // An ambiance player carrying a "Music" mixer group is created before the look is
            // switched on, so that group and its clip are there to be borrowed.
            new GameObject("Ambiance").AddComponent<SplitScreenAudioAmbiancePlayer>().musicPlayerControlledMixerGroup = new AudioMixerGroup { name = "Music" };
            BouncyHatchManager.OnForMe.Value = true;
            WaitFor("Bouncy Hatch music decoded: music.wav, 2.0s, 48000 Hz, 2 ch.");
            TestGame.Frames(150);
            Assert.Contains("Car radio carrier clip: Theme (30.0s)", TestGame.Log);
            Assert.Contains("output rate measured 48000 Hz -> 48000 Hz", TestGame.Log);
            var radio = Object.FindObjectOfType<CarRadio>();
            Assert.Equal("Music", radio.GetComponent<AudioSource>().outputAudioMixerGroup.name);
            // The radio's playhead must stay within 50 ms ahead of the manager's shared song
            // clock.
            Assert.InRange(radio.ReadPosSeconds - BouncyHatchManager.Instance.SongTime(), 0, 0.05);
            var (gain, pan) = Listen();
            Assert.Equal(0.35f * Mathf.Pow(7f / Mathf.Sqrt(73f), 1.1f), gain, 3);
            Assert.Equal(0f, pan, 3);
        }

        [Theory]
        [InlineData(3, 32, true, "only PCM wav")]
        [InlineData(1, 32, true, "32-bit wav not supported")]
        [InlineData(1, 16, false, "no audio data")]
        public void AWavThatIsNotPcmOfAKnownDepthOrHasNoDataIsLoggedAndLeavesTheMusicSilent(int fmt, int bits, bool data, string error)
        {
            TestGame.Start();
            // Format 3 is IEEE float and 1 is PCM. The third case has a valid 16-bit PCM header
            // but no data chunk.
            File.WriteAllBytes(Path.Combine(HatchDir, "music.wav"), Wav(fmt, bits, data ? new byte[16] : null));
            BouncyHatchManager.OnForMe.Value = true;
            WaitFor("couldn't decode");
            Assert.Contains("music.wav: " + error, TestGame.Log);
            Assert.Equal(0f, Listen().gain);
        }

        [Theory]
        [InlineData(1, 8)]
        [InlineData(1, 16)]
        [InlineData(1, 24)]
        [InlineData(0xFFFE, 16)]
        public void APcmWavOf8_16Or24BitsDecodesTo16BitSamplesPastOtherChunks(int fmt, int bits)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
            // All three depths encode -0.5, 0.5, 0.5, -0.5. Eight-bit data is unsigned around 128,
            // so 64 gives (64 - 128) × 256 = -16384. Sixteen-bit 0x00, 0xC0 is 0xC000 = -16384.
            // Twenty-four-bit data keeps its top two bytes, so 1, 0, 0xC0 also gives -16384.
            File.WriteAllBytes(path, Wav(fmt, bits, bits == 8 ? new byte[] { 64, 192, 192, 64 } : bits == 16
                ? new byte[] { 0, 0xC0, 0, 0x40, 0, 0x40, 0, 0xC0 } : new byte[] { 1, 0, 0xC0, 2, 0, 0x40, 3, 0, 0x40, 4, 0, 0xC0 }));
            var song = MusicDecoder.Load(path);
            Assert.Equal(new short[] { -16384, 16384, 16384, -16384 }, song.Samples);
            // Channels and rate come from the Wav header, which is always stereo 48 kHz. Format
            // 0xFFFE is WAVE_FORMAT_EXTENSIBLE.
            Assert.Equal((2, 48000), (song.Channels, song.SampleRate));
        }

        [Fact]
        public void TheShippedTrackDecodesThroughNLayerToAFewSecondsOfSilence()
        {
            var asm = typeof(MusicDecoder).Assembly;
            using var stream = asm.GetManifestResourceStream(asm.GetManifestResourceNames().Single(n => n.EndsWith("builtin_music.mp3")));
            var song = MusicDecoder.LoadMp3(stream);
            Assert.InRange(song.Length, 2.9, 3.2);
            Assert.True(song.Samples.All(s => Math.Abs((int)s) < 50));
        }

        [Fact]
        public void TheRadioRendersGainAndPanAtTheSongsRateAndLoopsAndSeeksItsPlayhead()
        {
            TestGame.Start();
            var radio = new GameObject("Radio").AddComponent<CarRadio>();
            Assert.True(radio.EnsureCarrier());
            var tap = radio.gameObject.AddComponent<Tap>();
            // 24000 samples in stereo at 24000 Hz make a 0.5 s loop, with left at 8192 (0.25) and
            // right at 16384 (0.5).
            var samples = Enumerable.Range(0, 24000).Select(i => (short)(i % 2 == 0 ? 8192 : 16384)).ToArray();
            radio.SetSong(new DecodedSong { Samples = samples, Channels = 2, SampleRate = 24000 }, 0.1);
            radio.SetMix(0.5f, 0f, 0f);
            TestGame.Frames(1);
            Assert.Equal(0.1 + 1 / 60.0, radio.ReadPosSeconds, 4);
            // A gain of 0.5 with centre pan halves each channel: 0.125 and 0.25.
            Assert.Equal(0.125f, tap.Last[^2], 3);
            Assert.Equal(0.25f, tap.Last[^1], 3);
            radio.SetMix(1f, -1f, 0f);
            TestGame.Frames(44);
            // After 45 frames in total, 0.1 + 45/60 = 0.85, which wraps once around 0.5 to 0.35.
            // Hard-left pan puts 0.25 × √2 into the left channel and silence into the right.
            Assert.Equal(0.35, radio.ReadPosSeconds, 4);
            Assert.Equal(V * MathF.Sqrt(2f), tap.Last[^2], 3);
            Assert.Equal(0f, tap.Last[^1], 3);
            // Seeking to -0.6 wraps into the loop at 0.4. Gain zero still advances the playhead,
            // so after 31 frames it reads 0.4 + 31/60 - 0.5 ≈ 0.417.
            radio.Seek(-0.6);
            radio.SetMix(0f, 0f, 0f);
            TestGame.Frames(31);
            Assert.Equal(0.4 + 31 / 60.0 - 0.5, radio.ReadPosSeconds, 4);
        }

        [Theory]
        [InlineData(0.2, false)]
        [InlineData(0.5, true)]
        public void TheRadioIsReseekedToTheSharedClockOnlyPastAQuarterSecondOfDriftAcrossTheLoop(double drift, bool reseek)
        {
            TestGame.Start();
            WriteSong();
            BouncyHatchManager.OnForMe.Value = true;
            WaitFor("music decoded");
            var bm = BouncyHatchManager.Instance;
            // The song is 2 s long, so starting from 1.85 s a seek of +drift crosses the loop's
            // end. The expected value is taken modulo 2 to cover the wrap.
            while (bm.SongTime() < 1.85)
            {
                TestGame.Frames(1);
            }
            var radio = Object.FindObjectOfType<CarRadio>();
            radio.Seek(bm.SongTime() + drift);
            TestGame.Frames(2);
            Assert.Equal(reseek ? 0 : drift, (radio.ReadPosSeconds - bm.SongTime() + 2) % 2, 1);
        }

        [Theory]
        [InlineData(6f, 1f, 0f, 0.15f)]
        [InlineData(20f, 0.29179f, 0.74286f, 0.93929f)]
        public void TheSongIsMixedByTheDistanceAndSideOfTheNearestHatchback(float distance, float gain, float pan, float muffle)
        {
            TestGame.Start();
            WriteSong();
            BouncyHatchManager.HearDistance.Value = 30f;
            BouncyHatchManager.OnForMe.Value = true;
            WaitFor("music decoded");
            Camera.main.transform.position = new Vector3(-distance, 0f, 0f);
            var mix = Listen();
            Assert.Equal(0.35f * gain, mix.gain, 3);
            Assert.Equal(pan, mix.pan, 2);
            // The muffle amount moves the low-pass cutoff linearly from 14000 Hz down to 1400 Hz.
            // This is the one-pole coefficient at 48 kHz: at muffle 0.15 the cutoff is 12110 Hz.
            float alpha = 1f - Mathf.Exp(-2f * Mathf.PI * Mathf.Lerp(14000f, 1400f, muffle) / 48000f);
            Assert.Equal(alpha, (float)Field(typeof(CarRadio), "_lpAlpha").GetValue(Object.FindObjectOfType<CarRadio>()), 3);
        }

        [Fact]
        public void ALobbyPreviewGetsTheHatchbackAndTheFlatGainAndNoHatchbackIsSilence()
        {
            TestGame.Start();
            WriteSong();
            // With no driving car, only the lobby row's preview can carry the hatchback.
            PlayerManager.instance.players[0].playerNetworking.carController.car = null;
            var row = Object.FindObjectOfType<PlayerInLobby>();
            BouncyHatchManager.OnForMe.Value = true;
            WaitFor("music decoded");
            Assert.True(row.carBody.transform.parent.GetComponent<BouncyHatchCar>().IsPreview);
            Assert.False(row.carRenderer.enabled);
            // The preview plays at a flat 0.55 of the 0.35 level, and removing the main camera
            // must not change that.
            Assert.Equal(0.55f * 0.35f, Listen().gain, 3);
            Object.Destroy(Camera.main.gameObject);
            Assert.Equal(0.55f * 0.35f, Listen().gain, 3);
            BouncyHatchManager.OnForMe.Value = false;
            TestGame.Frames(31);
            Assert.Equal(0f, Listen().gain);
        }

        private static string Cfg => Path.Combine(TestGame.Folder, "BepInEx", "config", PluginInfo.PLUGIN_GUID + ".cfg");
        /// <summary>
        /// Creates the folder when it is missing, so tests can write model and music files into it.
        /// </summary>
        private static string HatchDir => Directory.CreateDirectory(Path.Combine(Paths.PluginPath, "BouncyHatch")).FullName;
        private static Transform LocalCar() => PlayerManager.instance.players[0].playerNetworking.carController.car;
        /// <summary>
        /// Looks up private fields whether they are static or per instance.
        /// </summary>
        private static FieldInfo Field(Type t, string name) => t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);

        private static Color32[] _grabbed;
        /// <summary>
        /// Harmony passes the patched method's argument to this postfix by matching the parameter
        /// name colors.
        /// </summary>
        private static void Grab(Color32[] colors) => _grabbed = colors;

        /// <summary>
        /// Clearing _failed lets Load try again, and clearing _tinted drops the tinted textures
        /// cached per colour.
        /// </summary>
        private static void ResetModel()
        {
            foreach (var f in new[] { "_body", "_wheel", "_tex", "_src" })
            {
                Field(typeof(YarisModel), f).SetValue(null, null);
            }
            Field(typeof(YarisModel), "_failed").SetValue(null, false);
            ((IDictionary)Field(typeof(YarisModel), "_tinted").GetValue(null)).Clear();
        }

        /// <summary>A left click at a screen point (origin bottom-left), typed as example/'s input.</summary>
        private static void Click(float x, float y)
        {
            ExampleGame.Press($"click {x} {y}");
            TestGame.Frames(1);
        }

        /// <summary>
        /// Runs two frames, then polls up to 500 times, sleeping 5 ms and running a frame each
        /// time. It fails through Assert.Contains if the text never appears in the log.
        /// </summary>
        private static void WaitFor(string text)
        {
            TestGame.Frames(2);
            for (int i = 0; i < 500 && !TestGame.Log.Contains(text); i++)
            {
                Thread.Sleep(5);
                TestGame.Frames(1);
            }
            Assert.Contains(text, TestGame.Log);
        }

        /// <summary>A 2 s stereo 48 kHz 16-bit song held at V, as the player's own music.wav.</summary>
        private static void WriteSong() =>
            File.WriteAllBytes(Path.Combine(HatchDir, "music.wav"), Wav(1, 16, Enumerable.Repeat(new byte[] { 0, 0x20 }, 2 * 96000).SelectMany(b => b).ToArray()));

        /// <summary>A stereo 48 kHz RIFF WAVE: fmt, an odd-sized chunk to skip, then data unless null.</summary>
        private static byte[] Wav(int fmt, int bits, byte[] data)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write("RIFFxxxxWAVEfmt "u8);
            w.Write(16);
            w.Write((short)fmt);
            w.Write((short)2);
            w.Write(48000);
            // Byte rate is 48000 × 2 channels × bits / 8, which is 48000 × bits / 4; for 16 bits
            // that is 192000. The block align on the next line is 2 × bits / 8 bytes per frame.
            w.Write(48000 * bits / 4);
            w.Write((short)(bits / 4));
            w.Write((short)bits);
            // A 3-byte LIST chunk plus its pad byte, since RIFF chunks are padded to an even
            // length. A reader must skip four bytes to reach the data chunk.
            w.Write("LIST\x03\0\0\0abc\0"u8);
            if (data != null)
            {
                w.Write("data"u8);
                w.Write(data.Length);
                w.Write(data);
            }
            return ms.ToArray();
        }

        /// <summary>The radio's gain and pan, read off the last frame it rendered of a song held at V.</summary>
        private static (float gain, float pan) Listen()
        {
            var radio = Object.FindObjectOfType<CarRadio>();
            var tap = radio.GetComponent<Tap>() ?? radio.gameObject.AddComponent<Tap>();
            // Two frames give the Tap a fresh block to read.
            TestGame.Frames(2);
            // Gain is the stereo magnitude over that of an unmixed song, V√2, so both channels at
            // V give 1. Pan maps atan2(r, l): equal channels give 0, right at zero gives -1, and
            // left at zero gives +1.
            float l = tap.Last[^2], r = tap.Last[^1], g = MathF.Sqrt(l * l + r * r) / (V * MathF.Sqrt(2f));
            return (g, g > 0f ? MathF.Atan2(r, l) * 4f / MathF.PI - 1f : 0f);
        }

        /// <summary>A filter after the radio on its object: keeps the last block it passed on.</summary>
        private sealed class Tap : MonoBehaviour
        {
            public float[] Last;

            /// <summary>
            /// Clone keeps the block's values after the callback returns.
            /// </summary>
            private void OnAudioFilterRead(float[] data, int channels) => Last = (float[])data.Clone();
        }
    }
}
