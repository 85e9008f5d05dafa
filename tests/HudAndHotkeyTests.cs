/*
 * These tests cover the HUD button: its hover look, clicks that toggle the window, and drags that
 * move it and are saved. They also cover the toggle key's gates for an open vanilla menu and a
 * focused text field, and the config option that lifts the menu gate.
 */
using ShopUI.Client.UI;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ShopUI.Tests;

public class HudAndHotkeyTests : PluginTest
{
    private static Vector2 HudPosition => Find("ShopUI.HudButton").GetComponent<RectTransform>().anchoredPosition;

    [Fact]
    public void Hud_button_toggles_the_window_lights_under_the_pointer_and_keeps_its_dragged_place()
    {
        JoinAsAdmin();
        var hud = Find("ShopUI.HudButton");
        // The button's place after a first start with no saved position.
        Assert.Equal(new Vector2(104f, 100f), HudPosition);
        Color idle = hud.GetComponent<Image>().color;
        Game.Hover(hud);
        Assert.True(Shown("Hover"));
        Assert.NotEqual(idle, hud.GetComponent<Image>().color);

        Game.Click(hud);
        Game.Frames(4);
        Assert.True(ShopUIWindow.IsOpen);
        Game.Click(hud);
        Assert.False(ShopUIWindow.IsOpen);

        // A drag moves it, kept on screen, and is not taken as a click.
        Game.Drag(hud, new Vector2(-500f, 2000f));
        Game.Frames(4);
        Assert.False(ShopUIWindow.IsOpen);
        Assert.Equal(new Vector2(0f, 1080f - 34f), HudPosition);
        Game.Drag(hud, new Vector2(3000f, -3000f));
        Assert.Equal(new Vector2(1920f - 168f, 0f), HudPosition);

        // The next start puts it where it was left.
        Game.Leave();
        Plugin.Unload();
        Game.Start();
        JoinAsAdmin();
        Assert.Equal(new Vector2(1752f, 0f), HudPosition);
    }

    [Fact]
    public void Toggle_key_is_ignored_while_a_vanilla_menu_is_open_or_a_field_has_focus()
    {
        JoinAsAdmin();
        // With the map open, pressing the toggle key is refused and logged.
        Game.World.GetExistingSystemManaged<ProjectM.UI.OpenHUDMenuSystem>().Show(ProjectM.HUDMenuType.Map);
        OpenWindow();
        Assert.False(ShopUIWindow.IsOpen);
        Assert.Contains("keybind ignored: vanilla menu is open", Log);

        // Escape is the Back action, which makes OpenHUDMenuSystem close the open menu, so the
        // toggle works again.
        Game.Key("escape");
        OpenWindow();
        Assert.True(ShopUIWindow.IsOpen);
        Game.Click(Find("Add"));
        // The two x keystrokes go into the focused field, so the window stays open and the field
        // holds "xx".
        Game.Type(Find("NameInput"), "xx");
        Game.Frames(4);
        Assert.True(ShopUIWindow.IsOpen);
        Assert.Equal("xx", Find("NameInput").GetComponent<TMP_InputField>().text);

        // After enter, the next x reaches the toggle and closes the window.
        Game.Key("enter");
        OpenWindow();
        Assert.False(ShopUIWindow.IsOpen);
    }

    [Fact]
    public void Toggle_key_opens_over_a_vanilla_menu_when_told_to_ignore_menu_state()
    {
        // The option is set before JoinAsAdmin loads the plug-in, so the map menu no longer blocks
        // the toggle.
        Configure("[UIOptions]\nIgnoreVanillaMenuState = true\n");
        JoinAsAdmin();
        Game.World.GetExistingSystemManaged<ProjectM.UI.OpenHUDMenuSystem>().Show(ProjectM.HUDMenuType.Map);
        OpenWindow();
        Assert.True(ShopUIWindow.IsOpen);
    }
}
