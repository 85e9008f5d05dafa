// Stand-in engine driver: the public frame/input/scene API a stand-in game loop uses in place of Unity's player loop.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace StandIn;

/// <summary>
/// Drives the stand-in engine. A frame is BeginFrame(dt), then the game's own update code, then
/// EndFrame(). Input set between frames is latched by the next BeginFrame, so a key tap needs a
/// frame boundary between its press and its release.
/// </summary>
public static class Engine
{
    internal static readonly List<Transform> roots = new();
    internal static readonly List<UnityEngine.Object> pendingDestroys = new();
    internal static readonly List<Coroutine> coroutines = new();

    private static Vector2 _mousePosition;
    private static float _wheel;

    /// <summary>Size of the screen an overlay canvas covers, in pixels.</summary>
    public static Vector2 ScreenSize { get; set; } = new(1920f, 1080f);

    /// <summary>What the pointer is over; the EventSystem's raycast reports it while it is alive and active.</summary>
    public static GameObject PointerTarget { get; set; }

    // ---------------------------------------------------------------- frames

    /// <summary>
    /// Advances Time and InputState.updateCount, latches keyboard and mouse, then acts as the
    /// EventSystem's input module: a left press selects the first interactable Selectable on
    /// PointerTarget or its ancestors (null when there is none), and re-activates an already
    /// selected, unfocused input field; Enter ends the edit of the focused selected field.
    /// </summary>
    public static void BeginFrame(float dt)
    {
        if (dt < 0f) throw new ArgumentOutOfRangeException(nameof(dt), "Time never goes back.");
        Time.deltaTime = dt;
        Time.unscaledDeltaTime = dt;
        Time.time += dt;
        Time.unscaledTime += dt;
        Time.realtimeSinceStartup += dt;
        Time.frameCount++;
        InputState.updateCount++;

        foreach (var key in Keyboard.current.AllKeys) key.Latch();
        var mouse = Mouse.current;
        mouse.leftButton.Latch();
        mouse.position.value = _mousePosition;
        mouse.scroll.value = new Vector2(0f, _wheel);
        _wheel = 0f;

        var es = EventSystem.current;
        if (es is null) return;
        if (mouse.leftButton.wasPressedThisFrame)
        {
            var target = PointerHit();
            var selectable = target is not null ? target.GetComponentInParent<Selectable>() : null;
            var go = selectable is not null && selectable.interactable ? selectable.gameObject : null;
            if (es.currentSelectedGameObject != go) es.SetSelectedGameObject(go);
            else if (go is not null && go.GetComponent<TMP_InputField>() is TMP_InputField again && !again.isFocused) again.ActivateInputField();
        }
        if (Keyboard.current.enterKey.wasPressedThisFrame && FocusedField() is TMP_InputField field
            && field.lineType != TMP_InputField.LineType.MultiLineNewline)
            field.DeactivateInputField();
    }

    /// <summary>
    /// Runs the deferred Destroy calls, steps every coroutine once (finished ones and those of
    /// destroyed behaviours are dropped; one that throws is dropped and the exception propagates),
    /// and clears this frame's wheel delta.
    /// </summary>
    public static void EndFrame()
    {
        var doomed = pendingDestroys.ToArray();
        pendingDestroys.Clear();
        foreach (var obj in doomed) UnityEngine.Object.DestroyImmediate(obj);

        foreach (var c in coroutines.ToArray())
        {
            if (!c.owner) { coroutines.Remove(c); continue; }
            bool running;
            try { running = c.routine.MoveNext(); }
            catch { coroutines.Remove(c); throw; }
            if (!running) coroutines.Remove(c);
        }

        Mouse.current.scroll.value = Vector2.zero;
    }

    /// <summary>
    /// Destroys every scene object at once and clears EventSystem.current, PointerTarget, all
    /// input state, pending destroys and coroutines. Time and InputState.updateCount keep running.
    /// Assets that are not scene objects (sprites, textures, fonts) are left alone.
    /// </summary>
    public static void Reset()
    {
        foreach (var root in roots.ToArray()) UnityEngine.Object.DestroyImmediate(root.gameObject);
        EventSystem.current = null;
        PointerTarget = null;
        foreach (var key in Keyboard.current.AllKeys) key.Clear();
        Mouse.current.leftButton.Clear();
        Mouse.current.position.value = _mousePosition = Vector2.zero;
        Mouse.current.scroll.value = Vector2.zero;
        _wheel = 0f;
        pendingDestroys.Clear();
        coroutines.Clear();
    }

    // ---------------------------------------------------------------- input

