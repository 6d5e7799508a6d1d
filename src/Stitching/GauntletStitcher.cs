/*
 * Loads a host-chosen list of stock levels into one scene and joins each level's start to the
 * previous level's finish. Clients load the same named list: the base level loads as a single
 * scene and every other level loads additively. Each added level is moved, together with all its
 * roots, under one container object, then placed in one of three ways: by a connecting road, by a
 * far offset with a portal, or by a direct finish-to-start join. Its duplicate scene parts are
 * switched off and its contents are merged into the base level's definition. At the end the
 * per-segment road bounds go to a fall-death monitor, and on the server the racing timer is
 * multiplied by the map count. RestoreRacingTimerIfScaled undoes that change later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Game;
using Game.Levels;
using HarmonyLib;
using Obstacles;
using SlipSkidGauntlet.Networking;
using Sounds;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Utils.Networking;
using World;
using Player;
using SceneManager = UnityEngine.SceneManagement.SceneManager;

namespace SlipSkidGauntlet.Stitching
{
    /// <summary>
    /// Orchestrator for dynamic stitching of stock levels into the Gauntlet.
    /// </summary>
    public static class GauntletStitcher
    {
        /// <summary>
        /// Racing timer value from before scaling, or null when no scaling is pending; set only on
        /// the server when scaling, and cleared by RestoreRacingTimerIfScaled.
        /// </summary>
        private static ulong? _unscaledRacingTimerSec;

        /// <summary>
        /// World-space gap along X between the bounds gathered so far and the next segment when
        /// maps are linked by portal without a road.
        /// </summary>
        private const float LinkGap = 600f;

        /// <summary>
        /// Finds a spawn point on the road just past a start line: it casts down from 30 units
        /// above a point 6 units ahead along the facing and keeps the highest solid tile hit.
        /// </summary>
        private static Vector3 FindLinkSpawn(Transform startTf, Quaternion facing)
        {
            Vector3 forward = facing * Vector3.forward;
            Vector3 ahead = startTf.position + forward * 6f;
            // The ray is 80 long from 30 above, so it covers from 30 above to 50 below the point
            // ahead; triggers and colliders outside any LevelTileObject are ignored.
            Vector3 rayOrigin = ahead + Vector3.up * 30f;
            float surfaceY = float.NegativeInfinity;
            foreach (RaycastHit hit in Physics.RaycastAll(rayOrigin, Vector3.down, 80f))
            {
                if (hit.collider == null || hit.collider.isTrigger)
                {
                    continue;
                }
                if (hit.collider.GetComponentInParent<LevelTileObject>() == null)
                {
                    continue;
                }
                if (hit.point.y > surfaceY)
                {
                    surfaceY = hit.point.y;
                }
            }
            // With no tile hit, the start line's own height is used, so a spawn point is always
            // returned.
            if (float.IsNegativeInfinity(surfaceY))
            {
                surfaceY = startTf.position.y;
            }
            // Lifted 1.2 units above the surface; e.g. a hit at y=10 gives a spawn at y=11.2.
            return new Vector3(ahead.x, surfaceY + 1.2f, ahead.z);
        }

        /// <summary>
        /// Puts the racing timer back to the value saved before scaling; does nothing when nothing
        /// was saved.
        /// </summary>
        public static void RestoreRacingTimerIfScaled()
        {
            if (!_unscaledRacingTimerSec.HasValue)
            {
                return;
            }

            // Only the server writes game rules, but the saved value is cleared on every peer, so
            // a client never keeps a stale value.
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            {
                GameManager gm = GameManager.instance;
                if (gm?.networkVariables != null)
                {
                    var rules = gm.networkVariables.currentGameRules.Value;
                    if (rules.racingTimerSec != _unscaledRacingTimerSec.Value)
                    {
                        Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Restoring racingTimerSec: {rules.racingTimerSec}s -> {_unscaledRacingTimerSec.Value}s");
                        rules.racingTimerSec = _unscaledRacingTimerSec.Value;
                        gm.networkVariables.SetRules(rules);
                    }
                }
            }
            _unscaledRacingTimerSec = null;
        }

        /// <summary>
        /// Returns every non-null entry of LevelManager.levels without further filtering, or an
        /// empty list when the manager or its array is missing or empty.
        /// </summary>
        public static List<Level> ResolveAllUnlockedLevels()
        {
            if (LevelManager.instance?.levels is null || LevelManager.instance.levels.Length == 0)
            {
                return new List<Level>();
            }
            return LevelManager.instance.levels.Where(l => l != null).ToList();
        }

        /// <summary>
        /// Chooses the host's map order from the config. "ALL" (any case) gives every level, a
        /// comma list gives the named levels, and otherwise the default below applies.
        /// </summary>
        public static List<Level> ResolveHostGauntletLevels(Level fallbackSelectedLevel)
        {
            LevelManager lm = LevelManager.instance;
            if (lm?.levels is null || lm.levels.Length == 0)
            {
                return new List<Level> { fallbackSelectedLevel };
            }

            string configuredMaps = (Plugin.GauntletMapsConfig.Value ?? string.Empty).Trim();

            // Compared after trimming, so " all " also selects every level.
            if (string.Equals(configuredMaps, "ALL", StringComparison.OrdinalIgnoreCase))
            {
                return lm.levels.Where(l => l != null).ToList();
            }

            if (!string.IsNullOrEmpty(configuredMaps))
            {
                // "a, b,,c" splits to ["a","b","c"]: empty entries are dropped and each name is
                // trimmed.
                List<string> names = configuredMaps
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .ToList();

                List<Level> resolved = new List<Level>();
                foreach (string name in names)
                {
                    // Matching is case-insensitive, and repeated names are kept, so "a,a" yields
                    // the same level twice.
                    Level match = lm.levels.FirstOrDefault(l =>
                        l != null && string.Equals(l.name, name, StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                    {
                        resolved.Add(match);
                    }
                    else
                    {
                        Plugin.Log.LogWarning($"[{PluginInfo.PLUGIN_NAME}] Configured map '{name}' not found in LevelManager.levels.");
                    }
                }

                // Fewer than two matches are not enough to chain, so the config is ignored and the
                // default list is built instead.
                if (resolved.Count >= 2)
                {
                    return resolved;
                }
            }

            // Default: the selected level, then further stock maps in manager order, up to two.
            List<Level> fallback = new List<Level>();
            // A null selected level is skipped, so the default may hold just one level when the
            // manager has only one.
            if (fallbackSelectedLevel != null)
            {
                fallback.Add(fallbackSelectedLevel);
            }
            foreach (Level level in lm.levels)
            {
                if (level != null && !fallback.Contains(level))
                {
                    fallback.Add(level);
                    if (fallback.Count >= 2)
                    {
                        break;
                    }
                }
            }
            return fallback;
        }

        /// <summary>
        /// Client side of the load: rejects a payload from a different plugin version, then
        /// resolves every map name exactly as sent and starts the screen transition that runs the
        /// stitching coroutine.
        /// </summary>
        public static void BeginLoadGauntlet(string version, List<string> mapNames)
        {
            // Any mismatch disconnects this client instead of loading a different layout from the
            // host.
            if (version != PluginInfo.PLUGIN_VERSION)
            {
                VersionHandshake.DisconnectLocalClient(
                    $"Payload version mismatch: host=v{version}, local=v{PluginInfo.PLUGIN_VERSION}");
                return;
            }

            Level[] all = LevelManager.instance?.levels;
            if (all is null)
            {
                VersionHandshake.DisconnectLocalClient("LevelManager.instance.levels is null.");
                return;
            }

            List<Level> levels = new List<Level>();
            foreach (string name in mapNames)
            {
                // Names are matched case-sensitively here, unlike the host config, and one missing
                // level aborts the whole load.
                Level match = all.FirstOrDefault(l => l != null && l.name == name);
                if (match == null)
                {
                    VersionHandshake.DisconnectLocalClient($"Missing stock level '{name}' on local client.");
                    return;
                }
                levels.Add(match);
            }

            Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Loading Gauntlet ({levels.Count} maps): {string.Join(" -> ", levels.Select(l => l.name))}");
            // The transition hands over a callback that ends the transition; LoadAndStitchRoutine
            // receives it and must call it on every exit path.
            GameManager.instance.inGameMenu.StartTransition(
                (Action<Action>)((exitTween) =>
                    { Game.SceneManager.instance.StartCoroutine(LoadAndStitchRoutine(levels, exitTween)); }),
                (LevelEnvironmentBiome)null,
                Color.white,
                0.8f,
                1f,
                0.8f);
        }

        /// <summary>
        /// Coroutine that builds the chained level. Its steps run in order: load the base, then
        /// loop over the other levels to place, trim and merge each, then finalise the base
        /// definition, install the fall monitor, scale the timer and enter the countdown.
        /// </summary>
        private static IEnumerator LoadAndStitchRoutine(List<Level> levels, Action exitTween)
        {
            // Undoes any earlier scaling first; otherwise a second load would multiply an already
            // scaled value, e.g. 180 s becoming 540 s and then 1620 s for three maps.
            RestoreRacingTimerIfScaled();
            GauntletLinkPortal.ClearWarps();

            Level primaryLevel = levels[0];

            // Single mode replaces every loaded scene, so the base scene becomes the active one
            // read below.
            AsyncOperation baseOp = SceneManager.LoadSceneAsync(primaryLevel.sceneName, LoadSceneMode.Single);
            while (!baseOp.isDone)
            {
                yield return null;
            }

            Scene baseScene = SceneManager.GetActiveScene();
            LevelDefinition baseDef = FindLevelDefinitionInScene(baseScene);
            if (baseDef == null)
            {
                Plugin.Log.LogError($"[{PluginInfo.PLUGIN_NAME}] Base scene '{primaryLevel.sceneName}' has no LevelDefinition.");
                exitTween();
                yield break;
            }

            // Running union of every placed segment's renderer bounds; the portal-offset placement
            // and the overlap check both read it.
            Bounds cumulativeBounds = ComputeSceneBounds(baseScene);
            Bounds baseRoadBounds = ComputeRoadBounds(baseDef);

            // Road bounds per part of the run, in order: base level, then any connecting road and
            // the segment that follows it; the fall-death monitor receives this list.
            List<GauntletFallDeathMonitor.SegmentBoundsInfo> segmentBoundsList = new List<GauntletFallDeathMonitor.SegmentBoundsInfo>
            {
                new GauntletFallDeathMonitor.SegmentBoundsInfo
                {
                    Name = primaryLevel.name,
                    RoadBounds = baseRoadBounds
                }
            };

            // Floor kill zones are switched off in every segment and the total count is logged
            // once the loop ends.
            int disabledFloorKillZones = DisableFloorKillZones(baseScene);

            FinishLine activeFinish = baseDef.finishLine;
            List<Bounds> previousTiles = ConnectingRoad.TileBounds(baseDef);
            List<LevelDefinition> extraDefinitions = new List<LevelDefinition>();
            // Seeded with the base level's tile ids as strings, so a later segment tile with the
            // same id is not merged.
            HashSet<string> knownTileIds = new HashSet<string>(baseDef.tiles.Where(t => t != null).Select(t => t.id.ToString()));

            // Starts at 1 because index 0 is the base already loaded.
            for (int i = 1; i < levels.Count; i++)
            {
                Level segLevel = levels[i];
                AsyncOperation addOp = SceneManager.LoadSceneAsync(segLevel.sceneName, LoadSceneMode.Additive);
                while (!addOp.isDone)
                {
                    yield return null;
                }

                // The scene loaded last is taken to be the additive segment just finished.
                Scene segScene = SceneManager.GetSceneAt(SceneManager.sceneCount - 1);
                LevelDefinition segDef = FindLevelDefinitionInScene(segScene);
                // A skipped segment leaves activeFinish unchanged, so the next level joins to the
                // last good finish.
                if (segDef == null || segDef.startLine == null || segDef.finishLine == null || activeFinish == null)
                {
                    Plugin.Log.LogWarning($"[{PluginInfo.PLUGIN_NAME}] Skipping and unloading '{segLevel.name}': missing LevelDefinition/StartLine/FinishLine.");
                    yield return SceneManager.UnloadSceneAsync(segScene);
                    continue;
                }

                // Runs before the roots are moved, so each segment's tiles draw their own meshes
                // at the new position.
                var (unbatchedTiles, disabledStaticProps) = UnbatchSegmentGeometry(segScene, segDef);
                Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Segment '{segLevel.name}' un-batch: restored {unbatchedTiles} LevelTileObject mesh(es), disabled {disabledStaticProps} non-tile static-batched prop renderer(s).");

                // The container is moved into the segment scene first, so it is a root there; the
                // roots array read next therefore includes it and the loop skips it.
                GameObject container = new GameObject($"GauntletSegment_{i}_{segLevel.name}");
                SceneManager.MoveGameObjectToScene(container, segScene);

                GameObject[] roots = segScene.GetRootGameObjects();
                foreach (GameObject root in roots)
                {
                    if (root != container)
                    {
                        // worldPositionStays keeps every object where it is, so any later move of
                        // the container shifts the whole segment as one piece.
                        root.transform.SetParent(container.transform, true);
                    }
                }

                Transform prevFinishTf = activeFinish.transform;
                Transform nextStartTf = segDef.startLine.transform;
                float yawDelta = 0f;
                float seamYAdjust = 0f;
                ConnectingRoad.Result road = null;

                // A road is tried only when linking is on and the style is not "portal" after
                // trimming and lower-casing; otherwise a plain portal or a direct join is used.
                if (Plugin.LinkMapsConfig.Value &&
                    Plugin.LinkStyleConfig.Value.Trim().ToLowerInvariant() != "portal")
                {
                    // One-element holder the coroutine fills, because a coroutine cannot return a
                    // value; it stays null when no road was placed.
                    ConnectingRoad.Result[] holder = new ConnectingRoad.Result[1];
                    yield return ConnectingRoad.TryPlace(
                        container, segScene, segDef, activeFinish, previousTiles,
                        SampleRoadSurfaceY, holder);
                    road = holder[0];
                    // Yields one fixed step after the road is placed before going on.
                    yield return new WaitForFixedUpdate();
                }

                Vector3 posDelta;
                // With a road, the container's current position is only recorded as the offset for
                // the log; no further move is made here.
                if (road != null)
                {
                    posDelta = container.transform.position;
                }
                else if (Plugin.LinkMapsConfig.Value)
                {
                    // Portal placement: the segment is pushed to the +X side of everything placed
                    // so far. E.g. cumulative max.x 1000 and segment min.x -200 give offsetX 1800,
                    // so the segment starts at x 1600, 600 beyond; Z centres are aligned and Y is
                    // unchanged.
                    Bounds segBoundsRaw = ComputeSceneBounds(segScene);
                    float offsetX = cumulativeBounds.max.x + LinkGap - segBoundsRaw.min.x;
                    float offsetZ = cumulativeBounds.center.z - segBoundsRaw.center.z;
                    posDelta = new Vector3(offsetX, 0f, offsetZ);
                    container.transform.position += posDelta;
                }
                else
                {
                    // Direct join: turns the segment about its own start line so the start faces
                    // the way the previous finish faced; e.g. a start yaw of 90 and a finish yaw
                    // of 30 give -60.
                    yawDelta = Mathf.DeltaAngle(nextStartTf.eulerAngles.y, prevFinishTf.eulerAngles.y);
                    container.transform.RotateAround(nextStartTf.position, Vector3.up, yawDelta);

                    // When the finish has startLineRootOffset, its height is used in place of the
                    // finish's own height.
                    Vector3 targetPos = activeFinish.startLineRootOffset != null
                        ? new Vector3(prevFinishTf.position.x, activeFinish.startLineRootOffset.position.y, prevFinishTf.position.z)
                        : prevFinishTf.position;

                    posDelta = targetPos - nextStartTf.position;
                    container.transform.position += posDelta;

                    // Yields one fixed step after the move, so the raycasts below run against
                    // colliders at their new positions.
                    yield return new WaitForFixedUpdate();

                    // Height gap between the road surfaces on each side of the seam; e.g. 12.0
                    // before and 10.5 after gives +1.5, which raises the segment.
                    seamYAdjust = ComputeRoadSurfaceYAdjustment(prevFinishTf, nextStartTf);
                    // Changes under 0.01 are ignored, and ones of 10 or more are dropped as
                    // unreliable samples.
                    if (Mathf.Abs(seamYAdjust) > 0.01f && Mathf.Abs(seamYAdjust) < 10f)
                    {
                        container.transform.position += new Vector3(0f, seamYAdjust, 0f);
                        posDelta.y += seamYAdjust;
                    }
                }

                // Measured after placement, so the overlap and drop checks compare final
                // positions.
                Bounds segBounds = ComputeSceneBounds(segScene);
                bool overlap = BoundsOverlap(cumulativeBounds, segBounds);
                float minYDelta = segBounds.min.y - cumulativeBounds.min.y;
                Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Pair [{levels[i - 1].name} -> {segLevel.name}]: " +
                                   $"yawDelta={yawDelta:F1}deg, posDelta={posDelta}, seamYAdjust={seamYAdjust:F2}m, " +
                                   $"overlap={overlap}, minYDelta={minYDelta:F1}m, " +
                                   $"unbatchedTiles={unbatchedTiles}, disabledStaticProps={disabledStaticProps}");

                if (overlap)
                {
                    Plugin.Log.LogWarning($"[{PluginInfo.PLUGIN_NAME}] WATCH-OUT: Bounding boxes overlap for [{levels[i - 1].name} -> {segLevel.name}].");
                }
                // A segment whose lowest point sits more than 25 units below everything placed so
                // far is flagged.
                if (minYDelta < -25f)
                {
                    Plugin.Log.LogWarning($"[{PluginInfo.PLUGIN_NAME}] WATCH-OUT: Large vertical drop ({minYDelta:F1}m) in '{segLevel.name}'; check fogPlane/kill-plane Y.");
                }
                // Updated every iteration, so the next portal offset clears this segment too.
                cumulativeBounds.Encapsulate(segBounds);

                if (Plugin.LinkMapsConfig.Value)
                {
                    // With linking on, the old finish stops ending the race and becomes the
                    // carrier of a portal component; an existing portal on it is reused.
                    activeFinish.enabled = false;

                    GauntletLinkPortal portal = activeFinish.gameObject.GetComponent<GauntletLinkPortal>()
                                               ?? activeFinish.gameObject.AddComponent<GauntletLinkPortal>();

                    // Spawn target: time-trial spawn point of the first RandomPositionPlayerSpawner with spawns.
                    Transform segSpawnTf = null;
                    // Takes the first spawner that has spawn points; the time-trial spawn point is
                    // raised 0.5 units to keep the player off the ground.
                    foreach (GameObject root in segScene.GetRootGameObjects())
                    {
                        var spawner = root.GetComponentsInChildren<RandomPositionPlayerSpawner>(true).FirstOrDefault(s => s.SpawnCount > 0);
                        if (spawner != null)
                        {
                            segSpawnTf = spawner.GetSpawnPointTimeTrial();
                            break;
                        }
                    }

                    if (segSpawnTf != null)
                    {
                        portal.TargetRotation = segSpawnTf.rotation;
                        portal.TargetPosition = segSpawnTf.position + Vector3.up * 0.5f;
                    }
                    else
                    {
                        // Without a spawner, faces along the start line's forward flattened to
                        // horizontal, and places the target with FindLinkSpawn.
                        portal.TargetRotation = Quaternion.LookRotation(
                            Vector3.ProjectOnPlane(nextStartTf.forward, Vector3.up).normalized, Vector3.up);
                        portal.TargetPosition = FindLinkSpawn(nextStartTf, portal.TargetRotation);
                    }

                    portal.NextMapName = segLevel.name;

                    // When a road joins the maps, the finish is hidden, the portal is set to
                    // RecordOnly, and its target moves to the road's spawn, overriding the target
                    // set above.
                    if (road != null)
                    {
                        portal.RecordOnly = true;
                        foreach (Renderer rend in activeFinish.GetComponentsInChildren<Renderer>(true))
                        {
                            rend.enabled = false;
                        }
                        // Finish colliders are only logged here; unlike the renderers, they stay
                        // enabled.
                        foreach (Collider col in activeFinish.GetComponentsInChildren<Collider>(true))
                        {
                            Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Finish part: {col.name} trigger={col.isTrigger} layer={LayerMask.LayerToName(col.gameObject.layer)} bounds={col.bounds.center}/{col.bounds.size}");
                        }

                        portal.TargetRotation = road.SpawnTf.rotation;
                        portal.TargetPosition = road.SpawnTf.position + Vector3.up * 0.5f;
                        // Road bounds go between the two segments' entries, so the fall monitor
                        // also covers the road.
                        segmentBoundsList.Add(new GauntletFallDeathMonitor.SegmentBoundsInfo
                        {
                            Name = "ConnectingRoad",
                            RoadBounds = road.RoadBounds
                        });
                    }

                    Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Link portal: [{levels[i - 1].name}] finish -> [{segLevel.name}] start at {portal.TargetPosition}");
                }
                else
                {
                    // With linking off, the old finish is switched off entirely, because the next
                    // start sits on top of it.
                    activeFinish.enabled = false;
                    activeFinish.gameObject.SetActive(false);
                }

                // Only the base level's start line and countdown stay in use, so the segment's
                // start line, countdown and end platform are switched off.
                if (segDef.startLine.countDownObject != null)
                {
                    segDef.startLine.countDownObject.SetActive(false);
                }
                segDef.startLine.enabled = false;
                segDef.startLine.gameObject.SetActive(false);

                if (segDef.endGamePlatform != null)
                {
                    segDef.endGamePlatform.gameObject.SetActive(false);
                }

                // Runs after placement, so spawners read for the portal target above are still
                // active when queried.
                DisableDuplicateSceneObjects(segScene, segDef);
                disabledFloorKillZones += DisableFloorKillZones(segScene);

                segmentBoundsList.Add(new GauntletFallDeathMonitor.SegmentBoundsInfo
                {
                    Name = segLevel.name,
                    RoadBounds = ComputeRoadBounds(segDef)
                });

                // Merges tiles, checkpoints, zones, cameras and obstacles into baseDef, so one
                // definition describes the whole run.
                MergeIntoBaseDefinition(baseDef, segDef, knownTileIds);
                extraDefinitions.Add(segDef);

                // Tile bounds build up, so later road placements see every segment placed so far.
                previousTiles.AddRange(ConnectingRoad.TileBounds(segDef));
                // This segment's finish becomes the join point for the next level; the road result
                // is cleared for the next iteration.
                activeFinish = segDef.finishLine;
                road = null;
            }

            // The final segment's finish ends the race; it stays null only if no level had a
            // finish.
            if (activeFinish != null)
            {
                baseDef.finishLine = activeFinish;
            }

            // Segment definitions are destroyed after merging, so baseDef is the only
            // LevelDefinition component left in the loaded scenes.
            foreach (LevelDefinition extra in extraDefinitions)
            {
                UnityEngine.Object.DestroyImmediate(extra);
            }

            // The fog plane is moved only downward, to 25 units below the lowest road bounds; e.g.
            // a lowest road min.y of -40 puts it at -65.
            if (baseDef.fogPlane != null)
            {
                float globalMinY = segmentBoundsList.Min(s => s.RoadBounds.min.y);
                Vector3 fogPos = baseDef.fogPlane.transform.position;
                if (fogPos.y > globalMinY - 25f)
                {
                    baseDef.fogPlane.transform.position = new Vector3(fogPos.x, globalMinY - 25f, fogPos.z);
                    Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Lowered fogPlane Y: {fogPos.y:F1} -> {globalMinY - 25f:F1}");
                }
            }

            Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Disabled {disabledFloorKillZones} static floor KillZone(s); installing GauntletFallDeathMonitor.");
            // The monitor lives in the base scene, which stays loaded for the run.
            GameObject monitorObj = new GameObject("GauntletFallDeathMonitor");
            SceneManager.MoveGameObjectToScene(monitorObj, baseScene);
            GauntletFallDeathMonitor monitor = monitorObj.AddComponent<GauntletFallDeathMonitor>();
            monitor.SetSegments(segmentBoundsList);

            // Only the server changes game rules, and a timer of 0 is never scaled.
            if (Plugin.ScaleRacingTimerConfig.Value && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            {
                GameManager gm = GameManager.instance;
                if (gm?.networkVariables != null)
                {
                    var rules = gm.networkVariables.currentGameRules.Value;
                    if (rules.racingTimerSec > 0)
                    {
                        _unscaledRacingTimerSec = rules.racingTimerSec;
                        // Multiplies by the requested map count, including skipped maps; e.g. 180
                        // s for three maps becomes 540 s.
                        ulong scaledSec = rules.racingTimerSec * (ulong)levels.Count;
                        Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Scaling racingTimerSec: {rules.racingTimerSec}s -> {scaledSec}s ({levels.Count} maps)");
                        rules.racingTimerSec = scaledSec;
                        gm.networkVariables.SetRules(rules);
                    }
                }
            }

            // Only local players are marked as having loaded the map.
            foreach (PlayerData playerData in PlayerManager.instance.players)
            {
                if (playerData.type == PlayerData.PlayerType.LOCAL_PLAYER)
                {
                    playerData.loadedMap.Value = true;
                }
            }

            // These run only after every segment is merged and the extra definitions are
            // destroyed.
            MusicManager.StopTrack(3f, false, -1f);
            ObstacleManager.InitLevel();
            LevelManager.InitLevel();

            // The selected level is set to the base level before the countdown state is entered.
            if (GameManager.instance != null)
            {
                GameManager.instance.selectedLevel = primaryLevel;
                GameManager.instance.SetState(GameManager.GameState.COUNTDOWN);
            }

            // Ends the transition; the early return for a missing base definition also calls this.
            exitTween();
        }

        /// <summary>
        /// Returns the first LevelDefinition found under any root, including inactive objects, or
        /// null when there is none.
        /// </summary>
        private static LevelDefinition FindLevelDefinitionInScene(Scene scene)
        {
            GameObject[] roots = scene.GetRootGameObjects();
            foreach (GameObject root in roots)
            {
                LevelDefinition def = root.GetComponentInChildren<LevelDefinition>(true);
                if (def != null)
                {
                    return def;
                }
            }
            return null;
        }

        // Restore nonBatchedMesh per LevelTileObject so each segment renders its own mesh.
        // Disable static-batched non-tile prop renderers and their colliders.
        private static (int unbatchedTiles, int disabledStaticProps) UnbatchSegmentGeometry(Scene scene, LevelDefinition segDef)
        {
            // Tile renderers are counted here so the static-prop pass below skips them.
            int unbatchedTiles = 0;
            HashSet<Renderer> tileRenderers = new HashSet<Renderer>();

            if (segDef.tiles != null)
            {
                foreach (LevelTileObject tile in segDef.tiles)
                {
                    if (tile == null)
                    {
                        continue;
                    }

                    foreach (MeshRenderer r in tile.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        tileRenderers.Add(r);
                    }

                    if (tile.nonBatchedMesh != null)
                    {
                        // The tile's own MeshFilter is tried first, then any child's; a tile
                        // without one is not counted.
                        MeshFilter filter = tile.GetComponent<MeshFilter>()
                                           ?? tile.GetComponentInChildren<MeshFilter>(true);
                        if (filter != null)
                        {
                            filter.sharedMesh = tile.nonBatchedMesh;
                            // After the swap the tile is marked non-static.
                            tile.gameObject.isStatic = false;
                            unbatchedTiles++;
                        }
                    }
                }
            }

            int disabledStaticProps = 0;
            // isPartOfStaticBatch is read by reflection; when the property is not found, the
            // GameObject's isStatic flag is used instead.
            PropertyInfo staticBatchProp = typeof(Renderer).GetProperty("isPartOfStaticBatch");
            GameObject[] roots = scene.GetRootGameObjects();
            foreach (GameObject root in roots)
            {
                foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    if (tileRenderers.Contains(renderer))
                    {
                        continue;
                    }

                    bool isStaticBatched = staticBatchProp != null
                        ? (bool)(staticBatchProp.GetValue(renderer) ?? false)
                        : renderer.gameObject.isStatic;

                    if (isStaticBatched)
                    {
                        renderer.enabled = false;
                        // Only colliders on the renderer's own GameObject are disabled, not those
                        // on its children.
                        foreach (Collider col in renderer.GetComponents<Collider>())
                        {
                            col.enabled = false;
                        }
                        disabledStaticProps++;
                    }
                }
            }

            return (unbatchedTiles, disabledStaticProps);
        }

        /// <summary>
        /// Switches off the parts of a segment the base scene already provides: environment
        /// visuals, lighting, fog, cameras, audio listeners, player spawners, infinite gravity
        /// planes and obstacle placement.
        /// </summary>
        private static void DisableDuplicateSceneObjects(Scene scene, LevelDefinition segDef)
        {
            if (segDef.environmentVisualsHolder != null)
            {
                segDef.environmentVisualsHolder.SetActive(false);
            }

            if (segDef.levelLighting != null)
            {
                segDef.levelLighting.gameObject.SetActive(false);
            }

            if (segDef.fogPlane != null)
            {
                segDef.fogPlane.gameObject.SetActive(false);
            }

            GameObject[] roots = scene.GetRootGameObjects();
            foreach (GameObject root in roots)
            {
                foreach (Camera cam in root.GetComponentsInChildren<Camera>(true))
                {
                    cam.gameObject.SetActive(false);
                }

                // Audio listeners are only disabled, since cameras that carry one are already
                // deactivated above.
                foreach (AudioListener al in root.GetComponentsInChildren<AudioListener>(true))
                {
                    al.enabled = false;
                }

                foreach (RandomPositionPlayerSpawner spawner in root.GetComponentsInChildren<RandomPositionPlayerSpawner>(true))
                {
                    spawner.gameObject.SetActive(false);
                }

                // Each plane is unregistered from GravityShapesManager before it is deactivated.
                foreach (GravityShapeInfinitePlane ground in root.GetComponentsInChildren<GravityShapeInfinitePlane>(true))
                {
                    GravityShapesManager.Unregister(ground);
                    ground.gameObject.SetActive(false);
                }

                // Placement mode is disabled before the object is deactivated.
                foreach (ObstacleLevelDefinition obstacleMode in root.GetComponentsInChildren<ObstacleLevelDefinition>(true))
                {
                    obstacleMode.DisableObstaclePlacementMode();
                    obstacleMode.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Samples 2 units behind the previous finish and 2 units ahead of the next start, so both
        /// samples land on the road rather than on the line object.
        /// </summary>
        private static float ComputeRoadSurfaceYAdjustment(Transform prevFinishTf, Transform nextStartTf)
        {
            float? prevSurfaceY = SampleRoadSurfaceY(prevFinishTf.position - prevFinishTf.forward * 2f);
            float? nextSurfaceY = SampleRoadSurfaceY(nextStartTf.position + nextStartTf.forward * 2f);

            if (prevSurfaceY.HasValue && nextSurfaceY.HasValue)
            {
                // Returns 0 when either side has no tile surface, which leaves the height
                // unchanged.
                return prevSurfaceY.Value - nextSurfaceY.Value;
            }

            return 0f;
        }

        /// <summary>
        /// Casts from 15 units above down a 40-unit ray, covering up to 25 below; returns the
        /// highest non-trigger tile hit, or null when there is none.
        /// </summary>
        private static float? SampleRoadSurfaceY(Vector3 nearPos)
        {
            RaycastHit[] hits = Physics.RaycastAll(nearPos + Vector3.up * 15f, Vector3.down, 40f);
            float maxHitY = float.NegativeInfinity;
            bool found = false;
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null || hit.collider.isTrigger)
                {
                    continue;
                }
                if (hit.collider.GetComponentInParent<LevelTileObject>() == null)
                {
                    continue;
                }
                if (hit.point.y > maxHitY)
                {
                    maxHitY = hit.point.y;
                    found = true;
                }
            }
            return found ? maxHitY : (float?)null;
        }

        /// <summary>
        /// Appends the segment's lists to the base definition, skipping nulls and entries already
        /// present.
        /// </summary>
        private static void MergeIntoBaseDefinition(LevelDefinition baseDef, LevelDefinition segDef, HashSet<string> knownTileIds)
        {
            if (segDef.tiles != null)
            {
                int dupTiles = 0;
                foreach (LevelTileObject tile in segDef.tiles)
                {
                    if (tile != null && !baseDef.tiles.Contains(tile))
                    {
                        string tid = tile.id.ToString();
                        // Deduplicates by the string form of the tile id across all segments; a
                        // repeat is counted and skipped.
                        if (knownTileIds.Add(tid))
                        {
                            baseDef.tiles.Add(tile);
                        }
                        else
                        {
                            dupTiles++;
                        }
                    }
                }

                if (dupTiles > 0)
                {
                    Plugin.Log.LogWarning($"[{PluginInfo.PLUGIN_NAME}] Skipped {dupTiles} duplicate tile GUID(s) during merge to prevent _tileLookUp key collision.");
                }
            }

            if (segDef.checkpoints != null)
            {
                foreach (CheckPoint checkpoint in segDef.checkpoints)
                {
                    if (checkpoint != null && !baseDef.checkpoints.Contains(checkpoint))
                    {
                        // Numbering continues from the base; e.g. with checkpoints 0 to 4 already
                        // present, the segment's first checkpoint becomes 5.
                        checkpoint.index = baseDef.checkpoints.Count;
                        baseDef.checkpoints.Add(checkpoint);
                    }
                }
            }

            // Score zones and speed cameras go through baseDef's register methods, not direct list
            // adds, and are not checked for duplicates here.
            if (segDef.scorePointZones != null)
            {
                foreach (ScorePointZone zone in segDef.scorePointZones)
                {
                    if (zone != null)
                    {
                        baseDef.RegisterScorePointZone(zone);
                    }
                }
            }

            if (segDef.speedCameras != null)
            {
                foreach (SpeedCamera camera in segDef.speedCameras)
                {
                    if (camera != null)
                    {
                        baseDef.RegisterSpeedCamera(camera);
                    }
                }
            }

            if (segDef.inSceneObstacles != null)
            {
                foreach (Obstacle obs in segDef.inSceneObstacles)
                {
                    if (obs != null && !baseDef.inSceneObstacles.Contains(obs))
                    {
                        baseDef.inSceneObstacles.Add(obs);
                    }
                }
            }
        }

        /// <summary>
        /// Switches off every KillZone whose parent is null, including its colliders, and returns
        /// how many were switched off.
        /// </summary>
        private static int DisableFloorKillZones(Scene scene)
        {
            int disabled = 0;
            GameObject[] roots = scene.GetRootGameObjects();
            foreach (GameObject root in roots)
            {
                foreach (KillZone zone in root.GetComponentsInChildren<KillZone>(true))
                {
                    // KillZones with a parent set are left running.
                    if (zone.parent == null)
                    {
                        zone.Deactivate();
                        zone.enabled = false;
                        foreach (Collider col in zone.GetComponents<Collider>())
                        {
                            col.enabled = false;
                        }
                        disabled++;
                    }
                }
            }
            return disabled;
        }

        /// <summary>
        /// Union of all tile renderer bounds, inactive ones included.
        /// </summary>
        private static Bounds ComputeRoadBounds(LevelDefinition def)
        {
            bool found = false;
            Bounds b = default;

            if (def.tiles != null)
            {
                foreach (LevelTileObject tile in def.tiles)
                {
                    if (tile == null)
                    {
                        continue;
                    }
                    foreach (Renderer r in tile.GetComponentsInChildren<Renderer>(true))
                    {
                        if (!found)
                        {
                            b = r.bounds;
                            found = true;
                        }
                        else
                        {
                            b.Encapsulate(r.bounds);
                        }
                    }
                }
            }

            // With no tile renderers, a 40×10×40 box around the start line is used; with no start
            // line either, default bounds at the origin are returned.
            if (!found && def.startLine != null)
            {
                b = new Bounds(def.startLine.transform.position, new Vector3(40f, 10f, 40f));
            }

            return b;
        }

        /// <summary>
        /// Union of the renderers on active objects in the scene; an empty scene yields default
        /// bounds at the origin.
        /// </summary>
        private static Bounds ComputeSceneBounds(Scene scene)
        {
            bool found = false;
            Bounds bounds = default;

            GameObject[] roots = scene.GetRootGameObjects();
            foreach (GameObject root in roots)
            {
                foreach (Renderer rend in root.GetComponentsInChildren<Renderer>(false))
                {
                    if (!found)
                    {
                        bounds = rend.bounds;
                        found = true;
                    }
                    else
                    {
                        bounds.Encapsulate(rend.bounds);
                    }
                }
            }
            return bounds;
        }

        /// <summary>
        /// Inclusive test on all three axes, so boxes that only touch count as overlapping.
        /// </summary>
        private static bool BoundsOverlap(Bounds a, Bounds b)
        {
            return (a.min.x <= b.max.x && a.max.x >= b.min.x) &&
                   (a.min.y <= b.max.y && a.max.y >= b.min.y) &&
                   (a.min.z <= b.max.z && a.max.z >= b.min.z);
        }
    }
}
