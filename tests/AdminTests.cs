/*
 * These tests drive the plug-in through the game loop by joining, pressing keys and playing
 * frames. They then read AdminAuth, the HUD button and the order of requests the ShopServer
 * logged. One test covers claiming admin rights with numpad5 and giving them up with numpad9. The
 * other times the role requests sent before and after a grant.
 */
using System.Collections.Generic;
using System.Linq;
using ShopUI.Client.Patches;
using ShopUI.Client.UI;
using StandIn;
using UnityEngine;
using Xunit;

namespace ShopUI.Tests;

public class AdminTests : PluginTest
{
    [Fact]
    public void Numpad5_asks_for_rights_and_numpad9_gives_them_up_closing_the_window()
    {
        Load();
        Game.Join();
        // The frames after joining let the first role exchange finish before any key is pressed.
        Game.Frames(4);
        Game.Key("numpad5");
        Game.Frames(4);
        // The user is not yet on the server's admin list, so ShopServer answers adminauth with a
        // "denied" payload carrying AdminGranted false.
        Assert.True(AdminAuth.Denied);
        Assert.False(Shown("ShopUI.HudButton"));

        // With the name on the list, adminauth adds the user to the server's authed set and
        // answers a toast with AdminGranted true.
        Game.Server.Admins.Add(Game.UserName);
        Game.Key("numpad5");
        Game.Frames(4);
        Assert.True(AdminAuth.Granted);
        // A grant asks for the panel state at once.
        Assert.Equal("sync", Game.Server.Requests.Last(r => r != "role"));
        Assert.True(Shown("ShopUI.HudButton"));

        OpenWindow();
        Assert.True(ShopUIWindow.IsOpen);
        // ShopServer answers deauthadmin with AdminGranted false; the test expects the window to
        // close and the HUD button to hide.
        Game.Key("numpad9");
        Game.Frames(4);
        Assert.True(AdminAuth.Denied);
        Assert.False(ShopUIWindow.IsOpen);
        Assert.False(Shown("ShopUI.HudButton"));
    }

    [Fact]
    public void Role_is_asked_at_0_2_6_15_30_seconds_after_joining_then_every_60_seconds_once_granted()
    {
        Load();
        Game.Join();
        float joined = Time.unscaledTime;
        // Times are taken from the join and rounded to whole seconds, so frame lengths don't
        // matter; seeing only five requests in 90 seconds shows the polling stops after 30 seconds
        // while rights are not granted.
        var times = RoleRequestTimes(90f).Select(t => t - joined).ToList();
        Assert.Equal(new[] { 0f, 2f, 6f, 15f, 30f }, times.Select(t => (float)System.Math.Round(t)).ToArray());

        Game.Server.Admins.Add(Game.UserName);
        Game.Key("numpad5");
        Game.Frames(4);
        float granted = Time.unscaledTime;
        // In 150 seconds after a grant exactly two requests arrive, about 60 and 120 seconds in.
        var steady = RoleRequestTimes(150f).Select(t => t - granted).ToList();
        Assert.Equal(2, steady.Count);
        Assert.InRange(steady[0], 59.9f, 60.1f);
        Assert.InRange(steady[1] - steady[0], 59.9f, 60.1f);
    }

    // Plays the given seconds and returns when each role request reached the server.
    private static List<float> RoleRequestTimes(float seconds)
    {
        var times = new List<float>();
        // The count of role requests already logged is the starting point, so only new ones are
        // timed.
        int seen = Game.Server.Requests.Count(r => r == "role");
        for (float end = Time.unscaledTime + seconds; Time.unscaledTime < end;)
        {
            Game.Frame();
            int now = Game.Server.Requests.Count(r => r == "role");
            // Several requests reaching the server in one frame all get that frame's time.
            for (; seen < now; seen++) times.Add(Time.unscaledTime);
        }
        return times;
    }
}
