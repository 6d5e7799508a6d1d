/*
 * Harmony patches on the level-select screen that add a Pandamonium card and route the host's
 * Start presses into the mod's race modes. After the stock BuildUI runs, a cloned element holding
 * a cached synthetic Level is inserted into the private element list. Its slot index then gates
 * the navigation and selected-level patches, which swap in the synthetic Level and rewrite the
 * title, lock badge and preview tint. On the host, Start either sets the Pandamonium flag or, in
 * combine mode, collects two maps over two presses in a shared static list. SceneManagerPatches
 * later reads the flag and a copy of the pair and clears the pair, and any UI rebuild resets all
 * three.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Game.Levels;
using Menus;
using Menus.UI;
using Player;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SlipSkidGauntlet.Patches
{
    /// <summary>
    /// Keep the per-level selection UI on <see cref="LevelSelect"/> in sync
    /// with the actual host race mode.
    ///
    /// Covers: the extra Pandamonium card placed right after Random,
    /// up/down navigation while that card exists, showing Pandamonium when
    /// its card is selected, and the two-map pick made with Start (and
    /// cancelled with Back).
    /// </summary>
    [HarmonyPatch(typeof(LevelSelect))]
    internal static class LevelSelectPatches
    {
        /// <summary>
        /// These private LevelSelect fields are read through reflection. AccessTools.Field gives
        /// null when a field is missing, and each use below either checks for null or falls back to
        /// the stock behaviour or a default.
        /// </summary>
        private static readonly System.Reflection.FieldInfo LevelElementsField =
            AccessTools.Field(typeof(LevelSelect), "_levelElements");
        private static readonly System.Reflection.FieldInfo RandomLevelIndexField =
            AccessTools.Field(typeof(LevelSelect), "_randomLevelIndex");
        private static readonly System.Reflection.FieldInfo CurrentSelectedLevelField =
            AccessTools.Field(typeof(LevelSelect), "_currentSelectedLevel");
        private static readonly System.Reflection.FieldInfo LevelField =
            AccessTools.Field(typeof(LevelSelect), "_level");
        // The UI fields used to show the selected level's name, lock badge
        // and preview image. They are rewritten while Pandamonium is the
        // selected card.
        private static readonly System.Reflection.FieldInfo MainTitleLabelField =
            AccessTools.Field(typeof(LevelSelect), "mainLevelTitleLabel");
        private static readonly System.Reflection.FieldInfo IsLockedLabelField =
            AccessTools.Field(typeof(LevelSelect), "isLockedLevelLabel");
        private static readonly System.Reflection.FieldInfo MeshPreviewImageField =
            AccessTools.Field(typeof(LevelSelect), "meshLevelPreviewImage");
        private static readonly System.Reflection.FieldInfo DefaultPreviewColorField =
            AccessTools.Field(typeof(LevelSelect), "defaultPreviewColor");

        /// <summary>
        /// The same string is used as the synthetic Level's name and scene name and is written into
        /// the title label, so the card reads the same everywhere.
        /// </summary>
        public const string PandamoniumName = "Pandamonium (WIP)";

        /// <summary>
        /// Slot index AFTER <c>BuildUI</c> runs, or -1 when Pandamonium isn't
        /// present (feature disabled, no levels available, etc.).
        /// </summary>
        public static int PandamoniumIndex { get; private set; } = -1;

        /// <summary>
        /// <c>true</c> once the host pressed Start with the Pandamonium card
        /// selected. Cleared whenever the UI is rebuilt or Start is pressed
        /// on any other card. Consumed by
        /// <see cref="SceneManagerPatches.StartLevel_Prefix"/> so the host can
        /// decide between "every unlocked level" (Pandamonium) and the other
        /// Gauntlet modes.
        /// </summary>
        public static bool PandamoniumSelected { get; private set; }

        // Holder for the in-progress two-map pick. When combine-2-maps
        // is on, the host's first Start press lands here as "map 1" and
        // the second Start press adds "map 2" and launches the race.
        private static readonly List<Level> _selectedPair = new List<Level>();

        /// <summary>
        /// True when the current pending Gauntlet on the LevelSelect screen
        /// is two specific maps (combine-2-maps flavour).
        /// </summary>
        public static bool HasCustomPair => _selectedPair.Count == 2;

        /// <summary>A copy of the pending map pair, safe to iterate after a
        /// new launch has cleared the original list.</summary>
        public static List<Level> SelectedPairCopy =>
            new List<Level>(_selectedPair);

        /// <summary>
        /// Name of the Map 1 pick while we're still waiting for Map 2, or
        /// null.
        /// </summary>
        public static string PendingFirstMapName =>
            _selectedPair.Count == 1 ? _selectedPair[0].name : null;

        /// <summary>
        /// Forget any half-finished map pick.
        /// </summary>
        public static void ClearPendingPair() => _selectedPair.Clear();

        /// <summary>
        /// A synthetic Level shown on the Pandamonium card. Built lazily and
        /// reused; it borrows the preview, thumbnail and biome of the Random
        /// level (or of the first level when there is no Random level).
        /// </summary>
        private static Level _pandamoniumLevel;

        /// <summary>
        /// Returns the cached synthetic Level and creates it only when the cache doesn't hold a
        /// live instance. Later calls reuse it, so the images it borrowed on first creation stay in
        /// place.
        /// </summary>
        private static Level GetOrCreatePandamoniumLevel()
        {
            if (_pandamoniumLevel != null) return _pandamoniumLevel;

            var lvl = ScriptableObject.CreateInstance<Level>();
            lvl.name = PandamoniumName;
            lvl.sceneName = PandamoniumName;
            lvl.difficulty = 5;
            // Initialize the per-surface tile-count list so code that
            // iterates this field doesn't hit a null list on the synthetic
            // asset.
            lvl.surfaceTileCount = new List<Level.SurfaceCount>();

            var mgr = LevelManager.instance;
            if (mgr != null)
            {
                // The source is the manager's randomLevel if there is one, otherwise levels[0].
                // When neither exists, the preview, thumbnail and biome surface stay unset.
                var src = mgr.randomLevel != null ? mgr.randomLevel :
                          (mgr.levels != null && mgr.levels.Length > 0 ? mgr.levels[0] : null);
                if (src != null)
                {
                    lvl.previewImage = src.previewImage;
                    lvl.thumbnailImage = src.thumbnailImage;
                    lvl.biomeSurface = src.biomeSurface;
                }
            }

            _pandamoniumLevel = lvl;
            return lvl;
        }

        [HarmonyPostfix]
        [HarmonyPatch("BuildUI")]
        private static void BuildUI_Postfix(LevelSelect __instance)
        {
            // Reset per-instance — UI just got rebuilt.
            PandamoniumIndex = -1;
            // The flag and the pair are cleared before the enabled check, so a rebuilt screen
            // never carries a Pandamonium choice or a half-made pair forward, even with the mod
            // disabled.
            PandamoniumSelected = false;
            _selectedPair.Clear();

            if (!Plugin.EnabledConfig.Value) return;

            var elements = LevelElementsField?.GetValue(__instance) as List<LevelSelectElement>;
            // Without the element list no card is added and PandamoniumIndex stays -1, which makes
            // the navigation and selected-level patches pass straight through.
            if (elements == null) return;

            // Pandamonium sits right after the Random card, or at the end
            // of the list when there is no Random card.
            int randomIdx = RandomLevelIndexField != null ? (int)RandomLevelIndexField.GetValue(__instance) : elements.Count - 1;
            // For example, Random at index 3 gives insertAt 4 and pushes every later card down one
            // slot. A stored index of -1 appends at the end. When the field itself is missing,
            // randomIdx is Count - 1, which also gives Count.
            int insertAt = (randomIdx >= 0) ? randomIdx + 1 : elements.Count;

            var level = GetOrCreatePandamoniumLevel();

            // Clone the level select prefab and Init it with our
            // synthetic Level.
            var newGo = Object.Instantiate(__instance.levelSelectElementPrefab.gameObject, __instance.levelElementContainer);
            if (newGo == null) return;

            var element = newGo.GetComponent<LevelSelectElement>();
            // A clone without a LevelSelectElement is destroyed so no inert card stays in the
            // container, and the index remains -1.
            if (element == null)
            {
                Object.Destroy(newGo);
                return;
            }

            // Don't auto-select.
            element.Init(level, __instance, null, false);
            // The sibling index keeps the visual order in the container matching the element list
            // that navigation indexes into.
            newGo.transform.SetSiblingIndex(insertAt);
            elements.Insert(insertAt, element);
            PandamoniumIndex = insertAt;

            Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Added '{PandamoniumName}' under Random in LevelSelect at index {PandamoniumIndex}.");
        }

        [HarmonyPrefix]
        [HarmonyPatch("OnPlayerNavigate")]
        private static bool OnPlayerNavigate_Prefix(LevelSelect __instance, InputAction.CallbackContext ctx)
        {
            // While the Pandamonium card exists, navigation is handled
            // here instead of by the stock handler, so the extra card can
            // be reached like any other.
            if (PandamoniumIndex < 0) return true;

            var elements = LevelElementsField?.GetValue(__instance) as List<LevelSelectElement>;
            if (elements == null || elements.Count == 0) return true;

            var player = FindCallerPlayer(ctx);
            // Returning false skips the stock handler. Input from a device that belongs to no
            // player is therefore dropped rather than passed on.
            if (player == null) return false;

            Vector2 value = ctx.ReadValue<Vector2>();
            // A diagonal where |x| equals |y| counts as vertical.
            if (Mathf.Abs(value.x) > Mathf.Abs(value.y))
            {
                // Horizontal axis dominates → leave selection alone.
                return false;
            }

            // Vertical-axis navigation: move the selection ONE card,
            // down going forwards and up going backwards, wrapping at
            // both ends.
            var curIdx = CurrentSelectedLevelField != null ? (int)CurrentSelectedLevelField.GetValue(__instance) : 0;
            int n = elements.Count;
            // Example with n = 5: down from index 4 gives (4 + 1) % 5 = 0, and up from 0 gives -1,
            // which wraps to 4. A y of exactly 0 selects nothing.
            if (value.y < 0)
                __instance.SelectLevel((curIdx + 1) % n);
            else if (value.y > 0)
            {
                int prev = curIdx - 1;
                if (prev < 0) prev = n - 1;
                __instance.SelectLevel(prev);
            }
            return false;
        }

        /// <summary>
        /// Returns the player whose device produced the input, comparing device references, or null
        /// when no player owns that device.
        /// </summary>
        private static Player.PlayerData FindCallerPlayer(InputAction.CallbackContext ctx)
        {
            foreach (var candidate in Game.GameManager.Players)
            {
                if (candidate.device == ctx.control.device)
                    return candidate;
            }
            return null;
        }

        [HarmonyPrefix]
        [HarmonyPatch("ReturnToLobby")]
        private static bool ReturnToLobby_Prefix(InputAction.CallbackContext ctx)
        {
            // With a Map 1 pick pending in combine mode, Back cancels that
            // pick instead of returning to the lobby.
            if (!ctx.performed) return true;

            // Only the performed phase reaches this point; started and cancelled callbacks always
            // run the stock handler.
            if (Plugin.CombineTwoMapsConfig.Value && _selectedPair.Count > 0)
            {
                Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Cleared pending Map 1 selection ({_selectedPair[0].name}).");
                _selectedPair.Clear();

                // Skip the original ReturnToLobby body.
                return false;
            }
            return true;
        }

        // When the Pandamonium card is the selected one, put our synthetic
        // Level into _level before the stock body runs; the postfix then
        // writes it again and rewrites the name, lock badge and preview
        // tint for Pandamonium.
        [HarmonyPrefix]
        [HarmonyPatch("UpdateSelectedLevel")]
        private static void UpdateSelectedLevel_Prefix(LevelSelect __instance, out bool __state)
        {
            // __state is Harmony's per-call value handed to the postfix, so the postfix rewrites
            // the UI only when this prefix actually swapped the level in.
            __state = false;
            if (PandamoniumIndex < 0 || CurrentSelectedLevelField == null || LevelField == null) return;
            int cur = (int)CurrentSelectedLevelField.GetValue(__instance);
            if (cur != PandamoniumIndex) return;
            // Because _level is set before the original body, the stock update runs with the
            // synthetic Level already in place.
            LevelField.SetValue(__instance, GetOrCreatePandamoniumLevel());
            __state = true;
        }

        [HarmonyPostfix]
        [HarmonyPatch("UpdateSelectedLevel")]
        private static void UpdateSelectedLevel_Postfix(LevelSelect __instance, bool __state)
        {
            if (!__state) return;
            var level = GetOrCreatePandamoniumLevel();
            // The synthetic Level is written again so _level holds it after the stock body has
            // run.
            LevelField?.SetValue(__instance, level);
            // Name + subtitle always reflect "Pandamonium".
            var titleLabel = MainTitleLabelField?.GetValue(__instance);
            if (titleLabel != null)
            {
                // The label and the preview image are reached through text and color properties
                // looked up by name. If a property is missing, that step does nothing.
                var txtProp = titleLabel.GetType().GetProperty("text");
                txtProp?.SetValue(titleLabel, PandamoniumName);
            }
            var isLockedObj = IsLockedLabelField?.GetValue(__instance) as Behaviour;
            // Disabling the lock badge component hides it while the synthetic Level is shown.
            if (isLockedObj != null) isLockedObj.enabled = false;

            // Reset the preview image tint to the default preview colour.
            var preview = MeshPreviewImageField?.GetValue(__instance);
            if (preview != null && DefaultPreviewColorField != null)
            {
                var colorProp = preview.GetType().GetProperty("color");
                colorProp?.SetValue(preview, DefaultPreviewColorField.GetValue(__instance));
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch("StartGame", new System.Type[] { typeof(InputAction.CallbackContext) })]
        private static bool StartGame_Prefix(LevelSelect __instance, InputAction.CallbackContext ctx)
        {
            // Without the selected-index field there is nothing to reroute on, so the stock Start
            // runs.
            if (CurrentSelectedLevelField == null) return true;

            // Only the host reroutes Start, and only once the in-game
            // menu has finished its transition.
            if (Unity.Netcode.NetworkManager.Singleton == null ||
                !Unity.Netcode.NetworkManager.Singleton.IsServer) return true;
            if (Game.GameManager.instance == null ||
                Game.GameManager.instance.inGameMenu.IsTransitioning) return true;
            if (!ctx.performed) return true;

            // A press from a device that belongs to no player is swallowed: the stock Start is
            // skipped and nothing is picked.
            if (FindCallerPlayer(ctx) == null) return false;
            int currentSelectedId = (int)CurrentSelectedLevelField.GetValue(__instance);
            int randomIdx = RandomLevelIndexField != null ? (int)RandomLevelIndexField.GetValue(__instance) : -1;

            // Pandamonium: flag it so the Gauntlet broadcast resolves every
            // unlocked level. No _selectedPair bookkeeping — Pandamonium is
            // a single-pick mode.
            if (PandamoniumIndex >= 0 && currentSelectedId == PandamoniumIndex)
            {
                // Any pending pair is dropped, so only the Pandamonium flag describes this start.
                _selectedPair.Clear();
                PandamoniumSelected = true;
                // Select the first real level so the game starts from a
                // real Level; the PandamoniumSelected flag drives the
                // "all levels" gauntlet.
                if (LevelManager.instance != null && LevelManager.instance.levels != null && LevelManager.instance.levels.Length > 0)
                    Game.GameManager.SelectLevel(LevelManager.instance.levels[0]);
                Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Host selected '{PandamoniumName}' — starting full-map Gauntlet!");
                // The stock Start is skipped and the game is started directly with levels[0]
                // selected.
                Game.GameManager.StartGame();
                return false;
            }

            // Any other card: clear the Pandamonium flag.
            PandamoniumSelected = false;

            // Combine mode needs both the enabled and the combine settings. Otherwise execution
            // falls to the end, which drops any pair and lets the stock Start run.
            if (Plugin.EnabledConfig.Value && Plugin.CombineTwoMapsConfig.Value)
            {
                var levels = LevelManager.instance?.levels;
                if (levels == null || levels.Length == 0) return true;

                int targetId = currentSelectedId;
                // A card after the inserted Pandamonium card sits one slot past its level's index.
                if (PandamoniumIndex >= 0 && targetId > PandamoniumIndex) targetId--;
                Level pick = null;

                // When the Random field is missing, randomIdx is -1, so this branch only applies
                // to a real Random card.
                if (targetId == randomIdx)
                {
                    // Random card: pick a real map for this slot, and avoid
                    // picking the same map twice in a pending pair (so we
                    // don't end up with a `[map, map]` Gauntlet).
                    var candidates = new List<Level>();
                    foreach (var l in levels)
                    {
                        if (l == null) continue;
                        // Excluding the stored Map 1 keeps the two picks distinct. If Map 1 is the
                        // only level, no candidates remain and the stock Start runs instead.
                        if (_selectedPair.Count > 0 && l == _selectedPair[0]) continue;
                        candidates.Add(l);
                    }
                    if (candidates.Count == 0) return true;
                    // The integer overload of Random.Range excludes its upper bound, so the index
                    // runs from 0 to Count - 1.
                    pick = candidates[Random.Range(0, candidates.Count)];
                }
                else if (targetId >= 0 && targetId < levels.Length)
                {
                    // The card index, less the Pandamonium slot, is an index into LevelManager.levels.
                    pick = levels[targetId];
                }
                else
                {
                    return true;
                }

                if (pick == null) return true;

                // On the first press, Map 1 is stored, the update sound plays and the stock Start
                // is skipped, so the screen stays open for the second pick.
                if (_selectedPair.Count == 0)
                {
                    _selectedPair.Add(pick);
                    if (__instance.levelSelectUpdateSfxCollection != null)
                        Sounds.SplitScreenAudio.SplitScreenAudioManager.PlayStaticClip(
                            __instance.levelSelectUpdateSfxCollection, 0f);
                    Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] 2-Map Mode: picked Map 1 = '{pick.name}'. Waiting for Map 2.");
                    return false;
                }

                // On the second press the pair reaches two entries, which makes HasCustomPair
                // true. It stays filled until SceneManagerPatches copies and clears it when the
                // level starts.
                _selectedPair.Add(pick);
                Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] 2-Map Mode: picked Map 2 = '{pick.name}'. Launching [{_selectedPair[0].name} -> {_selectedPair[1].name}]!");
                // Map 1 is selected as the game's level, so a vanilla fallback still races Map 1.
                Game.GameManager.SelectLevel(_selectedPair[0]);
                Game.GameManager.StartGame();
                return false;
            }

            // Outside combine mode any leftover pair is dropped, so it can't turn a later start
            // into a two-map race.
            _selectedPair.Clear();
            return true;
        }
    }
}
