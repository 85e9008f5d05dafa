/*
 * Builds and drives one static window for editing merchants. The window is a draggable panel with
 * a header, a toolbar, an editor card for the selected merchant, an offers table and a status
 * line, plus side docks that list merchants and skins. Opening takes two steps: Open records a
 * request and asks the server, and OnStateChanged (subscribed by Initialize to
 * ShopUiState.Changed) shows the panel when a "state" payload answers that request or carries
 * OpenPanel. Data flows from ShopUiState.Merchants and SelectedId through RefreshMerchants into
 * RefreshEditor and RefreshOffers, and edits write back into the selected MerchantDto. The shared
 * _suppressEvents flag stays set while widgets are filled from state, so handlers ignore those
 * programmatic writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ShopUI.Client.Net;
using ShopUI.Client.Patches;
using ShopUI.Client.Services;
using ShopUI.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ShopUI.Client.UI;

// Window for managing merchants.
public static class ShopUIWindow
{
    /// <summary>
    /// Canvas root shared with the HUD button, created lazily by EnsureCanvasRoot; nothing in this
    /// class destroys it.
    /// </summary>
    private static GameObject? _ui;
    /// <summary>
    /// The window itself: EnsureCreated uses "is null" to mean "not built yet", and its activeSelf
    /// is what IsOpen reports.
    /// </summary>
    private static GameObject? _panel;
    /// <summary>
    /// Content container handed back by Widgets.CreatePanel; the Body layout group is built inside
    /// it.
    /// </summary>
    private static GameObject? _content;
    /// <summary>
    /// Full-screen click catcher; ShowPanel turns it on and TickBlocker decides when it goes off.
    /// </summary>
    private static GameObject? _blocker;
    /// <summary>
    /// Status line at the bottom of the body; SetStatus does nothing until it exists.
    /// </summary>
    private static LabelRef? _status;
    /// <summary>
    /// Raised inside try/finally by RefreshEditor and RefreshMerchants while they write widget
    /// values; edit handlers and dock row clicks return early while it is true, so filling a field
    /// from state is not taken as a user edit.
    /// </summary>
    private static bool _suppressEvents;
    /// <summary>
    /// Unscaled time until which the blocker must stay up after a close; Close sets it to the close
    /// time plus 0.35 s.
    /// </summary>
    private static float _blockerUntil;
    /// <summary>
    /// Set by Close and by a denied open request, cleared by Open and ShowFromServer.
    /// </summary>
    private static bool _closedByUser;

    // Set when the user explicitly asked to open the menu; consumed by the first state reply.
    private static bool _openRequested;

    /// <summary>
    /// Stretched child of the panel that parents both docks, so they move with the window.
    /// </summary>
    private static GameObject? _overlay;
    /// <summary>
    /// Merchant dock box and the scroll content its rows are built into.
    /// </summary>
    private static GameObject? _merchantDock;
    private static GameObject? _merchantDockList;
    /// <summary>
    /// Skin dock box and the scroll content its theme rows are built into.
    /// </summary>
    private static GameObject? _skinDock;
    private static GameObject? _skinDockList;

    /// <summary>
    /// Editor-card widgets for the selected merchant, filled by RefreshEditor and read back by the
    /// edit handlers.
    /// </summary>
    private static InputFieldRef? _nameInput;
    private static ButtonRef? _traderButton;
    private static InputFieldRef? _restockInput;
    private static ToggleRef? _roamToggle;
    private static LabelRef? _stateLabel;

    /// <summary>
    /// Copy of ShopUiState.Revision, taken on each "state" payload.
    /// </summary>
    private static int _lastRevision;

    /// <summary>
    /// Text of the header skin button, rewritten by OnSkinChanged.
    /// </summary>
    private static TextMeshProUGUI? _skinLabel;
    /// <summary>
    /// Toolbar button that shows the selected merchant and opens the merchant dock;
    /// RefreshMerchants also uses it as its "window built" check.
    /// </summary>
    private static ButtonRef? _merchantButton;
    /// <summary>
    /// Scroll content that parents the offer rows built by AddRow.
    /// </summary>
    private static GameObject? _offersContent;

    /// <summary>
    /// False before the first build, because _panel is still null.
    /// </summary>
    public static bool IsOpen => _panel != null && _panel.activeSelf;

    /// <summary>
    /// Exposed for other UI code; Panel is also the parent passed to SelectList.Open here.
    /// </summary>
    internal static GameObject? Root => _ui;
    internal static GameObject? Panel => _panel;

    /// <summary>
    /// Removes the handler before adding it, so repeated calls leave exactly one subscription
    /// instead of stacking handlers.
    /// </summary>
    public static void Initialize()
    {
        ShopUiState.Changed -= OnStateChanged;
        ShopUiState.Changed += OnStateChanged;
        Plugin.LogInstance.LogInfo("[ShopUI] window handler subscribed");
    }

    /// <summary>
    /// Resolved by id on every access rather than cached, so it follows whatever
    /// ShopUiState.Merchants holds at that moment. It is null when SelectedId is empty or matches
    /// no merchant.
    /// </summary>
    public static MerchantDto? Selected => string.IsNullOrEmpty(ShopUiState.SelectedId)
        ? null
        : ShopUiState.Merchants.FirstOrDefault(m => m.Id == ShopUiState.SelectedId);

    public static void Toggle()
    {
        if (IsOpen)
        {
            Close();
        }
        else
        {
            Open();
        }
    }

    /// <summary>
    /// The status text is written before the request goes out, but SetStatus has no effect until
    /// the window has been built once.
    /// </summary>
    public static void Open()
    {
        _closedByUser = false;
        _openRequested = true;
        // The server decides whether this player may manage merchants; the window is shown
        // when its reply arrives.
        SetStatus("Загрузка...");
        AdminAuth.RequestOpen();
    }

    // Called only from OnStateChanged — when the server said, "open this menu".
    public static void ShowFromServer()
    {
        _closedByUser = false;
        bool wasOpen = IsOpen;
        if (!wasOpen)
        {
            ShowPanel();
        }

        if (wasOpen)
        {
            return; // already open — don't rebuild or resubscribe
        }

        KeybindPatch.DumpKeyLayout(Keyboard.current);
        Plugin.LogInstance.LogInfo("[ShopUI] window shown");
        RefreshMerchants();
    }

    /// <summary>
    /// The order matters: hide the panel and docks first, then flush and release game input, and
    /// finally start a short suppression window. _blockerUntil keeps the click blocker alive for
    /// the same 0.35 s, read later by TickBlocker.
    /// </summary>
    public static void Close()
    {
        _closedByUser = true;
        if (_panel != null)
        {
            _panel.SetActive(false);
        }

        CloseDocks();

        GameInputState.Flush();
        GameInputSuppressor.SetBlocked(false);
        InputActionObserver.Tick();
        InputActionObserver.ListMenuActions();
        // Keep game input suppressed for a moment so the closing key or click doesn't reach the game.
        InputSuppressionPatch.SuppressFor(0.35f);
        _blockerUntil = Time.unscaledTime + 0.35f;
    }

    /// <summary>
    /// Does nothing while the window is closed. It passes the title object as the drag handle (or
    /// null before the header exists), ClampPosition as the position filter, and the panel's parent
    /// rect as the space to move in.
    /// </summary>
    internal static void TickDrag()
    {
        if (_panel == null || !_panel.activeSelf)
        {
            return;
        }

        var rt = _panel.GetComponent<RectTransform>();
        var parent = _panel.transform.parent as RectTransform;
        DragService.Tick(rt, _dragHandle != null ? _dragHandle.transform : null, ClampPosition, null, parent);
    }

    /// <summary>
    /// Keeps the panel inside its parent rect, with an extra 240 px on both sides. That matches the
    /// 240 px docks that hang outside the panel edges. Example: parent x from -960 to 960 with a
    /// panel 1040 wide gives half 520, minX = -960+520+240 = -200 and maxX = 200. A parent only
    /// 1280 wide gives minX 120 &gt; maxX -120, so x snaps to the centre.
    /// </summary>
    private static Vector2 ClampPosition(Vector2 position)
    {
        var parent = _panel != null ? _panel.transform.parent as RectTransform : null;
        var rt = _panel != null ? _panel.GetComponent<RectTransform>() : null;
        if (parent == null || rt == null)
        {
            return position;
        }

        Rect canvasRect = parent.rect;
        Vector2 half = rt.rect.size * 0.5f;
        const float edgeMargin = 240f;
        float minX = canvasRect.xMin + half.x + edgeMargin;
        float maxX = canvasRect.xMax - half.x - edgeMargin;
        // Vertically there is no margin. With a parent 1080 high and the 760 px panel, half is
        // 380, so y is limited to the range -160..160.
        float minY = canvasRect.yMin + half.y;
        float maxY = canvasRect.yMax - half.y;
        position.x = minX > maxX ? canvasRect.center.x : Mathf.Clamp(position.x, minX, maxX);
        position.y = minY > maxY ? canvasRect.center.y : Mathf.Clamp(position.y, minY, maxY);
        return position;
    }

    /// <summary>
    /// EnsureCreated must run first; the null-forgiving use of _panel below relies on it. Docks are
    /// closed on every show, so the window always opens without a side list.
    /// </summary>
    private static void ShowPanel()
    {
        EnsureCreated();
        // Rebuild the catalog when the window opens.
        CatalogService.Rebuild();

        _panel!.SetActive(true);

        // Make sure the canvas itself is visible too.
        if (_ui != null)
        {
            _ui.SetActive(true);
        }

        CloseDocks();
        if (_blocker != null)
        {
            _blocker.SetActive(true);
        }

        // Block game input while the window is open.
        GameInputSuppressor.SetBlocked(true);
    }

    // The blocker stays up while the window is open and briefly after it closes, so the
    // closing click doesn't reach the game.
    internal static void TickBlocker()
    {
        if (_blocker == null)
        {
            return;
        }

        bool want = IsOpen || Time.unscaledTime < _blockerUntil;
        if (_blocker.activeSelf == want)
        {
            return;
        }

        _blocker.SetActive(want);
    }

    // The one ShopUI canvas, shared by the HUD button and the window; created on first use.
    internal static GameObject EnsureCanvasRoot()
    {
        if (_ui == null)
        {
            _ui = Widgets.CreateCanvas("ShopUI.Canvas");
        }

        return _ui;
    }

    /// <summary>
    /// Builds the whole window once; later calls return at the _panel check. The sections are added
    /// to one vertical Body group, so the order of the Build calls is their top-to-bottom order on
    /// screen. EnsureDocks runs last, after the panel exists, because the overlay is parented to
    /// it.
    /// </summary>
    private static void EnsureCreated()
    {
        if (_panel != null)
        {
            return;
        }

        EnsureCanvasRoot();

        // Nearly invisible full-screen overlay below the window that catches clicks outside it.
        _blocker = Widgets.CreateUIObject("ShopUI.Blocker", _ui, Vector2.zero);
        var blockerImage = _blocker.AddComponent<Image>();
        blockerImage.color = new Color(0, 0, 0, 0.01f);
        blockerImage.raycastTarget = true;
        var blockerRT = _blocker.GetComponent<RectTransform>();
        blockerRT.anchorMin = Vector2.zero;
        blockerRT.anchorMax = Vector2.one;
        blockerRT.offsetMin = Vector2.zero;
        blockerRT.offsetMax = Vector2.zero;
        // Moves the blocker to the start of the canvas children, so the panel created after it
        // draws above it and receives clicks first.
        _blocker.transform.SetAsFirstSibling();

        _panel = Widgets.CreatePanel(_ui, "ShopUI.Panel", out _content, new Color(0.07f, 0.07f, 0.09f, 0.98f), 1f);

        UiHelpers.ThemedWindow(_panel.GetComponent<Image>());
        var panelRect = _panel.GetComponent<RectTransform>();
        panelRect.anchorMin = new Vector2(0.5f, 0.5f);
        panelRect.anchorMax = new Vector2(0.5f, 0.5f);
        panelRect.pivot = new Vector2(0.5f, 0.5f);
        // A fixed 1040x760 size centred on the canvas; ClampPosition reads the live rect size, so
        // changing these numbers keeps the clamp consistent.
        panelRect.sizeDelta = new Vector2(1040, 760);
        panelRect.anchoredPosition = Vector2.zero;

        // "Body" group: one shared spacing for rows, cards, status — no hardcoded anchoredPosition anywhere.
        var body = Widgets.CreateVerticalGroup(
            _content!,
            "Body",
            childForceExpandHeight: false,
            childForceExpandWidth: true,
            childControlWidth: true,
            childControlHeight: true,
            spacing: 10,
            padding: new Vector4(16, 16, 16, 16),
            background: new Color(0, 0, 0, 0));
        Widgets.SetLayoutElement(body, 1000f, minHeight: 720f, flexibleWidth: 1f, flexibleHeight: 1f);

        BuildHeader(body);
        BuildToolbar(body);
        BuildEditorCard(body);
        BuildOffersSection(body);
        _status = Widgets.CreateLabel(body, "Status", "", TextAlignmentOptions.Left,
            new Color(0.8f, 0.85f, 0.9f), fontSize: 14, height: 28);
        // The status row gets a fixed 22 px height while stretching to the full width.
        Widgets.SetLayoutElement(_status.GameObject, minHeight: 22f, preferredHeight: 22f, flexibleWidth: 1f);
        EnsureDocks();
    }

    // The merchant and skin lists open as docks on an overlay beside the window.
    private static void EnsureDocks()
    {
        if (_merchantDock != null)
        {
            return;
        }

        _overlay = Widgets.CreateUIObject("ShopUI.Overlay", _panel!, Vector2.zero);
        // The overlay must not take part in the body's layout.
        var overlayLE = _overlay.AddComponent<LayoutElement>();
        // Without ignoreLayout the Body's vertical group would try to place the overlay as one
        // more row.
        overlayLE.ignoreLayout = true;
        var overlayRt = _overlay.GetComponent<RectTransform>();
        overlayRt.anchorMin = Vector2.zero;
        overlayRt.anchorMax = Vector2.one;
        overlayRt.offsetMin = Vector2.zero;
        overlayRt.offsetMax = Vector2.zero;

        _merchantDock = BuildDock("ShopUI.Dock.Merchants", "Торговцы", right: false, out _merchantDockList);
        _skinDock = BuildDock("ShopUI.Dock.Skins", "Скины", right: true, out _skinDockList);
        _merchantDock.SetActive(false);
        _skinDock.SetActive(false);
        RefreshMerchantDock();
        RefreshSkinDock();
    }

    /// <summary>
    /// Each dock is anchored at the middle of one panel edge, with its pivot on the opposite side,
    /// so it sits outside the panel. For right=true, pivot x 0 at anchor x 1 means the box starts
    /// at the panel's right edge and extends 240 px outward. The out parameter returns the scroll
    /// content that rows are added to.
    /// </summary>
    private static GameObject BuildDock(string name, string title, bool right, out GameObject list)
    {
        var box = Widgets.CreateUIObject(name, _overlay!, Vector2.zero);
        var boxImage = box.AddComponent<Image>();
        boxImage.color = new Color(0.07f, 0.07f, 0.09f, 0.98f);
        UiHelpers.ThemedWindow(boxImage);
        var boxRt = box.GetComponent<RectTransform>();
        if (right)
        {
            boxRt.anchorMin = new Vector2(1f, 0.5f);
            boxRt.anchorMax = new Vector2(1f, 0.5f);
            boxRt.pivot = new Vector2(0f, 0.5f);
            boxRt.anchoredPosition = Vector2.zero;
        }
        else
        {
            boxRt.anchorMin = new Vector2(0f, 0.5f);
            boxRt.anchorMax = new Vector2(0f, 0.5f);
            boxRt.pivot = new Vector2(1f, 0.5f);
            boxRt.anchoredPosition = Vector2.zero;
        }
        boxRt.sizeDelta = new Vector2(240, 700);

        // Header: title and close.
        var headerBar = Widgets.CreateUIObject(name + ".Header", box, Vector2.zero);
        var headerRt = headerBar.GetComponent<RectTransform>();
        headerRt.anchorMin = new Vector2(0, 1);
        headerRt.anchorMax = new Vector2(1, 1);
        headerRt.pivot = new Vector2(0.5f, 1);
        // The header is a 34 px strip pinned to the top edge: the bottom offset of -34 gives the
        // strip its height under the top anchors.
        headerRt.offsetMin = new Vector2(0, -34);
        headerRt.offsetMax = Vector2.zero;
        var headerImage = headerBar.AddComponent<Image>();
        headerImage.color = Color.clear;
        UiHelpers.ThemedHeader(headerBar);
        var headerGroup = Widgets.CreateHorizontalGroup(headerBar, "HeaderRow",
            childForceExpandHeight: false, childForceExpandWidth: false,
            childControlWidth: true, childControlHeight: true, spacing: 6,
            padding: new Vector4(8, 8, 0, 0), background: Color.clear);
        var rowRt = headerGroup.GetComponent<RectTransform>();
        rowRt.anchorMin = Vector2.zero;
        rowRt.anchorMax = Vector2.one;
        rowRt.offsetMin = Vector2.zero;
        rowRt.offsetMax = Vector2.zero;
        var titleLabel = UiHelpers.Label(headerGroup, "DockTitle", title, 0, 1, 15, TextAlignmentOptions.Left);
        titleLabel.TextMesh.enableWordWrapping = false;
        var close = UiHelpers.Button(headerGroup, "DockClose", "X", 34, 24);
        // The X closes both docks, not only this one.
        close.OnClick = CloseDocks;

        var scroll = Widgets.CreateScrollView(box, name + ".Scroll", out list, out _);
        var scrollRt = scroll.GetComponent<RectTransform>();
        scrollRt.anchorMin = Vector2.zero;
        scrollRt.anchorMax = Vector2.one;
        scrollRt.offsetMin = new Vector2(8, 8);
        // The scroll view is inset 8 px on the sides and bottom and 42 px from the top, leaving an
        // 8 px gap under the 34 px header.
        scrollRt.offsetMax = new Vector2(-8, -42);
        UiHelpers.ThemedScrollView(scroll);

        return box;
    }

    /// <summary>
    /// The docks are mutually exclusive. The new visibility is computed before the skin dock is
    /// hidden, so a second click on the merchant button closes the merchant dock.
    /// </summary>
    internal static void ToggleMerchantDock()
    {
        EnsureDocks();
        if (_merchantDock == null)
        {
            return;
        }

        bool show = !_merchantDock.activeSelf;
        _skinDock!.SetActive(false);
        _merchantDock.SetActive(show);
    }

    internal static void ToggleSkinDock()
    {
        EnsureDocks();
        if (_skinDock == null)
        {
            return;
        }

        bool show = !_skinDock.activeSelf;
        _merchantDock!.SetActive(false);
        _skinDock.SetActive(show);
    }

    /// <summary>
    /// Safe to call before the docks exist; each dock is checked for null.
    /// </summary>
    internal static void CloseDocks()
    {
        if (_merchantDock != null)
        {
            _merchantDock.SetActive(false);
        }

        if (_skinDock != null)
        {
            _skinDock.SetActive(false);
        }
    }

    /// <summary>
    /// Rebuilds the merchant list from scratch on every call. An empty list gets a placeholder
    /// button with no click handler. A filled circle marks placed merchants and a hollow one marks
    /// unplaced ones, and the selected merchant gets the selected theme.
    /// </summary>
    private static void RefreshMerchantDock()
    {
        if (_merchantDockList == null)
        {
            return;
        }

        ClearList(_merchantDockList);
        var merchants = ShopUiState.Merchants;
        if (merchants.Count == 0)
        {
            UiHelpers.ThemedButton(UiHelpers.Button(_merchantDockList, "DockEmpty", "торговцев нет", 196, 26));
            return;
        }

        for (int i = 0; i < merchants.Count; i++)
        {
            var merchant = merchants[i];
            // The for-loop variable is shared across iterations in C#, so the closure captures
            // this per-iteration copy; capturing i would hand every row merchants.Count.
            int index = i;
            string marker = merchant.Placed ? "● " : "○ ";
            string label = marker + (string.IsNullOrEmpty(merchant.Name) ? "Trader" : merchant.Name);
            // Rows are 196 px wide to fit inside the 240 px dock after the 8 px insets on each
            // side.
            var row = UiHelpers.Button(_merchantDockList, "DockMerchant_" + i, label, 196, 26);
            if (merchant.Id == ShopUiState.SelectedId)
            {
                UiHelpers.ThemedSelected(row);
            }
            else
            {
                UiHelpers.ThemedButton(row);
            }
            row.OnClick = () =>
            {
                if (_suppressEvents)
                {
                    return;
                }

                OnMerchantSelected(index);
            };
        }
    }

    /// <summary>
    /// Builds one row per theme in Theme.All. A click selects the theme, re-applies bound colours,
    /// stores the id in Plugin.ColorScheme, rebuilds this list, updates the header label and closes
    /// the docks.
    /// </summary>
    private static void RefreshSkinDock()
    {
        if (_skinDockList == null)
        {
            return;
        }

        ClearList(_skinDockList);
        foreach (var t in Theme.All)
        {
            bool active = t.Id == Theme.Current.Id;
            var row = ThemeButtons.Build(_skinDockList, t, active, 196);
            string id = t.Id;
            row.OnClick = () =>
            {
                Theme.SelectById(id);
                ThemeBinder.Apply();
                Plugin.ColorScheme = id;
                RefreshSkinDock();
                OnSkinChanged();
                CloseDocks();
            };
        }
    }

    /// <summary>
    /// Walks the children backwards because DestroyImmediate removes each child at once, which
    /// would shift the indices of a forward loop.
    /// </summary>
    private static void ClearList(GameObject list)
    {
        if (list == null)
        {
            return;
        }

        for (int i = list.transform.childCount - 1; i >= 0; i--)
        {
            // Deregister from ClickService before destroying, so a destroyed row can't be clicked.
            var child = list.transform.GetChild(i).gameObject;
            if (child == null)
            {
                continue;
            }

            var childRect = child.GetComponent<RectTransform>();
            if (childRect != null)
            {
                ClickService.Unregister(childRect);
            }

            UnityEngine.Object.DestroyImmediate(child);
        }
    }

    /// <summary>
    /// Each editor row pairs a 200 px right-aligned caption with its control. The two text inputs
    /// go through UiHelpers.BindEdit with a getter for the selected merchant's current value and a
    /// commit callback. With no selection, the getters fall back to an empty name and "0" minutes.
    /// </summary>
    private static void BuildEditorCard(GameObject parent)
    {
        var card = Widgets.CreateVerticalGroup(
            parent,
            "EditorCard",
            childForceExpandHeight: false,
            childForceExpandWidth: true,
            childControlWidth: true,
            childControlHeight: true,
            spacing: 8,
            padding: new Vector4(12, 10, 12, 10),
            background: new Color(0.11f, 0.11f, 0.14f, 0.95f));
        Widgets.SetLayoutElement(card, minHeight: 200f, preferredHeight: 200f, flexibleWidth: 1f, flexibleHeight: 0f);
        UiHelpers.ThemedCard(card);

        UiHelpers.Label(card, "EditorCaption", "Торговец", 0, 1, 16, TextAlignmentOptions.Left).TextMesh.fontStyle = FontStyles.Bold;

        var nameRow = UiHelpers.Row(card, "NameRow", 32);
        UiHelpers.Label(nameRow, "NameLabel", "Имя:", 200, 0, 15, TextAlignmentOptions.Right);
        _nameInput = UiHelpers.Input(nameRow, "NameInput", "название торговца", 300, 30);
        Widgets.SetLayoutElement(_nameInput.GameObject, 300f, flexibleWidth: 0f, minHeight: 30f, preferredHeight: 30f);
        _nameInput.Component!.textComponent.alignment = TextAlignmentOptions.Left;
        UiHelpers.BindEdit(_nameInput, () => Selected?.Name ?? string.Empty, ApplyName);

        var traderRow = UiHelpers.Row(card, "PrefabRow", 32);
        UiHelpers.Label(traderRow, "TraderLabel", "Префаб:", 200, 0, 15, TextAlignmentOptions.Right);
        _traderButton = UiHelpers.Button(traderRow, "TraderButton", "нет префабов", 300, 30);
        Widgets.SetLayoutElement(_traderButton.GameObject, 300f, flexibleWidth: 0f, minHeight: 30f, preferredHeight: 30f);
        // The prefab button opens a pick list instead of cycling through values.
        _traderButton.OnClick = OpenTraderList;

        var restockRow = UiHelpers.Row(card, "RestockRow", 32);
        UiHelpers.Label(restockRow, "RestockLabel", "Пополнение запасов, мин:", 200, 0, 15, TextAlignmentOptions.Right);
        _restockInput = UiHelpers.Input(restockRow, "RestockInput", "0", 90, 30);
        UiHelpers.BindEdit(_restockInput, () => Selected?.RestockMinutes.ToString() ?? "0", OnRestockEndEdit);
        _roamToggle = Widgets.CreateToggle(restockRow, "RoamToggle", Color.clear, 20, 20, label: "перемещается");
        Widgets.SetLayoutElement(_roamToggle.GameObject, 180f, 180f, minHeight: 30f);
        _roamToggle.OnValueChanged = OnRoamChanged;
        UiHelpers.ThemedToggle(_roamToggle);
        UiHelpers.Spacer(restockRow, "RestockSpacer");
        var place = UiHelpers.Button(restockRow, "Place", "Разместить здесь", 170, 30);
        place.OnClick = OnPlaceClicked;
        var despawn = UiHelpers.Button(restockRow, "Despawn", "Убрать из мира", 160, 30);
        UiHelpers.ThemedButton(despawn, () => UiHelpers.AccentDark);
        despawn.OnClick = OnDespawnClicked;

        // One-line explanation of the merchant's placed state, written by SetStateLabel.
        _stateLabel = UiHelpers.Label(
            UiHelpers.Row(card, "StateRow", 22), "StateLabel", "", 0, 1, 14, TextAlignmentOptions.Left);
        _stateLabel.TextMesh.enableWordWrapping = false;
    }

    // Removes the selected merchant from the world; its record stays in the config.
    private static void OnDespawnClicked()
    {
        var merchant = Selected;
        if (merchant == null)
        {
            SetStatus("Торговец не выбран.");
            return;
        }

        ShopUiState.Despawn(merchant);
        SetStatus("Торговец снимается с мира. Запись в конфиге сохраняется, но сам он не вернётся после перезапуска сервера — "
            + "поставить заново можно кнопкой «Разместить здесь».");
    }

    /// <summary>
    /// Requires a selection and hands the merchant to ShopUiState.Place. The status message asks
    /// the user to press Apply afterwards.
    /// </summary>
    private static void OnPlaceClicked()
    {
        var merchant = Selected;
        if (merchant == null)
        {
            SetStatus("Торговец не выбран.");
            return;
        }

        ShopUiState.Place(merchant);
        SetStatus("Позиция взята из точки прицела. Нажмите «Применить».");
    }

    /// <summary>
    /// Copies the selected merchant into the editor under _suppressEvents. Text inputs that have
    /// focus are not overwritten, so a state reply arriving mid-typing keeps the user's text. With
    /// no selection every field is reset. The offers table is refreshed after the flag has been
    /// cleared.
    /// </summary>
    private static void RefreshEditor()
    {
        var merchant = Selected;
        _suppressEvents = true;
        try
        {
            if (merchant == null)
            {
                _nameInput!.Text = string.Empty;
                _restockInput!.Text = "0";
                _roamToggle!.SetToggleValueWithoutEvent(false);
                RefreshTraderOptions(null);
                SetStateLabel(null);
            }
            else
            {
                if (_nameInput!.Component == null || !_nameInput.Component.isFocused)
                {
                    _nameInput.Text = merchant.Name ?? string.Empty;
                }

                if (_restockInput!.Component == null || !_restockInput.Component.isFocused)
                {
                    _restockInput.Text = merchant.RestockMinutes.ToString();
                }

                _roamToggle!.SetToggleValueWithoutEvent(merchant.Roam);
                RefreshTraderOptions(merchant);
                SetStateLabel(merchant);
            }
        }
        finally
        {
            _suppressEvents = false;
        }

        RefreshOffers();
    }

    /// <summary>
    /// Empty text with no selection; otherwise one of two explanations depending on Placed.
    /// </summary>
    private static void SetStateLabel(MerchantDto? merchant)
    {
        if (_stateLabel == null)
        {
            return;
        }

        _stateLabel.TextMesh.text = merchant == null
            ? ""
            : merchant.Placed
                ? "● В мире: виден игрокам, над ним висит подпись с названием."
                : "○ Снят с мира: сам не вернётся после перезапуска сервера — «Разместить здесь», потом «Применить».";
    }

    /// <summary>
    /// Looks up the merchant's prefab in the catalog by Guid. If there is no merchant or no match,
    /// it falls back to index 0. Example: a TraderPrefab missing from the catalog gives index -1,
    /// then 0, so the button shows the first catalog entry even though the merchant's value is
    /// unchanged. An empty catalog shows the placeholder text.
    /// </summary>
    private static void RefreshTraderOptions(MerchantDto? merchant)
    {
        if (_traderButton == null)
        {
            return;
        }

        var traders = CatalogService.Traders;
        int index = merchant == null ? 0 : traders.FindIndex(t => t.Guid == merchant.TraderPrefab);
        if (index < 0)
        {
            index = 0;
        }

        string label = traders.Count == 0 ? "нет префабов" : traders[index].Display;
        if (_traderButton.Label != null)
        {
            _traderButton.Label.text = label;
        }
    }

    /// <summary>
    /// Labels follow catalog order, so the index the list returns maps straight back into
    /// CatalogService.Traders. With an empty catalog the single placeholder label can still be
    /// picked, but OnTraderSelected rejects it because index 0 is not below a count of 0.
    /// </summary>
    private static void OpenTraderList()
    {
        var traders = CatalogService.Traders;
        var labels = new List<string>();
        foreach (var t in traders)
        {
            labels.Add(t.Display);
        }

        if (labels.Count == 0)
        {
            labels.Add("нет префабов");
        }

        int current = 0;
        var merchant = Selected;
        if (merchant != null)
        {
            int i = traders.FindIndex(t => t.Guid == merchant.TraderPrefab);
            if (i >= 0)
            {
                current = i;
            }
        }

        SelectList.Open(Panel!, "Префаб торговца", labels, current, OnTraderSelected);
    }

    /// <summary>
    /// The index is checked against the live catalog. The new Guid is written, the merchant is
    /// marked dirty and an upsert is sent right away.
    /// </summary>
    private static void OnTraderSelected(int index)
    {
        if (_suppressEvents)
        {
            return;
        }

        var merchant = Selected;
        if (merchant == null || index < 0 || index >= CatalogService.Traders.Count)
        {
            return;
        }

        merchant.TraderPrefab = CatalogService.Traders[index].Guid;
        ShopUiState.MarkDirty(merchant);
        SaveSelected(merchant);
    }

    /// <summary>
    /// A blank name becomes "Trader" and other names are trimmed. Example: "  Bob  " is stored as
    /// "Bob", and re-entering "Bob" later is skipped as unchanged. A real change is sent
    /// immediately.
    /// </summary>
    private static void ApplyName(string? text)
    {
        if (_suppressEvents)
        {
            return;
        }

        var merchant = Selected;
        if (merchant == null)
        {
            SetStatus("Сначала выберите торговца.");
            return;
        }

        var name = string.IsNullOrWhiteSpace(text) ? "Trader" : text!.Trim();
        if (name == merchant.Name)
        {
            return; // nothing changed — nothing to save
        }

        merchant.Name = name;
        ShopUiState.MarkDirty(merchant);
        SaveSelected(merchant);

        // The toolbar button shows the merchant's name — keep it in sync, otherwise it still
        // shows whatever was there when the window was opened.
        RefreshMerchants();
        SetStatus("Торговец переименован: " + name);
    }

    /// <summary>
    /// Accepts only non-negative integers after trimming; "abc" or "-5" leaves the value unchanged
    /// and shows a hint. Example: "15" stores 15 and sends an upsert, and "0" turns restocking off
    /// according to the status text.
    /// </summary>
    private static void OnRestockEndEdit(string? text)
    {
        if (_suppressEvents)
        {
            return;
        }

        var merchant = Selected;
        if (merchant == null)
        {
            return;
        }

        if (!int.TryParse((text ?? string.Empty).Trim(), out var minutes) || minutes < 0)
        {
            SetStatus("Пополнение: нужно целое число минут (0 — отключить).");
            return;
        }

        if (minutes == merchant.RestockMinutes)
        {
            return; // nothing changed — nothing to save
        }

        merchant.RestockMinutes = minutes;
        ShopUiState.MarkDirty(merchant);
        SaveSelected(merchant);
        SetStatus(minutes > 0 ? $"Запасы пополняются каждые {minutes} мин." : "Пополнение отключено (0 мин).");
    }

    /// <summary>
    /// Writes the toggle value straight into the merchant and sends it right away; events raised by
    /// SetToggleValueWithoutEvent never reach this handler.
    /// </summary>
    private static void OnRoamChanged(bool value)
    {
        if (_suppressEvents)
        {
            return;
        }

        var merchant = Selected;
        if (merchant == null)
        {
            return;
        }

        merchant.Roam = value;
        ShopUiState.MarkDirty(merchant);
        SaveSelected(merchant);
    }

    /// <summary>
    /// Sends one "upsert" payload carrying the whole merchant object through BridgeClient. This
    /// differs from the Apply button, which goes through ShopUiState.ApplyAll.
    /// </summary>
    private static void SaveSelected(MerchantDto merchant)
    {
        if (merchant == null)
        {
            return;
        }

        BridgeClient.Send(new Payload { Type = "upsert", Merchant = merchant });
    }

    /// <summary>
    /// The header row holds the title, which also serves as the drag handle, then the skin button
    /// and the close button, in that order.
    /// </summary>
    private static void BuildHeader(GameObject parent)
    {
        var header = UiHelpers.Row(parent, "Header", 40);
        UiHelpers.ThemedHeader(header);
        var title = UiHelpers.Label(header, "Title", "ShopUI — управление торговцами", 320, 1, 20, TextAlignmentOptions.Left);
        title.TextMesh.fontStyle = FontStyles.Bold;
        title.TextMesh.enableWordWrapping = false;
        // The title doubles as the drag handle, so it has to receive raycasts.
        title.TextMesh.raycastTarget = true;
        _dragHandle = title.GameObject;

        var skinButton = UiHelpers.Button(header, "Skin", "Скин: " + Theme.Current.Label, 180, 30);
        skinButton.OnClick = ToggleSkinDock;
        _skinLabel = skinButton.GameObject.GetComponentInChildren<TextMeshProUGUI>();

        var closeButton = UiHelpers.Button(header, "Close", "X", 42, 30);
        closeButton.OnClick = Close;
    }

    /// <summary>
    /// Set by BuildHeader; TickDrag passes null as the handle until it exists.
    /// </summary>
    private static GameObject? _dragHandle;

    // The button with the skin name must reflect what actually got picked — otherwise we don't know
    // which skin is active.
    public static void OnSkinChanged()
    {
        if (_skinLabel != null)
        {
            _skinLabel.text = "Скин: " + Theme.Current.Label;
        }

        RefreshSkinDock();
        SetStatus("Скин: " + Theme.Current.Label);
        ClickService.ResetBaseColors();
    }

    /// <summary>
    /// The spacer after the merchant button pushes the action buttons to the right end of the
    /// toolbar.
    /// </summary>
    private static void BuildToolbar(GameObject parent)
    {
        var bar = UiHelpers.Row(parent, "Toolbar", 34);
        UiHelpers.Label(bar, "MerchantLabel", "Торговец:", 100, 0, 15, TextAlignmentOptions.Left);

        _merchantButton = UiHelpers.Button(bar, "MerchantButton", "нет торговцев", 300, 30);
        Widgets.SetLayoutElement(_merchantButton.GameObject, 300f, flexibleWidth: 0f, minHeight: 30f, preferredHeight: 30f);
        _merchantButton.OnClick = ToggleMerchantDock;

        UiHelpers.Spacer(bar, "ToolbarSpacer");
        var add = UiHelpers.Button(bar, "Add", "Новый", 100, 30);
        add.OnClick = OnAddClicked;

        var delete = UiHelpers.Button(bar, "Delete", "Удалить", 100, 30);
        delete.OnClick = OnDeleteClicked;

        var apply = UiHelpers.Button(bar, "Apply", "Применить", 130, 30);
        UiHelpers.ThemedButton(apply, () => UiHelpers.AccentBright);
        apply.OnClick = OnApplyClicked;

        var removeAll = UiHelpers.Button(bar, "RemoveAll", "Убрать всех из мира", 190, 30);
        UiHelpers.ThemedButton(removeAll, () => UiHelpers.AccentDark);
        removeAll.OnClick = OnRemoveAllClicked;
    }

    // A second click confirms, so an accidental press can't wipe every merchant from the world.
    private static bool _removeAllArmed;

    private static void OnRemoveAllClicked()
    {
        if (!_removeAllArmed)
        {
            _removeAllArmed = true;
            SetStatus("Точно? Нажмите ещё раз, чтобы убрать всех торговцев из мира.");
            return;
        }

        _removeAllArmed = false;
        ShopUiState.RemoveAllFromWorld();
        SetStatus("Запрос на снятие всех торговцев с мира отправлен.");
    }

    /// <summary>
    /// Null payloads are ignored, and so are types other than "state", "toast" and "denied". A
    /// "state" payload shows the window only when an open request is pending or OpenPanel is true.
    /// Showing clears _openRequested, so later state payloads only refresh the contents.
    /// </summary>
    private static void OnStateChanged(Payload? payload)
    {
        if (payload == null)
        {
            return;
        }

        if (payload.Type == "state")
        {
            // The window opens on the first state after an explicit open request, or when the
            // server asks for it.
            if (_openRequested || payload.OpenPanel == true)
            {
                _openRequested = false;
                ShowFromServer();
            }
            _lastRevision = ShopUiState.Revision;
            RefreshMerchants();
            // The version warning is written after the refresh, so it replaces any earlier status
            // text.
            if (ShopUiState.VersionMismatch)
            {
                SetStatus($"Внимание: версия сервера {ShopUiState.ServerVersion}, "
                    + $"клиента {Plugin.Version}. Обе части должны быть одной версии.");
            }
        }
        else if (payload.Type == "toast" || payload.Type == "denied")
        {
            var message = payload.Message ?? string.Empty;
            // Only a message carrying the server's verdict on admin rights updates them.
            if (payload.AdminGranted.HasValue)
            {
                AdminAuth.OnAdminAuthResult(payload.AdminGranted.Value);
            }

            // While the window is closed, a denial is shown as a toast only if it answers the
            // user's own open request.
            if (payload.Type == "denied" && !IsOpen)
            {
                if (_openRequested)
                {
                    _closedByUser = true;
                    _openRequested = false;
                    Toast.Show(message, 4f);
                    Plugin.LogInstance.LogInfo($"[ShopUI] open denied: {message}");
                }
                return;
            }

            SetStatus(message);
        }
    }

    /// <summary>
    /// Does nothing before the window is built. If SelectedId matches no merchant and the list is
    /// not empty, selection falls back to the first merchant. Example: after deleting the selected
    /// merchant, the old id gives -1, so merchants[0] becomes selected. With an empty list,
    /// SelectedId is left as it was and the label says there are no merchants.
    /// </summary>
    private static void RefreshMerchants()
    {
        if (_merchantButton == null)
        {
            return;
        }

        _suppressEvents = true;
        try
        {
            var merchants = ShopUiState.Merchants;
            int selected = merchants.FindIndex(m => m.Id == ShopUiState.SelectedId);
            if (selected < 0 && merchants.Count > 0)
            {
                selected = 0;
                ShopUiState.SelectedId = merchants[0].Id;
            }

            string label = "нет торговцев";
            if (selected >= 0 && selected < merchants.Count)
            {
                var m = merchants[selected];
                label = (m.Placed ? "● " : "○ ") + (string.IsNullOrEmpty(m.Name) ? "Trader" : m.Name);
            }

            if (_merchantButton.Label != null)
            {
                _merchantButton.Label.text = label;
            }

            RefreshMerchantDock();
        }
        finally
        {
            _suppressEvents = false;
        }

        // The editor refresh runs after suppression ends, but it sets its own flag around the
        // widget writes.
        RefreshEditor();
    }

    /// <summary>
    /// Builds a pick list with the same filled or hollow markers as the dock. The index passed as
    /// current may be -1 when nothing is selected. With no merchants, a single hint line is shown,
    /// and choosing it is rejected by OnMerchantSelected's bounds check.
    /// </summary>
    private static void OpenMerchantList()
    {
        var labels = new List<string>();
        foreach (var m in ShopUiState.Merchants)
        {
            string marker = m.Placed ? "● " : "○ ";
            labels.Add(marker + (string.IsNullOrEmpty(m.Name) ? "Trader" : m.Name));
        }

        if (labels.Count == 0)
        {
            labels.Add("торговцев нет — нажмите «Новый»");
        }

        int selected = ShopUiState.Merchants.FindIndex(m => m.Id == ShopUiState.SelectedId);
        SelectList.Open(Panel!, "Торговец", labels, selected, OnMerchantSelected);
    }

    /// <summary>
    /// Ignored during suppression or when out of range. Otherwise it stores the merchant's id (not
    /// the index) as the selection and redraws the toolbar, dock and editor.
    /// </summary>
    private static void OnMerchantSelected(int index)
    {
        if (_suppressEvents)
        {
            return;
        }

        if (index < 0 || index >= ShopUiState.Merchants.Count)
        {
            return;
        }

        ShopUiState.SelectedId = ShopUiState.Merchants[index].Id;
        Plugin.LogInstance.LogInfo(
            $"[ShopUI] merchant selected: '{ShopUiState.Merchants[index].Name}' ({index})");
        RefreshMerchants();
        RefreshEditor();
    }

    /// <summary>
    /// Creates the merchant only locally through UpsertLocal; nothing is sent here. The id is a
    /// fresh Guid in "N" format, 32 hex digits with no hyphens. The merchant starts unplaced, not
    /// roaming, with no restock and no offers. SelectedId is set before RefreshMerchants so the new
    /// merchant is not replaced by the first-merchant fallback.
    /// </summary>
    private static void OnAddClicked()
    {
        var merchant = new MerchantDto
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = "Новый торговец",
            TraderPrefab = 1631713257,
            Placed = false,
            Roam = false,
            RestockMinutes = 0,
            Offers = new List<OfferDto>()
        };
        ShopUiState.SelectedId = merchant.Id;
        ShopUiState.UpsertLocal(merchant);
        RefreshMerchants();
        SetStatus("Торговец создан: выберите префаб, задайте имя, затем «Разместить здесь» и «Применить».");
    }

    /// <summary>
    /// A local delete only. RefreshMerchants then moves the selection to the first remaining
    /// merchant, and the status tells the user that Apply removes it from the world.
    /// </summary>
    private static void OnDeleteClicked()
    {
        if (string.IsNullOrEmpty(ShopUiState.SelectedId))
        {
            SetStatus("Торговец не выбран.");
            return;
        }

        ShopUiState.DeleteLocal(ShopUiState.SelectedId);
        RefreshMerchants();
        SetStatus("Торговец удалён. Нажмите «Применить», чтобы убрать его из мира.");
    }

    /// <summary>
    /// Hands everything to ShopUiState.ApplyAll; the status says changes were sent, not that they
    /// were accepted.
    /// </summary>
    private static void OnApplyClicked()
    {
        ShopUiState.ApplyAll();
        SetStatus("Изменения отправлены на сервер...");
    }

    /// <summary>
    /// A no-op until the window has been built; a null message is shown as empty text.
    /// </summary>
    private static void SetStatus(string message)
    {
        if (_status != null)
        {
            _status.TextMesh.text = message ?? string.Empty;
        }
    }

    // A persistent header above the rows — otherwise the columns are anonymous.
    private static void BuildOffersSection(GameObject parent)
    {
        var card = Widgets.CreateVerticalGroup(
            parent,
            "OffersCard",
            childForceExpandHeight: false,
            childForceExpandWidth: true,
            childControlWidth: true,
            childControlHeight: true,
            spacing: 8,
            padding: new Vector4(12, 10, 12, 10),
            background: new Color(0.11f, 0.11f, 0.14f, 0.95f));
        Widgets.SetLayoutElement(card, minHeight: 360f, flexibleWidth: 1f, flexibleHeight: 1f);
        UiHelpers.ThemedCard(card);

        var header = UiHelpers.Row(card, "OffersHeader", 34);
        UiHelpers.ThemedHeader(header);
        UiHelpers.Label(header, "OffersTitle", "Ассортимент", 0, 1, 16, TextAlignmentOptions.Left).TextMesh.fontStyle = FontStyles.Bold;
        var addBtn = UiHelpers.Button(header, "AddOffer", "Добавить товар", 180, 30);
        addBtn.OnClick = OnAddOfferClicked;

        var columns = UiHelpers.Row(card, "OffersColumns", 22, spacing: 6);
        UiHelpers.Caption(columns, "ColOutput", "Продаём (товар)", 300, 0, TextAlignmentOptions.Center);
        UiHelpers.Caption(columns, "ColOutputAmount", "Кол-во", 80, 0, TextAlignmentOptions.Center);
        UiHelpers.Caption(columns, "ColInput", "Получаем (оплата)", 240, 0, TextAlignmentOptions.Center);
        UiHelpers.Caption(columns, "ColInputAmount", "Кол-во", 80, 0, TextAlignmentOptions.Center);
        UiHelpers.Caption(columns, "ColStock", "Запас", 80, 0, TextAlignmentOptions.Center);
        UiHelpers.Caption(columns, "ColRemove", "", 34, 0, TextAlignmentOptions.Center);
        UiHelpers.Spacer(columns, "OffersColumnsSpacer");

        var scroll = Widgets.CreateScrollView(card, "OffersScroll", out _offersContent, out _);
        Widgets.SetLayoutElement(scroll, minHeight: 260f, flexibleWidth: 1f, flexibleHeight: 1f);
        UiHelpers.ThemedScrollView(scroll);
    }

    /// <summary>
    /// One row per offer of the selected merchant, in list order, so _rows[i] shows Offers[i] after
    /// RefreshOffers.
    /// </summary>
    private static readonly List<OfferRow> _rows = new();

    // While the row count stays the same, update the rows in place instead of rebuilding them,
    // so fields being edited aren't destroyed.
    private static void RefreshOffers()
    {
        if (_offersContent == null)
        {
            return;
        }

        var offers = Selected?.Offers ?? new List<OfferDto>();
        if (_rows.Count != offers.Count)
        {
            foreach (var row in _rows)
            {
                if (row.Root != null)
                {
                    UnityEngine.Object.DestroyImmediate(row.Root);
                }
            }
            _rows.Clear();
            foreach (var offer in offers)
            {
                if (offer != null)
                {
                    AddRow(offer);
                }
            }
            return;
        }

        for (int i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            var offer = offers[i];
            if (offer == null)
            {
                continue;
            }
            row.Offer = offer;
            SetButtonText(row.OutputButton, ItemLabel(offer.Output));
            SetButtonText(row.InputButton, ItemLabel(offer.Input));
            if (row.OutputAmount.Component != null && !row.OutputAmount.Component.isFocused)
            {
                row.OutputAmount.Text = offer.OutputAmount.ToString();
            }
            if (row.InputAmount.Component != null && !row.InputAmount.Component.isFocused)
            {
                row.InputAmount.Text = offer.InputAmount.ToString();
            }
            if (row.Stock.Component != null && !row.Stock.Component.isFocused)
            {
                row.Stock.Text = offer.Stock.ToString();
            }
        }
    }

    // Only accepts whole numbers in a sane range.
    private static bool TryParseAmount(string? text, out int value)
    {
        if (!int.TryParse((text ?? string.Empty).Trim(), out value))
        {
            return false;
        }

        return value >= 0 && value <= ushort.MaxValue;
    }

    /// <summary>
    /// Writes into row.Offer, the offer this row currently shows. Unlike the editor fields, offer
    /// edits only mark the merchant dirty through SaveOffers, and no upsert is sent from here.
    /// </summary>
    private static void OnOutputAmountChanged(OfferRow? row, string? text)
    {
        if (_suppressEvents || row == null)
        {
            return;
        }

        if (!TryParseAmount(text, out int value))
        {
            SetStatus("Количество товара: нужно целое число.");
            return;
        }

        if (value == row.Offer.OutputAmount)
        {
            return; // nothing changed — nothing to save
        }

        row.Offer.OutputAmount = value;
        SaveOffers();
    }

    /// <summary>
    /// Same flow as the sold amount, applied to the payment amount.
    /// </summary>
    private static void OnInputAmountChanged(OfferRow? row, string? text)
    {
        if (_suppressEvents || row == null)
        {
            return;
        }

        if (!TryParseAmount(text, out int value))
        {
            SetStatus("Количество оплаты: нужно целое число.");
            return;
        }

        if (value == row.Offer.InputAmount)
        {
            return; // nothing changed — nothing to save
        }

        row.Offer.InputAmount = value;
        SaveOffers();
    }

    /// <summary>
    /// Same flow again, for the stock count.
    /// </summary>
    private static void OnStockChanged(OfferRow? row, string? text)
    {
        if (_suppressEvents || row == null)
        {
            return;
        }

        if (!TryParseAmount(text, out int value))
        {
            SetStatus("Запас: нужно целое число.");
            return;
        }

        if (value == row.Offer.Stock)
        {
            return; // nothing changed — nothing to save
        }

        row.Offer.Stock = value;
        SaveOffers();
    }

    /// <summary>
    /// Removes the offer by the object the row holds. ClearOffers is true only when the list
    /// becomes empty. The count has changed, so RefreshOffers rebuilds the whole table before the
    /// merchant is marked dirty.
    /// </summary>
    private static void OnRemoveClicked(OfferRow? row)
    {
        if (row == null)
        {
            return;
        }

        var merchant = Selected;
        if (merchant?.Offers == null)
        {
            return;
        }

        merchant.Offers.Remove(row.Offer);
        merchant.ClearOffers = merchant.Offers.Count == 0;
        RefreshOffers();
        SaveOffers();
        SetStatus("Товар удалён из ассортимента.");
    }

    /// <summary>
    /// Creates the offer list if it is missing. The new offer has item ids of 0, which ItemLabel
    /// shows as "not chosen yet", and amounts and stock of 1. The count grows, so the table
    /// rebuilds with the new row at the end.
    /// </summary>
    private static void OnAddOfferClicked()
    {
        var merchant = Selected;
        if (merchant == null)
        {
            SetStatus("Сначала выберите или создайте торговца.");
            return;
        }

        merchant.Offers ??= new List<OfferDto>();
        merchant.Offers.Add(new OfferDto { Output = 0, OutputAmount = 1, Input = 0, InputAmount = 1, Stock = 1 });
        RefreshOffers();
        SaveOffers();
        SetStatus("Позиция добавлена. Выберите товар и цену.");
    }

    /// <summary>
    /// Only marks the selected merchant dirty; sending happens through other paths such as Apply.
    /// </summary>
    private static void SaveOffers()
    {
        var merchant = Selected;
        if (merchant == null)
        {
            return;
        }

        ShopUiState.MarkDirty(merchant);
    }

    /// <summary>
    /// The closures capture the OfferRow object, not the offer, so when RefreshOffers re-points
    /// row.Offer the getters and handlers follow the new offer without rebuilding the row. The
    /// initial texts are written last, once every field exists.
    /// </summary>
    private static void AddRow(OfferDto offer)
    {
        var rowObj = UiHelpers.Row(_offersContent, "OfferRow", 34, spacing: 6);
        var row = new OfferRow { Offer = offer, Root = rowObj };

        row.OutputButton = UiHelpers.Button(rowObj, "OutputItem", ItemLabel(offer.Output), 300, 30);
        row.OutputButton.OnClick = () => OnPickOutput(row);

        row.OutputAmount = UiHelpers.Input(rowObj, "OutputAmount", "кол-во", 80, 30);
        UiHelpers.BindEdit(row.OutputAmount,
            () => row.Offer.OutputAmount.ToString(),
            text => OnOutputAmountChanged(row, text));

        row.InputButton = UiHelpers.Button(rowObj, "InputItem", ItemLabel(offer.Input), 240, 30);
        row.InputButton.OnClick = () => OnPickInput(row);

        row.InputAmount = UiHelpers.Input(rowObj, "InputAmount", "кол-во", 80, 30);
        UiHelpers.BindEdit(row.InputAmount,
            () => row.Offer.InputAmount.ToString(),
            text => OnInputAmountChanged(row, text));

        row.Stock = UiHelpers.Input(rowObj, "Stock", "запас", 80, 30);
        UiHelpers.BindEdit(row.Stock,
            () => row.Offer.Stock.ToString(),
            text => OnStockChanged(row, text));

        row.Remove = UiHelpers.Button(rowObj, "Remove", "X", 34, 30);
        row.Remove.OnClick = () => OnRemoveClicked(row);
        UiHelpers.Spacer(rowObj, "OfferSpacer");

        // Keep the remove button's text red regardless of skin.
        var removeText = row.Remove.GameObject.GetComponentInChildren<TextMeshProUGUI>();
        if (removeText != null)
        {
            ThemeBinder.Bind(removeText, () => UiHelpers.DenyRed);
        }

        row.OutputAmount.Text = offer.OutputAmount.ToString();
        row.InputAmount.Text = offer.InputAmount.ToString();
        row.Stock.Text = offer.Stock.ToString();
        _rows.Add(row);
    }

    // Guid 0 means no item has been chosen yet.
    private static string ItemLabel(int guid)
    {
        if (guid == 0)
        {
            return "(выбрать товар)";
        }

        var item = CatalogService.FindItem(guid);
        return item == null ? guid.ToString() : item.Display;
    }

    /// <summary>
    /// Changes only the first TMP_Text found under the button; a null button is ignored.
    /// </summary>
    private static void SetButtonText(ButtonRef button, string text)
    {
        if (button == null)
        {
            return;
        }
        var tmp = button.GameObject.GetComponentInChildren<TMP_Text>();
        if (tmp != null)
        {
            tmp.text = text;
        }
    }

    /// <summary>
    /// The merchant id and the offer's index are captured when the picker opens, and the callback
    /// resolves the offer again from them. If that merchant or index no longer exists, the pick is
    /// dropped. An index of -1, for an offer not found in the selected merchant, makes FindOffer
    /// return null, so the pick is ignored.
    /// </summary>
    private static void OnPickOutput(OfferRow? row)
    {
        if (row == null)
        {
            return;
        }

        // Address the offer by merchant id + index, not by the reference captured at click time,
        // which may be stale by the time the pick arrives.
        string merchantId = ShopUiState.SelectedId;
        int index = IndexOfOffer(row.Offer);
        ItemPicker.Open("Выберите продаваемый товар", row.Offer.Output, (guid) =>
        {
            var offer = FindOffer(merchantId, index);
            if (offer == null)
            {
                return;
            }
            offer.Output = guid;
            SaveOffers();
            RefreshOffers();
        });
    }

    /// <summary>
    /// Same re-resolution as the sold item, for the payment item.
    /// </summary>
    private static void OnPickInput(OfferRow? row)
    {
        if (row == null)
        {
            return;
        }

        string merchantId = ShopUiState.SelectedId;
        int index = IndexOfOffer(row.Offer);
        ItemPicker.Open("Выберите предмет оплаты", row.Offer.Input, (guid) =>
        {
            var offer = FindOffer(merchantId, index);
            if (offer == null)
            {
                return;
            }
            offer.Input = guid;
            SaveOffers();
            RefreshOffers();
        });
    }

    /// <summary>
    /// Looks the offer up with List.IndexOf in the selected merchant's offers; returns -1 when
    /// nothing is selected or the offer is null or absent.
    /// </summary>
    private static int IndexOfOffer(OfferDto? offer)
    {
        var merchant = Selected;
        if (merchant?.Offers == null || offer == null)
        {
            return -1;
        }

        return merchant.Offers.IndexOf(offer);
    }

    /// <summary>
    /// Searches all merchants by id rather than using Selected, so a pick still lands on the right
    /// merchant after the selection has changed. It returns null for an empty id, a negative index,
    /// an unknown merchant or an index past the end.
    /// </summary>
    private static OfferDto? FindOffer(string? merchantId, int index)
    {
        if (string.IsNullOrEmpty(merchantId) || index < 0)
        {
            return null;
        }

        var merchant = ShopUiState.Merchants.FirstOrDefault(m => m.Id == merchantId);
        if (merchant?.Offers == null || index >= merchant.Offers.Count)
        {
            return null;
        }

        return merchant.Offers[index];
    }

    /// <summary>
    /// Holds one table row's widgets and the offer they show. Every field is set in AddRow right
    /// after construction, which is why the null-forgiving initialisers are used.
    /// </summary>
    private sealed class OfferRow
    {
        public OfferDto Offer = null!;
        public GameObject Root = null!;
        public ButtonRef OutputButton = null!;
        public InputFieldRef OutputAmount = null!;
        public ButtonRef InputButton = null!;
        public InputFieldRef InputAmount = null!;
        public InputFieldRef Stock = null!;
        public ButtonRef Remove = null!;
    }
}
