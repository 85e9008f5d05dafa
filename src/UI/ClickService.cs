/*
 * Keeps a list of registered button rects with their handlers and runs a press/release state
 * machine in Tick, driven by the raw Mouse device. HitTest raycasts through the current
 * EventSystem, takes the topmost hit, and walks up its parents to the first registered rect.
 * _pressed, _hover and each target's colour fields are shared static state: Tick decides which
 * target is pressed or hovered, and Paint tints targets from a cached base colour when that state
 * changes. Tick must run every frame, because press and release edges are visible only in their
 * own frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ShopUI.Client.UI;

// Window code registers its buttons here; this service routes clicks by raycasting
// the event system's raycasters.
internal static class ClickService
{
    /// <summary>
    /// BaseColor is meaningful only while BaseValid is true. Hovered and Pressed hold the state
    /// last painted, so Paint recolours a target only when that state changes.
    /// </summary>
    private sealed class Target
    {
        public RectTransform Rect;
        public Graphic Visual;   // the painted layer - its base colour is re-applied on state change
        public string Name;
        public Action Handler;
        public Color BaseColor;
        public bool BaseValid;
        public bool Hovered;
        public bool Pressed;
    }

    private static readonly List<Target> _targets = new List<Target>();
    private static Target _pressed;
    private static Target _hover;
    private static float _nextHoverCheck;

    // Register/Unregister do no GUI work beyond resetting the Button transition.
    public static void Register( RectTransform rect, Graphic visual, string name, Action handler )
    {
        if( rect == null )
            return;

        // Removing the rect first means that registering it again replaces its entry instead of
        // adding a duplicate.
        Unregister( rect );
        _targets.Add( new Target { Rect = rect, Visual = visual, Name = name, Handler = handler } );

        // Force the Button's own transition to None - hover/press colours are handled here.
        var button = rect.GetComponent<Button>();
        if( button != null )
            button.transition = Selectable.Transition.None;
    }

    public static void Unregister( RectTransform rect )
    {
        // Iterates backwards so RemoveAt does not skip entries. A removed target still held in
        // _pressed never fires, because HitTest can no longer return it.
        for( int i = _targets.Count - 1; i >= 0; i-- )
            if( _targets[i].Rect == rect )
                _targets.RemoveAt( i );
    }

    public static void Clear()
    {
        // Cached base colours are dropped together with the list and are not written back to the
        // visuals.
        _targets.Clear();
        _pressed = null;
        _hover = null;
    }

    // Drop the cached base colours so the next hover/press reads the current colour
    // instead of resurrecting an old scheme.
    public static void ResetBaseColors()
    {
        for( int i = 0; i < _targets.Count; i++ )
            _targets[i].BaseValid = false;
    }

    // True when the rect is the registered target currently under the cursor.
    public static bool IsHovered( RectTransform rect )
    {
        return rect != null && _hover != null && _hover.Rect == rect;
    }

    // Clicks are detected with the Mouse device (wasPressed/wasReleased) plus a raycast
    // through the graphic raycasters. Press on a target then release over the same
    // target fires it once; press-move-release off the target cancels.
    public static void Tick()
    {
        var mouse = Mouse.current;
        if( mouse == null )
            return;

        Vector2 pos = mouse.position.ReadValue();

        // Release is handled before press, so a release and a new press in the same frame are both
        // processed. For example, pressing on one button and releasing over another makes HitTest
        // return the second target, so nothing fires and the press is cleared.
        if( _pressed != null && mouse.leftButton.wasReleasedThisFrame )
        {
            Target p = _pressed;
            _pressed = null;
            if( HitTest( pos ) == p )
                Invoke( p );
        }

        // A press over empty space stores null, so no target is armed.
        if( _pressed == null && mouse.leftButton.wasPressedThisFrame )
            _pressed = HitTest( pos );

        // Hover is re-checked at most every 80 ms.
        float now = Time.realtimeSinceStartup;
        // For example, a check at 10.00 s sets the next one for 10.08 s, and frames in between
        // keep the previous _hover.
        if( now >= _nextHoverCheck )
        {
            _nextHoverCheck = now + 0.08f;
            _hover = HitTest( pos );
        }

        Paint();
    }

    private static Target HitTest( Vector2 position )
    {
        var es = EventSystem.current;
        if( es == null )
            return null;

        var data = new PointerEventData( es ) { position = position };
        var hits = new Il2CppSystem.Collections.Generic.List<RaycastResult>();
        es.RaycastAll( data, hits );
        if( hits.Count == 0 )
            return null;

        // Only the first result is used, which is the topmost after RaycastAll sorts, so any
        // graphic drawn above a button blocks it.
        GameObject hitObject = hits[0].gameObject;
        if( hitObject == null )
            return null;

        // Walk the Unity parent chain: raycast hits may be a child Graphic while the
        // registered target is one of its ancestors.
        for( Transform t = hitObject.transform; t != null; t = t.parent )
        {
            RectTransform rect = t.GetComponent<RectTransform>();
            if( rect == null )
                continue;

            Target target = Find( rect );
            if( target == null )
                continue;

            // The first registered ancestor decides the result: if its Button is not interactable,
            // null is returned and no higher ancestor is tried.
            var button = target.Rect.GetComponent<Button>();
            if( button != null && !button.interactable )
                return null;

            return target;
        }

        return null;
    }

    private static Target Find( RectTransform rect )
    {
        for( int i = 0; i < _targets.Count; i++ )
            if( _targets[i].Rect == rect )
                return _targets[i];
        return null;
    }

    private static void Invoke( Target target )
    {
        // Exceptions from a handler are logged with the button name and not rethrown, so Tick
        // keeps running.
        try { target.Handler?.Invoke(); }
        catch( Exception ex ) { Plugin.LogInstance.LogError( $"[ShopUI] button '{target.Name}' handler failed: {ex}" ); }
    }

    // Repaints targets whose hover/press state changed and drops targets whose rect is gone.
    private static void Paint()
    {
        for( int i = _targets.Count - 1; i >= 0; i-- )
        {
            Target target = _targets[i];
            if( target.Rect == null )
            {
                _targets.RemoveAt( i );
                continue;
            }

            if( target.Visual == null )
                continue;

            bool down   = ReferenceEquals( _pressed, target );
            bool hot    = ReferenceEquals( _hover, target );
            if( down != target.Pressed || hot != target.Hovered )
            {
                target.Pressed = down;
                target.Hovered = hot;
                if( !target.BaseValid )
                {
                    target.BaseColor = target.Visual.color;
                    target.BaseValid = true;
                }

                // Press takes priority over hover and scales RGB to 65 percent. Hover mixes 22
                // percent toward UiSkin.Neon and then brightens by 5 percent, capped at 1. Alpha
                // is kept in both cases. For example, a base red of 0.5 with an accent red of 1.0
                // gives 0.61, then 0.64.
                Color c = target.BaseColor;
                if( down )
                {
                    target.Visual.color = new Color( c.r * 0.65f, c.g * 0.65f, c.b * 0.65f, c.a );
                }
                else if( hot )
                {
                    float mix = 0.22f;
                    Color accent = UiSkin.Neon;
                    float r = c.r + (accent.r - c.r) * mix;
                    float g = c.g + (accent.g - c.g) * mix;
                    float b = c.b + (accent.b - c.b) * mix;
                    target.Visual.color = new Color( Math.Min( 1f, r * 1.05f ), Math.Min( 1f, g * 1.05f ), Math.Min( 1f, b * 1.05f ), c.a );
                }
                else
                {
                    target.Visual.color = c;
                }
            }
        }
    }
}
