/*
 * Stand-in for the Unity engine's small value types and helpers: Color, Color32, Rect, Bounds,
 * LayerMask (a fixed table of layer names), Debug (writes to the console) and Random.
 */
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>An RGBA colour with float channels.</summary>
    public struct Color : IEquatable<Color>
    {
        /// <summary>Channels.</summary>
        public float r, g, b, a;

        /// <summary>Makes a colour.</summary>
        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>(1, 1, 1, 1).</summary>
        public static Color white => new Color(1f, 1f, 1f);
        /// <summary>(0, 0, 0, 1).</summary>
        public static Color black => new Color(0f, 0f, 0f);

        public static bool operator ==(Color x, Color y) =>
            Math.Abs(x.r - y.r) < 1e-5f && Math.Abs(x.g - y.g) < 1e-5f && Math.Abs(x.b - y.b) < 1e-5f && Math.Abs(x.a - y.a) < 1e-5f;
        public static bool operator !=(Color x, Color y) => !(x == y);
        /// <summary>Channels scaled to 0..255 and rounded.</summary>
        public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        /// <summary>Channels divided by 255.</summary>
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        private static byte B(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);

        /// <inheritdoc/>
        public bool Equals(Color o) => r.Equals(o.r) && g.Equals(o.g) && b.Equals(o.b) && a.Equals(o.a);
        /// <inheritdoc/>
        public override bool Equals(object o) => o is Color c && Equals(c);
        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        /// <summary>"RGBA(r, g, b, a)" with three decimals.</summary>
        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    /// <summary>An RGBA colour with byte channels.</summary>
    public struct Color32
    {
        /// <summary>Channels.</summary>
        public byte r, g, b, a;

        /// <summary>Makes a colour.</summary>
        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>"RGBA(r, g, b, a)".</summary>
        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    /// <summary>A 2D rectangle from a corner and a size.</summary>
    public struct Rect
    {
        /// <summary>Corner and size.</summary>
        public float x, y, width, height;

        /// <summary>Makes a rectangle.</summary>
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        /// <summary>True when the point lies inside (max edges excluded).</summary>
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    /// <summary>An axis-aligned box.</summary>
    public struct Bounds
    {
        /// <summary>Makes a box from its centre and full size.</summary>
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        /// <summary>Centre of the box.</summary>
        public Vector3 center { get; set; }
        /// <summary>Half the size.</summary>
        public Vector3 extents { get; set; }

        /// <summary>Full size.</summary>
        public Vector3 size
        {
            get => extents * 2f;
            set => extents = value * 0.5f;
        }

        /// <summary>Lowest corner.</summary>
        public Vector3 min => center - extents;
        /// <summary>Highest corner.</summary>
        public Vector3 max => center + extents;

        /// <summary>Sets the box from its corners.</summary>
        public void SetMinMax(Vector3 min, Vector3 max)
        {
            extents = (max - min) * 0.5f;
            center = min + extents;
        }

        /// <summary>Grows the box to include a point.</summary>
        public void Encapsulate(Vector3 p) => SetMinMax(
            new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z)),
            new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z)));

        /// <summary>Grows the box to include another box.</summary>
        public void Encapsulate(Bounds b)
        {
            Encapsulate(b.min);
            Encapsulate(b.max);
        }

        /// <summary>True when the point is inside or on the box.</summary>
        public bool Contains(Vector3 p) =>
            p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;

        /// <summary>"Center: c, Extents: e".</summary>
        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    /// <summary>A bit mask of layers, and the fixed layer-name table.</summary>
    public struct LayerMask
    {
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "RoadCombined", "Player", "Obstacle",
        };

        /// <summary>The mask bits.</summary>
        public int value { get; set; }

        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };

        /// <summary>Layer index of a name, or -1.</summary>
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        /// <summary>Name of a layer index, or "".</summary>
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }

    /// <summary>Console logging.</summary>
    public static class Debug
    {
        /// <summary>Writes a message.</summary>
        public static void Log(object message) => Console.WriteLine(message);
        /// <summary>Writes a warning.</summary>
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        /// <summary>Writes an error.</summary>
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        /// <summary>Writes an exception.</summary>
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    /// <summary>Random numbers.</summary>
    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();

        /// <summary>A float in min..max (inclusive).</summary>
        public static float Range(float min, float max) => min + (float)Rng.NextDouble() * (max - min);
        /// <summary>An int in min..max-1 (min when max &lt;= min).</summary>
        public static int Range(int min, int max) => max > min ? Rng.Next(min, max) : min;
    }
}
