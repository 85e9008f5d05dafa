using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ShopUI.Client.UI
{
    internal class LabelRef
    {
        public GameObject GameObject;
        public TMP_Text TextMesh;
    }

    internal class ButtonRef
    {
        public GameObject GameObject;
        public GameObject LayoutGameObject;
        public Button Button;
        public TMP_Text Label;

        /// <summary>
        /// Every assignment registers with ClickService again.
        /// </summary>
        public System.Action OnClick
        {
            get => _onClick;
            set { _onClick = value; Register(); }
        }

        private System.Action _onClick;

        private void Register()
        {
            // With no GameObject yet, nothing is registered. OnClick must be set again after
            // GameObject is assigned.
            if (GameObject == null) return;
            ClickService.Register(
                GameObject.GetComponent<RectTransform>(),
                GameObject.GetComponent<Graphic>(),
                GameObject.name,
                () => _onClick?.Invoke());
        }
    }

    internal class InputFieldRef
    {
        public GameObject GameObject;
        public GameObject Visual;
        public TMP_InputField Component;
        public string Text
        {
            // Empty when no component is attached. Setting is ignored in that case.
            get => Component != null ? Component.text : string.Empty;
            set { if (Component != null) Component.text = value; }
        }
    }

    internal class ToggleRef
    {
        public GameObject GameObject;
        public Toggle Toggle;
        public TMP_Text Text;
        public Image Checkmark;
        public bool IsOn { get; private set; }
        public System.Action<bool> OnValueChanged { get; set; }

        /// <summary>
        /// Updates state, Toggle and checkmark without firing OnValueChanged or the Toggle's own
        /// event.
        /// </summary>
        public void SetToggleValueWithoutEvent(bool value)
        {
            IsOn = value;
            if (Toggle != null) Toggle.SetIsOnWithoutNotify(value);
            if (Checkmark != null) Checkmark.enabled = value;
        }

        public void ToggleValue(bool value)
        {
            SetToggleValueWithoutEvent(value);
            // Fires even when value equals the previous state.
            OnValueChanged?.Invoke(value);
        }
    }
}
