/*
 * Checks how the shop window holds back game input, what Escape does inside the editor, and how
 * the input gate lets each kind of handler through. The first test drives key presses through the
 * game's InputActionSystem and follows the count of logged ability casts and the length of
 * `_InputsPressed`, before, during and after the window is open.
 */
using System.Linq;
using ProjectM;
using ShopUI.Client.UI;
using StandIn;
using TMPro;
using UnityEngine.InputSystem;
using Xunit;

namespace ShopUI.Tests;

public class InputGuardTests : PluginTest
{
    /// <summary>
    /// Looks the action up by name in the first action map of the current client world. `Single`
    /// throws if the name is missing or appears twice, so a renamed action fails the test at once.
    /// </summary>
    private static InputAction Action(string name) =>
        Game.World.GetExistingSystemManaged<InputActionSystem>()._LoadedInputActions.actionMaps[0].m_Actions.Single(a => a.name == name);

    [Fact]
    public void Game_input_is_held_back_while_the_window_is_open_and_for_a_moment_after()
    {
        JoinAsAdmin();
        // Baseline: before the window opens, Q casts and a held F registers one pressed input in a
        // frame.
        Game.Key("q");
        Assert.Contains("[game] ability cast: Q", Log);
        var input = Game.World.GetExistingSystemManaged<InputActionSystem>();
        Engine.SetKey("f", true);
        Game.Frame();
        Assert.Equal(1, input._InputsPressed.Length);
        Engine.SetKey("f", false);

        OpenWindow();
        Assert.False(Action("MapMenu").enabled);
        // Menu actions are turned off, but Interact stays on while the window is open.
        Assert.True(Action("Interact").enabled);
        // An action the game turns back on is turned off again while the window is open.
        Action("MapMenu").Enable();
        Game.Frame();
        Assert.False(Action("MapMenu").enabled);
        int casts = CountOf("ability cast");
        Game.Key("q");
        Game.Key("m");
        Assert.Equal(casts, CountOf("ability cast"));
        Assert.DoesNotContain("HUD menu opened", Log);
        // What the game registered this frame is flushed before its systems read it.
        Engine.SetKey("f", true);
        Game.Frame();
        Assert.Equal(0, input._InputsPressed.Length);
        Engine.SetKey("f", false);

        // X closes the window and MapMenu comes back, but Q is still swallowed until the 0.4 s
        // wait has passed.
        Game.Key("x");
        Assert.True(Action("MapMenu").enabled);
        Game.Key("q");
        Assert.Equal(casts, CountOf("ability cast"));
        Game.Wait(0.4f);
        Game.Key("q");
        Assert.Equal(casts + 1, CountOf("ability cast"));

        // A new client world's menu actions and input are held back as well.
        Game.Leave();
        Game.Join();
        Game.Frames(4);
        OpenWindow();
        Assert.False(Action("MapMenu").enabled);
        Engine.SetKey("f", true);
        Game.Frame();
        Assert.Equal(0, Game.World.GetExistingSystemManaged<InputActionSystem>()._InputsPressed.Length);
        Engine.SetKey("f", false);
    }

    [Fact]
    public void Escape_cancels_the_edit_and_closes_the_docks()
    {
        JoinAsAdmin();
        OpenWindow();
        Game.Click(Find("Add"));
        Game.Frames(4);
        // The request count is taken after the new merchant's own traffic has settled, so an
        // Escape that sent anything would show here.
        int sent = Game.Server.Requests.Count;
        Game.Click(Find("MerchantButton"));
        Assert.True(Shown("ShopUI.Dock.Merchants"));
        Game.Type(Find("NameInput"), "Anna");
        Game.Key("escape");

        // Escape puts back the default name instead of keeping the typed "Anna", and leaves the
        // window open.
        Assert.Equal("Новый торговец", Find("NameInput").GetComponent<TMP_InputField>().text);
        Assert.False(Find("NameInput").GetComponent<TMP_InputField>().isFocused);
        Assert.False(Shown("ShopUI.Dock.Merchants"));
        Assert.True(ShopUIWindow.IsOpen);
        Game.Frames(4);
        Assert.Equal(sent, Game.Server.Requests.Count);
    }

    [Fact]
    public void Input_gate_passes_once_per_input_update_for_each_gate()
    {
        Load();
        Game.Frame();
        // Each gate answers true once per frame and false on any further call. The two gates are
        // counted separately, and the next frame resets both.
        Assert.True(InputGate.ShouldProcessKeybinds());
        Assert.False(InputGate.ShouldProcessKeybinds());
        Assert.True(InputGate.ShouldProcessWatchers());
        Assert.False(InputGate.ShouldProcessWatchers());
        Game.Frame();
        Assert.True(InputGate.ShouldProcessKeybinds());
    }

    private int CountOf(string text) => Log.Split('\n').Count(l => l.Contains(text));
}
