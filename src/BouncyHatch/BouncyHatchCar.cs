/*
 * Replaces the host car's look with a spawned body while it is active. On first activation, Build
 * finds the host's four wheel renderers, or falls back to the combined mesh bounds, and from them
 * derives a car-local up axis, a forward direction, a scale and a rest position; it then clones a
 * material and parents a body and four wheels under the car root. Each LateUpdate keeps every
 * collected host renderer disabled, rescans and re-reads the tint twice a second, drives
 * squash-and-stretch from the manager's beat phase plus a damped spring, and spins and steers the
 * wheels from frame-to-frame motion. _hidden is shared by scanning, tinting, fitting and
 * restoring, and both SetActive(false) and OnDestroy re-enable it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SlipSkidGauntlet.BouncyHatch;

/// <summary>The mod's own rotund machine: a rebody of a small modern hatchback, built on the
/// fly and fitted to whatever car it rides with. While it is active the host's real meshes
/// are kept hidden. Its jobs, kept together because together they must agree:
///   1. squash&stretch to the car's beat, with a damped wobble kicked on every landing;
///   2. a tint that follows the avatar's primary colour;
///   3. wheels that spin forward and steer into turns.
/// It rides the car root, so upright, forward and movement all carry through automatically.</summary>
public sealed class BouncyHatchCar : MonoBehaviour
{
    const float Rad2Deg = 180f / Mathf.PI;
    const float Deg2Rad = Mathf.PI / 180f;

    public bool IsPreview;   // garage preview: the parent is scanned and the wheels don't roll

    /// <summary>
    /// Root whose renderer tree is scanned, set only in Build, so ScanHidden does nothing before
    /// the first successful activation.
    /// </summary>
    Transform _scope;
    /// <summary>
    /// Null until Build succeeds; LateUpdate returns early while it is null.
    /// </summary>
    Transform _hatch;
    /// <summary>
    /// Host renderers this component disables; rescans only add to it, and entries may be destroyed
    /// later, so every loop null-checks them.
    /// </summary>
    readonly List<Renderer> _hidden = new();
    /// <summary>
    /// Order is FL, FR, BL, BR; indices 0 and 1 are the pair that steers.
    /// </summary>
    readonly Transform[] _wheels = new Transform[4];
    /// <summary>
    /// Always a signed unit axis from Dominant, so dot products with it read one coordinate
    /// directly.
    /// </summary>
    Vector3 _upLocal = Vector3.up;
    Vector3 _restPos;
    /// <summary>
    /// Model units per body unit; a measured wheelbase of 2.361 gives exactly 1.
    /// </summary>
    float _scale = 1f;
    Quaternion _baseRot = Quaternion.identity;

    /// <summary>
    /// Starts at 0, so the first active LateUpdate scans and tints at once.
    /// </summary>
    float _nextScan;

    // Spin (deg) and steer (deg) for the wheels, from the car's own motion. Model-local.
    float _spin;
    float _steer;
    Vector3 _lastPos;
    Vector3 _lastFwd;
    /// <summary>
    /// Cleared on every activation so a position from before deactivation is never read as one
    /// frame's movement.
    /// </summary>
    bool _haveLast;

    // the tinted texture is swapped in only when the colour changes
    Material _mat;
    /// <summary>
    /// Zero alpha never matches a read colour, whose alpha is forced to 1, so the first real colour
    /// always triggers a texture swap.
    /// </summary>
    Color _tint = new(0, 0, 0, 0);

    // Squash&stretch off the car's beat: damped spring on the landing so nothing rings forever.
    float _lastPhase = -1f;
    /// <summary>
    /// Spring displacement and velocity; negative _wob squashes the body.
    /// </summary>
    float _wob, _wobVel;

    public bool IsActive { get; private set; }
    public int HiddenCount => _hidden.Count;

    // Tint the avatar's primary colour into the body texture. Cached on the colour.
    void RefreshTint()
    {
        // _mat exists only after Build, so tinting waits for the first build.
        if (_mat == null) return;
        // The first renderer material with a set colour decides the tint; every path returns after
        // it, so later materials never override it.
        foreach (var r in _hidden)
        {
            if (r == null) continue;
            foreach (var m in r.sharedMaterials)
            {
                if (m == null || !m.HasProperty("_PlayerPrimaryColor")) continue;
                var c = m.GetColor("_PlayerPrimaryColor");
                // (0,0,0,0) is unset - skip it
                if (c.a <= 0f && c.r + c.g + c.b <= 0f) continue;
                c.a = 1f;
                if (c == _tint) return;
                _tint = c;
                var t = YarisModel.Tinted(c);
                // _tint is already updated here, so the same colour is not retried if Tinted
                // returns null.
                if (t == null) return;
                // Both the URP and the built-in main texture slots are set where present.
                if (_mat.HasProperty("_BaseMap")) _mat.SetTexture("_BaseMap", t);
                if (_mat.HasProperty("_MainTex")) _mat.SetTexture("_MainTex", t);
                return;
            }
        }
    }

    /// <summary>Called by BouncyHatchManager - builds the body on first activation, then just
    /// toggles visibility. Turning it off shows the host's meshes again.</summary>
    public void SetActive(bool on)
    {
        // Repeated calls with the same state do nothing.
        if (on == IsActive) return;
        IsActive = on;
        if (on)
        {
            // Build resets IsActive to false when the model fails to load, so the next
            // SetActive(true) tries again.
            if (_hatch == null) Build();
            if (_hatch != null) _hatch.gameObject.SetActive(true);
            _haveLast = false;
        }
        else
        {
            if (_hatch != null) _hatch.gameObject.SetActive(false);
            // Every collected renderer is switched on, whatever state it had before it was hidden.
            foreach (var r in _hidden) if (r != null) r.enabled = true;
        }
    }


    // Only real mesh renderers belong to the host. Particle systems, trails and VFX are not
    // host meshes and are left alone, as is our own body.
    static bool IsCarMesh(Renderer r) =>
        (r is MeshRenderer || r is SkinnedMeshRenderer) &&
        !r.gameObject.name.StartsWith("BouncyHatch");

    void ScanHidden()
    {
        if (_scope == null) return;
        // The true argument includes inactive children, so meshes that are enabled later are
        // already in the list.
        foreach (var r in _scope.GetComponentsInChildren<Renderer>(true))
        {
            if (!IsCarMesh(r)) continue;
            if (_hidden.Contains(r)) continue;
            // Spawned parts are excluded by hierarchy as well as by the name check in IsCarMesh.
            if (_hatch != null && r.transform.IsChildOf(_hatch)) continue;
            _hidden.Add(r);
        }
    }

    void LateUpdate()
    {
        if (!IsActive || _hatch == null) return;
        if (Time.unscaledTime >= _nextScan)
        {
            // Unscaled time keeps rescans going when the time scale is zero.
            _nextScan = Time.unscaledTime + 0.5f;
            ScanHidden();
            RefreshTint();
        }

        // Kept hidden continuously - the game must not undo it.
        foreach (var r in _hidden)
            if (r != null && r.enabled) r.enabled = false;  // <- what actually hides the host car

        // Squash&stretch: the car's beat in this round.
        var bm = BouncyHatchManager.Instance;
        // -1 means no beat; otherwise the phase is read as a 0 to 1 fraction of the beat.
        float p = bm != null ? bm.BeatPhase() : -1f;
        // A negative setting clamps to 0, which holds the scale at 1 and the wobble rotation at
        // zero.
        float K = Mathf.Max(0f, BouncyHatchManager.Squish.Value);
        float hop = 0f, stretch = 0f;        // hop: 1 at mid-beat; stretch: extra height away from mid-beat
        // The cap keeps one long frame from throwing the explicit spring step far off.
        float dt = Mathf.Min(Time.deltaTime, 0.05f);
        if (p >= 0f)
        {
            float c = 2f * p - 1f;           // -1 just after a beat, 0 at midpoint, +1 just before the next
            // Example: p=0.25 gives c=-0.5 and hop=0.75.
            hop = 1f - c * c;
            // The ramp holds stretch at 0 until p=0.06 and fades it in by 0.16; p=0.1 gives
            // 0.22·0.8·0.4 ≈ 0.07.
            stretch = 0.22f * Mathf.Abs(c) * Mathf.Clamp01((p - 0.06f) / 0.10f);
            // A falling phase means it wrapped into a new beat, which counts as a landing.
            if (_lastPhase >= 0f && p < _lastPhase) _wobVel -= 9f;   // landing kick (down)
            _lastPhase = p;
        }
        else _lastPhase = -1f;

        // Spring back - landings kick it, damping settles it
        _wobVel += (-260f * _wob - 9f * _wobVel) * dt;
        _wob += _wobVel * dt;

        // Volume-preserving - centre 1.0 (the file's own size), up to 1.6 stretched tall
        // (thin), down to 0.45 squashed (wide). Clamped so nothing inverts.
        float sVert = 1f + K * (stretch + 0.9f * _wob);
        sVert = Mathf.Clamp(sVert, 0.45f, 1.6f);
        // horz²·sVert = 1 keeps the volume; 0.45 gives horz ≈ 1.49 and 1.6 gives ≈ 0.79.
        float horz = 1f / Mathf.Sqrt(sVert);

        float hopHeight = BouncyHatchManager.HopHeight.Value * _scale;   // metres, model space
        // The offset runs along the car's up axis and peaks at mid-beat.
        _hatch.localPosition = _restPos + _upLocal * (hopHeight * hop);
        _hatch.localRotation = _baseRot *
            Quaternion.Euler(-14f * K * _wob, 0f, 4f * K * _wobVel * 0.02f);   // nod + twist
        _hatch.localScale = new Vector3(_scale * horz, _scale * sVert, _scale * horz);

        // Wheels spin from the car's own motion, and steer into turns.
        float t = Time.deltaTime;
        if (!IsPreview && t > 0f)
        {
            Vector3 pos = transform.position;
            // This is the fitted forward direction in world space, including any FlipFront
            // reversal.
            Vector3 fwd = transform.TransformDirection(_baseRot * Vector3.forward);
            Vector3 up = transform.TransformDirection(_upLocal);
            if (_haveLast)
            {
                // Size at this instant, so the wheels don't slide as the body scales.
                float s = _scale * transform.lossyScale.x;
                // Signed, so reversing gives a negative speed and spins the wheels backwards.
                float spd = Vector3.Dot(pos - _lastPos, fwd) / t;             // m/s along travel
                // Angle = distance / wheel radius (0.309 body units); 10 m/s over 0.02 s at s=1
                // adds ≈37°. A frame above 80 m/s leaves the spin unchanged.
                if (Mathf.Abs(spd) < 80f) _spin = Mathf.Repeat(_spin + spd * t / (YarisModel.WheelRadius * s) * Rad2Deg, 360f);

                // Projecting onto the up plane keeps pitch and roll changes from counting as yaw.
                Vector3 a = Vector3.ProjectOnPlane(_lastFwd, up), b = Vector3.ProjectOnPlane(fwd, up);
                float rate = Vector3.SignedAngle(a, b, up) * Deg2Rad / t;     // rad/s yaw
                // Steer where the nose is going: the angle that yaw rate needs over the
                // wheelbase, clamped, and eased so it never flicks between frames.
                float target = Mathf.Abs(spd) > 1f
                    ? Mathf.Clamp(Mathf.Atan(rate * YarisModel.Wheelbase * s / Mathf.Abs(spd)) * Rad2Deg * Mathf.Sign(spd), -32f, 32f)
                    : 0f;
                // Frame-rate-independent easing with a 0.1 s time constant; a 16 ms frame moves
                // about 15% of the way.
                _steer = Mathf.Lerp(_steer, target, 1f - Mathf.Exp(-t * 10f));
            }
            _lastPos = pos; _lastFwd = fwd; _haveLast = true;
        }

        for (int i = 0; i < 4; i++)
        {
            if (_wheels[i] == null) continue;
            float yaw = i < 2 ? _steer : 0f;
            // Steer yaw is applied outside the spin, so the wheel turns about the body's up axis
            // while rolling about its own axle.
            _wheels[i].localRotation = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(_spin, 0f, 0f);
        }
    }

    void Build()
    {
        // On failure no body exists and _hatch stays null.
        if (!YarisModel.Load()) { IsActive = false; return; }   // no model, no body

        _scope = (IsPreview && transform.parent != null) ? transform.parent : transform;
        _hidden.Clear();
        ScanHidden();

        // The host's own wheel renderers; without all four this falls back to the body bounds.
        Renderer wFL = null, wFR = null, wBL = null, wBR = null;
        // The first renderer with each name wins; both singular and plural names are accepted.
        foreach (var r in _scope.GetComponentsInChildren<Renderer>(true))
        {
            switch (r.gameObject.name)
            {
                case "WheelFL": case "WheelsFL": if (wFL == null) wFL = r; break;
                case "WheelFR": case "WheelsFR": if (wFR == null) wFR = r; break;
                case "WheelBL": case "WheelsBL": if (wBL == null) wBL = r; break;
                case "WheelBR": case "WheelsBR": if (wBR == null) wBR = r; break;
            }
        }

        // The car-local axis closest to world up at build time; a level car gives (0,1,0).
        var up = Dominant(transform.InverseTransformDirection(Vector3.up));
        Vector3 restPos;
        Vector3 fwd;

        if (wFL != null && wFR != null && wBL != null && wBR != null)
        {
            // Wheel centres in model space; the wheelbase is their front-to-rear span on the
            // up plane, and the body is scaled to fill it.
            var fl = transform.InverseTransformPoint(wFL.bounds.center);
            var fr = transform.InverseTransformPoint(wFR.bounds.center);
            var bl = transform.InverseTransformPoint(wBL.bounds.center);
            var br = transform.InverseTransformPoint(wBR.bounds.center);
            var front = (fl + fr) * 0.5f;
            var rear = (bl + br) * 0.5f;
            // Projecting drops any height difference between the axles.
            var span = Vector3.ProjectOnPlane(front - rear, up);    // the live wheelbase, per car
            fwd = span.normalized;
            float L = span.magnitude;
            float s = Mathf.Max(0.0001f, transform.lossyScale.y);
            // The largest half-extent of the front-left wheel in world units, divided by the world
            // scale, gives its radius in model units.
            float r = Mathf.Max(new[] { wFL.bounds.extents.y, wFL.bounds.extents.x, wFL.bounds.extents.z }) / s;
            // Example: L=2.8 gives a scale of ≈1.19.
            _scale = L / YarisModel.Wheelbase;
            // Rest the body one wheel radius below the wheel centres, on the ground.
            var mid = (front + rear) * 0.5f;
            float off = Vector3.Dot(mid, up);
            float drop = off - r;                   // radius in model units
            // Keeps mid's horizontal position and sets its height to one radius below the axle
            // line; mid height 0.35 and r 0.33 give 0.02.
            restPos = mid - up * off + up * drop;

            Plugin.Log.LogInfo($"[SlipSkidGauntlet] Yaris fit: wheelbase={L:F3} radius={r:F3} " +
                               $"scale={_scale:F3} up={up} fwd={fwd} preview={IsPreview}");
        }
        else
        {
            Bounds b = new();
            bool have = false;
            foreach (var r in _hidden)
            {
                if (r == null) continue;
                if (!have) { b = r.bounds; have = true; } else b.Encapsulate(r.bounds);
            }
            // With no renderers, a 1.6 × 1.4 × 3.6 box at the car's position is used.
            if (!have) b = new Bounds(transform.position, new Vector3(1.6f, 1.4f, 3.6f));
            var c = transform.InverseTransformPoint(b.center);
            var ext = transform.InverseTransformVector(b.size);
            // Vector inverse transforms can yield negative components, so they are made absolute.
            ext = new Vector3(Mathf.Abs(ext.x), Mathf.Abs(ext.y), Mathf.Abs(ext.z));
            var axisA = up.x != 0f ? Vector3.forward : Vector3.right;
            var axisC = Vector3.Cross(up, axisA);
            axisC = new Vector3(Mathf.Abs(axisC.x), Mathf.Abs(axisC.y), Mathf.Abs(axisC.z));
            // Forward is whichever horizontal axis is longer, always in its positive direction;
            // FlipFront can reverse it.
            fwd = Vector3.Dot(ext, axisA) >= Vector3.Dot(ext, axisC) ? axisA : axisC;
            // 3.61 is the body's own length, so a 4.0 extent gives ≈1.11.
            _scale = Vector3.Dot(ext, fwd) / 3.61f;    // scaled to the body length
            // Centre height minus half the up extent is the bottom of the bounds.
            float off = Vector3.Dot(c, up) - Vector3.Dot(ext,
                         new Vector3(Mathf.Abs(up.x), Mathf.Abs(up.y), Mathf.Abs(up.z))) * 0.5f;
            restPos = c - up * Vector3.Dot(c, up) + up * off;
            Plugin.Log.LogWarning($"[SlipSkidGauntlet] Yaris: no wheels found, fitted to the car's bounds (scale={_scale:F2}).");
        }

        if (BouncyHatchManager.FlipFront.Value) fwd = -fwd;

        // The avatar's own URP Lit material, found on the hidden real meshes, is cloned so the
        // body renders like the rest of the car; the texture is swapped for the model's.
        Material src = null; int lyr = base.gameObject.layer;
        foreach (var h in _hidden)
        {
            if (h == null) continue;
            // Takes the first hidden renderer's layer that differs from this object's layer,
            // otherwise keeps its own.
            if (lyr == base.gameObject.layer) lyr = h.gameObject.layer;
            foreach (var m in h.sharedMaterials)
                if (src == null && m != null && m.shader != null && m.shader.name == "Universal Render Pipeline/Lit")
                    src = m;
        }
        var mat = src != null ? new Material(src) : new Material(Shader.Find("Universal Render Pipeline/Lit"));
        mat.name = "YarisBody";
        if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", YarisModel.Texture);
        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", YarisModel.Texture);
        // Base white keeps the texture honest.
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
        // Clear the map slots a cloned material inherits, and set a plain plastic finish.
        if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);
        if (mat.HasProperty("_MetallicGlossMap")) mat.SetTexture("_MetallicGlossMap", null);
        if (mat.HasProperty("_OcclusionMap")) mat.SetTexture("_OcclusionMap", null);
        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0.10f);
        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.45f);
        _mat = mat;
        // The keywords go off together with the cleared maps they would sample.
        mat.DisableKeyword("_NORMALMAP");
        mat.DisableKeyword("_METALLICSPECGLOSSMAP");
        mat.DisableKeyword("_OCCLUSIONMAP");

        // The BouncyHatch name prefix keeps IsCarMesh from collecting these objects.
        var root = new GameObject("BouncyHatch_Yaris") { layer = lyr };
        _hatch = root.transform;
        // Local placement keeps restPos, up and fwd in the car's model space.
        _hatch.SetParent(transform, false);   // rides the car root
        _restPos = restPos;
        _upLocal = up;
        _hatch.localPosition = restPos;
        // The body's +z follows fwd and its +y follows up, so the scale's y axis is the squash
        // axis.
        _baseRot = Quaternion.LookRotation(fwd, up);
        _hatch.localRotation = _baseRot;
        _hatch.localScale = Vector3.one * _scale;

        var go = new GameObject("BouncyHatch_Body") { layer = lyr };
        go.transform.SetParent(_hatch, false);
        go.AddComponent<MeshFilter>().sharedMesh = YarisModel.Body;
        go.AddComponent<MeshRenderer>().material = mat;

        // Four wheel objects so they can roll and steer independently; the body carries no
        // wheels, and the host's own wheel renderers are hidden.
        // In body units: the doubled halfBase equals the wheelbase used in fitting, and the wheel
        // centre height sits at about the wheel radius.
        const float halfBase = YarisModel.Wheelbase / 2f;
        var pivots = new[]
        {
            new Vector3(-YarisModel.TrackHalf, YarisModel.WheelY, halfBase),
            new Vector3( YarisModel.TrackHalf, YarisModel.WheelY, halfBase),
            new Vector3(-YarisModel.TrackHalf, YarisModel.WheelY, -halfBase),
            new Vector3( YarisModel.TrackHalf, YarisModel.WheelY, -halfBase),
        };
        // Same order as _wheels, which LateUpdate relies on for steering.
        var names = new[] { "FL", "FR", "BL", "BR" };
        for (int i = 0; i < 4; i++)
        {
            var wobj = new GameObject("BouncyHatch_Wheel" + names[i]) { layer = lyr };
            wobj.transform.SetParent(_hatch, false);
            wobj.transform.localPosition = pivots[i];
            wobj.AddComponent<MeshFilter>().sharedMesh = YarisModel.Wheel;
            wobj.AddComponent<MeshRenderer>().material = mat;
            _wheels[i] = wobj.transform;
        }

        if (!IsActive) root.SetActive(false);
        Plugin.Log.LogInfo($"[SlipSkidGauntlet] Yaris built on {name}: hiding {_hidden.Count} car meshes.");
    }

    static Vector3 Dominant(Vector3 v)
    {
        // Ties favour x, then y; (0.1, -0.9, 0.2) gives (0, -1, 0).
        float a = Mathf.Abs(v.x), b = Mathf.Abs(v.y), c = Mathf.Abs(v.z);
        if (a >= b && a >= c) return new Vector3(Mathf.Sign(v.x), 0, 0);
        if (b >= c) return new Vector3(0, Mathf.Sign(v.y), 0);
        return new Vector3(0, 0, Mathf.Sign(v.z));
    }

    void OnDestroy()
    {
        // Restores the host's look if the component is destroyed while still active, and frees
        // the body material that Build made.
        foreach (var r in _hidden)
            if (r != null) r.enabled = true;
        if (_mat != null) Destroy(_mat);
    }
}
