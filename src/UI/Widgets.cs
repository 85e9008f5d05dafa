/*
 * Builds the uGUI elements for the client's screens and wraps them in small reference classes,
 * LabelRef, ButtonRef, InputFieldRef and ToggleRef, that hold the parts a caller later changes.
 * Widgets creates each element as a GameObject with a RectTransform and gives it background,
 * layout and text components in a fixed child shape. Button and toggle clicks are registered with
 * ClickService instead of relying on the Button's own events. Each scroll view is recorded in a
 * static list, which TickScrollViews prunes and searches each frame to apply mouse-wheel
 * scrolling.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ShopUI.Client.UI
{
    /// <summary>
    /// Pairs a label's GameObject with its text component so callers can change the text later.
    /// </summary>
    internal class LabelRef
    {
        public GameObject GameObject;
        public TMP_Text TextMesh;
    }

    internal class ButtonRef
    {
        public GameObject GameObject;
        /// <summary>
        /// CreateButton sets this to the same object as GameObject.
        /// </summary>
        public GameObject LayoutGameObject;
        public Button Button;
        public TMP_Text Label;

        /// <summary>
        /// Each assignment registers with ClickService again, and the registered callback reads
        /// _onClick when the click happens, so the latest value is what runs.
        /// </summary>
        public System.Action OnClick
        {
            get => _onClick;
            set { _onClick = value; Register(); }
        }

        private System.Action _onClick;

        private void Register()
        {
            // If OnClick is set before GameObject, for example earlier in an object initializer,
            // nothing is registered and clicks do nothing.
            if (GameObject == null) return;
            ClickService.Register(
                GameObject.GetComponent<RectTransform>(),
                GameObject.GetComponent<Graphic>(),
                GameObject.name,
                () => _onClick?.Invoke());
        }
    }

    internal class InputFieldRef
    {
        public GameObject GameObject;
        public GameObject Visual;
        public TMP_InputField Component;
        public string Text
        {
            // Reads as an empty string and ignores writes while no input component is attached.
            get => Component != null ? Component.text : string.Empty;
            set { if (Component != null) Component.text = value; }
        }
    }

    /// <summary>
    /// IsOn is kept here apart from Toggle.isOn; the two are synced only through
    /// SetToggleValueWithoutEvent.
    /// </summary>
    internal class ToggleRef
    {
        public GameObject GameObject;
        public Toggle Toggle;
        public TMP_Text Text;
        public Image Checkmark;
        public bool IsOn { get; private set; }
        public System.Action<bool> OnValueChanged { get; set; }

        public void SetToggleValueWithoutEvent(bool value)
        {
            IsOn = value;
            if (Toggle != null) Toggle.SetIsOnWithoutNotify(value);
            // Turning the checkmark image on or off is what shows the state.
            if (Checkmark != null) Checkmark.enabled = value;
        }

        public void ToggleValue(bool value)
        {
            SetToggleValueWithoutEvent(value);
            // Fires after the new state is applied, so handlers read the updated IsOn.
            OnValueChanged?.Invoke(value);
        }
    }

    /// <summary>
    /// The UI factory every screen builds from: a canvas, panels, layout groups, labels, buttons,
    /// input fields, scroll views and toggles, with the child names UiHelpers looks up (Viewport,
    /// Scrollbar, Background, Checkmark, Label). Buttons and toggles take their clicks through
    /// ClickService; scroll views take the mouse wheel from TickScrollViews.
    /// </summary>
    internal static class Widgets
    {
        // One wheel notch moves a view a tenth of its scroll range.
        private const float WheelStep = 0.1f;
        /// <summary>
        /// Only scroll views built by CreateScrollView get wheel scrolling from TickScrollViews.
        /// </summary>
        private static readonly List<ScrollRect> _scrollViews = new();
        private static TMP_FontAsset _font;

        /// <summary>
        /// If TMP has no default font, the field stays null and the setting is read again on every
        /// access.
        /// </summary>
        public static TMP_FontAsset Font => _font ??= TMP_Settings.defaultFontAsset;

        public static GameObject CreateCanvas(string name)
        {
            var go = new GameObject(name) { layer = 5 };
            UnityEngine.Object.DontDestroyOnLoad(go);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Above the game's own HUD canvases.
            canvas.sortingOrder = 1000;
            // The raycaster lets EventSystem raycasts, including the one in TickScrollViews, hit
            // this canvas's graphics.
            go.AddComponent<GraphicRaycaster>();
            return go;
        }

        public static GameObject CreateUIObject(string name, GameObject parent, Vector2 size = default)
        {
            var go = new GameObject(name) { layer = 5 };
            // The RectTransform is added before parenting; size defaults to zero, so a layout
            // group or Stretch usually gives the real size.
            var rect = go.AddComponent<RectTransform>();
            if (parent != null) go.transform.SetParent(parent.transform, false);
            rect.sizeDelta = size;
            return go;
        }

        /// <summary>
        /// Sets all five rect values together, so the pivot and anchors behind a given position are
        /// explicit.
        /// </summary>
        public static void Place(RectTransform rect, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 size, Vector2 position)
        {
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = pivot;
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
        }

        // Fills the parent rect.
        public static void Stretch(GameObject go)
        {
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        // A panel with a background and a stretched "Content" child that lays out its children
        // top to bottom; opacity scales the background's alpha.
        public static GameObject CreatePanel(GameObject parent, string name, out GameObject content, Color? background = null, float opacity = 1f)
        {
            var panel = CreateUIObject(name, parent);
            Color color = background ?? new Color(0.07f, 0.07f, 0.09f, 0.98f);
            // For example, the default alpha 0.98 with opacity 0.5 becomes 0.49.
            color.a *= opacity;
            panel.AddComponent<Image>().color = color;
            content = CreateUIObject("Content", panel);
            Stretch(content);
            // Content controls and expands its children in both directions with no spacing or
            // padding.
            SetGroup(content.AddComponent<VerticalLayoutGroup>(), true, true, true, true, 0, Vector4.zero);
            return panel;
        }

        // padding is (left, right, top, bottom).
        public static GameObject CreateVerticalGroup(GameObject parent, string name, bool childForceExpandWidth = false,
            bool childForceExpandHeight = false, bool childControlWidth = true, bool childControlHeight = true,
            int spacing = 0, Vector4 padding = default, Color background = default)
        {
            var go = CreateUIObject(name, parent);
            // The default background is fully transparent, so the group shows nothing unless a
            // color is passed.
            go.AddComponent<Image>().color = background;
            SetGroup(go.AddComponent<VerticalLayoutGroup>(), childForceExpandWidth, childForceExpandHeight,
                childControlWidth, childControlHeight, spacing, padding);
            return go;
        }

        public static GameObject CreateHorizontalGroup(GameObject parent, string name, bool childForceExpandWidth = false,
            bool childForceExpandHeight = false, bool childControlWidth = true, bool childControlHeight = true,
            int spacing = 0, Vector4 padding = default, Color background = default)
        {
            var go = CreateUIObject(name, parent);
            go.AddComponent<Image>().color = background;
            SetGroup(go.AddComponent<HorizontalLayoutGroup>(), childForceExpandWidth, childForceExpandHeight,
                childControlWidth, childControlHeight, spacing, padding);
            return go;
        }

        private static void SetGroup(HorizontalOrVerticalLayoutGroup group, bool forceWidth, bool forceHeight,
            bool controlWidth, bool controlHeight, int spacing, Vector4 padding)
        {
            group.childForceExpandWidth = forceWidth;
            group.childForceExpandHeight = forceHeight;
            group.childControlWidth = controlWidth;
            group.childControlHeight = controlHeight;
            group.spacing = spacing;
            // Padding values are truncated to integers; for example a left padding of 4.7 becomes
            // 4.
            group.padding = new RectOffset((int)padding.x, (int)padding.y, (int)padding.z, (int)padding.w);
        }

        // Only the values given are set; the others keep what the element had.
        public static void SetLayoutElement(GameObject go, float? preferredWidth = null, float? minWidth = null,
            float? flexibleWidth = null, float? preferredHeight = null, float? minHeight = null, float? flexibleHeight = null)
        {
            var element = go.GetComponent<LayoutElement>();
            // An existing LayoutElement is reused, so repeated calls can set different values on
            // it.
            if (element == null) element = go.AddComponent<LayoutElement>();
            if (preferredWidth.HasValue) element.preferredWidth = preferredWidth.Value;
            if (minWidth.HasValue) element.minWidth = minWidth.Value;
            if (flexibleWidth.HasValue) element.flexibleWidth = flexibleWidth.Value;
            if (preferredHeight.HasValue) element.preferredHeight = preferredHeight.Value;
            if (minHeight.HasValue) element.minHeight = minHeight.Value;
            if (flexibleHeight.HasValue) element.flexibleHeight = flexibleHeight.Value;
        }

        public static LabelRef CreateLabel(GameObject parent, string name, string text,
            TextAlignmentOptions alignment = TextAlignmentOptions.Left, Color? color = null, float fontSize = 14f, float height = 28f)
        {
            // Only the height is set here; width comes from the parent layout or from Stretch.
            var go = CreateUIObject(name, parent, new Vector2(0f, height));
            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.font = Font;
            tmp.text = text ?? string.Empty;
            tmp.fontSize = fontSize;
            tmp.alignment = alignment;
            tmp.color = color ?? Color.white;
            tmp.enableWordWrapping = false;
            // Labels do not take raycasts, so a click on a button's text reaches the button's
            // Image.
            tmp.raycastTarget = false;
            return new LabelRef { GameObject = go, TextMesh = tmp };
        }

        /// <summary>
        /// No click action is wired here; the button does nothing until the caller sets OnClick on
        /// the returned ButtonRef.
        /// </summary>
        public static ButtonRef CreateButton(GameObject parent, string name, string text, Color? color = null)
        {
            var go = CreateUIObject(name, parent);
            var image = go.AddComponent<Image>();
            image.color = color ?? new Color(0.25f, 0.25f, 0.3f, 1f);
            var button = go.AddComponent<Button>();
            // The Image is the target graphic for the Button's color tint states.
            button.targetGraphic = image;
            var label = CreateLabel(go, "Label", text, TextAlignmentOptions.Center);
            Stretch(label.GameObject);
            return new ButtonRef { GameObject = go, LayoutGameObject = go, Button = button, Label = label.TextMesh };
        }

        public static InputFieldRef CreateInputField(GameObject parent, string name, string placeholder, int height = 28)
        {
            var go = CreateUIObject(name, parent, new Vector2(0f, height));
            var image = go.AddComponent<Image>();
            image.color = new Color(0.12f, 0.12f, 0.15f, 1f);
            var field = go.AddComponent<TMP_InputField>();
            field.targetGraphic = image;
            field.lineType = TMP_InputField.LineType.SingleLine;

            var area = CreateUIObject("Text Area", go);
            Stretch(area);
            // RectMask2D clips the typed text and the placeholder to the text area.
            area.AddComponent<RectMask2D>();
            var hint = CreateLabel(area, "Placeholder", placeholder, TextAlignmentOptions.Left, new Color(1f, 1f, 1f, 0.35f), 14f, height);
            hint.TextMesh.fontStyle = FontStyles.Italic;
            Stretch(hint.GameObject);
            var text = CreateLabel(area, "Text", string.Empty, TextAlignmentOptions.Left, Color.white, 14f, height);
            Stretch(text.GameObject);

            // The viewport, text and placeholder must be assigned for TMP_InputField to show and
            // edit text.
            field.textViewport = area.GetComponent<RectTransform>();
            field.textComponent = text.TextMesh;
            field.placeholder = hint.TextMesh;
            return new InputFieldRef { GameObject = go, Visual = go, Component = field };
        }

        // A vertical scroll view: the root holds the ScrollRect, "Viewport" masks the "Content"
        // the caller fills, and "Scrollbar" runs down the right edge.
        public static GameObject CreateScrollView(GameObject parent, string name, out GameObject content, out Scrollbar scrollbar)
        {
            var root = CreateUIObject(name, parent);
            root.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.3f);

            var viewport = CreateUIObject("Viewport", root);
            Stretch(viewport);
            // The 12-unit gap on the right leaves room for the 10-unit scrollbar plus a 2-unit
            // margin.
            viewport.GetComponent<RectTransform>().offsetMax = new Vector2(-12f, 0f);
            viewport.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.2f);
            viewport.AddComponent<RectMask2D>();

            content = CreateUIObject("Content", viewport);
            var contentRect = content.GetComponent<RectTransform>();
            // Content is anchored along the top edge with its pivot at the top, so it grows
            // downward as children are added.
            Place(contentRect, new Vector2(0f, 1f), Vector2.one, new Vector2(0.5f, 1f), Vector2.zero, Vector2.zero);
            SetGroup(content.AddComponent<VerticalLayoutGroup>(), true, false, true, true, 4, Vector4.zero);
            // The fitter sets the content height to its children's preferred total, and that
            // height minus the viewport height is the scroll range.
            content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var bar = CreateUIObject("Scrollbar", root);
            // The bar is anchored down the right edge across the full height and is 10 units wide.
            Place(bar.GetComponent<RectTransform>(), new Vector2(1f, 0f), Vector2.one, new Vector2(1f, 0.5f), new Vector2(10f, 0f), Vector2.zero);
            bar.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.4f);
            var handle = CreateUIObject("Handle", bar);
            Stretch(handle);
            var handleImage = handle.AddComponent<Image>();
            handleImage.color = new Color(1f, 1f, 1f, 0.5f);
            scrollbar = bar.AddComponent<Scrollbar>();
            // Bottom-to-top matches verticalNormalizedPosition, where 1 is the top.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.handleRect = handle.GetComponent<RectTransform>();
            scrollbar.targetGraphic = handleImage;

            var scroll = root.AddComponent<ScrollRect>();
            scroll.content = contentRect;
            scroll.viewport = viewport.GetComponent<RectTransform>();
            scroll.verticalScrollbar = scrollbar;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // This sensitivity applies only to the ScrollRect's own scroll events; TickScrollViews
            // moves the view by WheelStep instead.
            scroll.scrollSensitivity = 30f;
            _scrollViews.Add(scroll);
            return root;
        }

        // A box ("Background" with its "Checkmark") and a "Label"; a click anywhere on it flips the
        // ToggleRef, which fires its OnValueChanged.
        public static ToggleRef CreateToggle(GameObject parent, string name, Color background, float width, float height, string label = "")
        {
            var go = CreateUIObject(name, parent);
            var toggle = go.AddComponent<Toggle>();

            var box = CreateUIObject("Background", go);
            // The box is anchored to the left middle and sized to exactly width by height.
            Place(box.GetComponent<RectTransform>(), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(width, height), Vector2.zero);
            var boxImage = box.AddComponent<Image>();
            boxImage.color = background;
            var check = CreateUIObject("Checkmark", box);
            Stretch(check);
            var checkImage = check.AddComponent<Image>();
            // The checkmark does not take raycasts, so clicks land on the box image.
            checkImage.raycastTarget = false;

            var text = CreateLabel(go, "Label", label, TextAlignmentOptions.Left);
            Stretch(text.GameObject);
            // The label starts after the box with a 6-unit gap; for example a 20-unit box puts the
            // text 26 units in.
            text.GameObject.GetComponent<RectTransform>().offsetMin = new Vector2(width + 6f, 0f);

            toggle.targetGraphic = boxImage;
            toggle.graphic = checkImage;
            var toggleRef = new ToggleRef { GameObject = go, Toggle = toggle, Text = text.TextMesh, Checkmark = checkImage };
            // Starts unchecked with the checkmark hidden, and no event fires.
            toggleRef.SetToggleValueWithoutEvent(false);
            // Each click flips IsOn and calls OnValueChanged through ToggleValue.
            ClickService.Register(go.GetComponent<RectTransform>(), boxImage, name, () => toggleRef.ToggleValue(!toggleRef.IsOn));
            return toggleRef;
        }

        // A rough width for a single line: about 0.55 em per character plus a small margin.
        public static int EstimateTextWidth(string text, float fontSize)
        {
            // For example, "Buy" at size 14 gives 3 × 14 × 0.55 = 23.1, rounded up to 24, plus 12
            // = 36; null or empty text gives 0 with no margin.
            return string.IsNullOrEmpty(text) ? 0 : (int)Math.Ceiling(text.Length * fontSize * 0.55f) + 12;
        }

        // Polled every frame like ClickService: the mouse wheel scrolls the view under the pointer.
        public static void TickScrollViews()
        {
            var mouse = Mouse.current;
            var es = EventSystem.current;
            if (mouse == null || es == null) return;
            float wheel = mouse.scroll.ReadValue().y;
            // Frames with no wheel movement return before any raycast is done.
            if (wheel == 0f) return;

            // Unity's null check removes views whose GameObjects have been destroyed.
            _scrollViews.RemoveAll(view => view == null);
            // RaycastAll in this runtime takes the Il2Cpp list type, not a managed List.
            var hits = new Il2CppSystem.Collections.Generic.List<RaycastResult>();
            es.RaycastAll(new PointerEventData(es) { position = mouse.position.ReadValue() }, hits);
            // Only the topmost hit is used, so whatever is drawn over a scroll view decides the
            // result.
            if (hits.Count == 0 || hits[0].gameObject == null) return;

            // Walks up from the hit object to the nearest registered ScrollRect; unregistered
            // ScrollRects are passed over.
            for (Transform t = hits[0].gameObject.transform; t != null; t = t.parent)
            {
                var scroll = t.GetComponent<ScrollRect>();
                if (scroll == null || !_scrollViews.Contains(scroll)) continue;
                // Wheel up (positive) moves toward the top, where the normalized position is 1.
                scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition + Math.Sign(wheel) * WheelStep);
                // Only the innermost registered view scrolls, even when views are nested.
                return;
            }
        }
    }
}
