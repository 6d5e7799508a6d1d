/*
 * Patches on the game's SceneManager that turn a host's start into a multi-map race and let every
 * peer load it. On the host, StartLevel is intercepted. The mode is chosen from the level-select
 * state or the configured map list, and once every client has passed the version handshake, the
 * map names and the version are packed into one string. That string is sent through the stock
 * StartLevelClientRpc in place of a level name. On the receiving side, LoadLevel by name
 * recognises the string and hands it to GauntletStitcher. Two static flags drive the
 * wait-for-handshake retry and its one-shot vanilla fallback. Leaving a race restores the racing
 * timer, and the handshake is attached when the networking objects start.
 */
using System.Linq;
using System.Reflection;
using Game;
using Game.Levels;
using HarmonyLib;
using SlipSkidGauntlet.Networking;
using SlipSkidGauntlet.Stitching;
using Unity.Netcode;
using UnityEngine.InputSystem;

namespace SlipSkidGauntlet.Patches
{
    /// <summary>
    /// Everything that hooks into the game's own lobby → scene →
    /// race-start → lobby lifecycle: the Gauntlet broadcast, the
    /// Gauntlet scene-name load, the racing-timer restore and the
    /// version-handshake attach.
    /// </summary>
    [HarmonyPatch]
    internal static class SceneManagerPatches
    {
        /// <summary>
        /// This method is looked up by reflection with a single string parameter. If it isn't
        /// found, StartLevel always runs vanilla.
        /// </summary>
        private static readonly MethodInfo StartLevelClientRpcMethod =
            AccessTools.Method(typeof(SceneManager), "StartLevelClientRpc", new[] { typeof(string) });

        // Two-map start gate. When a Gauntlet is pending and some connected
        // player hasn't checked in, the host holds here instead of loading
        // the scene.
        private static bool _waiting;
        /// <summary>
        /// Set only by RetryStart on timeout. It is consumed by the very next StartLevel call,
        /// which then runs the stock start once.
        /// </summary>
        private static bool _forceVanilla;

