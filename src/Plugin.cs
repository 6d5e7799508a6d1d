/*
 * The plug-in's start, as the mod loader calls it. Awake binds the config entries that the patches,
 * the stitcher and the handshake read, applies every Harmony patch in this assembly, adds the
 * hatchback manager, the remote warp fixer and the dev command harness to its own GameObject and
 * creates the version handshake.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SlipSkidGauntlet.BouncyHatch;
using SlipSkidGauntlet.Networking;
using SlipSkidGauntlet.Stitching;
using SlipSkidGauntlet.Tools;

namespace SlipSkidGauntlet
{
    /// <summary>
    /// Entry point loaded by the mod loader.
    /// </summary>
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }

        public static ConfigEntry<bool> EnabledConfig;
        public static ConfigEntry<bool> CombineTwoMapsConfig;
        public static ConfigEntry<string> GauntletMapsConfig;
        public static ConfigEntry<float> HandshakeTimeoutSecondsConfig;
        public static ConfigEntry<bool> LinkMapsConfig;
        public static ConfigEntry<string> LinkStyleConfig;
        public static ConfigEntry<bool> ScaleRacingTimerConfig;

        private void Awake()
        {
            // BouncyHatchManager.Awake reads Instance.Config, so Instance is set before it is added.
            Instance = this;
            Log = Logger;

            EnabledConfig = Config.Bind("General", "Enabled", true,
                "Adds the Pandamonium card and the multi-map modes, and disconnects players whose mod version differs.");
            CombineTwoMapsConfig = Config.Bind("General", "CombineTwoMaps", true,
                "On the level select screen the host's first Start picks Map 1 and the second picks Map 2 and launches both as one run.");
            GauntletMapsConfig = Config.Bind("General", "GauntletMaps", "",
                "Maps the host always chains: ALL for every level, a comma list of level names, or empty for none.");
            HandshakeTimeoutSecondsConfig = Config.Bind("Networking", "HandshakeTimeoutSeconds", 15f,
                "Seconds the host waits for a client's version hello before disconnecting it.");
            LinkMapsConfig = Config.Bind("Stitching", "LinkMaps", true,
                "Joins each map's finish to the next map by a road or a portal; off places the next start on the finish.");
            LinkStyleConfig = Config.Bind("Stitching", "LinkStyle", "road",
                "road: a connecting road (a portal when none fits); portal: always a portal.");
            ScaleRacingTimerConfig = Config.Bind("Stitching", "ScaleRacingTimer", true,
                "On the host, multiplies the racing timer by the number of maps in the run.");

            new Harmony(PluginInfo.PLUGIN_GUID).PatchAll(Assembly.GetExecutingAssembly());

            gameObject.AddComponent<BouncyHatchManager>();
            gameObject.AddComponent<RemoteWarpFixer>();
            gameObject.AddComponent<DevHarness>();
            VersionHandshake.EnsureCreated();

            Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] v{PluginInfo.PLUGIN_VERSION} loaded.");
        }
    }
}
