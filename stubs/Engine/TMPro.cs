// Stand-in for TextMeshPro (TMP_Text, TextMeshProUGUI, TMP_InputField, fonts and enums): text and edit state only, no glyphs or rendering.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro;

[System.Flags]
public enum FontStyles
{
    Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16,
    SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512,
}

/// <summary>
/// A horizontal part (low byte; 0 = center) OR-ed with a vertical part (high byte; 0 = middle),
/// so Left | Midline == MidlineLeft and plain Left means middle-left.
/// </summary>
public enum TextAlignmentOptions
{
    Center = 0, Left = 0x1, Right = 0x2,
    Top = 0x100, TopLeft = Top | Left, TopRight = Top | Right,
    Bottom = 0x200, BottomLeft = Bottom | Left, BottomRight = Bottom | Right,
    Baseline = 0x400, BaselineLeft = Baseline | Left, BaselineRight = Baseline | Right,
    Midline = 0x800, MidlineLeft = Midline | Left, MidlineRight = Midline | Right,
    Capline = 0x1000, CaplineLeft = Capline | Left, CaplineRight = Capline | Right,
}

public class TMP_FontAsset : Object { }

public static class TMP_Settings
{
    public static TMP_FontAsset defaultFontAsset { get; } = new() { name = "LiberationSans SDF" };
}

public abstract class TMP_Text : MaskableGraphic
{
    public string text { get; set; } = "";
    public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;
    public float fontSize { get; set; } = 36f;
    public FontStyles fontStyle { get; set; }
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    public bool enableWordWrapping { get; set; } = true;
    public Color32 outlineColor { get; private set; } = new(0, 0, 0, 255);
    public float outlineWidth { get; private set; }

    public void SetOutlineColor(Color32 color) => outlineColor = color;
    public void SetOutlineThickness(float thickness) => outlineWidth = thickness;
}

public class TextMeshProUGUI : TMP_Text { }

/// <summary>
/// Focus follows the EventSystem selection: selecting the field focuses it, deselecting it (or
/// DeactivateInputField) ends the edit and fires onEndEdit. Characters arrive through
/// StandIn.Engine.TypeChar.
/// </summary>
public class TMP_InputField : Selectable
{
    public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

    private string _text = "";
    internal bool allSelected;

    public TMP_Text textComponent { get; set; }
    public Graphic placeholder { get; set; }
    public RectTransform textViewport { get; set; }
    public LineType lineType { get; set; }
    public bool isFocused { get; private set; }
    public bool onFocusSelectAll { get; set; } = true;
    public int caretWidth { get; set; } = 1;
    public float caretBlinkRate { get; set; } = 0.85f;
    public bool customCaretColor { get; set; }
    public Color caretColor { get; set; } = new(50f / 255f, 50f / 255f, 50f / 255f);
    public Color selectionColor { get; set; } = new(168f / 255f, 206f / 255f, 1f, 192f / 255f);

    public UnityEvent<string> onValueChanged { get; } = new();
    public UnityEvent<string> onEndEdit { get; } = new();
    public UnityEvent<string> onSelect { get; } = new();

    /// <summary>A different value is stored, shown in textComponent and fires onValueChanged.</summary>
    public string text
    {
        get => _text;
        set { if (Store(value)) onValueChanged.Invoke(_text); }
    }

    public void SetTextWithoutNotify(string value) => Store(value);

    public void SelectAll() => allSelected = true;

    /// <summary>Selects the field in the EventSystem (which focuses it), or just focuses it when it is already selected.</summary>
    public void ActivateInputField()
    {
        if (isFocused) return;
        var es = EventSystem.current;
        if (es is not null && es.currentSelectedGameObject != gameObject) es.SetSelectedGameObject(gameObject);
        else Focus();
    }

    /// <summary>Ends the edit: focus is lost and onEndEdit fires. The object stays selected.</summary>
    public void DeactivateInputField()
    {
        if (!isFocused) return;
        isFocused = false;
        allSelected = false;
        onEndEdit.Invoke(_text);
    }

    // Called by EventSystem.SetSelectedGameObject when this field's object becomes selected.
    internal void OnSelected()
    {
        Focus();
        onSelect.Invoke(_text);
    }

    private void Focus()
    {
        isFocused = true;
        if (onFocusSelectAll) allSelected = true;
    }

    private bool Store(string value)
    {
        value ??= "";
        if (value == _text) return false;
        _text = value;
        if (textComponent) textComponent.text = value;
        if (placeholder) placeholder.enabled = value.Length == 0;
        return true;
    }
}
