/*
 * Checks the prefab catalog and the world-space name plates. The catalog splits prefabs into items
 * and traders by the flag passed to AddPrefab, names each one by its asset name or "Item
 * <number>", and writes the items as tab-separated lines to items.txt. The name plates follow
 * placed merchants, while the client keeps asking for "publicstate" until a placed merchant is
 * known.
 */
using System.IO;
using System.Linq;
using ShopUI.Client.Services;
using ShopUI.Shared;
using StandIn;
using UnityEngine;
using Xunit;

namespace ShopUI.Tests;

public class WorldViewTests : PluginTest
{
    [Fact]
    public void Catalog_names_prefabs_by_asset_name_or_number_and_writes_items_txt()
    {
        Game.AddPrefab(300, "Item_Zweihander", false);
        Game.AddPrefab(200, "Item_apple", false);
        // A prefab with no asset name is shown as "Item 100".
        Game.AddPrefab(100, null, false);
        Game.AddPrefab(1631713257, "TM_Merchant_Default", true);
        JoinAsAdmin();
        OpenWindow();

        Assert.Equal(new[] { "Item 100  [100]", "Item_apple  [200]", "Item_Zweihander  [300]" }, CatalogService.Items.Select(i => i.Display));
        Assert.Equal("TM_Merchant_Default  [1631713257]", CatalogService.Traders.Single().Display);
        Assert.Equal("Item_apple", CatalogService.FindItem(200).Name);
        Assert.Null(CatalogService.FindItem(999));
        // Only items go into the file, as "guid<TAB>name". The trader prefab is left out.
        Assert.Equal(new[] { "100\tItem 100", "200\tItem_apple", "300\tItem_Zweihander" },
            File.ReadAllLines(Path.Combine(ConfigDir, "ShopUI", "items.txt")));
    }

    [Fact]
    public void Name_plates_follow_placed_merchants_and_public_state_is_asked_until_known()
    {
        Load();
        Game.Join();
        Game.Wait(25f);
        // With no placed merchant known, the request repeats: three times in 25 s.
        Assert.Equal(3, Game.Server.Requests.Count(r => r == "publicstate"));

        Game.Server.Admins.Add(Game.UserName);
        // numpad5 is the AdminAuth key. Once the user is on the server's admin list, pressing it
        // grants admin rights before the window is opened.
        Game.Key("numpad5");
        Game.Frames(4);
        OpenWindow();
        Game.Click(Find("Add"));
        Game.CharacterPosition = new Vector3(5f, 1f, 7f);
        Game.Click(Find("Place"));
        Game.Frames(4);
        var id = ShopUiState.SelectedId;
        Assert.Equal("Новый торговец", Text("ShopUI.NamePlate." + id));
        // The plate sits 2.1 above the character's position: y 1 gives 3.1, and y 0 later gives
        // 2.1.
        Assert.Equal(new Vector3(5f, 3.1f, 7f), Find("ShopUI.NamePlate." + id).transform.position);

        Game.Type(Find("NameInput"), "Bob");
        Game.Key("enter");
        Game.CharacterPosition = new Vector3(-2f, 0f, 4f);
        Game.Click(Find("Place"));
        Game.Frames(4);
        Assert.Equal("Bob", Text("ShopUI.NamePlate." + id));
        // Placing again moves the plate to the new spot and shows the new name.
        Assert.Equal(new Vector3(-2f, 2.1f, 4f), Find("ShopUI.NamePlate." + id).transform.position);

        Game.Click(Find("Despawn"));
        Game.Frames(4);
        // Despawn hides the plate, Place shows it again, and Delete hides it for good.
        Assert.False(Shown("ShopUI.NamePlate." + id));
        Game.Click(Find("Place"));
        Game.Frames(4);
        Assert.True(Shown("ShopUI.NamePlate." + id));
        Game.Click(Find("Delete"));
        Game.Frames(4);
        Assert.False(Shown("ShopUI.NamePlate." + id));
        // None known again: the requests resume.
        Game.Wait(11f);
        Assert.Equal(4, Game.Server.Requests.Count(r => r == "publicstate"));
    }
}
