/*
 * Checks the client state rules and the theme colour maps. Server states are filtered by revision
 * and merged by merchant id, with local edits kept. Schemes are picked by id, and the item picker
 * stays on screen when dragged.
 */
using System.Collections.Generic;
using System.Linq;
using ShopUI.Client.Services;
using ShopUI.Client.UI;
using ShopUI.Shared;
using StandIn;
using UnityEngine;
using Xunit;

namespace ShopUI.Tests;

public class RuleTests : PluginTest
{
    /// <summary>
    /// Builds a "state" payload whose merchant ids are the lower-cased names, so "Bob" gets id
    /// "bob" and matches a local row with that id.
    /// </summary>
    private static Payload State(int revision, params string[] names) => new()
    {
        Type = "state",
        Revision = revision,
        Merchants = names.Select(n => new MerchantDto { Id = n.ToLowerInvariant(), Name = n }).ToList(),
    };

    [Fact]
    public void States_older_than_the_last_applied_revision_are_dropped()
    {
        Load();
        ShopUiState.Apply(State(5, "Ann"));
        ShopUiState.Apply(State(4, "Old"));
        Assert.Equal("Ann", ShopUiState.Merchants.Single().Name);
        // An equal revision is not older, so a second state at 5 still applies.
        ShopUiState.Apply(State(5, "Bob"));
        Assert.Equal("Bob", ShopUiState.Merchants.Single().Name);
        // Revision 0 skips the check and leaves the filter where it was.
        ShopUiState.Apply(State(0, "Cid"));
        // The last applied revision is still 5, so this state at 4 is dropped.
        ShopUiState.Apply(State(4, "Old"));
        Assert.Equal("Cid", ShopUiState.Merchants.Single().Name);
        // The only merchant left is the one selected.
        Assert.Equal("cid", ShopUiState.SelectedId);
    }

    [Fact]
    public void A_server_state_merges_by_id_keeping_locally_edited_rows()
    {
        Load();
        ShopUiState.Apply(State(1, "Ann", "Bob"));
        var mine = new MerchantDto { Id = "bob", Name = "Bob (edited)" };
        ShopUiState.UpsertLocal(mine);
        var added = new MerchantDto { Id = "new", Name = "Not saved yet" };
        ShopUiState.UpsertLocal(added);

        // The server order comes first. The locally edited Bob keeps its own instance in place of
        // the server row, and the unsaved row is added at the end.
        ShopUiState.Apply(State(2, "Cid", "Bob", "Ann"));
        Assert.Equal(new[] { "Cid", "Bob (edited)", "Ann", "Not saved yet" }, ShopUiState.Merchants.Select(m => m.Name));
        Assert.Same(mine, ShopUiState.Merchants[1]);

        // Once the dirty marks are cleared, nothing is kept locally: Ann, Cid and the unsaved row
        // all drop out.
        ShopUiState.ClearDirty();
        ShopUiState.Apply(State(3, "Bob"));
        Assert.Equal("Bob", ShopUiState.Merchants.Single().Name);
    }

    [Fact]
    public void Themes_map_colours_and_an_unknown_scheme_falls_back_to_the_first()
    {
        var violet = new Color(0.82f, 0.48f, 1f, 0.5f);
        // Ids are matched without regard to case: "ICE" selects "ice". An unknown id falls back to
        // violet, which leaves colours as they are.
        Theme.SelectById("ICE");
        Assert.Equal("ice", Theme.Current.Id);
        Theme.SelectById("no-such-scheme");
        Assert.Equal("violet", Theme.Current.Id);
        Assert.Equal(violet, Theme.Current.Map(violet));

        var ember = Theme.All.Single(t => t.Id == "ember");
        Color.RGBToHSV(ember.Map(violet), out float h, out _, out _);
        Color.RGBToHSV(violet, out float h0, out _, out _);
        // Ember shifts hue by 105/360. Violet's hue is about 0.776, so the sum passes 1 and wraps
        // to about 0.067, hence the −1. Alpha is untouched.
        Assert.Equal(h0 + 105f / 360f - 1f, h, 3);
        Assert.Equal(0.5f, ember.Map(violet).a);

        var vanilla = Theme.All.Single(t => t.Id == "vanilla");
        Assert.Equal(new Color(0.85f, 0.09f, 0.11f, 1f), vanilla.Neon);
        // Vanilla ignores the input colour for cards and gives near-black. Text comes out
        // low-saturation and bright.
        Assert.Equal(new Color(0.03f, 0.03f, 0.03f, 0.96f), vanilla.MapCard(violet));
        Color.RGBToHSV(vanilla.MapText(violet), out _, out float s, out float v);
        Assert.True(s <= 0.12f + 1e-4f && v >= 0.82f - 1e-4f);
    }

    [Fact]
    public void Item_picker_stays_inside_the_screen_when_dragged()
    {
        Game.AddPrefab(100, "Item_Sword", false);
        JoinAsAdmin();
        OpenWindow();
        Game.Click(Find("Add"));
        Game.Click(Find("AddOffer"));
        Game.Click(Find("OutputItem"));
        var picker = Find("ShopUI.ItemPicker.Panel").GetComponent<RectTransform>();
        // 1920x1080 screen and a 760x640 picker centred on its pivot.
        Game.Drag(Find("PickerTitle"), new Vector2(3000f, 3000f));
        // The half-sizes give the limits: 960−380 = 580 and 540−320 = 220, so a drag far past the
        // corner clamps there. The next drag of −100,−100 starts from the clamped spot and lands
        // at 480,120.
        Assert.Equal(new Vector2(580f, 220f), picker.anchoredPosition);
        Game.Drag(Find("PickerTitle"), new Vector2(-100f, -100f));
        Assert.Equal(new Vector2(480f, 120f), picker.anchoredPosition);
    }
}
