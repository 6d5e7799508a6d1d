/*
 * The start: the plug-in, loaded as example/ loads it, binds its config into its .cfg file, puts
 * its Harmony patches on the game's methods and creates its components.
 */
using System.IO;
using HarmonyLib;
using SlipSkidGauntlet.BouncyHatch;
using SlipSkidGauntlet.Networking;
using SlipSkidGauntlet.Stitching;
using SlipSkidGauntlet.Tools;
using Xunit;

namespace SlipSkidGauntlet.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadingBindsConfigPatchesTheGameAndAddsTheParts()
        {
            var plugin = TestGame.Start();

            // The file is named by the plug-in's GUID under BepInEx/config in the test game's
            // folder; each key must appear as an entry written as "key = ".
            string cfg = File.ReadAllText(Path.Combine(TestGame.Folder, "BepInEx", "config", PluginInfo.PLUGIN_GUID + ".cfg"));
            foreach (var key in new[] { "Enabled", "CombineTwoMaps", "GauntletMaps", "HandshakeTimeoutSeconds", "LinkMaps", "LinkStyle", "ScaleRacingTimer", "OnForMe" })
            {
                Assert.Contains(key + " = ", cfg);
            }
            // Single checks that each method carries exactly one patch of that kind, so the start
            // patched it once and not twice.
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Game.SceneManager), "StartLevel")).Prefixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Menus.LevelSelect), "BuildUI")).Postfixes);
            Assert.NotNull(plugin.GetComponent<BouncyHatchManager>());
            Assert.NotNull(plugin.GetComponent<RemoteWarpFixer>());
            Assert.NotNull(plugin.GetComponent<DevHarness>());
            Assert.True(VersionHandshake.Instance != null);
            Assert.Contains($"[{PluginInfo.PLUGIN_NAME}] v{PluginInfo.PLUGIN_VERSION} loaded.", TestGame.Log);
        }
    }
}
