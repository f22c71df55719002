/*
 * Builds UGUI elements from code. Rect creates each element as a GameObject with a RectTransform
 * stretched over its parent, and the other helpers add components on top of it and return them for
 * further setup. Panel, Input and Button build on one another: an input field and a button are
 * sliced panels with a swapped sprite and child labels. Place takes anchors as fractions of the
 * parent and moves all four edges inward by the inset. VList and Height instead hand sizing to
 * Unity's layout system, where a VerticalLayoutGroup overrides its children's anchors.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MyGame.Client
{
    /// <summary>用代码搭 UGUI 的小工具：面板、竖排列表、文字、图标、输入框和按钮。</summary>
    public static class UI
    {
        private static Font _font;
        /// <summary>
        /// The built-in font is loaded on first use and cached for every later label.
        /// </summary>
        private static Font Font => _font ??= Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        public static void Clear(Transform parent)
        {
            // Object.Destroy only takes effect at the end of the frame, so childCount and GetChild
            // still include these children until then.
            for (int i = parent.childCount - 1; i >= 0; i--) Object.Destroy(parent.GetChild(i).gameObject);
        }

        public static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // With worldPositionStays set to false, the local values are kept rather than adjusted
            // to hold the world position, so Place's anchors apply relative to the new parent.
            go.transform.SetParent(parent, false);
            return Place((RectTransform)go.transform, 0f, 0f, 1f, 1f);
        }

        public static RectTransform Place(RectTransform rt, float x0, float y0, float x1, float y1, float inset = 0f)
        {
            rt.anchorMin = new Vector2(x0, y0);
            rt.anchorMax = new Vector2(x1, y1);
            // The offsets are the edges' distances from their anchors, so a positive min and a
            // negative max shrink the rect. For example, an inset of 8 leaves 8 units free on
            // every side.
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
            return rt;
        }

        public static Image Panel(string name, Transform parent, Color color)
        {
            var image = Rect(name, parent).gameObject.AddComponent<Image>();
            image.sprite = Art.Panel;
            // Sliced draws the sprite's border areas unscaled and stretches only the middle, so
            // the corners keep their look at any panel size.
            image.type = Image.Type.Sliced;
            image.color = color;
            return image;
        }

        public static void VList(RectTransform rt, float spacing, int padding)
        {
            var list = rt.gameObject.AddComponent<VerticalLayoutGroup>();
            list.spacing = spacing;
            list.padding = new RectOffset(padding, padding, padding, padding);
            list.childControlWidth = true;
            list.childControlHeight = true;
            list.childForceExpandWidth = true;
            // Children take the full width but keep their preferred height, which Height sets
            // through a LayoutElement.
            list.childForceExpandHeight = false;
        }

        public static T Height<T>(T c, float height) where T : Component
        {
            var element = c.GetComponent<LayoutElement>();
            // An existing LayoutElement is reused, so calling Height again changes the height
            // instead of adding another component.
            if (element == null) element = c.gameObject.AddComponent<LayoutElement>();
            element.preferredHeight = height;
            return c;
        }

        public static RectTransform Row(Transform parent, float height) => Height(Rect("Row", parent), height);

        public static Text Label(Transform parent, string text, int size, TextAnchor alignment = TextAnchor.MiddleLeft)
        {
            var label = Rect("Label", parent).gameObject.AddComponent<Text>();
            label.font = Font;
            label.fontSize = size;
            label.alignment = alignment;
            label.supportRichText = true;
            label.color = Color.white;
            label.text = text;
            return label;
        }

        public static Image Icon(Transform parent, Sprite sprite, Color? tint = null)
        {
            var image = Rect("Icon", parent).gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.color = tint ?? Color.white;
            // Without a sprite, an Image would draw a plain tinted rectangle, so it is hidden
            // instead; Snow turns its flakes back on.
            image.enabled = sprite != null;
            return image;
        }

        public static InputField Input(Transform parent, string placeholder, bool password = false)
        {
            var box = Panel("Input", parent, Color.white);
            box.sprite = Art.Input;
            var input = box.gameObject.AddComponent<InputField>();
            // The box is the target graphic, so its tint follows the field's hover, press and
            // focus states.
            input.targetGraphic = box;
            var hint = Label(box.transform, placeholder, 20);
            hint.color = new Color(0.45f, 0.5f, 0.58f);
            hint.fontStyle = FontStyle.Italic;
            Place(hint.rectTransform, 0f, 0f, 1f, 1f, 8f);
            var text = Label(box.transform, "", 20);
            text.color = new Color(0.1f, 0.14f, 0.2f);
            // Rich text is off so that typed characters such as < show exactly as entered.
            text.supportRichText = false;
            Place(text.rectTransform, 0f, 0f, 1f, 1f, 8f);
            input.textComponent = text;
            // The hint is shown only while the field is empty, and the typed text replaces it.
            input.placeholder = hint;
            if (password) input.contentType = InputField.ContentType.Password;
            return input;
        }

        public static Button Button(Transform parent, string label, UnityAction onClick, Color? color = null, int size = 22)
        {
            var image = Panel("Button", parent, color ?? new Color(0.25f, 0.45f, 0.7f));
            image.sprite = Art.Button;
            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(onClick);
            Label(image.transform, label, size, TextAnchor.MiddleCenter);
            return button;
        }

        public static void ButtonIcon(Button button, Sprite icon, float width = 0.3f, Color? tint = null)
        {
            // The icon spans from 2% of the width out to the width value, and the label's left
            // anchor moves to that same value so the text centres in the remaining space. The
            // label is the button's only Text, so GetComponentInChildren finds it.
            Place(Icon(button.transform, icon, tint).rectTransform, 0.02f, 0.1f, width, 0.9f);
            var label = button.GetComponentInChildren<Text>().rectTransform;
            label.anchorMin = new Vector2(width, 0f);
        }
    }
}
