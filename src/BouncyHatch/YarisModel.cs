/*
 * Builds the car's meshes and texture once, on the first Load, from OBJ and PNG bytes taken from
 * the plugin folder or an embedded resource, and keeps them in static fields. A failed load is
 * remembered, so later calls return false without retrying. Tinted makes per-colour copies of the
 * base texture, multiplying paint by the requested colour where the texture's alpha marks paint,
 * and caches them by RGB. Parse turns OBJ text into a Unity mesh with one vertex per face corner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace SlipSkidGauntlet.BouncyHatch
{
    /// <summary>
    /// A car model built from OBJ files (yaris_body.obj, yaris_wheel.obj) and a texture
    /// (yaris_tex.png). Files beside the plugin in BepInEx/plugins/BouncyHatch/ are used first;
    /// a manifest-embedded copy is the fallback.
    /// </summary>
    internal static class YarisModel
    {
        /// <summary>Wheelbase, wheel radius, wheel centre height and half track, in metres.</summary>
        public const float Wheelbase = 2.361f;
        public const float WheelRadius = 0.309f;
        public const float WheelY = 0.312f;
        public const float TrackHalf = 0.70f;

        private static Mesh _body, _wheel;
        private static Texture2D _tex;
        private static bool _failed;

        public static bool Load()
        {
            // Meshes and texture are shared; they are built only on the first successful call.
            if (_failed) return false;
            if (_body != null) return true;
            try
            {
                _body = Parse(ReadText("yaris_body.obj"), "YarisBody");
                _wheel = Parse(ReadText("yaris_wheel.obj"), "YarisWheel");
                // LoadImage replaces the 2x2 size with the PNG's dimensions and leaves the texture
                // readable, which GetPixels32 in Tinted relies on.
                _tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "YarisTex" };
                ImageConversion.LoadImage(_tex, ReadBytes("yaris_tex.png"));
                _tex.wrapMode = TextureWrapMode.Clamp;
                _tex.anisoLevel = 4;
                Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Yaris model loaded: body {_body.vertexCount} verts, wheel {_wheel.vertexCount} verts, texture {_tex.width}x{_tex.height}");
                return true;
            }
            catch (Exception e)
            {
                // Latches failure, so later Load calls return false at once instead of re-reading
                // files.
                _failed = true;
                Plugin.Log.LogError($"[{PluginInfo.PLUGIN_NAME}] Couldn't load the Yaris model: {e}");
                return false;
            }
        }

        /// <summary>The baked paint as a runtime texture recoloured to the car's main body colour.
        /// Textures are cached per colour.</summary>
        public static Texture2D Tinted(Color c)
        {
            Color32 c32 = c;
            // The cache key packs RGB into 24 bits and ignores alpha; pure red (255,0,0) gives
            // 0xFF0000.
            var key = (c32.r << 16) | (c32.g << 8) | c32.b;
            // A cached texture that Unity has destroyed compares equal to null and is rebuilt.
            if (_tinted.TryGetValue(key, out var cached) && cached != null) return cached;
            if (_tex == null) return null;
            // Base pixels are read once and reused for every colour.
            if (_src == null) _src = _tex.GetPixels32();
            var px = new Color32[_src.Length];
            // the token art sits at ~(208,208,208) - tinting is a linear multiply relative to grey
            float rm = c32.r / 208f, gm = c32.g / 208f, bm = c32.b / 208f;
            for (int i = 0; i < _src.Length; i++)
            {
                var p = _src[i];
                // Texture alpha is the paint mask: alpha 0 keeps the pixel and alpha 255 applies
                // the full multiply. For example, a red channel of 208 at full alpha, tinted with
                // red 104, becomes 104.
                float m = p.a / 255f;
                float rf = p.r + (p.r * rm - p.r) * m, gf = p.g + (p.g * gm - p.g) * m, bf = p.b + (p.b * bm - p.b) * m;
                // Output is always opaque, since alpha has served as the mask.
                px[i] = new Color32((byte)Mathf.Clamp(rf, 0, 255), (byte)Mathf.Clamp(gf, 0, 255), (byte)Mathf.Clamp(bf, 0, 255), 255);
            }
            var tex = new Texture2D(_tex.width, _tex.height, TextureFormat.RGBA32, true) { name = "YarisTex_" + key.ToString("X6") };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.anisoLevel = 4;
            tex.SetPixels32(px);
            // Builds mipmaps, then drops the CPU copy, so a tinted texture cannot be read back.
            tex.Apply(true, true);
            _tinted[key] = tex;
            return tex;
        }

        public static Mesh Body => _body;
        public static Mesh Wheel => _wheel;
        public static Texture2D Texture => _tex;

        private static readonly Dictionary<int, Texture2D> _tinted = new Dictionary<int, Texture2D>();

        private static byte[] ReadBytes(string file)
        {
            // The on-disk copy is preferred; otherwise the first manifest resource whose name ends
            // with the file name, ignoring case, is used.
            var onDisk = Path.Combine(BepInEx.Paths.PluginPath, "BouncyHatch", file);
            if (File.Exists(onDisk)) return File.ReadAllBytes(onDisk);
            var asm = typeof(YarisModel).Assembly;
            foreach (var name in asm.GetManifestResourceNames())
                if (name.EndsWith(file, StringComparison.OrdinalIgnoreCase))
                    using (var s = asm.GetManifestResourceStream(name))
                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        return ms.ToArray();
                    }
            // When neither source exists, Load catches this exception and latches failure.
            throw new FileNotFoundException(file + " resource missing");
        }

        private static string ReadText(string file) => System.Text.Encoding.UTF8.GetString(ReadBytes(file));

        /// <summary>Minimal OBJ reader: positions + normals + UVs, triangulating f statements face by face.</summary>
        private static Mesh Parse(string text, string meshName)
        {
            var pos = new List<Vector3>();
            var nrm = new List<Vector3>();
            var uv = new List<Vector2>();
            var wv = new List<Vector3>();
            var wn = new List<Vector3>();
            var wu = new List<Vector2>();
            var tris = new List<int>();
            var inv = CultureInfo.InvariantCulture;
            // Splitting on '\n' and trimming means CRLF files parse too.
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                // Comments and lines too short for a keyword are skipped; keywords such as o, g or
                // usemtl fall through the switch.
                if (line.Length < 2 || line[0] == '#') continue;
                var p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                switch (p[0])
                {
                    case "v": pos.Add(new Vector3(float.Parse(p[1], inv), float.Parse(p[2], inv), float.Parse(p[3], inv))); break;
                    case "vn": nrm.Add(new Vector3(float.Parse(p[1], inv), float.Parse(p[2], inv), float.Parse(p[3], inv))); break;
                    case "vt": uv.Add(new Vector2(float.Parse(p[1], inv), float.Parse(p[2], inv))); break;
                    case "f":
                        // triangle fan over the face's vertices
                        int baseIdx = wv.Count;
                        for (int i = 1; i < p.Length; i++)
                        {
                            var t = p[i].Split('/');
                            // OBJ indices are 1-based. The '/'-separated parts are position,
                            // optional UV and optional normal, so "3//5" has no UV.
                            int vi = int.Parse(t[0], inv) - 1;
                            int ti = t.Length > 1 && t[1].Length > 0 ? int.Parse(t[1], inv) - 1 : -1;
                            int ni = t.Length > 2 && t[2].Length > 0 ? int.Parse(t[2], inv) - 1 : -1;
                            wv.Add(pos[vi]);
                            // A missing UV defaults to zero and a missing normal to straight up.
                            wu.Add(ti >= 0 ? uv[ti] : Vector2.zero);
                            wn.Add(ni >= 0 ? nrm[ni] : Vector3.up);
                        }
                        // A face with n corners gives n-2 triangles; a quad at b..b+3 yields
                        // (b,b+1,b+2) and (b,b+2,b+3).
                        for (int i = 1; i < p.Length - 2; i++)
                        {
                            tris.Add(baseIdx);
                            tris.Add(baseIdx + i);
                            tris.Add(baseIdx + i + 1);
                        }
                        break;
                }
            }
            var m = new Mesh { name = meshName };
            // 16-bit indices stop at 65535, so larger meshes switch to 32-bit indices.
            if (wv.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(wv);
            m.SetNormals(wn);
            m.SetUVs(0, wu);
            m.SetTriangles(tris, 0);
            // Normals come from the file, so only bounds are recomputed.
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Readable pixels of the base texture, filled on the first Tinted call.
        /// </summary>
        private static Color32[] _src;
    }
}
