// Stands in for Unity's UnityEngine.UI API: Slider, Scrollbar, ScrollRect, InputField, LayoutRebuilder.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        float _min, _max = 1f, _value;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get => _min; set { _min = value; Set(_value); } }
        public float maxValue { get => _max; set { _max = value; Set(_value); } }
        public float value { get => _value; set => Set(value); }
        void Set(float input)
        {
            float v = Mathf.Clamp(input, _min, _max);
            if (_value == v) return;
            _value = v;
            onValueChanged.Invoke(v);
        }
    }

    public class Scrollbar : Selectable { }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; }
    }

    // The text entry both InputField and TMP_InputField offer; each names its own change event.
    public abstract class TextEntryField<TChange> : Selectable, ISubmitHandler where TChange : UnityEvent<string>, new()
    {
        string _text = "";
        int _caret;

        public TChange onValueChanged { get; set; } = new TChange();
        public Graphic placeholder { get; set; }
        public bool isFocused { get; private set; }

        public string text
        {
            get => _text;
            set
            {
                value ??= "";
                if (value == _text) return;
                _text = value;
                _caret = Mathf.Clamp(_caret, 0, _text.Length);
                onValueChanged.Invoke(value);
            }
        }
        public int caretPosition { get => _caret; set => _caret = Mathf.Clamp(value, 0, _text.Length); }

        /// <summary>
        /// Focus is set at once here, whereas Unity's InputField only flags the field, gains focus
        /// on its next update, and also needs a text component with a font.
        /// </summary>
        public void ActivateInputField() { if (IsActive() && IsInteractable()) isFocused = true; }
        public override void OnSelect(BaseEventData eventData) => ActivateInputField();
        public override void OnDeselect(BaseEventData eventData) => isFocused = false;
        public virtual void OnSubmit(BaseEventData eventData) { if (!isFocused) ActivateInputField(); }
    }

    public class InputField : TextEntryField<InputField.OnChangeEvent>
    {
        public class OnChangeEvent : UnityEvent<string> { }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// This is an empty body in this stub, so no layout groups or fitters are recalculated,
        /// unlike Unity.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
