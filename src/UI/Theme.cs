using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ShopUI.Client.UI;

/// <summary>
/// A named palette. Role colors come from rotating the reference violet in HSV, or from fixed
/// colors where a theme sets overrides.
/// </summary>
internal sealed class Theme
{
    internal readonly string Id;
    internal readonly string Label;
    private readonly float _hueShift;   // normalized 0..1
    private readonly float _satScale;
    private readonly float _valScale;
    private readonly bool _identity;

    // Per-role overrides for a palette that a hue shift cannot reproduce.
    // Null = derive from the reference color.
    private readonly Color? _accentOverride;
    private readonly Color? _cardOverride;
    private readonly Color? _buttonOverride;

    private Theme(string id, string label, float hueShiftDegrees, float satScale, float valScale,
        Color? accent = null, Color? card = null, Color? button = null)
    {
        Id = id;
        Label = label;
        _hueShift = hueShiftDegrees / 360f;
        _satScale = satScale;
        _valScale = valScale;
        // Exact float comparison. Only a theme with no shift and both scales at 1 skips the HSV
        // round trip in Map.
        _identity = hueShiftDegrees == 0f && satScale == 1f && valScale == 1f;
        _accentOverride = accent;
        _cardOverride = card;
        _buttonOverride = button;
    }

    internal static int CurrentIndex { get; private set; }
    internal static Theme Current => All[CurrentIndex];

    internal static void SelectById(string id)
    {
        for (var i = 0; i < All.Length; i++)
        {
            if (!string.Equals(All[i].Id, id, System.StringComparison.OrdinalIgnoreCase)) continue;
            CurrentIndex = i;
            return;
        }

        // An unknown or null id falls back to the first theme instead of keeping the current one.
        CurrentIndex = 0;
    }

    internal static Theme Cycle()
    {
        // Wraps to the first theme after the last, so All must not be empty.
        CurrentIndex = (CurrentIndex + 1) % All.Length;
        return Current;
    }

    // #D17AFF - the violet accent used all over the modern shop
    private static readonly Color NeonRef = new(0.82f, 0.48f, 1f, 1f);

    // Role colors derive from the CTA base so a theme re-tints the whole shop.
    internal Color Neon => _accentOverride ?? Map(NeonRef);

    internal Color Map(Color reference)
    {
        if (_identity) return reference;
        Color.RGBToHSV(reference, out var h, out var s, out var v);
        // Hue is 0..1, so the shift wraps. The violet sits near 0.776, ember adds 105/360 ≈ 0.292
        // to give 1.068, and the floor brings that to 0.068. Negative shifts wrap the same way.
        h += _hueShift;
        h -= Mathf.Floor(h);
        var c = Color.HSVToRGB(h, Mathf.Clamp01(s * _satScale), Mathf.Clamp01(v * _valScale));
        // HSVToRGB returns an opaque color, so the reference alpha is put back.
        c.a = reference.a;
        return c;
    }

    // For text: keep the hue but nearly drop the saturation and keep it bright,
    // so deeply saturated colors stay readable.
    internal Color MapText(Color reference)
    {
        // Uses no theme fields, so text tint is the same under every theme.
        Color.RGBToHSV(reference, out var h, out var s, out var v);
        s = Mathf.Min(s, 0.12f);
        v = Mathf.Clamp(v, 0.82f, 1f);
        var c = Color.HSVToRGB(h, s, v);
        c.a = reference.a;
        return c;
    }

    /// <summary>
    /// An override replaces the result outright and ignores the reference.
    /// </summary>
    internal Color MapCard(Color reference) => _cardOverride ?? Map(reference);

    internal Color MapButton(Color reference) => _buttonOverride ?? Map(reference);

    // the selected tab/pill color, or a given fallback when a theme has no override
    internal Color AccentOver(Color reference) => _accentOverride ?? reference;

