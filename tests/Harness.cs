// Each test plays a fresh game: the loader's part (config folder, Plugin, Load) done as the
// example does it, the stand-in game started, and the console captured so the plug-in's log and
// the game's own output can be read.
using System;
using System.IO;
using BepInEx;
using ShopUI.Client;
using ShopUI.Client.UI;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShopUI.Tests;

public abstract class PluginTest : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new();
    protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "shopui-tests", Guid.NewGuid().ToString("N"));
    protected Plugin Plugin;

    protected PluginTest()
    {
        Console.SetOut(_log);
        Paths.ConfigPath = ConfigDir;
        Game.Start();
        // One long frame, so the plug-in's timers from an earlier test (its grace windows and
        // request intervals) have run out.
        Engine.BeginFrame(60f);
        Engine.EndFrame();
    }

    protected string Log => _log.ToString();
    protected string ConfigPath => Path.Combine(ConfigDir, "fenvavan.shopui.client.cfg");

    protected void Load()
    {
        Plugin = new Plugin();
        Plugin.Load();
    }

    // Writes the plug-in's config before Load, as a user editing the .cfg would.
    protected void Configure(string text)
    {
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(ConfigPath, text);
    }

    protected void JoinAsAdmin()
    {
        Load();
        Game.Server.Admins.Add(Game.UserName);
        Game.Join();
        Game.Frames(4);
        Game.Key("numpad5");
        Game.Frames(4);
    }

    protected void OpenWindow()
    {
        Game.Key("x");
        Game.Frames(4);
    }

    public void Dispose()
    {
        if (ShopUIWindow.IsOpen) ShopUIWindow.Close();
        if (Game.World != null) Game.Leave();
        Plugin?.Unload();
        Console.SetOut(_console);
        try { Directory.Delete(ConfigDir, true); } catch (IOException) { }
    }

    protected static GameObject Find(string name, int index = 1)
    {
        var found = Engine.FindActive(name);
        Assert.True(found.Count >= index, $"no active object '{name}' #{index}");
        return found[index - 1];
    }

    protected static bool Shown(string name) => Engine.FindActive(name).Count > 0;

    protected static string Text(string name, int index = 1) => Find(name, index).GetComponentInChildren<TMP_Text>().text;
}
