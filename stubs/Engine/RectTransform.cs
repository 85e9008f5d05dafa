// Stand-in for UnityEngine's RectTransform and RectTransformUtility: Unity's anchor/offset relations and rect math, no layout engine.
using StandIn;

namespace UnityEngine;

/// <summary>
/// An overlay canvas with no RectTransform parent is the screen: rect (-W/2, -H/2, W, H) and
/// screen position (W/2, H/2), with W, H = Engine.ScreenSize. Any other rect is sized from its
/// parent's rect, anchors and sizeDelta; its pivot sits at the anchor reference point plus
/// anchoredPosition. Scale and rotation never affect rects or screen positions.
/// </summary>
public sealed class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    public Vector2 sizeDelta { get; set; } = new(100f, 100f);
    public Vector2 anchoredPosition { get; set; }

    /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set
        {
            var d = value - offsetMin;
            sizeDelta -= d;
            anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
        }
    }

    /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set
        {
            var d = value - offsetMax;
            sizeDelta += d;
            anchoredPosition += Vector2.Scale(d, pivot);
        }
    }

    /// <summary>The rect in local space, relative to the pivot.</summary>
    public Rect rect
    {
        get
        {
            var screen = Engine.ScreenSize;
            if (IsScreen) return new Rect(-screen.x / 2f, -screen.y / 2f, screen.x, screen.y);
            var parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
            var size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
            return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }
    }

    /// <summary>Rect parents: the screen position of the pivot. Otherwise as a plain Transform.</summary>
    public override Vector3 position
    {
        get => IsScreen || parent is RectTransform ? ScreenPosition : base.position;
        set
        {
            if (IsScreen) return;
            if (parent is RectTransform) anchoredPosition += (Vector2)value - ScreenPosition;
            else base.position = value;
        }
    }

    private bool IsScreen =>
        parent is not RectTransform && GetComponent<Canvas>() is Canvas canvas && canvas.renderMode == RenderMode.ScreenSpaceOverlay;

    internal Vector2 ScreenPosition =>
        IsScreen ? Engine.ScreenSize / 2f
        : parent is RectTransform p ? p.ScreenPosition + PositionIn(p.rect)
        : (Vector2)base.position;

    // Pivot position relative to the parent's pivot.
    private Vector2 PositionIn(Rect parentRect)
    {
        var low = parentRect.min + Vector2.Scale(parentRect.size, anchorMin);
        var high = parentRect.min + Vector2.Scale(parentRect.size, anchorMax);
        return low + Vector2.Scale(high - low, pivot) + anchoredPosition;
    }
}

public static class RectTransformUtility
{
    /// <summary>The point relative to the rect's pivot on screen; the camera is not used.</summary>
    public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
    {
        localPoint = screenPoint - rect.ScreenPosition;
        return true;
    }
}
