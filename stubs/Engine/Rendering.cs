// Stand-in for UnityEngine's rendering-side types (Camera, Canvas, Texture2D, Sprite): data holders, nothing is drawn.
using System;
using StandIn;

namespace UnityEngine;

public class Camera : Behaviour
{
    /// <summary>The first enabled Camera on an active object, depth-first through the scene roots, or null.</summary>
    public static Camera main
    {
        // Unity returns the first enabled camera tagged MainCamera, but no tag is checked here.
        get
        {
            foreach (var root in Engine.roots)
                foreach (var go in Engine.ActiveObjects(root.gameObject))
                    if (go.GetComponent<Camera>() is Camera cam && cam.enabled) return cam;
            return null;
        }
    }
}

public class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
    public Camera worldCamera { get; set; }
    public int sortingOrder { get; set; }

    internal override bool RequiresRectTransform => true;
}

public class Texture2D : Object
{
    internal Color[] pixels;

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width;
        this.height = height;
    }

    public int width { get; }
    public int height { get; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; }

    public void SetPixels(Color[] colors)
    {
        if (colors is null || colors.Length != width * height)
            throw new ArgumentException($"SetPixels needs {width * height} pixels for a {width}x{height} texture.");
        pixels = (Color[])colors.Clone();
    }

    /// <summary>
    /// This uploads nothing, while Unity's Apply sends the pixel changes to the GPU.
    /// </summary>
    public void Apply(bool updateMipmaps = true) { }
}

public class Sprite : Object
{
    private Sprite() { }

    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Vector4 border { get; private set; }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
        new() { texture = texture, rect = rect };

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
        new() { texture = texture, rect = rect, border = border };
}
