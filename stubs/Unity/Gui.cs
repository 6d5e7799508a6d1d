/*
 * Stand-in for the Unity engine's immediate-mode GUI and screen: GUI calls draw nothing, styles and
 * contents only hold what is set, and the screen is a fixed 1920x1080.
 */
namespace UnityEngine
{
    /// <summary>Immediate-mode GUI; nothing is drawn.</summary>
    public static class GUI
    {
        /// <summary>A box with text (draws nothing).</summary>
        public static void Box(Rect position, string text)
        {
        }

        /// <summary>A styled box (draws nothing).</summary>
        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
        }

        /// <summary>A styled label (draws nothing).</summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
        }
    }

    /// <summary>Text (and image) shown by a GUI control.</summary>
    public class GUIContent
    {
        /// <summary>Content with a text.</summary>
        public GUIContent(string text) => this.text = text;

        /// <summary>The text.</summary>
        public string text { get; set; }
    }

    /// <summary>Look of a GUI control.</summary>
    public class GUIStyle
    {
        /// <summary>Text alignment.</summary>
        public TextAnchor alignment { get; set; }
        /// <summary>Font size.</summary>
        public int fontSize { get; set; }
        /// <summary>Font style.</summary>
        public FontStyle fontStyle { get; set; }
        /// <summary>Look in the normal state.</summary>
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    /// <summary>Background and text colour of a style state.</summary>
    public class GUIStyleState
    {
        /// <summary>Background image.</summary>
        public Texture2D background { get; set; }
        /// <summary>Text colour.</summary>
        public Color textColor { get; set; }
    }

    /// <summary>Text anchoring.</summary>
    public enum TextAnchor
    {
        /// <summary>Centred both ways.</summary>
        MiddleCenter = 4,
    }

    /// <summary>Font styles.</summary>
    public enum FontStyle
    {
        /// <summary>Regular.</summary>
        Normal,
        /// <summary>Bold.</summary>
        Bold,
    }

    /// <summary>The display.</summary>
    public static class Screen
    {
        /// <summary>Width in pixels.</summary>
        public static int width => 1920;
        /// <summary>Height in pixels.</summary>
        public static int height => 1080;
    }
}
