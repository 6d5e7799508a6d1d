/*
 * Builds a bridge from map 1's finish line to map 2's start and moves map 2 to meet it. The
 * coroutine TryPlace turns map 2's container so its spawn faces the travel direction. It then
 * tries rise and gap pairs in turn and shifts the container so map 2's road edge sits at the
 * bridge end. It rejects any pair whose tile bounds overlap map 1's. For the first pair that fits,
 * it rays along the road for obstacles and hides map 2 tiles in the path. Build then makes the
 * deck, colliders, kerbs and any ramp, and the result goes back through holder[0], which stays
 * null when the container is restored and the caller must warp.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Game;
using Game.Levels;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using World;
using Utils.Networking;

namespace SlipSkidGauntlet.Stitching
{
    /// <summary>
    ///     Lays a bridge of map 1's road from map 1's finish to map 2's start, and moves map 2 so that its start
    ///     lines up with the bridge's end. If no clear spot is found, map 2 is put back where it was.
    /// </summary>
    internal static class ConnectingRoad
    {
        /// <summary>What got built, for GauntletStitcher to report.</summary>
        internal sealed class Result
        {
            /// <summary>
            /// World-space ends of the deck; the deck runs straight between them, so their height
            /// difference is the rise.
            /// </summary>
            public Vector3 RoadStart, RoadEnd;
            /// <summary>
            /// Deck width in metres, taken from the finish line collider and clamped to 8–30, or 14
            /// when there is none.
            /// </summary>
            public float Width;
            public Transform SpawnTf;
            /// <summary>
            /// Covers start, end and any ramp lip, padded by Width on x and z and by 4 m in height.
            /// </summary>
            public Bounds RoadBounds;
            // The obstacles found by a ray along the road; PathPassThrough handles them while the car is on the bridge.
            public List<Collider> PassThrough;
            // How far along the road (K) the corridor reaches.
            public float CorridorEndK;
            // A kicker ramp at the end of the road.
            public bool HasRamp;
            /// <summary>
            /// When HasRamp is set, RampBase equals RoadEnd and RampLip is the ramp's top edge.
            /// </summary>
            public Vector3 RampBase, RampLip;
        }

        /// <summary>
        /// Gaps run 30, 60 … 420 m: 14 distances for each of the 5 rises, so at most 70 placements
        /// are tried.
        /// </summary>
        private const float MinGap = 30f, MaxGap = 420f, GapStep = 30f;

        // The renderer bounds of a level's tiles.
        internal static List<Bounds> TileBounds(LevelDefinition def)
        {
            // World-space bounds of every renderer under each tile, inactive ones included; null
            // tiles are skipped and a null list gives an empty result.
            var o = new List<Bounds>();
            if (def.tiles == null) return o;
            foreach (var t in def.tiles)
                if (t != null)
                    foreach (var x in t.GetComponentsInChildren<Renderer>(true))
                    {
                        var b = x.bounds;
                        b = new Bounds(b.center, b.size - new Vector3(1f, Mathf.Min(b.size.y, 1f), 1f)); // shave the border so flush neighbours don't overlap
                        // Subtracting one from the size trims half a metre off each face, so a
                        // renderer under 1 m wide in x or z drops out; one under 1 m high is
                        // flattened to its middle instead of turned inside out.
                        if (b.size.x > 0f && b.size.z > 0f) o.Add(b);
                    }
            return o;
        }

        /// <summary>
        /// Inclusive tests on all three axes, so boxes that only touch count as overlapping; an
        /// empty list on either side gives false.
        /// </summary>
        private static bool AnyOverlap(List<Bounds> a, List<Bounds> b)
        {
            foreach (var x in a) foreach (var y in b)
                    if (x.min.x <= y.max.x && x.max.x >= y.min.x && x.min.y <= y.max.y && x.max.y >= y.min.y &&
                        x.min.z <= y.max.z && x.max.z >= y.min.z)
                        return true;
            return false;
        }

        /// <summary>
        /// Horizontal unit direction; a vertical or zero vector falls back to world forward instead
        /// of a NaN from normalising.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0;
            return v.sqrMagnitude < 1e-6f ? Vector3.forward : v.normalized;
        }

        internal static IEnumerator TryPlace(GameObject container, Scene segScene, LevelDefinition segDef,
            FinishLine prevFinish, List<Bounds> previousTiles, Func<Vector3, float?> roadY, Result[] holder)
        {
            // Cleared first so every early exit leaves null for the caller.
            holder[0] = null;
            var F = prevFinish.transform;
            var S = segDef.startLine.transform;

            Transform spawn = null;
            foreach (var r in segScene.GetRootGameObjects())
            {
                var sp = r.GetComponentsInChildren<RandomPositionPlayerSpawner>(true).FirstOrDefault(x => x.SpawnCount > 0);
                if (sp != null) { spawn = sp.GetSpawnPointTimeTrial(); break; }
            }

            // Leaves holder[0] null, so the caller takes the warp path.
            if (spawn == null) yield break; // can't position without it

            // Which way the road goes: away from the side of the finish line that has more road.
            var fwd = Flat(F.forward);
            // Ten samples on each side at 6, 12 … 60 m; roadY returns null where there is no road.
            // A tie keeps the finish line's own forward.
            int behind = 0, ahead = 0;
            for (float t = 6f; t <= 60f; t += 6f)
            {
                if (roadY(F.position - fwd * t) != null) behind++;
                if (roadY(F.position + fwd * t) != null) ahead++;
            }
            // For example, ahead=8 and behind=2 flips travel so the bridge leaves over the emptier
            // side.
            if (ahead > behind) fwd = -fwd;
            Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Connecting road: finish at {F.position}, finish.forward=" +
                               $"{Flat(F.forward)}, road behind={behind} ahead={ahead} -> travel={fwd}");

            // The road's height just before the finish line, or the line's own height if there's none.
            var beforeFinishY = roadY(F.position - fwd * 2f);
            // Sampled 2 m back toward map 1's road, so the deck starts level with the road the car
            // arrives on.
            var h0 = beforeFinishY ?? F.position.y;

            // Signed turn from the spawn's facing to the travel direction. Rotating about the
            // start line keeps the line in place while the spawn swings round it to face fwd.
            float yaw = Vector3.SignedAngle(Flat(spawn.forward), fwd, Vector3.up);
            container.transform.RotateAround(S.position, Vector3.up, yaw);
            // Lets the rotated level settle before roadY samples map 2 in the next loop.
            yield return new WaitForFixedUpdate();

            // How far map 2's road reaches back behind its spawn, and how high it is there relative to the spawn.
            var ySpawn = spawn.position.y;
            // Walks backwards from the spawn in 2 m steps up to 90 m and stops at the first sample
            // with no road. edgeK is the last distance that still had road, 0 if none did.
            float edgeK = 0f;
            var edgeY = roadY(spawn.position);
            for (float k = 2f; k <= 90f; k += 2f)
            {
                var h = roadY(spawn.position - fwd * k);
                if (h == null) break;
                edgeK = k;
                edgeY = h;
            }
            // If even the spawn has no road, edgeY is null and the offset becomes 0, so the spawn
            // height itself is lined up.
            float edgeOffY = edgeY.GetValueOrDefault(ySpawn) - ySpawn;
            Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Connecting road: map 2 road starts {edgeK:F0} m behind its spawn.");

            float width = 14f;
            var finishCol = prevFinish.GetComponent<BoxCollider>();
            // Finish collider's local x size times the transform's x scale, taken as the road's
            // width.
            if (finishCol != null) width = Mathf.Clamp(Mathf.Abs(finishCol.size.x * F.lossyScale.x), 8f, 30f);

            // Every attempt starts from this position, so one rejected shift never adds to the
            // next.
            var home = container.transform.position;
            // Try rises and gaps in turn until map 2's tiles no longer overlap map 1's.
            foreach (float dy in new[] { 0f, -8f, 8f, -16f, 16f })
                for (float gap = MinGap; gap <= MaxGap; gap += GapStep)
                {
                    // Put it back first.
                    container.transform.position = home;
                    // Caps the slope at 12%: a rise of 8 m is first tried at a 90 m gap (8 > 3.6
                    // and 7.2 for 30 and 60), 16 m at 150 m. A zero rise is tried at every gap.
                    if (Mathf.Abs(dy) > gap * 0.12f) continue;
                    var roadEnd = F.position + fwd * gap;
                    // Horizontal shift that puts the point edgeK behind the spawn, where map 2's
                    // road begins, onto the bridge end.
                    var d = roadEnd + fwd * edgeK - spawn.position; d.y = 0;
                    container.transform.position += d;
                    // Lifts map 2 so that same road edge sits at h0 + dy, the height of the
                    // bridge's far end.
                    container.transform.position += Vector3.up * (h0 + dy - (spawn.position.y + edgeOffY));
                    // Bounds are read again after the move, so the test uses map 2's new position.
                    if (AnyOverlap(TileBounds(segDef), previousTiles)) continue;

                    var res = new Result
                    {
                        RoadStart = new Vector3(F.position.x, h0, F.position.z) - fwd * 1f, // up to the finish line, slightly under it
                        RoadEnd   = new Vector3(roadEnd.x, h0 + dy, roadEnd.z) + fwd * 3f,  // past the edge itself
                        Width     = width, SpawnTf = spawn
                    };
                    yield return new WaitForFixedUpdate(); // the transform has to be in the physics world to be ray'd

                    // Ray along the road for anything on the RoadCombined layer standing above it.
                    float es = -1f, ymax = float.NegativeInfinity;
                    float gy = res.RoadStart.y;
                    var ramp = new HashSet<Collider>();
                    // Samples every 0.5 m from 2 m past RoadStart to gap + edgeK − 2, so the scan
                    // also covers the stretch of map 2's road up to its spawn. Each ray starts 30
                    // m above and reaches 30 m below the deck line.
                    for (float k = 2f; k <= gap + edgeK - 2f; k += 0.5f)
                    {
                        var p = res.RoadStart + fwd * k + Vector3.up * 30f;
                        if (Physics.Raycast(p, Vector3.down, out var h, 60f, 1 << LayerMask.NameToLayer("RoadCombined"),
                                QueryTriggerInteraction.Ignore)
                            && h.point.y > gy + 0.4f)
                        {
                            if (es < 0f) es = k;
                            ymax = Mathf.Max(ymax, h.point.y);
                            ramp.Add(h.collider);
                        }
                    }

                    // Anything crossing the road is passed through, and map 2 pieces in the road's path are hidden.
                    if (es > 0f)
                    {
                        res.PassThrough = new List<Collider>(ramp);
                        // fwd is flat and RoadStart is 1 m behind the finish, so this equals gap +
                        // 1, for example 61 m for a 60 m gap.
                        res.CorridorEndK = Vector3.Dot(roadEnd - res.RoadStart, fwd);
                        // The hiding corridor runs from just after RoadStart to just before the
                        // bridge end and is 4 m wider than the deck.
                        HideInPath(container, res.RoadStart + fwd * 0.5f, roadEnd - fwd * 0.3f, fwd,
                            width + 4f, gy);
                    }

                    if (es > 0f)
                    {
                        // Walled in: end the deck where a 16 degree kicker ramp up to just over the wall's top begins.
                        float lipY = ymax + 0.8f;
                        float lipL = Mathf.Max(10f, (lipY - gy) / Mathf.Tan(0.2792528f));
                        float lipK = es - 0.5f;                 // just before the wall starts
                        float baseK = lipK - lipL;
                        if (baseK < 4f) continue;
                        res.HasRamp = true;
                        res.RoadEnd = res.RoadStart + fwd * baseK; // the deck simply ends at the ramp's base
                        res.RampBase = res.RoadEnd;
                        res.RampLip = new Vector3(0f, lipY, 0f) +
                                      Vector3.ProjectOnPlane(res.RoadStart + fwd * lipK, Vector3.up);
                        Plugin.Log.LogInfo(
                            $"[{PluginInfo.PLUGIN_NAME}] Connecting road: map 2 start is walled ({ymax - gy:F1} m high from " +
                            $"{es:F0} m), ending in a {lipL:F0} m kicker ramp.");
                    }

                    // The deck material and layer are sampled 3 m back from the finish, on map 1's
                    // road.
                    Build(res, roadY, F.position - fwd * 3f);
                    Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Connecting road: {res.RoadStart} -> {res.RoadEnd}, " +
                                       $"map2 start line now {S.position}, spawn {spawn.position}");
                    Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Connecting road: gap={gap:F0} m, rise={dy:F0} m, " +
                                       $"width={width:F1} m, yaw={yaw:F1} deg.");
                    // Set only after Build, so the caller sees a result only once the pieces
                    // exist.
                    holder[0] = res;
                    yield break;
                }

            // Nothing fit: shift and turn are undone in reverse order so map 2 returns to its
            // starting pose.
            container.transform.position = home;
            container.transform.RotateAround(S.position, Vector3.up, -yaw);
            Plugin.Log.LogWarning($"[{PluginInfo.PLUGIN_NAME}] Connecting road: no clear spot within {MaxGap} m, using the warp instead.");
        }

        private static void HideInPath(GameObject container, Vector3 a, Vector3 b, Vector3 fwd,
                                             float w, float baseY)
        {
            // Unit vector to the right of the travel direction, for measuring sideways offset.
            var right = Vector3.Cross(Vector3.up, fwd).normalized;
            var len = Vector3.Dot(b - a, fwd);
            int n = 0;
            // Only renderers and colliders directly on each tile object are considered and
            // disabled; child objects are left as they are.
            foreach (var m in container.GetComponentsInChildren<LevelTileObject>(true))
            {
                var rs = m.GetComponents<Renderer>();
                if (rs.Length == 0) continue;
                // Union of the tile's own renderer bounds; its centre decides whether the tile is
                // in the path.
                var c = rs[0].bounds;
                for (int i = 1; i < rs.Length; i++) c.Encapsulate(rs[i].bounds);
                var rel = c.center - a;
                var along = Vector3.Dot(rel, fwd);
                // Kept when the centre lies between a and b along the road and within half the
                // width, plus half its extents' length, to the side. With w = 18 and an extents
                // length of 6 the side limit is 12 m. Height must also be within 40 m below to 25
                // m above baseY.
                if (along < 0f || along > len || Mathf.Abs(Vector3.Dot(rel, right)) > w * 0.5f + c.extents.magnitude * 0.5f
                    || c.center.y < baseY - 40f || c.center.y > baseY + 25f) continue;
                foreach (var r in rs) r.enabled = false;
                foreach (var col in m.GetComponents<Collider>()) col.enabled = false;
                n++;
            }
            Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Connecting road: hid {n} map 2 pieces in the road's path.");
        }

        /// <summary>
        /// Builds everything under a new root at the world origin, so world positions and scales
        /// given to pieces stay as given.
        /// </summary>
        private static void Build(Result r, Func<Vector3, float?> roadY, Vector3 sampleNear)
        {
            Material mat = null;
            int layer = 0;
            float best = float.NegativeInfinity;
            LevelTileObject under = null;
            // Casts down from 15 m above the sample point through 40 m on all layers. The highest
            // hit belonging to a LevelTileObject supplies the tile to clone, its collider layer
            // and the material of its first MeshRenderer.
            foreach (var h in Physics.RaycastAll(sampleNear + Vector3.up * 15f, Vector3.down, 40f, -1,
                         QueryTriggerInteraction.Ignore))
            {
                var m = h.collider != null ? h.collider.GetComponentInParent<LevelTileObject>() : null;
                if (m == null || h.point.y <= best) continue;
                best = h.point.y;
                under = m;
                layer = h.collider.gameObject.layer;
                var mr = m.GetComponentInChildren<MeshRenderer>();
                if (mr != null) mat = mr.sharedMaterial;
            }

            // With no hit, layer 0 and no material are used.
            Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Connecting road look: material={(mat != null ? mat.name : "none")}, layer={LayerMask.LayerToName(layer)}");

            var root = new GameObject("Gauntlet_ConnectingRoad");
            // RoadLayerFix is given the same sample point used for the look.
            root.AddComponent<RoadLayerFix>().SampleAt = sampleNear;

            // Obstacles hit by the road scan are handed to PathPassThrough with the road's start,
            // flat direction, length and a half-width 1.5 m past the deck edge.
            if (r.PassThrough != null && r.PassThrough.Count > 0)
            {
                var p = root.AddComponent<PathPassThrough>();
                p.Obstacles = r.PassThrough;
                p.Start = r.RoadStart;
                p.Fwd = Vector3.ProjectOnPlane(r.RoadEnd - r.RoadStart, Vector3.up).normalized;
                p.EndK = r.CorridorEndK;
                p.HalfWidth = r.Width * 0.5f + 1.5f;
                p.BaseY = r.RoadStart.y;
            }

            var d = r.RoadEnd - r.RoadStart;
            float len = d.magnitude;
            var rot = Quaternion.LookRotation(d.normalized, Vector3.up);
            // Creates a cube primitive with its default collider, posed on the road's axis.
            // Invisible pieces keep only their collider; visible ones take the sampled material
            // when there is one.
            GameObject Piece(string name, Vector3 centre, Vector3 scale, bool visible)
            {
                var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
                g.name = name;
                g.layer = layer;
                g.transform.SetParent(root.transform, false);
                g.transform.SetPositionAndRotation(centre, rot);
                g.transform.localScale = scale;
                var mr = g.GetComponent<MeshRenderer>();
                if (mr != null)
                {
                    if (!visible) mr.enabled = false;
                    else if (mat != null) mr.sharedMaterial = mat;
                    mr.renderingLayerMask = 3u;
                }
                return g;
            }

            var up = rot * Vector3.up;
            var sideways = rot * Vector3.right;
            var mid = (r.RoadStart + r.RoadEnd) * 0.5f;

            // THE BRIDGE DECK. The tile under the finish line is cloned end to end along the road, so the
            // bridge is map 1's own road; a plain deck is built only when no piece got cloned.
            int n = 0;
            if (under != null)
            {
                var col = under.GetComponentInChildren<Collider>();
                var tb = col != null ? col.bounds : default(Bounds);
                var dir = d.normalized;
                // Tile size projected on the road's horizontal direction. For dir (0.6, 0, 0.8)
                // and size (10, 1, 20) that is 6 + 16 = 22 m. Outside 2–200 m nothing is cloned
                // and the plain deck is used.
                float pieceLen = Mathf.Abs(Vector3.Dot(tb.size, new Vector3(Mathf.Abs(dir.x), 0f, Mathf.Abs(dir.z))));
                if (pieceLen > 2f && pieceLen < 200f)
                {
                    var flat = new Vector3(d.x, 0f, d.z);
                    var along = flat.normalized;
                    // Rise per horizontal metre; the divisor is at least 1 so a near-zero length
                    // cannot blow it up.
                    float slope = d.y / Mathf.Max(1f, flat.magnitude);
                    var origin = under.transform.position;
                    float startK = Vector3.Dot(origin - r.RoadStart, along);
                    // Clones start one piece past the original tile and step until one extends
                    // beyond the road end. For startK = −3, pieceLen = 20 and flatLen = 61, k runs
                    // 17, 37, 57, 77, which gives 4 clones.
                    for (float flatLen = flat.magnitude, k = startK + pieceLen; k < flatLen + pieceLen; k += pieceLen)
                    {
                        var clone = UnityEngine.Object.Instantiate(under.gameObject, root.transform, true);
                        clone.name = "RoadPiece";
                        // Offset along the road from the original tile, lifted by the slope at
                        // that distance; distances behind RoadStart get no lift.
                        clone.transform.position = origin + along * (k - startK) + Vector3.up * (slope * Mathf.Max(0f, k));
                        clone.isStatic = false;
                        if (under.nonBatchedMesh != null)
                            foreach (var mf in clone.GetComponentsInChildren<MeshFilter>(true))
                                mf.sharedMesh = under.nonBatchedMesh;
                        n++;
                    }
                }
                Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Connecting road: cloned '{under.name}' x{n} (piece length {pieceLen:F1} m).");
            }
            if (n == 0)
                Piece("Deck", mid - up * 2.02f, new Vector3(r.Width, 4f, len + 2f), true);

            // NameToLayer gives −1 for an unknown layer, in which case these colliders are not
            // added.
            int colLayer = LayerMask.NameToLayer("RoadCombined");
            if (colLayer >= 0)
            {
                // One road collider under the deck, on the RoadCombined layer.
                Piece("Collision", mid - up * 1.0f, new Vector3(r.Width + 1.2f, 2f, len + 2f), false)
                    .layer = colLayer;

                // Invisible rails along both outside edges, on the same layer.
                foreach (int side in new[] { -1, 1 })
                    Piece("CollisionRail", mid + sideways * (side * (r.Width * 0.5f + 0.3f)) + up * 1.2f,
                          new Vector3(0.6f, 2.4f, len), false).layer = colLayer;
            }

            foreach (int side in new[] { -1, 1 })
            {
                var x = mid + sideways * (side * (r.Width * 0.5f + 0.3f));
                // The visible kerbs sit at the same offsets as the rails; the guards are hidden
                // colliders on the sampled layer.
                Piece(side < 0 ? "KerbL" : "KerbR", x + up * 0.3f, new Vector3(0.6f, 0.6f, len), true);
                Piece(side < 0 ? "GuardL" : "GuardR", x + up * 1.5f, new Vector3(0.6f, 2.4f, len), false);
            }

            if (r.HasRamp)
            {
                // The kicker: a visible ramp and its hidden RoadCombined collider, from RampBase up to RampLip.
                Vector3 rise = r.RampLip - r.RampBase;
                // Rotation that points the slab's length from base to lip.
                var inc = Quaternion.LookRotation(rise.normalized, Vector3.up);
                var rampUp = inc * Vector3.up;
                // The 1 m thick slab is moved half its thickness down along its own up, so its top
                // surface runs from base to lip.
                Vector3 bc = (r.RampBase + r.RampLip) * 0.5f - rampUp * 0.5f;
                // Two identical slabs: the visible one on the sampled layer and a hidden copy on
                // RoadCombined.
                foreach (bool collision in new[] { false, true })
                {
                    var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    g.name = collision ? "RampCollision" : "Ramp";
                    g.transform.SetParent(root.transform, false);
                    g.transform.SetPositionAndRotation(bc, inc);
                    g.transform.localScale = new Vector3(r.Width, 1f, rise.magnitude + 0.5f);
                    g.layer = collision ? LayerMask.NameToLayer("RoadCombined") : layer;
                    var mr = g.GetComponent<MeshRenderer>();
                    if (collision) mr.enabled = false;
                    else
                    {
                        if (mat != null) mr.sharedMaterial = mat;
                        mr.renderingLayerMask = 3u;
                    }
                }
            }

            var rb = new Bounds(r.RoadStart, Vector3.zero);
            rb.Encapsulate(r.RoadEnd);
            if (r.HasRamp) rb.Encapsulate(r.RampLip);
            // Grown by Width in x and z and by 4 m in height so the deck's sides and thickness
            // fall inside.
            r.RoadBounds = new Bounds(rb.center, rb.size + new Vector3(r.Width, 4f, r.Width));
        }
    }
}
