// Stand-in for the Unity Input System (Keyboard, Mouse, controls, InputState, InputAction and friends): device state latched once per frame by the stand-in driver.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>
    /// The driver sets the live state between frames; BeginFrame latches it, and edges compare
    /// this frame's latched state with the previous frame's.
    /// </summary>
    public class ButtonControl
    {
        internal bool live;
        private bool _now, _before;

        public bool isPressed => _now;
        public bool wasPressedThisFrame => _now && !_before;
        public bool wasReleasedThisFrame => !_now && _before;

        internal void Latch() { _before = _now; _now = live; }
        internal void Clear() => live = _now = _before = false;
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        internal Vector2 value;

        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public static class InputState
    {
        /// <summary>Advanced by one at each driver frame.</summary>
        public static uint updateCount { get; internal set; }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<T> : IReadOnlyList<T>
    {
        private readonly T[] _array;

        public ReadOnlyArray(T[] array) { _array = array ?? Array.Empty<T>(); }

        public int Count => _array?.Length ?? 0;
        public T this[int index] => _array[index];

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(_array ?? Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        private readonly Dictionary<string, KeyControl> _keys = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only escape, tab, enter, space, a to z, both digit rows and F1 to F12 exist in this
        /// stub; Unity's keyboard has a control for every key.
        /// </summary>
        private Keyboard()
        {
            foreach (var name in new[] { "escape", "tab", "enter", "space" }) _keys[name] = new KeyControl();
            for (var c = 'a'; c <= 'z'; c++) _keys[c.ToString()] = new KeyControl();
            for (var i = 0; i <= 9; i++) { _keys["digit" + i] = new KeyControl(); _keys["numpad" + i] = new KeyControl(); }
            for (var i = 1; i <= 12; i++) _keys["f" + i] = new KeyControl();
        }

        /// <summary>
        /// Always one fixed keyboard in this stub, never null. Unity's Keyboard.current is null
        /// while no keyboard device is present.
        /// </summary>
        public static Keyboard current { get; } = new();

        /// <summary>Stand-in lookup: "a", "digit5", "numpad5", "f5", "escape", "enter", "space", "tab" (any case), else null.</summary>
        public KeyControl GetKey(string name) => name is not null && _keys.TryGetValue(name, out var key) ? key : null;

        internal IEnumerable<KeyControl> AllKeys => _keys.Values;

        public KeyControl escapeKey => _keys["escape"];
        public KeyControl tabKey => _keys["tab"];
        public KeyControl enterKey => _keys["enter"];
        public KeyControl spaceKey => _keys["space"];

        public KeyControl aKey => _keys["a"]; public KeyControl bKey => _keys["b"]; public KeyControl cKey => _keys["c"];
        public KeyControl dKey => _keys["d"]; public KeyControl eKey => _keys["e"]; public KeyControl fKey => _keys["f"];
        public KeyControl gKey => _keys["g"]; public KeyControl hKey => _keys["h"]; public KeyControl iKey => _keys["i"];
        public KeyControl jKey => _keys["j"]; public KeyControl kKey => _keys["k"]; public KeyControl lKey => _keys["l"];
        public KeyControl mKey => _keys["m"]; public KeyControl nKey => _keys["n"]; public KeyControl oKey => _keys["o"];
        public KeyControl pKey => _keys["p"]; public KeyControl qKey => _keys["q"]; public KeyControl rKey => _keys["r"];
        public KeyControl sKey => _keys["s"]; public KeyControl tKey => _keys["t"]; public KeyControl uKey => _keys["u"];
        public KeyControl vKey => _keys["v"]; public KeyControl wKey => _keys["w"]; public KeyControl xKey => _keys["x"];
        public KeyControl yKey => _keys["y"]; public KeyControl zKey => _keys["z"];

        public KeyControl digit0Key => _keys["digit0"]; public KeyControl digit1Key => _keys["digit1"];
        public KeyControl digit5Key => _keys["digit5"]; public KeyControl digit9Key => _keys["digit9"];
        public KeyControl numpad0Key => _keys["numpad0"]; public KeyControl numpad1Key => _keys["numpad1"];
        public KeyControl numpad5Key => _keys["numpad5"]; public KeyControl numpad9Key => _keys["numpad9"];
        public KeyControl f5Key => _keys["f5"]; public KeyControl f9Key => _keys["f9"];
    }

    public class Mouse
    {
        private Mouse() { }

        /// <summary>
        /// Never null here, unlike Unity, where Mouse.current is null with no mouse. Only position,
        /// the left button and scroll exist.
        /// </summary>
        public static Mouse current { get; } = new();

        public Vector2Control position { get; } = new();
        public ButtonControl leftButton { get; } = new();
        /// <summary>The wheel delta for this frame; zero in frames without wheel input.</summary>
        public Vector2Control scroll { get; } = new();
    }

    public struct InputBinding
    {
        public string path { get; set; }
        /// <summary>
        /// Always the plain path here; Unity's effectivePath gives the override path when one is
        /// set.
        /// </summary>
        public string effectivePath => path;
    }

    /// <summary>Starts disabled, as a new Unity InputAction does.</summary>
    public class InputAction
    {
        private readonly InputBinding[] _bindings;

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            _bindings = binding is null ? Array.Empty<InputBinding>() : new[] { new InputBinding { path = binding } };
        }

        public string name { get; }
        public bool enabled { get; private set; }
        public ReadOnlyArray<InputBinding> bindings => new(_bindings);

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
    }

    public class InputActionMap
    {
        /// <summary>The game's IL2CPP field, read directly by the plug-in.</summary>
        public InputAction[] m_Actions;

        /// <summary>Stand-in constructor: a named map holding the given actions.</summary>
        public InputActionMap(string name, params InputAction[] actions)
        {
            this.name = name;
            m_Actions = actions;
        }

        public string name { get; }
        public ReadOnlyArray<InputAction> actions => new(m_Actions);
    }

    public class InputActionAsset
    {
        private readonly InputActionMap[] _maps;

        /// <summary>Stand-in constructor: an asset holding the given maps.</summary>
        public InputActionAsset(params InputActionMap[] maps) { _maps = maps; }

        public ReadOnlyArray<InputActionMap> actionMaps => new(_maps);
    }
}
