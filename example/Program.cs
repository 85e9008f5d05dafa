// The loader's part, and no more: sets the config folder, creates the plug-in and loads it, then
// plays the game from typed commands (one a line, see README) and unloads the plug-in on quit.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using ProjectM;
using ProjectM.UI;
using ShopUI.Client;
using StandIn;
using UnityEngine;

// The first argument, if given, is the config folder; otherwise it is BepInEx/config under the
// working directory. The path is made absolute and set before the plug-in loads.
Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
Game.Start();
var plugin = new Plugin();
plugin.Load();

string line;
// Reads until the end of input. A blank line or one starting with # is skipped without an echo.
// Every other line is echoed with "> " before it runs.
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith('#')) continue;
    Console.WriteLine($"> {line.Trim()}");
    try
    {
        // quit only leaves the loop, so the plug-in is still unloaded below.
        if (words[0] == "quit") break;
        Run(words, line);
    }
    catch (Exception ex) when (ex is ArgumentException or FormatException or IndexOutOfRangeException or InvalidOperationException)
    {
        Console.WriteLine($"! {ex.Message}");
    }
}
plugin.Unload();
Console.WriteLine("plug-in unloaded");

static void Run(string[] words, string line)
{
    // The rest of the line after the command word, with inner spacing kept. For "say  hi  there"
    // it is "hi  there"; with one word it is "".
    string rest = words.Length > 1 ? line.Trim().Substring(words[0].Length).Trim() : "";
    switch (words[0])
    {
        case "frames": Game.Frames(words.Length > 1 ? int.Parse(words[1]) : 1); break;
        case "wait": Game.Wait(Number(words[1])); break;
        case "key": Game.Key(words[1]); break;
        case "click": Game.Click(Find(words[1])); break;
        case "hover": Game.Hover(Find(words[1])); break;
        case "drag": Game.Drag(Find(words[1]), new Vector2(Number(words[2]), Number(words[3]))); break;
        case "wheel": Game.Wheel(Find(words[1]), Number(words[2])); break;
        // The text is everything after the object spec. "type Box a b" gives rest "Box a b", then
        // " a b", then "a b".
        case "type": Game.Type(Find(words[1]), rest.Substring(words[1].Length).TrimStart()); break;
        case "admin":
            if (words[1] == "add") Game.Server.Admins.Add(Game.UserName);
            else if (words[1] == "remove") Game.Server.Admins.Remove(Game.UserName);
            else throw new ArgumentException("admin add|remove");
            Console.WriteLine($"server admin list: {string.Join(", ", Game.Server.Admins)}");
            break;
        case "item":
        case "trader":
            // The name is the remaining words joined by single spaces. The last argument is true
            // only for trader.
            Game.AddPrefab(int.Parse(words[1]), string.Join(' ', words.Skip(2)), words[0] == "trader");
            break;
        case "say": RequireWorld(); Game.ServerSays(rest); break;
        case "menu":
            RequireWorld();
            var menus = Game.World.GetExistingSystemManaged<OpenHUDMenuSystem>();
            // "close" passes null. Any other word is parsed as a HUDMenuType, ignoring case; an
            // unknown name throws ArgumentException.
            menus.Show(words[1] == "close" ? null : Enum.Parse<HUDMenuType>(words[1], true));
            break;
        case "goto":
            RequireWorld();
            Game.CharacterPosition = new Vector3(Number(words[1]), Number(words[2]), Number(words[3]));
            break;
        case "join": Game.Join(); Game.Frame(); break;
        case "leave": Game.Leave(); Game.Frame(); break;
        // With no object given, every root is described.
        case "screen": Console.Write(Engine.Describe(words.Length > 1 ? Find(words[1]) : null)); break;
        case "merchants":
            if (Game.Server.Merchants.Count == 0) Console.WriteLine("server: no merchants");
            foreach (var m in Game.Server.Merchants)
                Console.WriteLine($"server: {m.Name} [{m.Id}] prefab={m.TraderPrefab} restock={m.RestockMinutes} roam={m.Roam} " +
                    (m.Placed ? $"placed at ({m.X}, {m.Y}, {m.Z})" : "not placed") +
                    string.Concat(m.Offers?.Select(o => $"\n  offer {o.OutputAmount}x{o.Output} for {o.InputAmount}x{o.Input}, stock {o.Stock}") ?? []));
            break;
        default: throw new ArgumentException($"unknown command '{words[0]}' (see README)");
    }
}

// Invariant culture, so "1.5" parses the same under any locale. Bad text throws FormatException.
static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

// The world must be joined for commands that act in it.
static void RequireWorld()
{
    if (Game.World == null) throw new InvalidOperationException("not in a world: type join first");
}

// "name" or "name#2": the active object with that name, the second one where several match.
static GameObject Find(string spec)
{
    string[] parts = spec.Split('#');
    // "Button#2" gives the name Button and index 2, the second match; "Button" alone gives index
    // 1. A non-number after # throws FormatException.
    int index = parts.Length > 1 ? int.Parse(parts[1]) : 1;
    var found = Engine.FindActive(parts[0]);
    if (found.Count == 0) throw new ArgumentException($"no active object named '{parts[0]}'");
    if (index < 1 || index > found.Count) throw new ArgumentException($"'{parts[0]}' matches {found.Count} object(s), not #{index}");
    return found[index - 1];
}
