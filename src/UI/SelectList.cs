/*
 * A single shared pick-list popup that is built lazily. Open creates the panel once, under the
 * given host or else the window root, then stores the pick callback, rebuilds one button per item
 * and shows the panel. All state lives in static fields, so only one list exists at a time and
 * each Open replaces the previous callback. Clicking an item closes the panel before the callback
 * receives that item's index. TickDrag is meant to be called repeatedly, so the title label can
 * drag the panel within its parent.
 */
using System;
using System.Collections.Generic;
using ShopUI.Client.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ShopUI.Client.UI;

internal static class SelectList
{
    private static GameObject? _panel;
    private static GameObject? _list;
    private static GameObject? _dragHandle;
    private static LabelRef? _title;
    private static Action<int>? _callback;

    public static bool IsOpen => _panel != null && _panel.activeSelf;

    public static void TickDrag()
    {
        if (!IsOpen) return;
        // IsOpen has already confirmed that _panel is non-null and active.
        RectTransform panelRect = _panel!.GetComponent<RectTransform>();
        RectTransform? parentRect = _panel.transform.parent as RectTransform;
        DragService.Tick(
            panelRect,
            _dragHandle != null ? _dragHandle.transform : null,
            null,
            null,
            parentRect);
    }

    public static void Open(GameObject? host, string title, List<string> items, int selectedIndex, Action<int> onPick)
    {
        EnsureCreated(host);
        // If there is neither a host nor a window root, nothing is built, and onPick is neither
        // stored nor ever called.
        if (_panel == null) return;
        _callback = onPick;
        Rebuild(title, items, selectedIndex);
        _panel!.SetActive(true);
    }

    public static void Close()
    {
        if (_panel != null) _panel.SetActive(false);
        // Input suppression for 0.35 seconds runs even when no panel exists.
        InputSuppressionPatch.SuppressFor(0.35f);
    }

    private static void EnsureCreated(GameObject? host)
    {
        // The panel is built only once, so host arguments on later calls are ignored.
        if (_panel != null) return;

        if (host == null)
        {
            host = ShopUIWindow.Root;
            if (host == null) return;
        }

        _panel = Widgets.CreatePanel(host, "ShopUI.SelectList.Panel", out GameObject content,
            new Color(0.07f, 0.07f, 0.09f, 0.98f));
        UiHelpers.ThemedWindow(_panel.GetComponent<Image>());
        RectTransform rect = _panel.GetComponent<RectTransform>();
        rect.sizeDelta = new Vector2(520f, 420f);
        UiHelpers.PlaceOverWindow(rect);

        GameObject outer = Widgets.CreateVerticalGroup(content, "SelectListBody",
            padding: new Vector4(10f, 10f, 10f, 10f), background: new Color(0.09f, 0.05f, 0.16f, 0.94f));
        Widgets.SetLayoutElement(outer, preferredWidth: 500f, preferredHeight: 400f,
            flexibleWidth: 1f, flexibleHeight: 1f);
        UiHelpers.ThemedCard(outer);

        GameObject header = UiHelpers.Row(outer, "SelectListHeader", height: 30, spacing: 8);
        UiHelpers.ThemedHeader(header);
        _title = UiHelpers.Label(header, "SelectListTitle", "Выберите",
            width: 0, flexibleWidth: 1, fontSize: 15, alignment: TextAlignmentOptions.MidlineLeft);
        UiHelpers.MakeDragHandle(_title, out _dragHandle);

        GameObject scroll = Widgets.CreateScrollView(outer, "SelectListScroll", out _list, out Scrollbar _);
        Widgets.SetLayoutElement(scroll, preferredHeight: 320f, flexibleWidth: 1f, flexibleHeight: 1f);
        UiHelpers.ThemedScrollView(scroll);
    }

    private static void Rebuild(string title, List<string> items, int selectedIndex)
    {
        if (_list == null) return;

        // The loop runs backwards because DestroyImmediate removes a child at once and shifts the
        // indexes of the ones after it.
        for (int i = _list.transform.childCount - 1; i >= 0; i--)
        {
            GameObject child = _list.transform.GetChild(i).gameObject;
            if (child != null) UnityEngine.Object.DestroyImmediate(child);
        }

        if (_title != null) _title.TextMesh.text = title;

        // With null items the title is still updated and the list stays empty.
        if (items == null) return;

        for (int i = 0; i < items.Count; i++)
        {
            // Each closure captures its own copy, so the third button reports 2 rather than the
            // final loop value.
            int index = i;
            ButtonRef button = UiHelpers.Button(_list!, "SelectItem_" + i, items[i], width: 480);
            if (index == selectedIndex) UiHelpers.ThemedSelected(button);
            else UiHelpers.ThemedButton(button);
            button.OnClick = () =>
            {
                // The callback is read before Close, and the panel is already hidden when it runs,
                // so it may call Open again.
                Action<int>? callback = _callback;
                Close();
                callback?.Invoke(index);
            };
        }
    }
}
