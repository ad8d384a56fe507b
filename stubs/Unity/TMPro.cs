// Stands in for TextMeshPro's API (TMPro): TMP_Text, TextMeshProUGUI, TMP_InputField, TMP_Dropdown.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        string _text = "";
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public float fontSize { get; set; } = 36f;
    }
    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : TextEntryField<TMP_InputField.OnChangeEvent>
    {
        public class OnChangeEvent : UnityEvent<string> { }
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }
        public class DropdownEvent : UnityEvent<int> { }
        int _value;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        public int value { get => _value; set => SetValue(value, true); }
        public void SetValueWithoutNotify(int input) => SetValue(input, false);
        void SetValue(int input, bool sendCallback)
        {
            if (input == _value || options.Count == 0) return;
            _value = Mathf.Clamp(input, 0, options.Count - 1);
            RefreshShownValue();
            if (sendCallback) onValueChanged.Invoke(_value);
        }
        /// <summary>
        /// This is an empty body in this stub, whereas TMP_Dropdown's version writes the chosen
        /// option's text and image into the caption.
        /// </summary>
        public void RefreshShownValue() { }
    }
}
