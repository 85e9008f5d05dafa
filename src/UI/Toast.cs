/*
 * Shows one status message in a small panel near the top of the screen for a set number of
 * seconds. Show builds the panel on first use, sets the text, makes it visible and stores an
 * unscaled-time deadline. Tick hides the panel once that deadline has passed. Errors in Show are
 * logged and swallowed.
 */
using System;
using BepInEx.Logging;
using ProjectM;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ShopUI.Client.UI;

/// <summary>
/// A short status line near the top of the screen, above the shop window.
/// </summary>
internal static class Toast
{
    private static GameObject _root;
    private static TextMeshProUGUI _label;
    /// <summary>
    /// Unscaled time, so a changed game time scale does not stretch the toast. For example, Show at
    /// 100 s with 4 seconds sets this to 104.
    /// </summary>
    private static float _until;

    public static void Show(string message, float seconds = 4f)
    {
        // Null or empty messages are ignored, and any visible toast stays as it is.
        if (string.IsNullOrEmpty(message)) return;

        try
        {
            EnsureCreated();
            _label.text = message;
            _root.SetActive(true);
            // A new message replaces the current one and restarts the timer. Messages are not
            // queued.
            _until = Time.unscaledTime + seconds;
            Plugin.LogInstance.LogInfo($"[ShopUI] toast: {message}");
        }
        catch (Exception e)
        {
            Plugin.LogInstance.LogError($"[ShopUI] toast failed: {e.Message}");
        }
    }

    // Hides the line once it expires.
    public static void Tick()
    {
        // Nothing to do if the panel was never built or is already hidden.
        if (_root == null || !_root.activeSelf) return;
        if (Time.unscaledTime < _until) return;
        _root.SetActive(false);
    }

    private static void EnsureCreated()
    {
        // Built only once, so the parent canvas chosen on first use is kept.
        if (_root != null) return;

        // Use the shop's canvas; put it on its own canvas only when the window
        // does not exist yet.
        var canvas = ShopUIWindow.Root;
        if (canvas == null) canvas = Widgets.CreateCanvas("ShopUI.ToastCanvas");

        _root = Widgets.CreateUIObject("ShopUI.Toast", canvas);
        _root.transform.SetAsLastSibling();   // above the dimmer and the panel
        var rect = _root.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.5f, 1);
        rect.anchorMax = new Vector2(0.5f, 1);
        rect.pivot = new Vector2(0.5f, 1);
        rect.anchoredPosition = new Vector2(0, -90);
        rect.sizeDelta = new Vector2(760, 52);
        var panel = _root.AddComponent<Image>();
        panel.color = new Color(0.06f, 0.06f, 0.08f, 0.92f);

        var labelObj = Widgets.CreateUIObject("ShopUI.Toast.Text", _root);
        _label = labelObj.AddComponent<TextMeshProUGUI>();
        _label.text = "";
        _label.font = Widgets.Font;
        _label.fontSize = 16;
        _label.alignment = TextAlignmentOptions.Center;
        _label.color = new Color(1f, 0.85f, 0.4f);
        _label.raycastTarget = false;
        _label.enableWordWrapping = false;
        var labelRect = labelObj.GetComponent<RectTransform>();
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = new Vector2(12, 6);
        labelRect.offsetMax = new Vector2(-12, -6);

        // Starts hidden, and Show activates it.
        _root.SetActive(false);
    }
}
