// Stand-in for UnityEngine (renderers, assets, UI, input), not the real library.
// UnityEngine.UI components are data holders on GameObjects with a RectTransform; events can be invoked.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();

        public void AddListener(UnityAction call) { if (call != null) _calls.Add(call); }

        public void Invoke()
        {
            foreach (UnityAction call in _calls.ToArray()) call();
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) { if (call != null) _calls.Add(call); }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in _calls.ToArray()) call(arg0);
        }
    }
}

namespace UnityEngine.UI
{
    internal static class UIEvents
    {
        // Listeners added at runtime are not copied by Instantiate (Unity does not serialise them):
        // a memberwise copy that still shares its source's event object gets a fresh one.
        internal static T Own<T>(Object self, ref T ev, ref int owner) where T : new()
        {
            if (ev == null || owner != self.GetInstanceID()) { ev = new T(); owner = self.GetInstanceID(); }
            return ev;
        }
    }

    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Text : Graphic
    {
        private string _text = "";

        public string text { get => _text; set => _text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        private ButtonClickedEvent _onClick;
        private int _onClickOwner;

        public ButtonClickedEvent onClick
        {
            get => UIEvents.Own(this, ref _onClick, ref _onClickOwner);
            set { _onClick = value; _onClickOwner = GetInstanceID(); }
        }

        // A user click: only an interactable, active and enabled button reacts.
        public void Press()
        {
            if (interactable && enabled && gameObject.activeInHierarchy) onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        private SliderEvent _onValueChanged;
        private int _owner;
        private float _min, _max = 1f, _value;

        public SliderEvent onValueChanged
        {
            get => UIEvents.Own(this, ref _onValueChanged, ref _owner);
            set { _onValueChanged = value; _owner = GetInstanceID(); }
        }

        public float minValue { get => _min; set { _min = value; Set(_value, true); } }
        public float maxValue { get => _max; set { _max = value; Set(_value, true); } }
        public float value { get => _value; set => Set(value, true); }

        private void Set(float input, bool notify)
        {
            // Unlike Unity's Slider, there is no wholeNumbers rounding, and reversed limits are
            // swapped before clamping, where Unity passes minValue and maxValue to Mathf.Clamp as
            // set.
            float v = Mathf.Clamp(input, Math.Min(_min, _max), Math.Max(_min, _max));
            if (v == _value) return;
            _value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        /// <summary>
        /// Unity's enum also has MinSize between these two, so PreferredSize is 1 here and 2 in
        /// Unity.
        /// </summary>
        public enum FitMode { Unconstrained, PreferredSize }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
    }

    public class Outline : Shadow { }
}
