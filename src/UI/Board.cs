/*
 * Draws a wardrobe overlay on a Unity screen-space canvas, with a fixed-size panel centred on
 * screen. Each widget is placed in panel coordinates, with the origin at the top left and y
 * pointing down. Hit and Button register rectangles in a shared list that Poll walks, and the game
 * must call Poll every frame for hover colours and clicks to work. Poll maps the mouse into the
 * same panel coordinates. Dispose destroys the canvas, the cached portrait textures and the font
 * copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using DravoTix.VRMAvatarMod.Models;
using DravoTix.VRMAvatarMod.Rendering;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DravoTix.VRMAvatarMod.UI;

/// <summary>A focusable Unity canvas with a logical 1200×720 coordinate space.</summary>
internal sealed class Board : IDisposable
{
    private readonly GameObject canvas;
    private readonly RectTransform panel;
    /// <summary>
    /// Clickable areas in panel coordinates, kept in the order they were added; Poll checks them in
    /// this order.
    /// </summary>
    private readonly List<(Rect Bounds, Image Surface, Color Normal, Color Hot, Action Click)> hits = new();
    /// <summary>
    /// Portrait textures keyed by ModelId; a null value records a failed decode, so that decode is
    /// not tried again.
    /// </summary>
    private readonly Dictionary<string, Texture2D> images = new();
    private readonly Font font;
    private readonly int width, height;

    public static readonly Color Ink = Rgb(0x101c20), Panel = Rgb(0x19292e);
    public static readonly Color Tile = Rgb(0x22383c), Active = Rgb(0x315458);
    public static readonly Color Hover = Rgb(0x386064), Line = Rgb(0x375053);
    public static readonly Color Cream = Rgb(0xf8f1df), Muted = Rgb(0xb0c5c2);
    public static readonly Color Gold = Rgb(0xffb35a), Mint = Rgb(0x87e0c4);
    public static readonly Color Red = Rgb(0xffaa94);
    /// <summary>
    /// Unpacks 0xRRGGBB into an opaque colour; for example, 0xffb35a gives (1, 0.702, 0.353).
    /// </summary>
    private static Color Rgb(int rgb) => new(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f, 1);
    private static readonly Vector2 RefSize = new(1200, 720);

    /// <summary>
    /// A destroyed Unity object converts to false, so this turns false once the canvas is gone.
    /// </summary>
    public bool Alive => canvas;

    public Board(int width, int height, bool modal)
    {
        this.width = width; this.height = height;
        // Everything after this point runs in try, and a failure disposes the half-built canvas
        // before it rethrows.
        canvas = new GameObject("DravoTix-VRMAvatarMod · Wardrobe", Il2CppType.Of<RectTransform>());
        try
        {
            UnityEngine.Object.DontDestroyOnLoad(canvas);
            // The high sorting order puts this overlay in front of overlay canvases that have
            // lower orders.
            var cv = canvas.AddComponent<Canvas>(); cv.renderMode = RenderMode.ScreenSpaceOverlay; cv.sortingOrder = 32000;
            var scale = canvas.AddComponent<CanvasScaler>(); scale.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scale.referenceResolution = RefSize; scale.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            canvas.AddComponent<GraphicRaycaster>();
            // A new RectTransform is centred on its parent by default, which is the centre Poll
            // assumes when it maps the mouse.
            panel = new GameObject("Board", Il2CppType.Of<RectTransform>()).GetComponent<RectTransform>();
            panel.SetParent(canvas.transform, false); panel.sizeDelta = new Vector2(width, height); panel.anchoredPosition = Vector2.zero;
            var builtin = Resources.GetBuiltinResource(Il2CppType.Of<Font>(), "LegacyRuntime.ttf").Cast<Font>();
            // Works on a copy, so setting fontNames leaves the shared built-in font untouched;
            // Dispose destroys only this copy.
            font = UnityEngine.Object.Instantiate(builtin);
            font.fontNames = new[] { "Microsoft YaHei UI", "Segoe UI", "Arial" };
            if (modal)
            {
                var shade = Element("Backdrop", 0, 0, width, height);
                shade.anchorMin = new Vector2(0, 0); shade.anchorMax = new Vector2(1, 1);
                shade.pivot = new Vector2(.5f, .5f); shade.anchoredPosition = Vector2.zero;
                // Stretched over the panel, with sizeDelta adding the screen size in canvas units,
                // so the tint reaches past the panel's edges.
                shade.sizeDelta = new Vector2(Screen.width / cv.scaleFactor, Screen.height / cv.scaleFactor);
                shade.gameObject.AddComponent<Image>().color = new Color(0.015f, 0.03f, 0.045f, 0.78f);
            }
        }
        catch { Dispose(); throw; }
    }

    private RectTransform Element(string name, float x, float y, float w, float h)
    {
        var rt = new GameObject(name, Il2CppType.Of<RectTransform>()).GetComponent<RectTransform>();
        rt.SetParent(panel, false);
        // The top-left anchor and pivot, with y negated, let callers give y downward from the
        // panel's top edge.
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 1); rt.sizeDelta = new Vector2(w, h); rt.anchoredPosition = new Vector2(x, -y);
        return rt;
    }

    public Image Box(float x, float y, float w, float h, Color color)
    {
        var image = Element("Surface", x, y, w, h).gameObject.AddComponent<Image>();
        // Plain boxes are decoration, so they do not catch raycasts; Hit turns this back on.
        image.raycastTarget = false; image.color = color; return image;
    }

    public void Label(string value, float x, float y, float w, float h, int size, Color color, TextAnchor align = TextAnchor.MiddleLeft, bool bold = false, bool multiline = false)
    {
        var text = Element("Text", x, y, w, h).gameObject.AddComponent<Text>();
        text.font = font; text.fontSize = size; text.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
        text.alignment = align; text.raycastTarget = false; text.supportRichText = false; text.color = color;
        text.horizontalOverflow = HorizontalWrapMode.Wrap; text.verticalOverflow = VerticalWrapMode.Truncate;
        // Multiline text is only cleaned, up to 260 characters, while single-line text is also cut
        // to fit its width.
        text.text = multiline ? Clean(value, 260) : Fit(value, w, size, bold);
    }

    private static string Clean(string value, int max)
        => string.IsNullOrEmpty(value) ? "" : new string(value.Take(max).Select(c => char.IsControl(c) || (c >= '\u202a' && c <= '\u202e') ? ' ' : c).ToArray());

    /// <summary>
    /// Estimates each character's width from the font size and cuts where the total passes w - 3.
    /// For example, with size 16, w 50 and lowercase text, each character adds 8.48, so the total
    /// reaches 50.88 &gt; 47 at i = 5 and three characters plus "…" remain.
    /// </summary>
    private static string Fit(string input, float w, int size, bool bold)
    {
        string value = Clean(input, 128);
        float advance = 0;
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            advance += size * (c > 0xff ? 1.02f : char.IsUpper(c) ? 0.70f : bold ? 0.59f : 0.53f);
            if (advance > w - 3)
            {
                int cut = Math.Max(0, i - 2);
                // Steps back one more character so that a surrogate pair is never split.
                if (cut > 0 && char.IsHighSurrogate(value[cut - 1])) cut--;
                return value.Substring(0, cut) + "…";
            }
        }
        return value;
    }

    public void Button(string label, float x, float y, float w, float h, Action click, bool accent = false)
    {
        // Accent buttons are gold with dark text and turn cream on hover; other buttons use Tile
        // and Hover.
        Hit(x, y, w, h, click, accent ? Gold : Tile, accent ? Cream : Hover);
        Label(label, x + 5, y, w - 10, h, 16, accent ? Ink : Cream, TextAnchor.MiddleCenter, true);
    }

    public void Hit(float x, float y, float w, float h, Action click, Color normal, Color hot)
    {
        var image = Box(x, y, w, h, normal);
        image.raycastTarget = true;
        hits.Add((new Rect(x, y, w, h), image, normal, hot, click));
    }

    public void Portrait(Entry entry, float x, float y, float size, string symbol)
    {
        Texture2D? texture = null;
        // Only decodes once per ModelId; a null entry or one without a portrait falls through to
        // the symbol tile.
        if (entry?.Info.Portrait is not null && !images.TryGetValue(entry.ModelId, out texture))
        {
            try { texture = ModelAssets.MakeTexture(entry.Info.Portrait); }
            catch (Exception exc) { Plugin.Logger.LogWarning($"Thumbnail {entry.ModelId}: {exc.Message}"); }
            images.Add(entry.ModelId, texture);
        }
        // Without a texture, draws a tile with the symbol at 34% of the tile size.
        if (!texture) { Box(x, y, size, size, Active); Label(symbol, x, y, size, size, (int)(size * .34f), Cream, TextAnchor.MiddleCenter, true); return; }
        var raw = Element("Model portrait", x, y, size, size).gameObject.AddComponent<RawImage>();
        // Fits the texture inside the square and centres it. For example, a 200×100 texture in an
        // 80 square scales by 0.4 to 80×40, and its position moves down by 20.
        float scale = size / Math.Max(texture.width, texture.height);
        raw.rectTransform.sizeDelta = new Vector2(texture.width * scale, texture.height * scale);
        raw.rectTransform.anchoredPosition += new Vector2((size - texture.width * scale) / 2, (texture.height * scale - size) / 2);
        raw.texture = texture; raw.raycastTarget = false;
    }

    public void Poll()
    {
        var mouse = Mouse.current; if (mouse is null) return;
        // Uses the smaller screen-to-reference ratio, as the canvas scaler's Expand mode does. At
        // 1920×1080 that is min(1.6, 1.5) = 1.5.
        float scale = Mathf.Min(Screen.width / RefSize.x, Screen.height / RefSize.y); if (scale <= 0) return;
        var p = mouse.position.ReadValue();
        // Measures from the screen centre, flips y, and shifts by half the panel size, so the
        // screen centre maps to (width/2, height/2).
        var uiPoint = new Vector2((p.x - Screen.width * .5f) / scale + width * .5f, (Screen.height * .5f - p.y) / scale + height * .5f);
        // Stops after the first click, so at most one action fires per press and earlier entries
        // win where rectangles overlap.
        foreach (var hit in hits) { bool on = hit.Bounds.Contains(uiPoint); hit.Surface.color = on ? hit.Hot : hit.Normal; if (on && mouse.leftButton.wasPressedThisFrame) { hit.Click(); return; } }
    }

    public void Dispose()
    {
        // Deactivates first, because Destroy only takes effect later in the frame.
        if (canvas) { canvas.SetActive(false); UnityEngine.Object.Destroy(canvas); }
        foreach (var image in images.Values) if (image) UnityEngine.Object.Destroy(image);
        if (font) UnityEngine.Object.Destroy(font);
    }
}
