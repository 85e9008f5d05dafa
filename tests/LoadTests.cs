/*
 * Checks that loading the plugin writes a config file with every key, applies the chosen colour
 * scheme, logs its start-up steps and installs a chat patch that Unload removes.
 */
using System.IO;
using ProjectM.UI;
using ShopUI.Client;
using ShopUI.Client.UI;
using StandIn;
using Xunit;

namespace ShopUI.Tests;

public class LoadTests : PluginTest
{
    [Fact]
    public void Load_binds_the_config_applies_the_scheme_patches_and_unload_removes_the_patches()
    {
        // Only ColorScheme is given, so every other key in the file comes from a default.
        Configure("[UIOptions]\nColorScheme = ember\n");
        Load();

        string cfg = File.ReadAllText(ConfigPath);
        // HudButtonX/Y, the toggles and the three key bindings must all appear in the config
        // written on load.
        foreach (string key in new[] { "ColorScheme = ember", "HudButtonX = 104", "HudButtonY = 100", "Verbose = false",
                     "IgnoreVanillaMenuState = false", "TogglePanel = x", "AdminAuth = numpad5", "AdminRemove = numpad9" })
            Assert.Contains(key, cfg);
        Assert.Equal("ember", Theme.Current.Id);
        Assert.Contains("[ShopUI] halves match: 0.1.12", Log);
        Assert.Contains("window handler subscribed", Log);
        Assert.Contains("chat prefix: owner='fenvavan.shopui.client'", Log);

        // While patched, a marked chat line never reaches the chat window; after Unload it does.
        Game.Join();
        // A line starting with the `[[SHOPUI]]` marker is used to tell the patched and unpatched
        // chat apart.
        Game.ServerSays("[[SHOPUI]]x:1/2:{");
        Game.Frame();
        Assert.DoesNotContain("[chat] [[SHOPUI]]", Log);
        Plugin.Unload();
        Game.ServerSays("[[SHOPUI]]x:1/2:{");
        Game.Frame();
        Assert.Contains("[chat] [[SHOPUI]]", Log);
        Plugin = null;
    }
}
