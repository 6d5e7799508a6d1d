/*
 * Polls a command file twice a second from Update, reads every line, empties the file, then passes
 * each trimmed line to Run, which dispatches on the first word. Commands drive the game through
 * its managers and through reflection, or log diagnostics about scene colliders, portals, the
 * local car's hierarchy and lobby players. The side camera uses static fields that Run sets and
 * PlaceSide reads; PlaceSide is hooked once into the render pipeline's per-camera callback. Every
 * result and every failure goes to the plugin log with a [DEV] prefix.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace SlipSkidGauntlet.Tools;

/// <summary>
/// File-command remote control: append a line to
/// BepInEx/plugins/SlipSkidGauntlet/devcmd.txt and the running game does it.
/// Commands: host | levelselect | maps | pair &lt;nameA&gt;,&lt;nameB&gt; | yaris on|off |
///   tofinish | where | car | sidecam [distance] | color &lt;index&gt; | radio | hatch | lobby
/// </summary>
public sealed class DevHarness : MonoBehaviour
{
    /// <summary>
    /// Empty until Awake builds the real path; File.Exists on an empty path returns false, so
    /// polling before Awake does nothing.
    /// </summary>
    private string _path = "";
    /// <summary>
    /// Next unscaled time at which the file may be polled; unscaled time keeps polling going even
    /// when the game's time scale is zero.
    /// </summary>
    private float _next;

    void Awake()
    {
        _path = System.IO.Path.Combine(Paths.PluginPath, "SlipSkidGauntlet", "devcmd.txt");
    }

    void Update()
    {
        // Throttle: the file is touched at most once every 0.5 seconds of real time.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.5f;
        if (!System.IO.File.Exists(_path)) return;

        string[] lines;
        try
        {
            lines = System.IO.File.ReadAllLines(_path);
            // A blank or whitespace-only file is left alone, so an idle file is not rewritten on
            // every poll.
            if (lines.Length == 0 || lines.All(string.IsNullOrWhiteSpace)) return;
            // The file is taken away by a rename and an empty one put in its place before any
            // command runs, so a command that throws is not run again on the next poll, and a
            // line appended meanwhile waits in the new file instead of being emptied away unread.
            var taken = _path + ".taken";
            System.IO.File.Move(_path, taken, true);
            System.IO.File.AppendAllText(_path, "");
            lines = System.IO.File.ReadAllLines(taken);
            System.IO.File.Delete(taken);
        }
        catch (System.Exception ex) { Log($"command file unreadable: {ex.Message}"); return; }

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // Each line is isolated: a failing command logs its exception and the remaining lines
            // still run.
            try { Run(line); }
            catch (System.Exception ex) { Log($"'{line}' failed: {ex}"); }
        }
    }

    private static void Log(string s) => Plugin.Log.LogInfo($"[DEV] {s}");

    private void Run(string line)
    {
        // Head is the first space-separated word, lowercased; rest is everything after it,
        // trimmed. For example, "sidecam 6" gives head "sidecam" and rest "6", and "pair Mini,Gold
        // Circuit" gives rest "Mini,Gold Circuit".
        var head = line.Split(' ')[0].ToLowerInvariant();
        var rest = line.Length > head.Length ? line[head.Length..].Trim() : "";
        Log($"> {line}");
        switch (head)
        {
            case "host":
                Game.GameManager.SetGameMode(Game.GameMode.GameMode.GameModeType.single);
                // HostLocalGame is invoked by reflection as a static method with no arguments.
                AccessTools.Method(typeof(Menus.MainMenu), "HostLocalGame").Invoke(null, null);
                Log("hosting local classic game");
                break;
            case "levelselect":
                Game.SceneManager.GoToLevelSelect();
                break;
            case "maps":
                // A missing manager or null entries yield an empty or shorter list instead of
                // throwing.
                Log(string.Join(", ", (Game.Levels.LevelManager.instance?.levels ?? Array.Empty<Game.Levels.Level>())
                    .Where(x => x != null).Select(x => x.name ?? "")));
                break;
            case "pair":
            {
                // "pair Mini,Gold Circuit" – the exact selection
                var names = rest.Split(',').Select(s => s.Trim()).ToArray();
                var all = Game.Levels.LevelManager.instance.levels;
                // First throws when no level matches, and names[1] throws when rest has no comma;
                // Update catches and logs either case.
                var a = all.First(x => x != null && x.name.Equals(names[0], StringComparison.OrdinalIgnoreCase));
                var b = all.First(x => x != null && x.name.Equals(names[1], StringComparison.OrdinalIgnoreCase));
                // set the selected pair, then select the first level and start
                var selected = (System.Collections.Generic.List<Game.Levels.Level>)
                    AccessTools.Field(typeof(Patches.LevelSelectPatches), "_selectedPair").GetValue(null);
                // The list from the patch class's static field is changed in place, so that class
                // sees the new pair without a reassignment.
                selected.Clear(); selected.Add(a); selected.Add(b);
                Game.GameManager.SelectLevel(a);
                Game.GameManager.StartGame();
                Log($"starting pair {a.name} -> {b.name}");
                break;
            }
            case "yaris":
                // Any rest beginning with "on", in any case, enables the setting; anything else,
                // including an empty rest, disables it.
                BouncyHatch.BouncyHatchManager.OnForMe.Value = rest.StartsWith("on", StringComparison.OrdinalIgnoreCase);
                Log($"yaris = {BouncyHatch.BouncyHatchManager.OnForMe.Value}");
                break;
            case "tofinish":
            {
                // teleport the local car 8u before the portal/finish
                var car = LocalCar();
                if (car == null) { Log("no local car"); break; }
                Transform target = null;
                // A portal takes priority over the level's finish line, and only the first portal
                // found is used.
                var portals = UnityEngine.Object.FindObjectsOfType<Stitching.GauntletLinkPortal>();
                if (portals.Length > 0) target = portals[0].transform;
                else if (Game.Levels.LevelManager.instance?.levelDefinition?.finishLine != null)
                    target = Game.Levels.LevelManager.instance.levelDefinition.finishLine.transform;
                if (target == null) { Log("no portal/finish"); break; }
                var heading = Vector3.ProjectOnPlane(target.forward, Vector3.up).normalized;
                // launched at 25 m/s along the heading
                var pos = target.position - heading * 8f + Vector3.up * 2f;
                var rot = Quaternion.LookRotation(heading, Vector3.up);
                // The car is given a velocity of 25 along the flattened heading, so it arrives
                // already moving toward the target.
                car.Teleport(pos, rot, heading, heading * 25f, Vector3.zero);
                // road profile: surface Y at a few distances behind/ahead of the target
                var drivable = 1 << LayerMask.NameToLayer("RoadCombined");
                var sb = new System.Text.StringBuilder("PROFILE ");
                // Samples d = -4, -1, 2 … 110 (39 points), each measured along the heading from
                // the target.
                for (float d = -4f; d <= 110f; d += 3f)
                {
                    var from = target.position + heading * d + Vector3.up * 12f;
                    // Each ray starts 12 above the sample point and is 40 long, so it finds road
                    // from 12 above to 28 below the target's height; triggers are ignored.
                    var ok = Physics.Raycast(from, Vector3.down, out var hit, 40f, drivable, QueryTriggerInteraction.Ignore);
                    // Each entry reads "d:y(name)", using up to 10 characters of the hit
                    // collider's parent name, or the collider's own name when there is no parent;
                    // a miss is written as "d:-".
                    sb.Append(ok ? $"{d:F0}:{hit.point.y:F2}({hit.collider.transform.parent?.name.Substring(0, Math.Min(10, hit.collider.transform.parent.name.Length)) ?? hit.collider.name}) " : $"{d:F0}:- ");
                }
                Log(sb.ToString());
                // every active collider near the target, except the cars themselves
                var zone = new Bounds(target.position + heading * 20f, new Vector3(50f, 24f, 50f));
                foreach (var col in UnityEngine.Object.FindObjectsOfType<Collider>())
                {
                    if (!col.enabled || !col.gameObject.activeInHierarchy) continue;
                    var b2 = col.bounds;
                    // Standard axis-aligned overlap test: the collider is skipped if it lies fully
                    // outside the zone on any axis.
                    if (b2.min.x > zone.max.x || b2.max.x < zone.min.x ||
                        b2.min.y > zone.max.y || b2.max.y < zone.min.y ||
                        b2.min.z > zone.max.z || b2.max.z < zone.min.z) continue;
                    // Colliders anywhere under a car controller are skipped.
                    if (col.GetComponentInParent<Player.SphereCarController>() != null) continue;
                    var comps = string.Join(",", col.GetComponents<MonoBehaviour>().Select(
                        m => m == null ? "?" : m.GetType().Name));
                    Log($"NEAR {col.name} trig={col.isTrigger} on={col.enabled} layer={LayerMask.LayerToName(col.gameObject.layer)} b={col.bounds.center}/{col.bounds.size} [{comps}] parent={col.transform.parent?.name ?? "-"}");
                }
                // GameObject.Find returns only active objects, so an inactive road is also
                // reported as not found.
                var road = GameObject.Find("Gauntlet_ConnectingRoad");
                if (road == null)
                    Log("ROAD: not found (destroyed or inactive)");
                else
                {
                    // The true flag also includes colliders on inactive children.
                    foreach (var rc in road.GetComponentsInChildren<Collider>(true))
                        Log($"ROAD {rc.name}: active={rc.gameObject.activeInHierarchy} col={rc.enabled} bounds={rc.bounds.center}/{rc.bounds.size} scene={rc.gameObject.scene.name} layer={rc.gameObject.layer}");
                }
                Log($"car -> {pos} heading {heading} at {target.name}");
                break;
            }
            case "where":
            {
                var car = LocalCar();
                Log($"state={Game.GameManager.instance?.networkVariables?.state.Value} car={(car != null ? car.sphereRigidbody.position.ToString() : "none")} portals={UnityEngine.Object.FindObjectsOfType<Stitching.GauntletLinkPortal>().Length} cam={(Camera.main != null ? Camera.main.transform.position.ToString() : "none")}");
                foreach (var p in UnityEngine.Object.FindObjectsOfType<Stitching.GauntletLinkPortal>())
                    Log($"  portal at {p.transform.position} -> {p.NextMapName} {p.TargetPosition}");
                break;
            }
            case "car":
            {
                // dump the hierarchy from the local car's root
                var car = LocalCar();
                if (car == null) { Log("no car"); break; }
                var root = car.transform;
                while (root.parent != null) root = root.parent;
                // Starts at the topmost ancestor, so the whole object the car belongs to is
                // listed, up to six levels deep.
                Dump(root, 0, 6);
                break;
            }
            case "sidecam":
            {
                // toggle: the main camera watches the car from the side
                var car = LocalCar();
                // Even turning the side camera off requires a local car and a main camera.
                if (car == null || Camera.main == null) { Log("no car/cam"); break; }
                // A second command turns it off by clearing _side only; the render hook stays
                // registered, and PlaceSide returns early.
                if (_side != null)
                {
                    _side = null;
                    Log("sidecam off");
                    break;
                }
                // A missing or non-numeric distance falls back to 4.
                var dist = rest.Length > 0 && float.TryParse(rest, out var d) ? d : 4f;
                _side = Camera.main;
                _sideDist = dist;
                _sideCar = car.transform;
                // placed right before the camera renders
                if (!_hooked)
                {
                    RenderPipelineManager.beginCameraRendering += (ctx, cam) => PlaceSide(cam);
                    _hooked = true;
                }
                Log("sidecam on");
                break;
            }
            case "color":
                // The break exits only the foreach, so only the first owned player is recoloured;
                // a non-integer rest changes and logs nothing.
                foreach (var pd in Game.GameManager.Players)
                    if (pd != null && pd.IsOwner && int.TryParse(rest, out var c))
                    {
                        pd.SetPrimaryColor(c);
                        Log($"primary colour -> {c}");
                        break;
                    }
                break;
            case "radio":
                foreach (var radio in UnityEngine.Object.FindObjectsOfType<BouncyHatch.CarRadio>())
                    Log("radio " + radio.Diag);
                break;
            case "hatch":
                foreach (var h in UnityEngine.Object.FindObjectsOfType<BouncyHatch.BouncyHatchCar>())
                    Log($"hatch on {h.name} active={h.IsActive} preview={h.IsPreview} enabled={h.enabled} hidden={h.HiddenCount}");
                break;
            case "lobby":
                foreach (var pil in UnityEngine.Object.FindObjectsOfType<Menus.UI.PlayerInLobby>())
                {
                    Log($"PlayerInLobby {pil.name} active={pil.isActiveAndEnabled} carRenderer={(pil.carRenderer != null ? pil.carRenderer.name : "-")} carBody={(pil.carBody != null ? pil.carBody.name : "-")} selRoot={(pil.customizationSelector != null && pil.customizationSelector.rootContainer != null ? pil.customizationSelector.rootContainer.activeInHierarchy.ToString() : "-")}");
                    if (pil.carRenderer != null) Dump(pil.carRenderer.transform, 0, 3);
                }
                break;
            default:
                Log("unknown command");
                break;
        }
    }

    /// <summary>
    /// Static so that the static PlaceSide, called from the render callback, can read what Run set.
    /// </summary>
    private static Camera _side;
    private static float _sideDist = 4f;
    private static Transform _sideCar;
    private static bool _hooked;

    /// <summary>Moves the side camera right before it renders.</summary>
    private static void PlaceSide(Camera cam)
    {
        // Every camera's render triggers this method, but only the chosen camera is moved.
        if (_side == null || _sideCar == null || cam != _side) return;
        // a non-preview hatch car, if present, is watched instead of the local car
        var car = _sideCar;
        var hatchCar = UnityEngine.Object.FindObjectOfType<BouncyHatch.BouncyHatchCar>();
        if (hatchCar != null && !hatchCar.IsPreview) car = hatchCar.transform;
        var fwd = Vector3.ProjectOnPlane(car.forward, Vector3.up).normalized;
        // A car pointing straight up or down has no flat forward direction, so world forward is
        // used instead.
        if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
        var right = Vector3.Cross(Vector3.up, fwd);
        // Worked example with distance 4 and the car facing +Z: (0.8, 0, 0.6) is already unit
        // length, giving an offset of (3.2, 1.4, 2.4), which is ahead, to the right and above.
        var pos = car.position + (right * 0.8f + fwd * 0.6f).normalized * _sideDist + Vector3.up * _sideDist * 0.35f;
        _side.transform.position = pos;
        _side.transform.LookAt(car.position + Vector3.up * 0.3f);
    }

    /// <summary>
    /// Logs one line per transform, indented two spaces per level; the node at depth max is still
    /// logged, but its children are not.
    /// </summary>
    private static void Dump(Transform t, int depth, int max)
    {
        var r = t.GetComponent<Renderer>();
        // A disabled renderer is marked " OFF", followed by the names of its non-null shared
        // materials.
        Log($"{new string(' ', depth * 2)}{t.name} pos={t.localPosition} active={t.gameObject.activeSelf}{(r != null ? (r.enabled ? "" : " OFF") + " [R " + string.Join(",", r.sharedMaterials.Where(m => m != null).Select(m => m.name)) + "]" : "")}");
        if (depth >= max) return;
        for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), depth + 1, max);
    }

    /// <summary>
    /// Returns the car controller of the first local player whose networking and controller both
    /// exist, or null if there is none.
    /// </summary>
    private static Player.SphereCarController LocalCar()
    {
        var pm = Game.PlayerManager.instance;
        if (pm == null) return null;
        foreach (var pd in pm.players)
            if (pd != null && pd.type == Player.PlayerData.PlayerType.LOCAL_PLAYER &&
                pd.playerNetworking != null && pd.playerNetworking.carController != null)
                return pd.playerNetworking.carController;
        return null;
    }

}
