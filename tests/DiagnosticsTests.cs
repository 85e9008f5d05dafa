/*
 * These tests compare the log with the Verbose diagnostics switch on and off, while driving chat,
 * the shop window, key presses and a vanilla menu.
 */
using StandIn;
using Xunit;

namespace ShopUI.Tests;

public class DiagnosticsTests : PluginTest
{
    [Fact]
    public void Verbose_diagnostics_log_the_input_gate_key_traces_menus_chat_samples_and_actions()
    {
        // The config is written before JoinAsAdmin calls Load, so the plug-in reads it at start.
        Configure("[Diagnostics]\nVerbose = true\n");
        JoinAsAdmin();
        Game.ServerSays("hello there");
        OpenWindow();
        // Q is pressed while the window holds the keyboard, and the second X closes it, which
        // writes the key trace.
        Game.Key("q");
        Game.Key("x");
        Game.Frames(120);
        // Opening the map directly through OpenHUDMenuSystem.Show should produce the vanilla menu
        // trace line.
        Game.World.GetExistingSystemManaged<ProjectM.UI.OpenHUDMenuSystem>().Show(ProjectM.HUDMenuType.Map);
        Game.Frame();

        Assert.Contains("[ShopUI] chat sample (4): hello there", Log);
        Assert.Contains("[ShopUI] diag: inputUpdateCount=", Log);
        // The trace keeps the last 48 presses made while the panel held the keyboard.
        Assert.Matches(@"\[ShopUI\] trace: window closed, keys pressed: [A-Za-z ]*Q X \r?\n", Log);
        Assert.Contains("[ShopUI] trace: VANILLA MENU OPENED.", Log);
        Assert.Contains("[ShopUI] observer: 5 menu-opening actions: MapMenu [/m]", Log);
    }

    [Fact]
    public void Without_verbose_diagnostics_none_of_them_are_logged()
    {
        JoinAsAdmin();
        Game.ServerSays("hello there");
        OpenWindow();
        Game.Key("x");
        Game.Frames(120);

        // Only the log prefixes are checked, so the switch must silence each kind of line.
        Assert.DoesNotContain("chat sample", Log);
        Assert.DoesNotContain("diag:", Log);
        Assert.DoesNotContain("trace:", Log);
    }
}