        // -------- Broadcast hijack ---------------------------------------
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SceneManager), nameof(SceneManager.StartLevel))]
        private static bool StartLevel_Prefix(Level selectedLevel)
        {
            if (!Plugin.EnabledConfig.Value) return true;

            // Clearing the pending pair here also stops the abandoned two-map pick from
            // reappearing on a later start.
            if (_forceVanilla)
            {
                // Set by the handshake-timeout fallback: re-run the vanilla
                // single-map start exactly once.
                _forceVanilla = false;
                LevelSelectPatches.ClearPendingPair();
                return true;
            }

            // Only the server broadcasts. Clients, and setups where the RPC method or SceneManager
            // is missing, take the stock path.
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer ||
                StartLevelClientRpcMethod == null || SceneManager.instance == null)
            {
                return true;
            }

            bool pandamoniumActive = LevelSelectPatches.PandamoniumSelected;
            bool customPairActive = LevelSelectPatches.HasCustomPair;

            // Host configured a fixed list of Gauntlet maps.
            bool hostGauntletActive = !string.IsNullOrWhiteSpace(Plugin.GauntletMapsConfig.Value);

            // The modes take precedence in this order: Pandamonium, then the two-map pair, then
            // the configured list. With none of them active, the start is vanilla.
            if (!pandamoniumActive && !customPairActive && !hostGauntletActive)
            {
                return true;
            }

            // Every connected player has to have checked in with our
            // version before a multi-map race starts.
            if (!VersionHandshake.AreAllClientsVerified())
            {
                Plugin.Log.LogWarning($"[{PluginInfo.PLUGIN_NAME}] 2-map start: waiting for handshake. {VersionHandshake.Describe()}");

                // The first blocked call starts one retry coroutine and cancels this start.
                if (!_waiting && VersionHandshake.Instance != null)
                {
                    _waiting = true;
                    VersionHandshake.ShowBanner($"[{PluginInfo.PLUGIN_NAME}] Waiting for every player's mod to check in (v{PluginInfo.PLUGIN_VERSION})...", 8f);
                    VersionHandshake.Instance.StartCoroutine(RetryStart(selectedLevel));
                    return false;
                }

                // Calls that arrive during the wait are cancelled too. If there is no handshake
                // instance to run the coroutine, the start goes ahead vanilla.
                return !_waiting;
            }

            System.Collections.Generic.List<Level> picks;

            if (pandamoniumActive)
            {
                picks = GauntletStitcher.ResolveAllUnlockedLevels();
            }
            else if (customPairActive)
            {
                picks = LevelSelectPatches.SelectedPairCopy;
            }
            else
            {
                picks = GauntletStitcher.ResolveHostGauntletLevels(selectedLevel);
            }

            // The pair is cleared once the picks are resolved, whichever mode produced them. The
            // Pandamonium flag is left unchanged.
            LevelSelectPatches.ClearPendingPair();

            // Fewer than two maps can't be stitched, so a one-map result falls back to the stock
            // start.
            if (picks.Count < 2)
            {
                return true;
            }

            // Example: picks A and B give a payload built from the plugin version and the name
            // list [A, B]; the exact string format belongs to GauntletPayload.
            string payload = GauntletPayload.Encode(PluginInfo.PLUGIN_VERSION, picks.Select(l => l.name).ToList());
            Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Broadcasting Gauntlet payload: {payload}");
            // The original StartLevel is skipped, so the payload goes out through the RPC instead
            // of the selected level's name.
            StartLevelClientRpcMethod.Invoke(SceneManager.instance, new object[] { payload });
            return false;
        }

        /// <summary>
        /// Wait for the last check-ins (bounded), then start. If some
        /// player never checks in, the host races vanilla with a banner
        /// saying why instead of holding everyone on a loading screen.
        /// </summary>
        private static System.Collections.IEnumerator RetryStart(Level selectedLevel)
        {
            // Unscaled time keeps the 8-second limit independent of Time.timeScale. The loop
            // checks the handshake once per frame.
            const float timeout = 8f;
            float until = UnityEngine.Time.unscaledTime + timeout;
            while (UnityEngine.Time.unscaledTime < until && !VersionHandshake.AreAllClientsVerified())
            {
                yield return null;
            }

            // Cleared before StartLevel is called again, so that call isn't treated as one made
            // during the wait.
            _waiting = false;

            if (!VersionHandshake.AreAllClientsVerified())
            {
                string msg = $"[{PluginInfo.PLUGIN_NAME}] A player's mod never checked in ({VersionHandshake.Describe()}). " +
                             "Starting a normal race on Map 1 instead.";
                Plugin.Log.LogWarning(msg);
                VersionHandshake.ShowBanner(msg, 10f);
                // Makes the re-issued StartLevel take the vanilla branch at the top of the prefix.
                _forceVanilla = true;
            }
            else
            {
                Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Handshake done, starting 2-map race.");
            }

            // Normal path: re-issue StartLevel, now every client has checked
            // in. Timeout path: re-issue it once as vanilla.
            SceneManager.StartLevel(selectedLevel);
        }

        // -------- Scene-name hijack --------------------------------------
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SceneManager), nameof(SceneManager.LoadLevel), new[] { typeof(string) })]
        private static bool LoadLevelByName_Prefix(string selectedLevelName)
        {
            string hostVersion;
            System.Collections.Generic.List<string> mapNames;
            // Names that don't decode as a Gauntlet payload load normally. A decoded payload
            // replaces the stock load with GauntletStitcher's.
            if (!GauntletPayload.TryDecode(selectedLevelName, out hostVersion, out mapNames)) return true;

            GauntletStitcher.BeginLoadGauntlet(hostVersion, mapNames);
            return false;
        }

        // -------- Lifecycle (restore the racing timer on leaving a race)
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SceneManager), nameof(SceneManager.GoToLobby))]
        private static void GoToLobby_Postfix() => GauntletStitcher.RestoreRacingTimerIfScaled();

        /// <summary>
        /// Both the lobby exit and the level-select exit restore the racing timer, so it is put
        /// back whichever way a race is left.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SceneManager), nameof(SceneManager.GoToLevelSelect))]
        private static void GoToLevelSelect_Postfix() => GauntletStitcher.RestoreRacingTimerIfScaled();

        // -------- Version handshake attach -------------------------------

        // Attach the version handshake to the NetworkManager whenever the
        // ConnectionNotificationManager starts or the SceneManager wakes.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Utils.Networking.ConnectionNotificationManager), "Start")]
        private static void ConnectionNotificationManager_Start_Postfix()
        {
            // Attaching is tried from both hooks and only goes ahead when the NetworkManager
            // singleton exists at that moment.
            if (NetworkManager.Singleton != null)
            {
                VersionHandshake.AttachTo(NetworkManager.Singleton);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SceneManager), "Awake")]
        private static void SceneManager_Awake_Postfix()
        {
            if (NetworkManager.Singleton != null)
            {
                VersionHandshake.AttachTo(NetworkManager.Singleton);
            }
        }
    }
}
