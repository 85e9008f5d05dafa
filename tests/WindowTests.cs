/*
 * Drives the shop window through the simulated client and server. Key X sends an "open" request,
 * and the window appears only after the server answers a few frames later. Toolbar, docks, editor
 * fields, offers, item picker and skins then change the local state, and Apply, Delete, Place,
 * Despawn and field commits send requests. Each test checks the result on the fake server's
 * merchants and request list.
 */
using System.Linq;
using ShopUI.Client.Services;
using ShopUI.Client.UI;
using ShopUI.Shared;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ShopUI.Tests;

public class WindowTests : PluginTest
{
    private static Vector2 PanelPosition => Find("ShopUI.Panel").GetComponent<RectTransform>().anchoredPosition;

    [Fact]
    public void Window_opens_on_the_servers_state_drags_by_its_title_within_bounds_and_closes()
    {
        Game.Server.Merchants.Add(new MerchantDto { Id = "m1", Name = "Ann" });
        JoinAsAdmin();
        Game.Key("x");
        // The request goes out at once, but the window waits for the reply.
        Assert.Equal("open", Game.Server.Requests.Last());
        Assert.False(ShopUIWindow.IsOpen);
        Game.Frames(4);
        Assert.True(ShopUIWindow.IsOpen);
        // The server's merchant is shown by name on the merchant button.
        Assert.Equal("○ Ann", Text("MerchantButton"));
        Assert.True(Shown("ShopUI.Blocker"));

        // 1920x1080 screen, 1040x760 window, 240 kept free at each side for the docks.
        Game.Drag(Find("Title"), new Vector2(400f, 50f));
        // The x limit is 960 − 520 − 240 = 200, so a 400 drag stops at 200. The y of 50 is inside
        // ±(540−380) = ±160.
        Assert.Equal(new Vector2(200f, 50f), PanelPosition);
        Game.Drag(Find("Title"), new Vector2(-900f, -900f));
        // From (200,50), a move of −900 would give (−700,−850), which clamps to (−200,−160).
        Assert.Equal(new Vector2(-200f, -160f), PanelPosition);

        Game.Click(Find("Close"));
        Assert.False(ShopUIWindow.IsOpen);
        // The blocker outlives the window by a short delay and is gone after 0.4 s.
        Assert.True(Shown("ShopUI.Blocker"));
        Game.Wait(0.4f);
        Assert.False(Shown("ShopUI.Blocker"));
    }

    [Fact]
    public void A_denied_open_shows_a_toast_and_no_window()
    {
        Load();
        Game.Join();
        Game.Frames(4);
        // The user is not an admin, so the open request is denied and only the toast appears. The
        // toast is gone after 4.1 s.
        OpenWindow();
        Assert.False(ShopUIWindow.IsOpen);
        Assert.Equal("You are not on the admin list.", Text("ShopUI.Toast"));
        Game.Wait(4.1f);
        Assert.False(Shown("ShopUI.Toast"));
    }

    [Fact]
    public void Merchants_are_created_selected_applied_deleted_and_despawned_from_the_toolbar()
    {
        JoinAsAdmin();
        OpenWindow();
        Game.Click(Find("Add"));
        Game.Click(Find("Add"));
        // Add only creates rows locally, and nothing reaches the server until Apply.
        Assert.Equal(2, ShopUiState.Merchants.Count);
        Assert.Empty(Game.Server.Merchants);
        Game.Click(Find("Apply"));
        Game.Frames(4);
        Assert.Equal(ShopUiState.Merchants.Select(m => m.Id), Game.Server.Merchants.Select(m => m.Id));

        Game.Click(Find("MerchantButton"));
        Game.Click(Find("DockMerchant_0"));
        Assert.Equal(ShopUiState.Merchants[0].Id, ShopUiState.SelectedId);
        Game.Click(Find("Delete"));
        Game.Frames(4);
        Assert.Single(Game.Server.Merchants);
        Assert.Equal(ShopUiState.Merchants[0].Id, Game.Server.Merchants[0].Id);

        Game.Click(Find("Place"));
        Game.Frames(4);
        Assert.True(Game.Server.Merchants[0].Placed);
        // The first RemoveAll click sends no "deleteall". Only the second one despawns.
        Game.Click(Find("RemoveAll"));
        Game.Frames(4);
        Assert.DoesNotContain("deleteall", Game.Server.Requests);
        Game.Click(Find("RemoveAll"));
        Game.Frames(4);
        Assert.False(Game.Server.Merchants[0].Placed);
    }

    [Fact]
    public void Editor_sends_each_valid_edit_as_an_upsert()
    {
        Game.AddPrefab(1631713257, "TM_Merchant_Default", true);
        Game.AddPrefab(500, "TM_Merchant_Blacksmith", true);
        JoinAsAdmin();
        OpenWindow();
        Game.Click(Find("Add"));
        var server = Game.Server;

        Game.Type(Find("NameInput"), "Bob");
        Game.Key("enter");
        Game.Frames(4);
        Assert.Equal("Bob", server.Merchants.Single().Name);

        Game.Click(Find("TraderButton"));
        // The trader list's first entry resolves to prefab 500, not the default merchant prefab.
        Assert.Equal("Префаб торговца", Text("SelectListTitle"));
        Game.Click(Find("SelectItem_0"));
        Game.Frames(4);
        Assert.Equal(500, server.Merchants[0].TraderPrefab);
        Assert.False(Shown("ShopUI.SelectList.Panel"));

        foreach (string wrong in new[] { "-5", "1.5", "soon" })
        {
            // Negative, fractional and non-numeric values are each refused with the same status,
            // and the field is reset to "0".
            Game.Type(Find("RestockInput"), wrong);
            Game.Key("enter");
            Assert.Equal("Пополнение: нужно целое число минут (0 — отключить).", Text("Status"));
            Assert.Equal("0", Find("RestockInput").GetComponent<TMP_InputField>().text);
        }
        // Spaces around a valid number are accepted.
        Game.Type(Find("RestockInput"), " 15 ");
        Game.Key("enter");
        Game.Frames(4);
        Assert.Equal(15, server.Merchants[0].RestockMinutes);

        Game.Click(Find("RoamToggle"));
        Game.Frames(4);
        Assert.True(server.Merchants[0].Roam);

        Game.CharacterPosition = new Vector3(5f, 1f, 7f);
        Game.Click(Find("Place"));
        Game.Frames(4);
        Assert.Equal((5f, 1f, 7f, true), (server.Merchants[0].X, server.Merchants[0].Y, server.Merchants[0].Z, server.Merchants[0].Placed));
        Game.Click(Find("Despawn"));
        Game.Frames(4);
        Assert.False(server.Merchants[0].Placed);
    }

