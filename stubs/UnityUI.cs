// Stand-in for Unity's UI (uGUI) and the legacy font resource: canvases, rect transforms and the
// graphics the wardrobe draws. Nothing is rasterised; the host reads the hierarchy to print it.

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new(100, 100);
        public Vector2 anchoredPosition { get; set; }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        /// <summary>The scaler's factor when the canvas has one, else 1.</summary>
        public float scaleFactor => GetComponent<UI.CanvasScaler>() is { } scaler && scaler ? scaler.Factor : 1;
    }

    public sealed class Font : Object
    {
        public string[] fontNames { get; set; } = System.Array.Empty<string>();
    }

    public static class Resources
    {
        static readonly Font legacy = new() { name = "LegacyRuntime.ttf" };

        public static Object GetBuiltinResource(Il2CppSystem.Type type, string path) =>
            type.Managed == typeof(Font) && path == legacy.name ? legacy : null;
    }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }

        internal float Factor
        {
            get
            {
                // ConstantPhysicalSize gives 1 here, whereas Unity scales it by screen DPI.
                if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return 1;
                float x = Screen.width / referenceResolution.x, y = Screen.height / referenceResolution.y;
                // MatchWidthOrHeight is handled like Expand, taking the smaller ratio, and there
                // is no match weight. For a 1600x600 screen and an 800x600 reference, this gives
                // 1. Unity with match 0 follows the width and gives 2.
                return screenMatchMode == ScreenMatchMode.Shrink ? Mathf.Max(x, y) : Mathf.Min(x, y);
            }
        }
    }

    public sealed class GraphicRaycaster : Behaviour { }

    public abstract class Graphic : Behaviour
    {
        public Color color { get; set; } = new(1, 1, 1, 1);
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic { }

    public sealed class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public sealed class Text : Graphic
    {
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public string text { get; set; } = "";
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>A button whose state the host sets for each frame.</summary>
    public sealed class ButtonControl
    {
        public bool isPressed { get; set; }
        public bool wasPressedThisFrame { get; set; }
    }

    /// <summary>A two-axis control whose value the host sets for each frame.</summary>
    public sealed class Vector2Control
    {
        public Vector2 value { get; set; }
        public Vector2 ReadValue() => value;
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; set; }
        public ButtonControl f5Key { get; } = new();
        public ButtonControl f8Key { get; } = new();
        public ButtonControl escapeKey { get; } = new();
        public ButtonControl leftAltKey { get; } = new();
        public ButtonControl rightAltKey { get; } = new();
    }

    public sealed class Mouse
    {
        public static Mouse current { get; set; }
        public Vector2Control position { get; } = new();
        public Vector2Control delta { get; } = new();
        public Vector2Control scroll { get; } = new();
        public ButtonControl leftButton { get; } = new();
    }
}
