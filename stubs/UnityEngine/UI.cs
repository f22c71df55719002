// Stand-in for the Unity engine: UGUI components as plain holders (no drawing, no layout pass), UnityEvents and the event system.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void Invoke(T0 arg) { foreach (var c in _calls.ToArray()) c(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour { }
    public class StandaloneInputModule : Behaviour { }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
    }

    public class Text : Graphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public bool supportRichText = true;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
    }

    public class Selectable : Behaviour
    {
        public Graphic targetGraphic;
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, IntegerNumber, Password }
        public class SubmitEvent : UnityEvent<string> { }

        string _text = "";
        public Text textComponent;
        public Graphic placeholder;
        public int characterLimit;
        public ContentType contentType;
        public SubmitEvent onEndEdit = new SubmitEvent();

        public string text
        {
            get => _text;
            set
            {
                _text = value ?? "";
                if (characterLimit > 0 && _text.Length > characterLimit) _text = _text.Substring(0, characterLimit);
                if (textComponent != null) textComponent.text = contentType == ContentType.Password ? new string('*', _text.Length) : _text;
                if (placeholder != null) placeholder.enabled = _text.Length == 0;
            }
        }

        /// <summary>
        /// Does nothing here; in Unity it focuses the field so that keyboard input goes to it.
        /// </summary>
        public void ActivateInputField() { }
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : Behaviour { }

    public class LayoutElement : Behaviour
    {
        public float preferredHeight = -1;
    }

    public class VerticalLayoutGroup : Behaviour
    {
        public float spacing;
        public RectOffset padding = new RectOffset();
        public bool childControlWidth;
        public bool childControlHeight;
        public bool childForceExpandWidth = true;
        public bool childForceExpandHeight = true;
    }
}

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }
    }
}