    /// <summary>Key names as Keyboard.GetKey takes them ("a", "digit5", "numpad5", "f5", "escape", "enter", "space", "tab").</summary>
    public static void SetKey(string name, bool down)
    {
        var key = Keyboard.current.GetKey(name) ?? throw new ArgumentException($"Unknown key name '{name}'.", nameof(name));
        key.live = down;
    }

    public static void SetMouseButton(bool down) => Mouse.current.leftButton.live = down;

    public static void MoveMouse(Vector2 screenPosition) => _mousePosition = screenPosition;

    /// <summary>Adds to the wheel delta the next frame reports.</summary>
    public static void Wheel(float y) => _wheel += y;

    /// <summary>
    /// Types into the focused input field of the selected object: the character replaces the text
    /// when all of it is selected, else it is appended. Goes through the text setter, so
    /// onValueChanged fires. False when no field took it.
    /// </summary>
    public static bool TypeChar(char c)
    {
        var field = FocusedField();
        if (field is null) return false;
        var text = field.allSelected ? c.ToString() : field.text + c;
        field.allSelected = false;
        field.text = text;
        return true;
    }

    // ---------------------------------------------------------------- scene

    /// <summary>Active objects with exactly this name, depth-first in root then sibling order.</summary>
    public static List<GameObject> FindActive(string name)
    {
        var found = new List<GameObject>();
        foreach (var root in roots)
            foreach (var go in ActiveObjects(root.gameObject))
                if (go.name == name) found.Add(go);
        return found;
    }

    /// <summary>Screen position of the rect's center.</summary>
    public static Vector2 ScreenCenter(RectTransform rt) => rt.ScreenPosition + rt.rect.center;

    /// <summary>
    /// The screen as text: every active object under root (all roots when null), one line each,
    /// indented two spaces per depth, with its name and what it shows.
    /// </summary>
    public static string Describe(GameObject root = null)
    {
        var sb = new StringBuilder();
        if (root is null)
            foreach (var r in roots) Describe(sb, r.gameObject, 0);
        else if (root.activeInHierarchy)
            Describe(sb, root, 0);
        return sb.ToString();
    }

    private static void Describe(StringBuilder sb, GameObject go, int depth)
    {
        if (!go.activeSelf) return;
        sb.Append(' ', depth * 2).Append(go.name);
        if (go.GetComponent<TMP_Text>() is TMP_Text label && label.enabled) sb.Append(" \"").Append(OneLine(label.text)).Append('"');
        if (go.GetComponent<TMP_InputField>() is TMP_InputField field)
            sb.Append(" [field").Append(field.isFocused ? "*" : "").Append(": \"").Append(OneLine(field.text)).Append("\"]");
        if (go.GetComponent<Toggle>() is Toggle toggle) sb.Append(toggle.isOn ? " [on]" : " [off]");
        if (go.GetComponent<Image>() is Image image && image.enabled && image.raycastTarget)
        {
            Color32 c = image.color;
            sb.Append(" #").Append($"{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}");
        }
        if (go.GetComponent<ScrollRect>() is ScrollRect scroll)
            sb.Append(" (scroll ").Append(scroll.verticalNormalizedPosition.ToString("0.00", CultureInfo.InvariantCulture)).Append(')');
        if (go.GetComponent<Canvas>() is Canvas canvas && canvas.renderMode == RenderMode.WorldSpace)
        {
            var p = go.transform.position;
            sb.Append(string.Format(CultureInfo.InvariantCulture, " @({0:F1}, {1:F1}, {2:F1})", p.x, p.y, p.z));
        }
        sb.Append('\n');
        foreach (var child in go.transform.children) Describe(sb, child.gameObject, depth + 1);
    }

    private static string OneLine(string text) => (text ?? "").Replace("\n", "\\n");

    // ---------------------------------------------------------------- helpers

    // The object itself (when active) and its active descendants, depth-first.
    internal static IEnumerable<GameObject> ActiveObjects(GameObject go)
    {
        if (!go.activeSelf) yield break;
        yield return go;
        foreach (var child in go.transform.children.ToArray())
            foreach (var inner in ActiveObjects(child.gameObject))
                yield return inner;
    }

    internal static GameObject PointerHit() => PointerTarget && PointerTarget.activeInHierarchy ? PointerTarget : null;

    private static TMP_InputField FocusedField()
    {
        var selected = EventSystem.current?.currentSelectedGameObject;
        return selected is not null && selected.GetComponent<TMP_InputField>() is TMP_InputField f && f.isFocused ? f : null;
    }
}
