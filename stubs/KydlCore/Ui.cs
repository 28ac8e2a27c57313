// Stand-in for the core library (named KydlCore and FensaroCore in ChestDecor): its UI kit, the
// controls built on the UIElements stand-in that raise their callbacks as the real ones do.
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace KydlCore.Ui
{
    /// <summary>
    /// Builds styled UIElements controls: labels take their colour and font size from a TextRole,
    /// and a window stacks a title bar with a close button, a scrolling body handed back through
    /// the out parameter, and an optional footer. The slider and the hex colour field pass user
    /// edits to their callbacks. SetValueWithoutNotify and Set update what those controls show, and
    /// their return values report clamping or a changed colour.
    /// </summary>
    public enum TextRole { Body, Small, Muted, Success, AffordableCost, UnaffordableCost }

    /// <summary>The core's look: colours, text roles and the window frame.</summary>
    public static class UiKit
    {
        public static readonly Color Text = new Color(0.92f, 0.88f, 0.8f);
        public static readonly Color TextDim = new Color(0.6f, 0.58f, 0.54f);
        public static readonly Color Border = new Color(0.35f, 0.3f, 0.22f);
        public static readonly Color PanelLight = new Color(0.2f, 0.18f, 0.15f);
        public static readonly Color OnDark = new Color(1f, 1f, 1f, 0.6f);
        static readonly Color Good = new Color(0.5f, 0.85f, 0.45f);
        static readonly Color Bad = new Color(0.9f, 0.4f, 0.35f);

        public static Color ColorOf(TextRole role)
        {
            switch (role)
            {
                case TextRole.Muted: return TextDim;
                case TextRole.Success: case TextRole.AffordableCost: return Good;
                case TextRole.UnaffordableCost: return Bad;
                default: return Text;
            }
        }

        public static float SizeOf(TextRole role) => role == TextRole.Small ? 12f : 14f;

        public static Label TextLabel(string text, TextRole role)
        {
            var l = new Label(text);
            Tint(l, role);
            Size(l, role);
            return l;
        }

        public static void Tint(VisualElement e, TextRole role) { e.style.color = ColorOf(role); }
        public static void Size(VisualElement e, TextRole role) { e.style.fontSize = SizeOf(role); }

        public static void Pad(VisualElement e, float vertical, float horizontal)
        {
            e.style.paddingTop = e.style.paddingBottom = vertical;
            e.style.paddingLeft = e.style.paddingRight = horizontal;
        }

        public static void Radius(VisualElement e, float r)
        {
            e.style.borderTopLeftRadius = e.style.borderTopRightRadius = r;
            e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = r;
        }

        public static void Borders(VisualElement e, float width, Color color)
        {
            e.style.borderTopWidth = e.style.borderBottomWidth = e.style.borderLeftWidth = e.style.borderRightWidth = width;
            e.style.borderTopColor = e.style.borderBottomColor = e.style.borderLeftColor = e.style.borderRightColor = color;
        }

        /// <summary>A window: title bar with a close button, the scrolling body, the footer line.</summary>
        public static VisualElement Window(string title, string footer, Action onClose, out UiScroll body)
        {
            var window = new VisualElement { name = "window" };
            var bar = new VisualElement { name = "title-bar" };
            bar.style.flexDirection = FlexDirection.Row;
            bar.Add(TextLabel(title, TextRole.Body));
            bar.Add(UiControls.Button("X", onClose));
            window.Add(bar);
            body = new UiScroll();
            window.Add(body.Root);
            if (!string.IsNullOrEmpty(footer)) window.Add(TextLabel(footer, TextRole.Small));
            return window;
        }
    }

    /// <summary>The core's plain controls.</summary>
    public static class UiControls
    {
        public static Button Button(string text, Action onClick, bool selected = false, bool primary = false)
        {
            var b = new Button(onClick) { text = text };
            if (selected) b.AddToClassList("selected");
            if (primary) b.AddToClassList("primary");
            return b;
        }

        public static Label Heading(string text) { var l = UiKit.TextLabel(text, TextRole.Body); l.AddToClassList("heading"); return l; }
        public static Label Note(string text) => UiKit.TextLabel(text, TextRole.Muted);

        public static VisualElement Line(params VisualElement[] items)
        {
            var line = new VisualElement();
            line.style.flexDirection = FlexDirection.Row;
            line.style.flexWrap = Wrap.Wrap;
            foreach (var i in items) line.Add(i);
            return line;
        }

        public static VisualElement Row(string label, VisualElement element) => Line(UiKit.TextLabel(label, TextRole.Body), element);

        public static TextField TextField(string text, int maxLength, Action<string> onChange)
        {
            var f = new TextField { value = text, maxLength = maxLength };
            f.RegisterValueChangedCallback(e => onChange?.Invoke(e.newValue));
            return f;
        }
    }

    /// <summary>A scrolling area; pages go into its content.</summary>
    public sealed class UiScroll
    {
        readonly ScrollView _view = new ScrollView();
        public VisualElement Root => _view;
        public VisualElement Content => _view.contentContainer;
        public void ScrollTo(float offset) { _view.scrollOffset = new Vector2(0f, offset); }
    }

    /// <summary>A slider with a value readout; the callback runs on user changes only.</summary>
    public sealed class UiSlider
    {
        readonly Slider _slider;
        readonly Label _readout;
        readonly string _format;
        public VisualElement Root { get; }
        public float Min => _slider.lowValue;
        public float Max => _slider.highValue;
        public float Value => _slider.value;
        public bool Enabled { get => _slider.enabledSelf; set => _slider.SetEnabled(value); }

        public UiSlider(float min, float max, float value, string format, Action<float> onChange, float[] marks = null)
        {
            _format = format;
            _slider = new Slider(min, max) { value = value };
            _readout = UiKit.TextLabel("", TextRole.Small);
            Root = UiControls.Line(_slider, _readout);
            Show();
            _slider.RegisterValueChangedCallback(e => { Show(); onChange?.Invoke(e.newValue); });
        }

        void Show() { _readout.text = _slider.value.ToString(_format, CultureInfo.InvariantCulture); }

        public void SetRange(float min, float max) { _slider.lowValue = min; _slider.highValue = max; }

        /// <summary>Sets the value (clamped to the range) without the callback; false when it had to be clamped.</summary>
        public bool SetValueWithoutNotify(float value)
        {
            _slider.SetValueWithoutNotify(value);
            Show();
            return Mathf.Approximately(_slider.value, value);
        }
    }

    /// <summary>A colour picker: a hex field; a valid colour goes to the callback as "#RRGGBB".</summary>
    public sealed class UiColorPicker
    {
        readonly TextField _hex;
        public VisualElement Root { get; }

        public UiColorPicker(string startHex, Action<string> onPicked, bool showRecent = false)
        {
            _hex = new TextField { name = "hex", value = (startHex ?? "").TrimStart('#') };
            _hex.RegisterValueChangedCallback(e => { if (ColorUtility.TryParseHtmlString("#" + e.newValue.TrimStart('#'), out _)) onPicked?.Invoke("#" + e.newValue.TrimStart('#')); });
            Root = UiControls.Row("#", _hex);
        }

        /// <summary>Shows a colour as if picked; true when it differs from the one shown.</summary>
        public bool Set(Color c)
        {
            var hex = ColorUtility.ToHtmlStringRGB(c);
            if (string.Equals(_hex.value, hex, StringComparison.OrdinalIgnoreCase)) return false;
            _hex.value = hex;
            return true;
        }
    }
}
