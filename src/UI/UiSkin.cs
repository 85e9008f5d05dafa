/*
 * Builds the UI's sprites in code (rounded alpha masks, a shaded header gradient and per-size
 * outline strokes) and assigns them to Image components. Mask and gradient sprites are built on
 * first property read and kept in static fields. Strokes are cached in a dictionary keyed by pixel
 * size. Every shape is rasterized through one signed-distance function, and each pixel's alpha
 * comes from its distance, which gives an edge that fades over about one pixel. Header, stroke and
 * accent colors are passed to ThemeBinder.Bind as closures that read Theme.Current when they are
 * evaluated.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ShopUI.Client.UI
{
    /// <summary>
    /// Visual identity: rounded mask sprites for cards and strips, a metallic
    /// header gradient, and a neon stroke and accent lines tinted by the theme.
    /// </summary>
    internal static class UiSkin
    {
        /// <summary>
        /// Reference color; Neon maps it through the current theme on every read, so the result is
        /// never cached here.
        /// </summary>
        private static readonly Color NeonRef = new Color(0.82f, 0.48f, 1f, 1f);
        internal static Color Neon => Theme.Current.Map(NeonRef);

        internal static readonly Color HeaderRef = new Color(0.37f, 0.15f, 0.7f, 1f);

        /// <summary>
        /// Corner radius in texture pixels, also used as the nine-slice border so that sliced
        /// corners keep their curve.
        /// </summary>
        internal const float CORNER = 16f;

        private static Sprite _maskLarge;
        private static Sprite _maskSmall;
        private static Sprite _maskTopLarge;
        private static Sprite _maskBottomLarge;

        /// <summary>
        /// Each mask is built once on first read. The top and bottom radii are independent, so
        /// MaskTopLarge has square lower corners and MaskBottomLarge has square upper corners.
        /// </summary>
        public static Sprite MaskLarge => _maskLarge ?? (_maskLarge = BuildMask(96, CORNER, CORNER));
        public static Sprite MaskSmall => _maskSmall ?? (_maskSmall = BuildMask(32, 7f, 7f));
        public static Sprite MaskTopLarge => _maskTopLarge ?? (_maskTopLarge = BuildMask(96, CORNER, 0f));
        public static Sprite MaskBottomLarge => _maskBottomLarge ?? (_maskBottomLarge = BuildMask(96, 0f, CORNER));

        /// <summary>Shared large rounded mask sprite, so a card has the same
        /// silhouette as the window body.</summary>
        public static void ApplyLarge(Image img)
        {
            if (img == null) return;
            img.sprite = MaskLarge;
            // Sliced keeps the corner borders fixed while the center stretches. This works only
            // because CreateTextureSprite sets a border whenever the larger radius is above zero.
            img.type = Image.Type.Sliced;
        }
        public static void ApplySmall(Image img)
        {
            if (img == null) return;
            img.sprite = MaskSmall;
            img.type = Image.Type.Sliced;
        }

        public static void ApplyHeader(Image img)
        {
            if (img == null) return;
            img.sprite = HeaderGradient;
            img.type = Image.Type.Sliced;
            ThemeBinder.Bind(img, () => Theme.Current.Map(HeaderRef));
        }

        /// <summary>Glow strip hugging the window's bottom — same mask, so it fuses.</summary>
        public static void ApplyBottomStrip(Image img)
        {
            if (img == null) return;
            img.sprite = MaskBottomLarge;
            img.type = Image.Type.Sliced;
        }

        /// <summary>Metallic gradient, NINE-SLICED (only corners keep the
        /// rounded radius; the middle stretches flat).</summary>
        private static Sprite _headerGradient;
        /// <summary>
        /// Rounded only where py is at least zero (upper half); the lower corners are square
        /// because rBot is 0.
        /// </summary>
        public static Sprite HeaderGradient => _headerGradient ??= BuildGradient(96, CORNER);

        /// <summary>Stroke sprite outlining the whole window, tinted with the
        /// neon accent.</summary>
        public static void ApplyWindowStroke(Image img, int width, int height)
        {
            if (img == null) return;
            // Packs width into the upper 32 bits and height into the lower 32 bits, so 800x600 and
            // 600x800 get different keys. The uint cast stops a negative height from
            // sign-extending into the width bits.
            long key = ((long)width << 32) | (uint)height;
            if (!_strokes.TryGetValue(key, out var sprite))
            {
                sprite = BuildStroke(width, height);
                _strokes[key] = sprite;
            }
            img.sprite = sprite;
            // Simple, because the stroke texture is built at the requested size with no slice
            // border.
            img.type = Image.Type.Simple;
            // Keeps the outline from intercepting pointer raycasts meant for controls beneath it.
            img.raycastTarget = false;
            ThemeBinder.Bind(img, () =>
            {
                var n = Neon;
                // Alpha is fixed at 0.65 whatever alpha the theme maps to.
                return new Color(n.r, n.g, n.b, 0.65f);
            });
        }

        /// <summary>Neon accent hairline.</summary>
        public static void AddAccentLine(Transform parent, Transform after,
            float x0, float y0, float x1, float y1, float alpha = 0.9f)
        {
            var go = new GameObject("NeonAccent");
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.raycastTarget = false;
            ThemeBinder.Bind(img, () =>
            {
                var n = Neon;
                return new Color(n.r, n.g, n.b, alpha);
            });
            // Adding an Image to the new GameObject gives it a RectTransform. With zero offsets,
            // the line's size comes only from the anchor fractions of the parent.
            var r = go.GetComponent<RectTransform>();
            r.anchorMin = new Vector2(x0, y0);
            r.anchorMax = new Vector2(x1, y1);
            r.offsetMin = Vector2.zero;
            r.offsetMax = Vector2.zero;
            // Places the line directly after `after` so it draws on top of it. Without `after`, it
            // stays last among its siblings, as SetParent left it.
            if (after != null) go.transform.SetSiblingIndex(after.GetSiblingIndex() + 1);
        }

        // ---------- geometry ----------
        private static Sprite BuildMask(int size, float rTop, float rBot)
        {
            float h = size * 0.5f;
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Distances are measured from pixel centers relative to the texture center;
                    // for example, with size 96, h is 48 and x = 0 gives px = -47.5.
                    float px = x + 0.5f - h, py = y + 0.5f - h;
                    float d = RoundedSdf(px, py, h, h, rTop, rBot);
                    // d ≤ -0.5 gives full alpha and d ≥ 0.5 gives none, so the edge fades over one
                    // pixel.
                    float a = Mathf.Clamp01(0.5f - d);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            return CreateTextureSprite(size, size, pixels, Mathf.Max(rTop, rBot));
        }

        private static Sprite BuildGradient(int size, float radius)
        {
            float h = size * 0.5f;
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                // t runs from about 0.0052 at row 0 to about 0.995 at the last row, so brightness
                // falls from about 0.997 to about 0.49.
                float t = (y + 0.5f) / size;
                float bright = Mathf.Lerp(1.00f, 0.49f, t);
                float alpha = Mathf.Lerp(0.97f, 0.96f, t);
                for (int x = 0; x < size; x++)
                {
                    float px = x + 0.5f - h, py = y + 0.5f - h;
                    float d = RoundedSdf(px, py, h, h, radius, 0f);
                    float a = Mathf.Clamp01(0.5f - d);
                    pixels[y * size + x] = new Color(bright, bright, bright, alpha * a);
                }
            }
            return CreateTextureSprite(size, size, pixels, radius);
        }

        /// <summary>
        /// The cache is never cleared, so each distinct width and height pair keeps its own
        /// texture.
        /// </summary>
        private static readonly Dictionary<long, Sprite> _strokes = new Dictionary<long, Sprite>();

        private const float STROKE_THICKNESS = 4f;
        private static Sprite BuildStroke(int width, int height)
        {
            float hw = width * 0.5f, hh = height * 0.5f;
            var pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    float px = x + 0.5f - hw, py = y + 0.5f - hh;
                    float d = RoundedSdf(px, py, hw, hh, CORNER, CORNER);   // outer edge
                    float ring = Mathf.Clamp01(0.5f - d);
                    // Example: d = -2 gives t = 0.5, smoothstep keeps 0.5, and the intensity is
                    // 0.5. The stroke is brightest at the outer edge and reaches zero 4 pixels
                    // inside.
                    float t = Mathf.Clamp01(-d / STROKE_THICKNESS);          // 0 edge ↔ 1 interior
                    t = t * t * (3f - 2f * t);                               // smoothstep
                    float intensity = ring * (1f - t);
                    pixels[y * width + x] = new Color(1f, 1f, 1f, intensity);
                }
            // border 0: the stroke is drawn unsliced at the panel's own size.
            return CreateTextureSprite(width, height, pixels, 0f);
        }

        private static Sprite CreateTextureSprite(int width, int height, Color[] pixels, float border)
        {
            // RGBA32 with no mipmaps, because the sprites are drawn at UI scale.
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
            tex.SetPixels(pixels);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // Uploads the SetPixels data; without this call the texture would not show the new
            // pixels.
            tex.Apply(false);
            var rect = new Rect(0, 0, width, height);
            var pivot = new Vector2(0.5f, 0.5f);
            // The border is equal on all four sides, with 100 pixels per unit and a FullRect mesh,
            // which nine-slicing needs.
            if (border > 0f)
                return Sprite.Create(tex, rect, pivot, 100f, 0, SpriteMeshType.FullRect,
                    new Vector4(border, border, border, border));
            return Sprite.Create(tex, rect, pivot);
        }

        /// <summary>
        /// Signed distance to a rounded rectangle: negative inside, positive outside, with the
        /// radius chosen by half. Example: with half sizes of 48 and r = 16, point (47.5, 47.5)
        /// gives qx = qy = 15.5 and d ≈ 5.92, so the corner pixel is transparent. Point (0, 0)
        /// gives d = -48.
        /// </summary>
        private static float RoundedSdf(float px, float py, float halfX, float halfY, float rTop, float rBot)
        {
            float r = py >= 0 ? rTop : rBot;
            float qx = Mathf.Abs(px) - (halfX - r);
            float qy = Mathf.Abs(py) - (halfY - r);
            float ox = Mathf.Max(qx, 0f), oy = Mathf.Max(qy, 0f);
            float outside = Mathf.Sqrt(ox * ox + oy * oy);
            float inside = Mathf.Min(Mathf.Max(qx, qy), 0f);
            return outside + inside - r;
        }
    }
}