    [Fact]
    public void Offers_are_added_picked_counted_and_removed()
    {
        Game.AddPrefab(100, "Item_Sword", false);
        Game.AddPrefab(101, "Item_Shield", false);
        Game.AddPrefab(4242, "Item_Coin", false);
        JoinAsAdmin();
        OpenWindow();
        Game.Click(Find("Add"));
        Game.Click(Find("AddOffer"));
        Assert.Equal("(выбрать товар)", Text("OutputItem"));

        Game.Click(Find("OutputItem"));
        // The first option row is the "(нет предмета)" row, so the one match sits in the second
        // row.
        Game.Type(Find("PickerSearch"), "shi");
        Assert.Equal("Найдено: 1, показано: 1", Text("PickerHint"));
        Game.Click(Find("PickerOption", 2));
        Assert.Equal("Item_Shield  [101]", Text("OutputItem"));
        Game.Click(Find("InputItem"));
        Game.Type(Find("PickerSearch"), "424");
        Game.Click(Find("PickerOption", 2));

        // 70000 is refused, while 65535 and a stock of 0 go through to the server unchanged.
        Game.Type(Find("OutputAmount"), "70000");
        Game.Key("enter");
        Assert.Equal("Количество товара: нужно целое число.", Text("Status"));
        Game.Type(Find("OutputAmount"), "3");
        Game.Key("enter");
        Game.Type(Find("InputAmount"), "65535");
        Game.Key("enter");
        Game.Type(Find("Stock"), "0");
        Game.Key("enter");
        Game.Click(Find("Apply"));
        Game.Frames(4);
        var offer = Game.Server.Merchants.Single().Offers.Single();
        Assert.Equal((101, 3, 4242, 65535, 0), (offer.Output, offer.OutputAmount, offer.Input, offer.InputAmount, offer.Stock));

        // Remove takes the row off at once, but the server's offer list changes only after Apply.
        Game.Click(Find("Remove"));
        Assert.False(Shown("OfferRow"));
        Game.Click(Find("Apply"));
        Game.Frames(4);
        Assert.Empty(Game.Server.Merchants.Single().Offers);
    }

    [Fact]
    public void Item_picker_lists_a_no_item_row_and_at_most_80_matches()
    {
        for (int i = 1; i <= 120; i++) Game.AddPrefab(1000 + i, $"Item_{i:000}", false);
        JoinAsAdmin();
        OpenWindow();
        Game.Click(Find("Add"));
        Game.Click(Find("AddOffer"));
        Game.Click(Find("OutputItem"));
        // 120 items are more than the 80 shown, so the list holds 80 matches plus the no-item row.
        Assert.Equal(81, Engine.FindActive("PickerOption").Count);
        Assert.Equal("(нет предмета)", Text("PickerOption"));
        Assert.Equal("Всего предметов: 120. Начните вводить название.", Text("PickerHint"));

        // "10" is in 41 names (Item_010..019, 100..120, ...) and GUIDs (1010..1019, 1100..1110, ...).
        Game.Type(Find("PickerSearch"), "11");
        // The match count is taken from the rows shown, minus the no-item row, so the hint must
        // agree with the list.
        int matches = Engine.FindActive("PickerOption").Count - 1;
        Assert.Equal($"Найдено: {matches}, показано: {matches}", Text("PickerHint"));
        Assert.All(Engine.FindActive("PickerOption").Skip(1), o => Assert.Contains("11", o.GetComponentInChildren<TMP_Text>().text));

        // Choosing the no-item row clears the output item and closes the picker.
        Game.Click(Find("PickerOption"));
        Assert.Equal("(выбрать товар)", Text("OutputItem"));
        Assert.False(ItemPicker.IsOpen);
    }

    [Fact]
    public void Skin_dock_lists_the_themes_and_a_choice_retints_and_is_saved()
    {
        JoinAsAdmin();
        OpenWindow();
        Color before = Find("Add").GetComponent<Image>().color;
        Game.Click(Find("Skin"));
        // Every theme in `Theme.All` has a shown button, seven in all.
        Assert.Equal(7, Theme.All.Count(t => Shown("Skin_" + t.Id)));
        Game.Click(Find("Skin_ice"));

        Assert.Equal("ice", Theme.Current.Id);
        Assert.False(Shown("ShopUI.Dock.Skins"));
        Assert.Equal("Скин: Лёд", Text("Skin"));
        Assert.NotEqual(before, Find("Add").GetComponent<Image>().color);
        // After the switch, the button is retinted to the current ButtonBg and no longer has its
        // earlier colour.
        Assert.Equal(UiHelpers.ButtonBg, Find("Add").GetComponent<Image>().color);
        Assert.Contains("ColorScheme = ice", System.IO.File.ReadAllText(ConfigPath));
    }
}
