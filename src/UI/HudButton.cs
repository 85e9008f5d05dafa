/*
 * Draws a small HUD button that opens and closes the shop window, and keeps it in step with admin
 * access every frame. Tick is the per-frame entry point. It hides the button until the core is
 * initialized and access is granted, and otherwise builds the button on demand, advances dragging
 * and updates the hover highlight. Dragging goes through DragService, and the button is kept
 * inside its parent by ClampPosition. When a drag ends, the new position is written to the plugin
 * config, and Build reads it back the next time the button is created. Clicks come through
 * ClickService and are ignored when the release finished a drag that moved the button.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ShopUI.Client.UI
{
    /// <summary>
    /// a draggable ShopUI entry button shown on the HUD while admin access is granted.
    /// </summary>
    internal static class HudButton
    {
        /// <summary>
        /// The button's size; ClampPosition subtracts these same values from the parent's upper
        /// edges, so size and clamping always agree.
        /// </summary>
        private const float Width = 168f;
        private const float Height = 34f;
        /// <summary>
        /// Reference background colour; the theme binding passes it through Theme.Current.Map, so
        /// the colour on screen comes from the active theme.
        /// </summary>
        private static readonly Color HudBgRef = new(0.10f, 0.06f, 0.20f, 0.94f);

        /// <summary>
        /// Stays null until Build succeeds; every helper below checks it first, so Tick is safe to
        /// call before the canvas exists.
        /// </summary>
        private static GameObject _root;
        private static Image _background;
        private static Image _hover;
        private static TextMeshProUGUI _label;
        /// <summary>
        /// Last hover state applied to the overlay, so the overlay is only toggled when the state
        /// changes.
        /// </summary>
        private static bool _hovered;

        /// <summary>
        /// creates or updates the small HUD entry button outside the full ShopUI canvas.
        /// </summary>
        internal static void Tick()
        {
            // Any exception is logged and swallowed, so the per-frame caller keeps running and the
            // next frame tries again.
            try
            {
                if (!Core.Initialized)
                {
                    Hide();
                    return;
                }
                // The auth state is advanced before Granted is read, so this frame acts on current
                // access.
                Patches.AdminAuth.TickState();
                if (!Patches.AdminAuth.Granted)
                {
                    Hide();
                    // Only an explicit denial closes an open window; when access is neither
                    // granted nor denied, the button hides but an open window stays.
                    if (Patches.AdminAuth.Denied && ShopUIWindow.IsOpen)
                        ShopUIWindow.Close();
                    return;
                }
                // Show runs first so that TickDrag and TickHover find a built _root.
                Show();
                TickDrag();
                TickHover();
            }
            catch (System.Exception ex)
            {
                Plugin.LogInstance.LogError($"[ShopUI] hud button failed: {ex.Message}");
            }
        }

        /// <summary>
        /// builds the HUD entry button on demand and makes it visible.
        /// </summary>
        private static void Show()
        {
            if (_root == null)
                Build();
            // Build leaves _root null when there is no canvas root yet, so this is checked again
            // and the next Tick retries.
            if (_root == null)
                return;
            if (!_root.activeSelf)
                _root.SetActive(true);
        }

        /// <summary>
        /// hides the HUD entry button, cancelling a drag that is still in progress.
        /// </summary>
        private static void Hide()
        {
            if (_root == null)
                return;
            if (DragService.Dragging)
            {
                RectTransform rt = _root.GetComponent<RectTransform>();
                if (rt != null)
                    DragService.Cancel(rt);
            }
            if (_root.activeSelf)
                _root.SetActive(false);
        }

        /// <summary>
        /// constructs the HUD entry button at its persisted position.
        /// </summary>
        private static void Build()
        {
            GameObject canvasRoot = ShopUIWindow.EnsureCanvasRoot();
            if (canvasRoot == null)
                return;
            _root = Widgets.CreateUIObject("ShopUI.HudButton", canvasRoot, Vector2.zero);
            RectTransform rt = _root.GetComponent<RectTransform>();
            // _root was assigned just above because ClampPosition reads it and its parent; a
            // stored position that is off the current screen is pulled back inside.
            Vector2 position = ClampPosition(new Vector2(Plugin.HudButtonX, Plugin.HudButtonY));
            Widgets.Place(rt, Vector2.zero, Vector2.zero, Vector2.zero,
                          new Vector2(Width, Height), position);
            _background = _root.AddComponent<Image>();
            _background.color = HudBgRef;
            // The background is the only raycast target; hover, mark and label all disable
            // raycasts, so clicks land on the rect registered with ClickService.
            _background.raycastTarget = true;
            UiSkin.ApplySmall(_background);
            ThemeBinder.Bind(_background, () => Theme.Current.Map(HudBgRef));
            GameObject hoverObj = Widgets.CreateUIObject("Hover", _root, Vector2.zero);
            _hover = hoverObj.AddComponent<Image>();
            _hover.raycastTarget = false;
            UiSkin.ApplySmall(_hover);
            // The hover overlay uses the neon colour at alpha 0.16, and it is read again whenever
            // the binding is applied, so it follows theme changes.
            ThemeBinder.Bind(_hover, () =>
            {
                Color n = UiSkin.Neon;
                return new Color(n.r, n.g, n.b, 0.16f);
            });
            Widgets.Stretch(hoverObj);
            // The overlay starts inactive, and TickHover turns it on only while the pointer is
            // over the button and nothing is being dragged.
            hoverObj.SetActive(false);
            UiSkin.AddAccentLine(_root.transform, null, 0f, 0.92f, 1f, 1f, 0.85f);
            UiSkin.AddAccentLine(_root.transform, null, 0f, 0f, 1f, 0.08f, 0.85f);
            UiSkin.AddAccentLine(_root.transform, null, 0f, 0.08f, 0.012f, 0.92f, 0.85f);
            UiSkin.AddAccentLine(_root.transform, null, 0.988f, 0.08f, 1f, 0.92f, 0.85f);
            GameObject markObj = Widgets.CreateUIObject("Mark", _root, Vector2.zero);
            Image mark = markObj.AddComponent<Image>();
            mark.raycastTarget = false;
            UiSkin.ApplySmall(mark);
            ThemeBinder.Bind(mark, () => UiSkin.Neon);
            RectTransform markRect = markObj.GetComponent<RectTransform>();
            markRect.anchorMin = new Vector2(0f, 0.5f);
            markRect.anchorMax = new Vector2(0f, 0.5f);
            markRect.pivot = new Vector2(0.5f, 0.5f);
            markRect.sizeDelta = new Vector2(9f, 9f);
            markRect.anchoredPosition = new Vector2(16f, 0f);
            // A 9×9 square rotated 45 degrees shows as a diamond, centred 16 px from the left edge
            // and vertically centred.
            markRect.localRotation = Quaternion.Euler(0f, 0f, 45f);
            GameObject labelObj = Widgets.CreateUIObject("Label", _root, Vector2.zero);
            _label = labelObj.AddComponent<TextMeshProUGUI>();
            _label.text = "ShopUI";
            _label.font = Widgets.Font;
            _label.fontSize = 14f;
            _label.fontStyle = FontStyles.Bold;
            _label.alignment = TextAlignmentOptions.Left;
            _label.enableWordWrapping = false;
            _label.raycastTarget = false;
            ThemeBinder.Bind(_label, () => UiSkin.Neon);
            RectTransform labelRect = labelObj.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            // The label starts 30 px from the left so it clears the diamond, and ends 10 px before
            // the right edge.
            labelRect.offsetMin = new Vector2(30f, 0f);
            labelRect.offsetMax = new Vector2(-10f, 0f);
            // The click handler is registered once, at build time, against the background image.
            ClickService.Register(rt, _background, "ShopUI.HudButton", OnClicked);
        }

        /// <summary>
        /// toggles the ShopUI window unless the release ended a drag.
        /// </summary>
        private static void OnClicked()
        {
            // The drag flags are read when the click fires, so a press that moved the button is
            // not treated as a toggle.
            if (DragService.Dragging && DragService.Moved)
            {
                Plugin.LogInstance.LogInfo("[ShopUI] hud button: released after dragging, not a click");
                return;
            }
            Plugin.LogInstance.LogInfo("[ShopUI] hud button clicked");
            ShopUIWindow.Toggle();
        }

        /// <summary>
        /// advances dragging of the HUD entry button for this frame.
        /// </summary>
        private static void TickDrag()
        {
            if (_root == null)
                return;
            RectTransform rt = _root.GetComponent<RectTransform>();
            if (rt == null)
                return;
            // The same rect is both the dragged target and the handle, so the whole button can be
            // grabbed; the parent is the viewport and OnDragEnded saves the result.
            DragService.Tick(rt, rt, ClampPosition, OnDragEnded, _root.transform.parent as RectTransform);
        }

        /// <summary>
        /// shows or hides the hover highlight when the hover state changes.
        /// </summary>
        private static void TickHover()
        {
            if (_root == null)
                return;
            RectTransform rt = _root.GetComponent<RectTransform>();
            // Hover is forced off while any drag is active, so the highlight doesn't flicker
            // during a move.
            bool hovered = rt != null && !DragService.Dragging && ClickService.IsHovered(rt);
            if (hovered == _hovered)
                return;
            _hovered = hovered;
            if (_hover != null && _hover.gameObject != null)
                _hover.gameObject.SetActive(hovered);
        }

        /// <summary>
        /// captures the freshly moved HUD button position and persists it to the config.
        /// </summary>
        private static void OnDragEnded()
        {
            if (_root == null)
                return;
            RectTransform rt = _root.GetComponent<RectTransform>();
            if (rt == null)
                return;
            Vector2 p = rt.anchoredPosition;
            // Moves under half a pixel don't rewrite the config; for example, saved 100,40 and
            // dropped at 100.3,40.2 saves nothing.
            if (Mathf.Abs(p.x - Plugin.HudButtonX) < 0.5f
                && Mathf.Abs(p.y - Plugin.HudButtonY) < 0.5f)
                return;
            Plugin.SaveHudButtonPosition(p.x, p.y);
            Plugin.LogInstance.LogInfo($"[ShopUI] hud button moved to {p.x:F0},{p.y:F0}");
        }

        /// <summary>
        /// Keeps the whole button inside its parent rect.
        /// </summary>
        private static Vector2 ClampPosition(Vector2 position)
        {
            if (_root == null)
                return position;
            RectTransform rt = _root.GetComponent<RectTransform>();
            if (rt == null)
                return position;
            RectTransform viewport = _root.transform.parent as RectTransform;
            if (viewport == null)
                return position;
            Rect rect = viewport.rect;
            // The position is the button's lower-left corner, measured from the parent's
            // lower-left corner where the button is anchored, so only the upper bounds subtract
            // the size. Mathf.Max keeps the range valid when the parent is smaller than the
            // button; for example, a parent 1920 wide allows x from 0 to 1752.
            float maxX = Mathf.Max(0f, rect.width - Width);
            float maxY = Mathf.Max(0f, rect.height - Height);
            position.x = Mathf.Clamp(position.x, 0f, maxX);
            position.y = Mathf.Clamp(position.y, 0f, maxY);
            return position;
        }
    }
}
