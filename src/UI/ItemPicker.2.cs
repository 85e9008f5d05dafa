using System;
using System.Collections.Generic;
using ShopUI.Client.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ShopUI.Client.UI
{
    internal static class ItemPicker
    {
        /// <summary>
        /// Caps the buttons built per rebuild. Matches past the cap are still counted for the hint.
        /// </summary>
        private const int MaxRows = 80;

        private static GameObject _ui;
        private static GameObject _panel;
        private static GameObject _listContent;
        private static LabelRef _title;
        private static LabelRef _hint;
        private static InputFieldRef _search;
        private static Action<int> _callback;
        private static GameObject _dragHandle;
        private static readonly List<GameObject> _optionRows = new List<GameObject>();

        public static bool IsOpen => _panel != null && _panel.activeSelf;

        public static void TickDrag()
        {
            if (!IsOpen) return;
            RectTransform panel = _panel.GetComponent<RectTransform>();
            RectTransform parent = _panel.transform.parent as RectTransform;
            DragService.Tick(panel, _dragHandle != null ? _dragHandle.transform : null, ClampPosition, null, parent);
        }

        private static Vector2 ClampPosition(Vector2 position)
        {
            RectTransform parent = _panel != null ? _panel.transform.parent as RectTransform : null;
            RectTransform panel = _panel != null ? _panel.GetComponent<RectTransform>() : null;
            if (parent == null || panel == null) return position;
            Rect bounds = parent.rect;
            Vector2 half = panel.rect.size * 0.5f;
            float minX = bounds.xMin + half.x;
            float maxX = bounds.xMax - half.x;
            float minY = bounds.yMin + half.y;
            float maxY = bounds.yMax - half.y;
            // If the panel is larger than the parent, min exceeds max and the panel is centred
            // instead. Example: parent rect -400..400 with the 760-wide panel keeps x within
            // -20..20.
            position.x = minX > maxX ? bounds.center.x : Mathf.Clamp(position.x, minX, maxX);
            position.y = minY > maxY ? bounds.center.y : Mathf.Clamp(position.y, minY, maxY);
            return position;
        }

        public static void Open(string title, int currentGuid, Action<int> onPick)
        {
            // Stored before the UI is built so a row click always finds the handler of the latest
            // Open.
            _callback = onPick;
            EnsureCreated();
            UiHelpers.ClearFocus();
            _title.TextMesh.text = title;
            _panel.SetActive(true);
            _panel.transform.SetAsLastSibling();
            if (_ui != null) _ui.SetActive(true); // only our own canvas
            // Without notify, so OnSearchChanged does not run and rebuild with highlight 0, which
            // would drop the currentGuid highlight.
            _search.Component.SetTextWithoutNotify(string.Empty);
            Rebuild(string.Empty, currentGuid);
            Plugin.LogInstance.LogInfo($"[ShopUI] picker opened: '{title}', options={_optionRows.Count}");
        }

        public static void Close()
        {
            if (_panel != null) _panel.SetActive(false);
            UiHelpers.ClearFocus();
            ShopUI.Client.Patches.InputSuppressionPatch.SuppressFor(0.35f);
            Plugin.LogInstance.LogInfo("[ShopUI] picker closed");
        }

        private static void EnsureCreated()
        {
            // The window is built once and reused. Later opens only reset title, search and rows.
            if (_panel != null) return;
            GameObject root = ShopUIWindow.Root;
            // Without the main window root, the picker gets its own canvas, remembered in _ui so
            // Open can activate it.
            if (root == null) { _ui = Widgets.CreateCanvas("ShopUI.ItemPickerCanvas"); root = _ui; }

            _panel = Widgets.CreatePanel(root, "ShopUI.ItemPicker.Panel", out GameObject body,
                background: new Color(0.07f, 0.07f, 0.09f, 0.99f));
            UiHelpers.ThemedWindow(_panel.GetComponent<Image>());
            _panel.transform.SetAsLastSibling();
            RectTransform rt = _panel.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(760, 640);
            rt.anchoredPosition = Vector2.zero;

            GameObject container = Widgets.CreateVerticalGroup(body, "PickerBody",
                childControlWidth: true, childControlHeight: true, childForceWidth: true, childForceHeight: true,
                padding: new Vector4(14, 12, 14, 12), spacing: 8);
            Widgets.SetLayoutElement(container, preferredWidth: 720, preferredHeight: 600, flexibleWidth: 1, flexibleHeight: 1);

            GameObject header = UiHelpers.Row(container, "PickerHeader", 36, 8);
            UiHelpers.ThemedHeader(header);
            _title = UiHelpers.Label(header, "PickerTitle", "Выберите товар", 260, 1, 18,
                TextAlignmentOptions.Left);
            _title.TextMesh.fontStyle = FontStyles.Bold;
            // The title is the drag handle TickDrag passes to DragService.
            UiHelpers.MakeDragHandle(_title, out _dragHandle);
            UiHelpers.Button(header, "PickerClose", "X", 40).OnClick = Close;

            _search = UiHelpers.Input(container, "PickerSearch", "поиск: название или GUID", 0, 32);
            Widgets.SetLayoutElement(_search.GameObject, flexibleWidth: 1, preferredHeight: 32, minHeight: 32);

            _hint = Widgets.CreateLabel(container, "PickerHint", "", TextAlignmentOptions.Left,
                new Color(0.63f, 0.68f, 0.76f), 13f, 28);
            Widgets.SetLayoutElement(_hint.GameObject, preferredHeight: 20, minHeight: 20, flexibleWidth: 1);

            GameObject scroll = Widgets.CreateScrollView(container, "PickerScroll", out _listContent, out _);
            Widgets.SetLayoutElement(scroll, preferredHeight: 460, flexibleWidth: 1, flexibleHeight: 1);

            _search.Component.onValueChanged.AddListener(OnSearchChanged);
            UiHelpers.BindEdit(_search, () => _search.Component.text, _ => { }, Close);
        }

        /// <summary>
        /// Search rebuilds pass 0 as highlight, which matches the guid-0 "no item" row.
        /// </summary>
        private static void OnSearchChanged(string term) => Rebuild(term, 0);

        private static void Rebuild(string term, int highlightGuid)
        {
            if (_listContent == null) return;
            // Destroyed immediately rather than at end of frame, so old and new rows never share
            // the list in the same frame.
            foreach (GameObject row in _optionRows) if (row != null) UnityEngine.Object.DestroyImmediate(row);
            _optionRows.Clear();

            List<ItemOption> items = CatalogService.Items;
            string filter = (term ?? string.Empty).Trim();
            int shown = 0, total = 0;

            // The "no item" row (guid 0) is always first. It ignores the filter and is not counted
            // in shown or total.
            AddOption("(нет предмета)", 0, highlightGuid);

            for (int i = 0; i < items.Count; i++)
            {
                ItemOption item = items[i];
                if (item == null) continue;
                if (filter.Length > 0)
                {
                    // Name match ignores case. GUID match is a substring of the decimal text, so
                    // "12" hits 1234 and 5120.
                    bool nameHit = item.Display.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
                    bool guidHit = item.Guid.ToString().IndexOf(filter, StringComparison.Ordinal) >= 0;
                    if (!nameHit && !guidHit) continue;
                }
                total++;
                // Keeps looping past the cap so total reports every match.
                if (shown >= MaxRows) continue;
                AddOption(item.Display, item.Guid, highlightGuid);
                shown++;
            }

            // Example: 130 matches gives "Найдено: 130, показано: 80".
            _hint.TextMesh.text = filter.Length == 0
                ? $"Всего предметов: {items.Count}. Начните вводить название."
                : $"Найдено: {total}, показано: {Math.Min(total, MaxRows)}";
        }

        private static void AddOption(string text, int guid, int highlightGuid)
        {
            GameObject row = UiHelpers.Row(_listContent, "PickerRow", 32, 4);
            ButtonRef button = Widgets.CreateButton(row, "PickerOption", text,
                guid == highlightGuid ? (Color?)new Color(0.18f, 0.32f, 0.2f, 1f) : null);
            Widgets.SetLayoutElement(button.GameObject, preferredWidth: 620, flexibleWidth: 1, preferredHeight: 30, minHeight: 30);
            if (guid == highlightGuid) UiHelpers.ThemedSelected(button); else UiHelpers.ThemedButton(button);
            // The callback is copied and the picker closed before invoking. A handler that reopens
            // the picker can then set a new callback without affecting this call.
            button.OnClick = () => { Action<int> cb = _callback; Close(); cb?.Invoke(guid); };
            _optionRows.Add(row);
        }
    }
}