    // (Id, label, hue shift ON TOP of the reference violet, saturation scale, value scale)
    internal static readonly Theme[] All =
    [
        new("violet",   "Фиолет",      0f,    1f,    1f),
        new("ice",      "Лёд",         -55f,  1f,    1.06f),
        new("acid",     "Кислота",     -135f, 1.15f, 1f),
        new("ember",    "Огонь",       105f,  1.10f, 1.05f),
        new("graphite", "Графит",      0f,    0.1f,  1f),
        new("darkred",  "Красный",     76f,   1.55f, 0.72f),
        // The vanilla premade skin. Hue-mapping the violet CTA cannot produce it,
        // so its accent, card and button colors are fixed.
        new("vanilla", "Ваниль", 0f, 0.15f, 0.35f,
            accent: new Color(0.85f, 0.09f, 0.11f, 1f),      // lifted red (tab fill and current pill)
            card:   new Color(0.03f, 0.03f, 0.03f, 0.96f),   // near-black page/card surface
            button: new Color(0.24f, 0.24f, 0.26f, 1f)),     // gray button
    ];
}

// Remembers a "color provider" per graphic so a theme switch can
// re-tint already-shown graphics too.
internal static class ThemeBinder
{
    /// <summary>
    /// The provider is re-run on every Apply, so it decides the color at call time.
    /// </summary>
    private static readonly List<(Graphic Graphic, System.Func<Color> ColorOf)> _items = new();

    internal static void Bind(Graphic graphic, System.Func<Color> colorOf)
    {
        if (graphic == null) return;
        // Rebinding replaces the earlier provider, so a graphic is never tinted twice in one
        // Apply.
        for (var i = _items.Count - 1; i >= 0; i--)
            if (_items[i].Graphic == graphic) _items.RemoveAt(i);
        graphic.color = colorOf();
        _items.Add((graphic, colorOf));
    }

    internal static void Apply()
    {
        // Runs backwards so RemoveAt does not skip the next entry. Unity reports destroyed
        // graphics as null, and those get dropped.
        for (var i = _items.Count - 1; i >= 0; i--)
        {
            var (graphic, colorOf) = _items[i];
            if (graphic == null) { _items.RemoveAt(i); continue; }
            graphic.color = colorOf();
        }
    }
}

internal static class ThemeButtons
{
    // A swatch entry for the Settings skin gallery.
    internal static ButtonRef Build(UnityEngine.GameObject parent, Theme theme, bool current, int width = 240)
    {
        var button = UiHelpers.Button(parent, "Skin_" + theme.Id, theme.Label, width, 30);
        if (current) UiHelpers.ThemedSelected(button);
        else UiHelpers.ThemedButton(button);

        var swatchObj = Widgets.CreateUIObject("Swatch", button.GameObject);
        var swatch = swatchObj.AddComponent<Image>();
        swatch.raycastTarget = false;
        UiSkin.ApplySmall(swatch);
        // Shows the accent of this entry's own theme, not the current one.
        ThemeBinder.Bind(swatch, () => theme.Neon);
        var swatchRect = swatchObj.GetComponent<RectTransform>();
        swatchRect.anchorMin = new Vector2(0, 0.5f);
        swatchRect.anchorMax = new Vector2(0, 0.5f);
        swatchRect.pivot = new Vector2(0, 0.5f);
        swatchRect.sizeDelta = new Vector2(14, 18);
        swatchRect.anchoredPosition = new Vector2(8, 0);

        // give the label back the left space the swatch took
        var label = button.GameObject.GetComponentInChildren<TextMeshProUGUI>();
        if (label != null)
        {
            var labelRect = label.rectTransform;
            labelRect.anchorMin = new Vector2(0, 0);
            labelRect.anchorMax = new Vector2(1, 1);
            // 28 = swatch offset 8 + swatch width 14 + a 6 gap.
            labelRect.offsetMin = new Vector2(28, 0);
            labelRect.offsetMax = Vector2.zero;
        }

        return button;
    }
}
