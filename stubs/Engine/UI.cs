// Stand-in for UnityEngine.UI (Graphic, Image, Selectable, Button, Toggle, layout, scroll and mask components): component state only, no drawing or layout.
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public abstract class Graphic : UIBehaviour
{
    public Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => transform as RectTransform;
}

public abstract class MaskableGraphic : Graphic { }

public class Image : MaskableGraphic
{
    public enum Type { Simple, Sliced, Tiled, Filled }

    public Sprite sprite { get; set; }
    public Type type { get; set; }
}

public struct ColorBlock
{
    public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
    public float colorMultiplier, fadeDuration;
}

public class Selectable : UIBehaviour
{
    public enum Transition { None, ColorTint, SpriteSwap, Animation }

    public Transition transition { get; set; } = Transition.ColorTint;
    // Unity's default tint block.
    public ColorBlock colors { get; set; } = new()
    {
        normalColor = Color.white,
        highlightedColor = new(0.96f, 0.96f, 0.96f),
        pressedColor = new(0.78f, 0.78f, 0.78f),
        selectedColor = new(0.96f, 0.96f, 0.96f),
        disabledColor = new(0.78f, 0.78f, 0.78f, 0.5f),
        colorMultiplier = 1f,
        fadeDuration = 0.1f,
    };
    public bool interactable { get; set; } = true;
    public Graphic targetGraphic { get; set; }
}

public class Button : Selectable { }

public class Toggle : Selectable
{
    public Graphic graphic { get; set; }
    /// <summary>
    /// isOn has no public setter in this stub, so SetIsOnWithoutNotify is the only way to change it
    /// and no value-changed callback ever fires; Unity's Toggle has a public isOn setter that also
    /// raises onValueChanged.
    /// </summary>
    public bool isOn { get; private set; }

    public void SetIsOnWithoutNotify(bool value) => isOn = value;
}

public class LayoutElement : UIBehaviour
{
    public bool ignoreLayout { get; set; }
    public float minWidth { get; set; } = -1f;
    public float minHeight { get; set; } = -1f;
    public float preferredWidth { get; set; } = -1f;
    public float preferredHeight { get; set; } = -1f;
    public float flexibleWidth { get; set; } = -1f;
    public float flexibleHeight { get; set; } = -1f;
}

public class RectOffset
{
    public RectOffset() { }
    public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

    public int left { get; set; }
    public int right { get; set; }
    public int top { get; set; }
    public int bottom { get; set; }
}

public abstract class LayoutGroup : UIBehaviour
{
    public RectOffset padding { get; set; } = new();
}

public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
{
    public float spacing { get; set; }
    public bool childForceExpandWidth { get; set; } = true;
    public bool childForceExpandHeight { get; set; } = true;
    public bool childControlWidth { get; set; } = true;
    public bool childControlHeight { get; set; } = true;
}

public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

public class ContentSizeFitter : UIBehaviour
{
    public enum FitMode { Unconstrained, MinSize, PreferredSize }

    /// <summary>
    /// Only the vertical fit is kept here, whereas Unity's ContentSizeFitter also has a
    /// horizontalFit setting.
    /// </summary>
    public FitMode verticalFit { get; set; }
}

public class ScrollRect : UIBehaviour
{
    public enum MovementType { Unrestricted, Elastic, Clamped }

    public RectTransform content { get; set; }
    public RectTransform viewport { get; set; }
    public Scrollbar verticalScrollbar { get; set; }
    public bool horizontal { get; set; } = true;
    public bool vertical { get; set; } = true;
    public float scrollSensitivity { get; set; } = 1f;
    public MovementType movementType { get; set; } = MovementType.Elastic;
    /// <summary>Plain value (1 = top); nothing moves the content.</summary>
    public float verticalNormalizedPosition { get; set; } = 1f;
}

public class Scrollbar : Selectable
{
    public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

    public Direction direction { get; set; }
    public RectTransform handleRect { get; set; }
    public float value { get; set; }
    public float size { get; set; } = 0.2f;
}

public class RectMask2D : UIBehaviour { }

public class GraphicRaycaster : UIBehaviour { }
