/*
 * Shows a modal, draggable list for choosing a catalog item by its display name or GUID, then
 * hands the chosen GUID to a callback. Open stores the callback, builds the panel once, clears the
 * search box and lists every item with the current GUID highlighted. Each edit to the search box
 * rebuilds the rows from CatalogService.Items, rendering at most MaxRows results and reporting
 * match counts in a hint label. Clicking a row closes the picker and invokes the stored callback
 * with that row's GUID, or 0 for the "no item" row. TickDrag must be called every update so the
 * panel can be dragged by its title.
 */
using System;
using System.Collections.Generic;
using ShopUI.Client.Services;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ShopUI.Client.UI
{
    /// <summary>
    /// modal picker for full item names instead of short numeric PrefabGuid inputs.
    /// </summary>
    internal static class ItemPicker
    {
        /// <summary>
        /// Limits how many matching rows are rendered; the leading "no item" row is extra, so a
        /// full list has 81 rows.
        /// </summary>
        private const int MaxRows = 80;

        private static GameObject _ui;
        private static GameObject _panel;
        private static GameObject _listContent;
        private static LabelRef _title;
        private static LabelRef _hint;
        private static InputFieldRef _search;
        /// <summary>
        /// Set again by every Open; a row click reads it, and Close does not clear it.
        /// </summary>
        private static Action<int> _callback;
        private static GameObject _dragHandle;
        /// <summary>
        /// The rows currently built, so Rebuild can destroy them before adding new ones.
        /// </summary>
        private static readonly List<GameObject> _optionRows = new();

        /// <summary>
        /// whether the item picker modal or input context is currently active.
        /// </summary>
        public static bool IsOpen => _panel != null && _panel.activeSelf;

        /// <summary>
        /// starts or advances the item picker drag state for this Unity update.
        /// </summary>
        public static void TickDrag()
        {
            if (!IsOpen)
                return;
            RectTransform rt = _panel.GetComponent<RectTransform>();
            RectTransform viewport = _panel.transform.parent as RectTransform;
            DragService.Tick(rt, _dragHandle != null ? _dragHandle.transform : null, ClampPosition, null, viewport);
        }

        // the viewport to clamp to is the parent rect
        private static Vector2 ClampPosition(Vector2 position)
        {
            RectTransform viewport = _panel != null ? _panel.transform.parent as RectTransform : null;
            RectTransform rt = _panel != null ? _panel.GetComponent<RectTransform>() : null;
            if (viewport == null || rt == null)
                return position;
            Rect screen = viewport.rect;
            // The panel pivots at its centre, so each axis is limited by half its size. If the
            // panel is larger than the viewport, it is centred on that axis. For example, a
            // viewport spanning x -960 to 960 with the 760 px panel allows x from -580 to 580.
            Vector2 half = rt.rect.size * 0.5f;
            float minX = screen.xMin + half.x;
            float maxX = screen.xMax - half.x;
            float minY = screen.yMin + half.y;
            float maxY = screen.yMax - half.y;
            position.x = minX > maxX ? screen.center.x : Mathf.Clamp(position.x, minX, maxX);
            position.y = minY > maxY ? screen.center.y : Mathf.Clamp(position.y, minY, maxY);
            return position;
        }

        /// <summary>
        /// open the modal picker with current value and callback.
        /// </summary>
        public static void Open(string title, int currentGuid, Action<int> onPick)
        {
            _callback = onPick;
            EnsureCreated();
            // Focus is cleared first so a field focused earlier doesn't keep receiving keystrokes
            // once the picker is shown.
            UiHelpers.ClearFocus();
            _title.TextMesh.text = title;
            _panel.SetActive(true);
            // Moved to the last sibling so it draws above other panels sharing the window root.
            _panel.transform.SetAsLastSibling();
            // _ui exists only when the picker made its own canvas; inside the shop window it stays
            // null.
            if (_ui != null) _ui.SetActive(true);
            // Clearing without notify keeps OnSearchChanged from rebuilding with highlight 0, so
            // the explicit Rebuild below can highlight currentGuid.
            _search.Component.SetTextWithoutNotify(string.Empty);
            Rebuild(string.Empty, currentGuid);
            Plugin.LogInstance.LogInfo($"[ShopUI] picker opened: '{title}', options={_optionRows.Count}");
        }

        /// <summary>
        /// close the modal picker without applying another callback.
        /// </summary>
        public static void Close()
        {
            if (_panel != null)
                _panel.SetActive(false);
            UiHelpers.ClearFocus();
            // Input suppression runs on every close path: the X button, a row click and Close
            // passed to BindEdit.
            Patches.InputSuppressionPatch.SuppressFor(0.35f);
            Plugin.LogInstance.LogInfo("[ShopUI] picker closed");
        }

        private static void EnsureCreated()
        {
            // Built only once; later Opens reuse the same panel and parent.
            if (_panel != null) return;
            // inside the ShopUI window the picker is another panel in the same root;
            // without that root it gets its own canvas
            GameObject parent = ShopUIWindow.Root;
            // Inside the shop window the picker shares its root; with no root it makes a
            // standalone canvas, which Open shows later.
            if (parent == null)
            {
                _ui = Widgets.CreateCanvas("ShopUI.ItemPickerCanvas");
                parent = _ui;
            }
            _panel = Widgets.CreatePanel(parent, "ShopUI.ItemPicker.Panel", out GameObject body,
                                         new Color(0.07f, 0.07f, 0.09f, 0.99f), 1f);
            UiHelpers.ThemedWindow(_panel.GetComponent<Image>());
            _panel.transform.SetAsLastSibling();
            RectTransform panelRt = _panel.GetComponent<RectTransform>();
            panelRt.anchorMin = new Vector2(0.5f, 0.5f);
            panelRt.anchorMax = new Vector2(0.5f, 0.5f);
            panelRt.pivot = new Vector2(0.5f, 0.5f);
            panelRt.sizeDelta = new Vector2(760f, 640f);
            panelRt.anchoredPosition = Vector2.zero;
            GameObject overlayBody = Widgets.CreateVerticalGroup(body, "PickerBody", true, true, true, true, 8,
                                                                 new Vector4(14f, 12f, 14f, 12f), new Color(0f, 0f, 0f, 0f));
            Widgets.SetLayoutElement(overlayBody, 720f, null, 1f, 600f, null, 1f);
            GameObject header = UiHelpers.Row(overlayBody, "PickerHeader", 36, 8);
            UiHelpers.ThemedHeader(header);
            _title = UiHelpers.Label(header, "PickerTitle", "Выберите товар", 260, 1, 18, TextAlignmentOptions.Left);
            _title.TextMesh.fontStyle = FontStyles.Bold;
            // The title label becomes the drag handle and sets _dragHandle, which TickDrag passes
            // to DragService.
            UiHelpers.MakeDragHandle(_title, out _dragHandle);
            UiHelpers.Button(header, "PickerClose", "X", 40, 30).OnClick = Close;
            _search = UiHelpers.Input(overlayBody, "PickerSearch", "поиск: название или GUID", 0, 32);
            Widgets.SetLayoutElement(_search.GameObject, null, null, 1f, 32, 32, null);
            _hint = Widgets.CreateLabel(overlayBody, "PickerHint", string.Empty, TextAlignmentOptions.Left,
                                         new Color(0.63f, 0.68f, 0.76f), 13f, 28);
            Widgets.SetLayoutElement(_hint.GameObject, null, null, 1f, 20, 20, null);
            GameObject rows = Widgets.CreateScrollView(overlayBody, "PickerScroll", out _listContent,
                                                       out _);
            Widgets.SetLayoutElement(rows, null, null, 1f, 460, null, 1f);
            // Each keystroke triggers a full Rebuild with highlight 0, so typing removes the
            // highlight from the current item.
            _search.Component.onValueChanged.AddListener(new Action<string>(OnSearchChanged));
            UiHelpers.BindEdit(_search, () => _search.Component.text, _ => { }, Close);
        }

        private static void OnSearchChanged(string term)
        {
            Rebuild(term, 0);
        }

        /// <summary>
        /// filter the catalog and rebuild the visible result rows.
        /// </summary>
        private static void Rebuild(string term, int highlightGuid)
        {
            if (_listContent == null)
                return;
            foreach (GameObject row in _optionRows)
            {
                if (row != null)
                    UnityEngine.Object.DestroyImmediate(row);
            }
            _optionRows.Clear();
            List<ItemOption> all = CatalogService.Items;
            // A null or blank term becomes empty, and an empty needle matches every non-null item.
            string needle = (term ?? string.Empty).Trim();
            int shown = 0;
            int matched = 0;
            // The "no item" row has GUID 0 and always comes first; because searches pass 0, it is
            // the highlighted row after any edit.
            AddOption("(нет предмета)", 0, highlightGuid);
            for (int i = 0; i < all.Count; i++)
            {
                ItemOption item = all[i];
                if (item == null)
                    continue;
                // Names match case-insensitively; GUIDs match as a substring of their decimal
                // text, so "123" matches GUID 91234.
                bool hit = needle.Length == 0
                           || item.Display.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0
                           || item.Guid.ToString().IndexOf(needle, StringComparison.Ordinal) >= 0;
                if (!hit)
                    continue;
                // Matches are counted even past the row limit, so with 200 matches the hint
                // reports 200 found and 80 shown.
                matched++;
                if (shown >= MaxRows)
                    continue;
                AddOption(item.Display, item.Guid, highlightGuid);
                shown++;
            }
            _hint.TextMesh.text = needle.Length == 0
                ? $"Всего предметов: {all.Count}. Начните вводить название."
                : $"Найдено: {matched}, показано: {Math.Min(matched, MaxRows)}";
        }

        private static void AddOption(string text, int guid, int highlightGuid)
        {
            GameObject row = UiHelpers.Row(_listContent, "PickerRow", 32, 4);
            ButtonRef option = Widgets.CreateButton(row, "PickerOption", text,
                guid == highlightGuid ? new Color(0.18f, 0.32f, 0.2f, 1f) : (Color?)null);
            Widgets.SetLayoutElement(option.GameObject, 620f, null, 1f, 30, 30);
            // The row for highlightGuid gets a tinted base colour plus the selected theme; other
            // rows get the normal button theme.
            if (guid == highlightGuid)
                UiHelpers.ThemedSelected(option);
            else
                UiHelpers.ThemedButton(option);
            // Each row's handler captures its own guid, so a click reports that row's item even
            // after later rebuilds.
            option.OnClick = () =>
            {
                // capture the callback before closing the picker
                Action<int> cb = _callback;
                Close();
                cb?.Invoke(guid);
            };
            _optionRows.Add(row);
        }
    }
}
