// Stands in for Unity's UnityEngine.UI API: Graphic, Text, Selectable, Button, Toggle, ToggleGroup.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour { }
    public abstract class MaskableGraphic : Graphic { }
    public class Text : MaskableGraphic
    {
        string _text = "";
        public virtual string text { get => _text; set => _text = value ?? ""; }
    }

    public class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler
    {
        public bool interactable { get; set; } = true;

        // Interactable unless a CanvasGroup on this object or above forbids it.
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            // The walk here reads only enabled and interactable on each CanvasGroup, whereas Unity
            // also stops going up at a group with ignoreParentGroups set.
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                    if (g.enabled && !g.interactable) return false;
            return true;
        }

        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es == null || es.alreadySelecting) return;
            es.SetSelectedGameObject(gameObject);
        }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    /// <summary>
    /// This stub Button presses only on Submit; Unity's Button also presses on a left pointer
    /// click.
    /// </summary>
    public class Button : Selectable, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        void Press() { if (IsActive() && IsInteractable()) onClick.Invoke(); }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Toggle : Selectable, ISubmitHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        bool _isOn;
        ToggleGroup _group;

        public ToggleGroup group
        {
            get => _group;
            set
            {
                // This stub registers and notifies even while the toggle is inactive, whereas
                // Unity's Toggle does both only when IsActive is true.
                _group?.UnregisterToggle(this);
                _group = value;
                if (value == null) return;
                value.RegisterToggle(this);
                if (_isOn) value.NotifyToggleOn(this);
            }
        }
        public bool isOn { get => _isOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        void Set(bool value, bool sendCallback)
        {
            if (_isOn == value) return;
            _isOn = value;
            if (_group != null && _group.isActiveAndEnabled && IsActive() && (_isOn || (!_group.AnyTogglesOn() && !_group.allowSwitchOff)))
            {
                _isOn = true;
                _group.NotifyToggleOn(this, sendCallback);
            }
            if (sendCallback) onValueChanged.Invoke(_isOn);
        }
        void InternalToggle() { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();
    }

    public class ToggleGroup : UIBehaviour
    {
        readonly List<Toggle> _toggles = new List<Toggle>();
        public bool allowSwitchOff { get; set; }
        public void RegisterToggle(Toggle toggle) { if (!_toggles.Contains(toggle)) _toggles.Add(toggle); }
        public void UnregisterToggle(Toggle toggle) => _toggles.Remove(toggle);
        /// <summary>
        /// This stub accepts a toggle that is not in the list, whereas Unity throws an
        /// ArgumentException for it.
        /// </summary>
        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            foreach (var t in _toggles.ToArray())
                if (t != toggle) { if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false); }
        }
        public bool AnyTogglesOn() => _toggles.Any(t => t.isOn);
    }
}
