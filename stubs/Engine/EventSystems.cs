// Stand-in for UnityEngine.EventSystems (UIBehaviour, EventSystem, PointerEventData, RaycastResult): selection and focus rules, no real raycasting.
using StandIn;
using TMPro;

namespace UnityEngine.EventSystems;

/// <summary>Base of the UI components; like Unity's, they need a RectTransform (except EventSystem).</summary>
public abstract class UIBehaviour : MonoBehaviour
{
    internal override bool RequiresRectTransform => true;
}

public class EventSystem : UIBehaviour
{
    private static EventSystem _current;
    private GameObject _selected;
    private bool _selecting;

    /// <summary>Null once the current one is destroyed.</summary>
    public static EventSystem current { get => _current ? _current : null; set => _current = value; }

    /// <summary>Null once the selected object is destroyed.</summary>
    public GameObject currentSelectedGameObject => _selected ? _selected : null;

    internal override bool RequiresRectTransform => false;

    internal override void OnAdded()
    {
        if (current is null) current = this;
    }

    /// <summary>
    /// Deselects the old object (a focused input field on it ends its edit), then selects the new
    /// one (an input field on it gains focus). A call made while a selection change is running is
    /// ignored, as in Unity.
    /// </summary>
    public void SetSelectedGameObject(GameObject selected)
    {
        if (_selecting || currentSelectedGameObject == selected) return;
        _selecting = true;
        try
        {
            var old = currentSelectedGameObject;
            if (old is not null && old.GetComponent<TMP_InputField>() is TMP_InputField oldField) oldField.DeactivateInputField();
            _selected = selected ? selected : null;
            if (_selected is not null && _selected.GetComponent<TMP_InputField>() is TMP_InputField field) field.OnSelected();
        }
        finally { _selecting = false; }
    }

    /// <summary>
    /// There is no geometry: the hit is whatever the driver says is under the pointer
    /// (Engine.PointerTarget), when it is alive and active.
    /// </summary>
    public void RaycastAll(PointerEventData eventData, Il2CppSystem.Collections.Generic.List<RaycastResult> raycastResults)
    {
        raycastResults.Clear();
        var target = Engine.PointerHit();
        if (target is not null) raycastResults.Add(new RaycastResult { gameObject = target });
    }
}

public class PointerEventData
{
    public PointerEventData(EventSystem eventSystem) { }

    public Vector2 position { get; set; }
}

public struct RaycastResult
{
    public GameObject gameObject { get; set; }
}
