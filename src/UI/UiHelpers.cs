/*
 * Builds the shop window's widgets, styles them from a theme, and manages text-field edit
 * sessions, all through static shared state. Factory methods create a widget through Widgets, set
 * its layout sizes, then call a Themed* method. That method binds each image or text to a color
 * getter that maps a reference palette color through Theme.Current. Input registers its fields so
 * focus queries can tell whether the user is typing. BindEdit commits a field's text at end of
 * edit, or restores the stored value on cancel. Tick must run every frame to release focus after
 * commits, tick scroll views and handle Escape.
 */
using System;
using System.Collections.Generic;
using ProjectM.UI;
using ShopUI.Client.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ShopUI.Client.UI
{
    internal static class UiHelpers
    {
        /// <summary>
        /// Fill for the layout groups made by Row, Column and Spacer, so those groups draw nothing.
        /// </summary>
        private static readonly Color Transparent = new(0f, 0f, 0f, 0f);
        /// <summary>
        /// Fields added by RegisterInput. A destroyed field compares equal to null under Unity's
        /// overloaded equality, and AnyInputFocused removes it lazily.
        /// </summary>
        private static readonly List<TMP_InputField> Inputs = new();

        // Reference palette; the themed properties below map these through the active theme.
        internal static readonly Color PanelBgRef = new(0.060f, 0.040f, 0.100f, 0.97f); // outermost window fill
        internal static readonly Color HeaderBgRef = new(0.160f, 0.070f, 0.300f, 0.96f); // header / chip bar
        internal static readonly Color CardBgRef = new(0.100f, 0.060f, 0.180f, 0.90f); // card / group surface
        internal static readonly Color InputBgRef = new(0.130f, 0.090f, 0.220f, 0.95f); // text field fill
        internal static readonly Color ButtonBgRef = new(0.360f, 0.160f, 0.620f, 0.92f); // neutral action button
        internal static readonly Color ButtonBgAltRef = new(0.240f, 0.120f, 0.420f, 0.92f); // nav / cancel / alt button
        internal static readonly Color TextPrimaryRef = new(0.95f, 0.92f, 1f, 1f);
        internal static readonly Color TextSecondaryRef = new(0.87f, 0.82f, 0.97f, 0.95f);
        internal static readonly Color TextMutedRef = new(0.75f, 0.68f, 0.88f, 0.55f);
        internal static readonly Color ScrollBgRef = new(0.05f, 0.03f, 0.09f, 0.60f); // scroll-view well
        internal static readonly Color AcceptGreenRef = new(0.10f, 0.60f, 0.26f, 1f); // confirm verb
        internal static readonly Color DenyWineRef = new(0.340f, 0.100f, 0.120f, 1f); // destructive verb
        internal static readonly Color DenyRedRef = new(0.95f, 0.32f, 0.32f, 1f); // close button

        /// <summary>
        /// Scans from the end so RemoveAt does not shift entries still to be visited. It returns at
        /// the first focused field, so only the entries it passed before that point are pruned.
        /// </summary>
        public static bool AnyInputFocused
        {
            get
            {
                for (int i = Inputs.Count - 1; i >= 0; i--)
                {
                    var input = Inputs[i];
                    if (input == null) Inputs.RemoveAt(i);
                    else if (input.isFocused) return true;
                }
                return false;
            }
        }

        // True while any text field is focused: our registered fields or any
        // TMP field currently selected in the event system.
        public static bool AnyTextInputFocused
        {
            get
            {
                // Fast path for registered fields. The event-system check below also covers
                // unregistered TMP fields, and selections that are a child of a field. Any
                // exception counts as not focused.
                if (AnyInputFocused) return true;
                try
                {
                    EventSystem es = EventSystem.current;
                    if (es == null) return false;
                    GameObject go = es.currentSelectedGameObject;
                    if (go == null) return false;
                    return go.GetComponent<TMP_InputField>() != null
                        || go.GetComponentInParent<TMP_InputField>() != null;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Ignores a null ref or component. The Contains check makes repeated registration of the
        /// same field harmless.
        /// </summary>
        public static void RegisterInput(InputFieldRef field)
        {
            if (field?.Component == null) return;
            if (!Inputs.Contains(field.Component)) Inputs.Add(field.Component);
        }

        // Wider, gold caret and a blue selection highlight.
        public static void ConfigureInput(InputFieldRef field)
        {
            if (field?.Component == null) return;
            var tmp = field.Component;
            // Any failure while setting caret and selection properties is swallowed, leaving the
            // field's defaults in place.
            try
            {
                tmp.caretWidth = 2;
                tmp.caretBlinkRate = 1.2f;
                tmp.customCaretColor = true;
                tmp.caretColor = new Color(1.00f, 0.86f, 0.35f, 1f);
                tmp.selectionColor = new Color(0.35f, 0.55f, 0.85f, 0.60f);
            }
            catch { }
        }

        /// <summary>
        /// Each themed property re-reads Theme.Current on every access, so it always reflects the
        /// active theme. The mapping differs by role: Map for window, header and input, MapCard for
        /// card and scroll, MapButton for buttons, MapText for text, and AccentOver for the accent
        /// verbs.
        /// </summary>
        internal static Color PanelBg => Theme.Current.Map(PanelBgRef);
        internal static Color HeaderBg => Theme.Current.Map(HeaderBgRef);
        internal static Color CardBg => Theme.Current.MapCard(CardBgRef);
        internal static Color InputBg => Theme.Current.Map(InputBgRef);
        internal static Color ButtonBg => Theme.Current.MapButton(ButtonBgRef);
        internal static Color ButtonBgAlt => Theme.Current.MapButton(ButtonBgAltRef);
        // Selected chip/button: a brightened ButtonBgAlt so the active tab reads as ON.
        internal static Color SelectedBg
        {
            get
            {
                // Each channel is scaled by 1.35 and raised by 0.18, then clamped. For example,
                // 0.30 becomes 0.585, and any channel above about 0.607 ends at 1. Alpha is forced
                // to 1, so the chip is opaque whatever the theme's alpha.
                var c = ButtonBgAlt;
                return new Color(Mathf.Clamp01(c.r * 1.35f + 0.18f), Mathf.Clamp01(c.g * 1.35f + 0.18f), Mathf.Clamp01(c.b * 1.35f + 0.18f), 1f);
            }
        }
        internal static Color TextPrimary => Theme.Current.MapText(TextPrimaryRef);
        internal static Color TextSecondary => Theme.Current.MapText(TextSecondaryRef);
        internal static Color TextMuted => Theme.Current.MapText(TextMutedRef);
        internal static Color DenyRed => Theme.Current.AccentOver(DenyRedRef);
        internal static Color ScrollBg => Theme.Current.MapCard(ScrollBgRef);
        internal static Color AcceptGreen => Theme.Current.AccentOver(AcceptGreenRef);
        internal static Color DenyWine => Theme.Current.AccentOver(DenyWineRef);

        /// <summary>
        /// Applies the large skin first, then binds the fill to a getter rather than a fixed color,
        /// so the PanelBg read happens whenever the binder invokes it.
        /// </summary>
        public static void ThemedWindow(Image image)
        {
            if (image == null) return;
            UiSkin.ApplyLarge(image);
            ThemeBinder.Bind(image, () => UiHelpers.PanelBg);
        }
        /// <summary>
        /// Binds only the card color with no skin, and does nothing if the object has no Image.
        /// </summary>
        public static void ThemedCard(GameObject group)
        {
            if (group == null) return;
            var image = group.GetComponent<Image>();
            if (image == null) return;
            ThemeBinder.Bind(image, () => UiHelpers.CardBg);
        }
        /// <summary>
        /// Applies the header skin and an accent line but binds no color getter here.
        /// </summary>
        public static void ThemedHeader(GameObject header)
        {
            if (header == null) return;
            var image = header.GetComponent<Image>();
            if (image == null) return;
            UiSkin.ApplyHeader(image);
            // Accent hairline along the bottom of the header.
            UiSkin.AddAccentLine(header.transform, null, 0f, 0f, 1f, 0.04f, 0.90f);
        }

        // Bright and deep variants of the neon accent.
        internal static Color AccentBright
        {
            // Scales the neon color by 1.35 with clamping, so 0.5 becomes 0.675 and 0.8 becomes 1.
            // Alpha is forced to 1.
            get { var n = UiSkin.Neon; return new Color(Mathf.Clamp01(n.r * 1.35f), Mathf.Clamp01(n.g * 1.35f), Mathf.Clamp01(n.b * 1.35f), 1f); }
        }

        internal static Color AccentDark
        {
            // Scales by 0.42 without clamping, so 0.5 becomes 0.21. Alpha is forced to 1.
            get { var n = UiSkin.Neon; return new Color(n.r * 0.42f, n.g * 0.42f, n.b * 0.42f, 1f); }
        }

        /// <summary>
        /// Normalizes the tint before binding, so the button's state tint does not alter ButtonBg.
        /// Text is the first TextMeshProUGUI found on the object or its children.
        /// </summary>
        public static void ThemedButton(ButtonRef button)
        {
            if (button?.GameObject == null) return;
            var image = button.GameObject.GetComponent<Image>();
            if (image != null)
            {
                UiSkin.ApplySmall(image);
                NormalizeSelectable(button.GameObject);
                ThemeBinder.Bind(image, () => UiHelpers.ButtonBg);
            }
            var text = button.GameObject.GetComponentInChildren<TextMeshProUGUI>();
            if (text != null)
            {
                ThemeBinder.Bind(text, () => UiHelpers.TextPrimary);
            }
        }

        // The active chip (selected tab / category) with dark text so it reads as ON.
        public static void ThemedSelected(ButtonRef button)
        {
            if (button?.GameObject == null) return;
            var image = button.GameObject.GetComponent<Image>();
            if (image != null)
            {
                UiSkin.ApplySmall(image);
                NormalizeSelectable(button.GameObject);
                ThemeBinder.Bind(image, () => UiHelpers.SelectedBg);
            }
            var text = button.GameObject.GetComponentInChildren<TextMeshProUGUI>();
            // Fixed near-black text that does not follow the theme, chosen to stand out on the
            // brightened SelectedBg.
            if (text != null) ThemeBinder.Bind(text, () => new Color(0.05f, 0.04f, 0.07f, 1f));
        }

        // Themed button with a custom base color.
        public static void ThemedButton(ButtonRef button, Func<Color> customColor)
        {
            if (button?.GameObject == null) return;
            var image = button.GameObject.GetComponent<Image>();
            if (image != null)
            {
                UiSkin.ApplySmall(image);
                NormalizeSelectable(button.GameObject);
                ThemeBinder.Bind(image, customColor);
            }
            var text = button.GameObject.GetComponentInChildren<TextMeshProUGUI>();
            if (text != null)
            {
                ThemeBinder.Bind(text, () => UiHelpers.TextPrimary);
            }
        }

        // White tint block so the themed image color shows as-is; pressed and
        // disabled states only darken it.
        public static void NormalizeSelectable(GameObject target)
        {
            // No-op without a Selectable. A white tint leaves the bound image color unchanged,
            // pressed darkens it to 82%, and disabled darkens it to 45% at 0.6 alpha.
            if (target == null) return;
            var selectable = target.GetComponent<Selectable>();
            if (selectable == null) return;
            // ColorBlock is a struct, so the getter returns a copy, and the edits take effect only
            // when it is assigned back below.
            var colors = selectable.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = Color.white;
            colors.pressedColor = new Color(0.82f, 0.82f, 0.82f, 1f);
            colors.selectedColor = Color.white;
            colors.disabledColor = new Color(0.45f, 0.45f, 0.45f, 0.6f);
            colors.fadeDuration = 0.06f;
            selectable.colors = colors;
        }

        /// <summary>
        /// Finds "Viewport" and "Scrollbar" by exact name among direct children; a missing one is
        /// skipped. The scrollbar uses PanelBg so it stands apart from the ScrollBg well.
        /// </summary>
        public static void ThemedScrollView(GameObject scroll)
        {
            if (scroll == null) return;
            var image = scroll.GetComponent<Image>();
            if (image != null) ThemeBinder.Bind(image, () => UiHelpers.ScrollBg);
            var viewport = scroll.transform.Find("Viewport");
            if (viewport != null)
            {
                var viewportImage = viewport.GetComponent<Image>();
                if (viewportImage != null) ThemeBinder.Bind(viewportImage, () => UiHelpers.ScrollBg);
            }
            var scrollbar = scroll.transform.Find("Scrollbar");
            if (scrollbar != null)
            {
                var scrollbarImage = scrollbar.GetComponent<Image>();
                if (scrollbarImage != null) ThemeBinder.Bind(scrollbarImage, () => UiHelpers.PanelBg);
            }
        }

        /// <summary>
        /// Expects a Background child holding a Checkmark, plus a Label child. Each part is styled
        /// independently, so a missing one does not stop the others.
        /// </summary>
        public static void ThemedToggle(ToggleRef toggle)
        {
            if (toggle?.GameObject == null) return;
            NormalizeSelectable(toggle.GameObject);
            var background = toggle.GameObject.transform.Find("Background");
            if (background != null)
            {
                var image = background.GetComponent<Image>();
                if (image != null)
                {
                    UiSkin.ApplySmall(image);
                    ThemeBinder.Bind(image, () => UiHelpers.ButtonBgAlt);
                }
                var check = background.Find("Checkmark");
                if (check != null)
                {
                    var checkImage = check.GetComponent<Image>();
                    if (checkImage != null) ThemeBinder.Bind(checkImage, () => UiHelpers.TextPrimary);
                }
            }
            var label = toggle.GameObject.transform.Find("Label");
            if (label != null)
            {
                var text = label.GetComponentInChildren<TextMeshProUGUI>();
                if (text != null) ThemeBinder.Bind(text, () => UiHelpers.TextSecondary);
            }
        }

        public static void ThemedInput(InputFieldRef field)
        {
            if (field?.Component == null) return;
            // Normalizes the Visual object, which holds the field's Image, and returns early if it
            // is null. The placeholder text is not rebound.
            NormalizeSelectable(field.Visual);
            var image = field.Visual != null ? field.Visual.GetComponent<Image>() : null;
            if (image != null)
            {
                UiSkin.ApplySmall(image);
                ThemeBinder.Bind(image, () => UiHelpers.InputBg);
            }
            var text = field.Component.textComponent;
            if (text != null) ThemeBinder.Bind(text, () => UiHelpers.TextPrimary);
        }

        // Labels pick a text hierarchy role.
        public static void ThemedLabel(LabelRef label, int kind = 0)
        {
            // Kind 1 gives secondary text, 2 gives muted, and any other value gives primary. Kind
            // is captured, so the choice is re-evaluated each time the getter runs.
            if (label?.TextMesh == null) return;
            ThemeBinder.Bind(label.TextMesh, () => kind == 1 ? UiHelpers.TextSecondary
                                                  : kind == 2 ? UiHelpers.TextMuted
                                                  : UiHelpers.TextPrimary);
        }

        // Centers a popup on its parent window.
        public static void PlaceOverWindow(RectTransform popup)
        {
            // Centered anchors and pivot with a zero offset put the popup's center on its parent's
            // center. The popup's size is unchanged.
            if (popup == null) return;
            popup.anchorMin = new Vector2(0.5f, 0.5f);
            popup.anchorMax = new Vector2(0.5f, 0.5f);
            popup.pivot = new Vector2(0.5f, 0.5f);
            popup.anchoredPosition = Vector2.zero;
        }

        // Popup drag handle = the title label.
        public static void MakeDragHandle(LabelRef label, out GameObject handle)
        {
            // Handle stays null when there is no label, so callers must check it before use.
            handle = null;
            if (label?.TextMesh == null) return;
            label.TextMesh.enableWordWrapping = false; // long names must not wrap into the handle height
            label.TextMesh.raycastTarget = true;       // the label must receive the press
            handle = label.GameObject;
        }

        /// <summary>
        /// Horizontal group with the caller's fixed height and a flexible width of 1, so it fills
        /// the parent's width.
        /// </summary>
        public static GameObject Row(GameObject parent, string name, int height, int spacing = 8)
        {
            var row = Widgets.CreateHorizontalGroup(parent, name, false, false, true, true, spacing, Vector4.zero, Transparent);
            Widgets.SetLayoutElement(row, null, null, 1, height, height, null);
            return row;
        }

        // Per-field edit session: restores the authoritative value on cancel and
        // commits on a normal end of edit.
        private class EditSession
        {
            /// <summary>
            /// Field the session belongs to; becomes null once that field is destroyed.
            /// </summary>
            public TMP_InputField Field;
            /// <summary>
            /// Returns the authoritative text; used both to restore the field and to redisplay
            /// after a commit.
            /// </summary>
            public Func<string> Current;
            public Action<string> Commit;
            public Action Escape;
            /// <summary>
            /// Set by CancelActiveEdit before the deselect fires onEndEdit. It is cleared on
            /// select, or when onEndEdit consumes it.
            /// </summary>
            public bool Cancelled;
            /// <summary>
            /// True while onEndEdit is running, so a nested end of edit triggered by Commit returns
            /// at once.
            /// </summary>
            public bool Handling;
        }

        // Edit sessions bound via BindEdit. Pruned when a field is destroyed.
        private static readonly List<EditSession> _sessions = new();

        // Field whose keyboard focus is released on the next Tick after an edit
        // session commits, instead of from inside onEndEdit.
        private static TMP_InputField _pendingFocusRelease;

        /// <summary>
        /// Only one field is held, so a second request before the next Tick replaces the first.
        /// </summary>
        private static void RequestFocusRelease(TMP_InputField field)
        {
            _pendingFocusRelease = field;
        }

        private static void ReleasePendingFocus()
        {
            var field = _pendingFocusRelease;
            if (field == null) return;
            // Cleared before deselecting, so a repeated Tick does not release the same field
            // twice.
            _pendingFocusRelease = null;
            // This only deselects if the field is still the event system's selected object. If the
            // user has already clicked into another field, that selection is left alone.
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject == field.gameObject) ClearFocus();
        }

        public static bool WasEscapePressed()
        {
            // Uses the Input System keyboard. It is null when no keyboard exists, and then this
            // returns false.
            var kb = Keyboard.current;
            return kb != null && kb.escapeKey.wasPressedThisFrame;
        }

        // Per-frame UI tick: releases edit-commit focus a frame after the commit,
        // ticks scroll views, and on Escape suppresses game input briefly, cancels
        // the active edit and closes open docks.
        public static void Tick()
        {
            // Each step has its own try, so a failure in one does not skip the rest. The pending
            // release runs before Escape handling in the same frame.
            try { ReleasePendingFocus(); } catch (Exception) { }
            try { Widgets.TickScrollViews(); } catch (Exception) { }
            try
            {
                if (!WasEscapePressed()) return;
                // Suppresses game input for 0.35 so the same Escape press is not also acted on by
                // the game.
                InputSuppressionPatch.SuppressFor(0.35f);
                CancelActiveEdit();
                ShopUIWindow.CloseDocks();
            }
            catch (Exception) { }
        }

        // Reverts every focused session field, runs its Escape hook and clears focus.
        private static void CancelActiveEdit()
        {
            // Iterates backward so destroyed sessions can be removed in place. Focus is cleared
            // once, after the loop, and only if some field was cancelled, so Escape with no active
            // edit leaves the selection alone.
            bool any = false;
            for (int i = _sessions.Count - 1; i >= 0; i--)
            {
                var s = _sessions[i];
                if (s.Field == null) { _sessions.RemoveAt(i); continue; }
                if (!s.Field.isFocused) continue;
                // Flag first (the deselect's onEndEdit follows), then put the old value back now.
                s.Cancelled = true;
                RestoreField(s);
                any = true;
                // Runs after the restore, so the hook sees the field already showing its stored
                // value.
                s.Escape?.Invoke();
            }

            if (any) ClearFocus();
        }

        // Put the session's authoritative text back into its field.
        private static void RestoreField(EditSession session)
        {
            // If Current throws or returns null, the field shows an empty string.
            // SetTextWithoutNotify avoids firing value-change listeners during the restore.
            if (session?.Field == null) return;
            string value = null;
            try { value = session.Current?.Invoke(); } catch { }
            if (value == null) value = string.Empty;
            try { session.Field.SetTextWithoutNotify(value); } catch { }
        }

        // Drop sessions whose field was destroyed.
        private static void PurgeSessions()
        {
            for (int i = _sessions.Count - 1; i >= 0; i--)
                if (_sessions[i].Field == null) _sessions.RemoveAt(i);
        }

        /// <summary>
        /// Each call adds a new session with new listeners, so binding the same field twice makes
        /// both sessions' listeners run. Null refs are ignored.
        /// </summary>
        public static void BindEdit(InputFieldRef field, Func<string> current, Action<string> commit, Action escape = null)
        {
            if (field?.Component == null) return;
            var input = field.Component;
            // Purging before adding keeps sessions of destroyed fields from piling up across
            // rebuilds.
            PurgeSessions();
            var session = new EditSession { Field = input, Current = current, Commit = commit, Escape = escape };
            _sessions.Add(session);
            // Click-in selects the existing text; typing after select-all replaces it.
            try { input.onFocusSelectAll = true; } catch { }
            input.onSelect.AddListener((_) =>
            {
                // A new selection starts a fresh edit, so a stale cancel flag cannot swallow the
                // next commit.
                session.Cancelled = false;
                try { input.SelectAll(); } catch { }
            });
            // For example, the user types "12abc" and presses Enter. Commit receives "12abc". If
            // Current then returns "12", the field is rewritten to show "12".
            input.onEndEdit.AddListener((text) =>
            {
                if (session.Handling) return; // re-entrancy guard (Commit ends the edit)
                session.Handling = true;
                try
                {
                    // Cancelled or Escape: restore the stored value instead of committing.
                    if (session.Cancelled || WasEscapePressed())
                    {
                        session.Cancelled = false;
                        RestoreField(session);
                        return;
                    }
                    session.Commit?.Invoke(text);

                    // The commit may have re-validated the raw text; keep the field
                    // showing what the session holds, without re-firing the listeners.
                    string current = null;
                    try { current = session.Current?.Invoke(); } catch { }
                    // When Current returns null, the field keeps the text the user typed.
                    if (current != null) { try { input.SetTextWithoutNotify(current); } catch { } }

                    // Focus is released on the next Tick rather than here, so the event-system
                    // selection is not changed while this field is still dispatching its own end
                    // of edit. The edit has already ended, so the field is no longer focused.
                    RequestFocusRelease(input);
                }
                catch (Exception ex)
                {
                    // Commit and redisplay failures are logged. The finally below still clears
                    // Handling, so the field is not left locked.
                    Plugin.LogInstance.LogError($"[ShopUI] edit commit failed: {ex}");
                }
                finally { session.Handling = false; }
            });
        }

        // Put a field's display back to a stored value.
        public static void RevertField(InputFieldRef field, string value)
        {
            // A null value displays as empty, and the session is not consulted.
            if (field?.Component == null) return;
            try { field.Component.SetTextWithoutNotify(value ?? string.Empty); } catch { }
        }

        /// <summary>
        /// Vertical group that is flexible in both directions, so it takes the space its parent
        /// leaves over.
        /// </summary>
        public static GameObject Column(GameObject parent, string name, int spacing = 6)
        {
            var col = Widgets.CreateVerticalGroup(parent, name, true, false, true, true, spacing, new Vector4(0f, 0f, 0f, 0f), Transparent);
            Widgets.SetLayoutElement(col, null, null, 1, 1, null, 1);
            return col;
        }

        public static LabelRef Label(GameObject parent, string name, string text, int width,
            int flexibleWidth = 0, int fontSize = 15,
            TextAlignmentOptions alignment = TextAlignmentOptions.Left | TextAlignmentOptions.Midline)
        {
            // Height is fixed at 28. A width of zero or less is estimated from the text at the
            // given font size.
            var label = Widgets.CreateLabel(parent, name, text, alignment, null, fontSize, 28);
            if (width <= 0) width = Widgets.EstimateTextWidth(text, fontSize);
            // With a flexible width, preferred width is set to 0, so the layout sizes the label
            // from flex and the width argument.
            int preferred = flexibleWidth > 0 ? 0 : width;
            Widgets.SetLayoutElement(label.GameObject, preferred, width, flexibleWidth, 28, 28, null);
            ThemedLabel(label);
            return label;
        }

        // Small muted caption label: quieter than Label, fixed height.
        public static LabelRef Caption(GameObject parent, string name, string text, int width,
            int flexibleWidth = 0, TextAlignmentOptions alignment = TextAlignmentOptions.Left | TextAlignmentOptions.Midline)
        {
            // The initial gray is set at creation, then ThemedLabel kind 2 binds it to TextMuted.
            var label = Widgets.CreateLabel(parent, name, text, alignment, new Color(0.63f, 0.68f, 0.76f), 13, 22);
            if (width <= 0) width = Widgets.EstimateTextWidth(text, 13);
            int preferred = flexibleWidth > 0 ? 0 : width;
            Widgets.SetLayoutElement(label.GameObject, preferred, width, flexibleWidth, 22, 22, null);
            ThemedLabel(label, 2);
            return label;
        }

        /// <summary>
        /// With no width given, it is estimated from the placeholder at size 14. The field is then
        /// registered for focus checks, given caret colors and themed, in that order.
        /// </summary>
        public static InputFieldRef Input(GameObject parent, string name, string placeholder, int width, int height = 28)
        {
            var field = Widgets.CreateInputField(parent, name, placeholder, height);
            if (width <= 0) width = Widgets.EstimateTextWidth(placeholder, 14);
            Widgets.SetLayoutElement(field.GameObject, width, width, null, height, height, null);
            RegisterInput(field);
            ConfigureInput(field);
            ThemedInput(field);
            return field;
        }

        public static ButtonRef Button(GameObject parent, string name, string text, int width, int height = 28, Color? color = null)
        {
            var button = Widgets.CreateButton(parent, name, text, color);
            Widgets.SetLayoutElement(button.GameObject, width, width, null, height, height, null);
            if (color != null)
            {
                // The getter returns the captured color, so this button's fill stays fixed when
                // the theme changes.
                ThemedButton(button, () => color.Value);
            }
            else
            {
                ThemedButton(button);
            }
            return button;
        }

        public static GameObject Spacer(GameObject parent, string name)
        {
            // Flexible width 1 with a transparent fill absorbs leftover row space, pushing later
            // siblings toward the far end.
            var spacer = Widgets.CreateHorizontalGroup(parent, name, true, false, true, true, 0, Vector4.zero, Transparent);
            Widgets.SetLayoutElement(spacer, 1, null, 1, 1, null, null);
            return spacer;
        }

        /// <summary>
        /// Deselecting ends any active edit, which fires that field's onEndEdit. Failures are
        /// swallowed.
        /// </summary>
        public static void ClearFocus()
        {
            try
            {
                var es = EventSystem.current;
                if (es != null) es.SetSelectedGameObject(null);
            }
            catch { }
        }
    }
}
