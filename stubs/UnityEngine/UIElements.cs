// Stand-in for the Unity engine's UIElements (UI Toolkit): an element tree with styles, text,
// buttons, sliders, text fields and scroll views that raise their callbacks. No layout or drawing:
// an element's worldBound is its own left/top/width/height.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround }
    public enum Position { Relative, Absolute }
    public enum PickingMode { Position, Ignore }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum WhiteSpace { Normal, NoWrap }
    public enum Overflow { Visible, Hidden }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum SliderDirection { Horizontal, Vertical }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }

    public struct StyleBackground
    {
        public Texture2D texture; public Sprite sprite; public StyleKeyword keyword;
        public StyleBackground(Texture2D t) { texture = t; sprite = null; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Sprite s) { texture = null; sprite = s; keyword = StyleKeyword.Undefined; }
        public StyleBackground(StyleKeyword k) { texture = null; sprite = null; keyword = k; }
        public static implicit operator StyleBackground(Texture2D t) => new StyleBackground(t);
        public static implicit operator StyleBackground(Sprite s) => new StyleBackground(s);
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
    }

    /// <summary>The inline style of an element; values are kept as set.</summary>
    public sealed class IStyle
    {
        public DisplayStyle display; public FlexDirection flexDirection; public Align alignItems, alignSelf; public Justify justifyContent;
        public Position position; public Wrap flexWrap; public WhiteSpace whiteSpace; public Overflow overflow; public TextAnchor unityTextAlign;
        public float flexGrow, flexShrink = 1, opacity = 1, fontSize, width, height, minWidth, minHeight, maxWidth, maxHeight, left, top, right, bottom;
        public float marginTop, marginBottom, marginLeft, marginRight, paddingTop, paddingBottom, paddingLeft, paddingRight;
        public float borderTopWidth, borderBottomWidth, borderLeftWidth, borderRightWidth;
        public float borderTopLeftRadius, borderTopRightRadius, borderBottomLeftRadius, borderBottomRightRadius;
        public Color color, backgroundColor, borderTopColor, borderBottomColor, borderLeftColor, borderRightColor;
        public StyleBackground backgroundImage;
    }



    public class FocusController
    {
        public Focusable focusedElement { get; internal set; }
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
    }

    /// <summary>A panel: the root of a tree on screen.</summary>
    public sealed class Panel : IPanel
    {
        public VisualElement visualTree { get; }
        public FocusController focusController { get; } = new FocusController();
        public Panel() { visualTree = new VisualElement { name = "root" }; visualTree.ownPanel = this; }
    }

    public static class RuntimePanelUtils
    {
        /// <summary>Screen to panel coordinates; the stand-in's panel has the screen's scale.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screen) => screen;
    }

    public abstract class Focusable
    {
        public bool focusable { get; set; }
        public abstract IPanel panel { get; }
        /// <summary>
        /// This Focus ignores focusable, enabledInHierarchy and visibility and always takes focus
        /// once the element is on a panel, while Unity gives focus only to an element that can grab
        /// it.
        /// </summary>
        public void Focus() { if (panel != null) panel.focusController.focusedElement = this; }
        public void Blur() { if (panel != null && panel.focusController.focusedElement == this) panel.focusController.focusedElement = null; }
    }

    public class VisualElement : Focusable
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        internal Panel ownPanel;
        public string name { get; set; }
        public IStyle style { get; } = new IStyle();
        public PickingMode pickingMode { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public VisualElement parent { get; private set; }
        public virtual VisualElement contentContainer => this;
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        public override IPanel panel => ownPanel ?? parent?.panel;
        public int childCount => contentContainer._children.Count;
        public VisualElement this[int i] => contentContainer._children[i];
        public IEnumerable<VisualElement> Children() => contentContainer._children.ToList();
        public VisualElement ElementAt(int i) => this[i];
        public Rect worldBound => new Rect(style.left, style.top, style.width, style.height);
        /// <summary>
        /// Here localBound is the same rectangle as worldBound, while Unity computes the two
        /// separately, one relative to the parent and one in panel space.
        /// </summary>
        public Rect localBound => worldBound;

        public void Add(VisualElement child)
        {
            var host = contentContainer;
            child.RemoveFromHierarchy();
            child.parent = host;
            host._children.Add(child);
        }
        internal void AddOwn(VisualElement child) { child.parent = this; _children.Add(child); }
        public void Insert(int index, VisualElement child) { Add(child); var host = contentContainer; host._children.Remove(child); host._children.Insert(index, child); }
        /// <summary>
        /// Removing an element that is not a child of this one does nothing here, while Unity
        /// throws an ArgumentException.
        /// </summary>
        public void Remove(VisualElement child) { if (contentContainer._children.Remove(child)) child.parent = null; }
        public void RemoveFromHierarchy() { parent?._children.Remove(this); parent = null; }
        public void Clear() { foreach (var c in contentContainer._children) c.parent = null; contentContainer._children.Clear(); }
        public void SetEnabled(bool on) => enabledSelf = on;
        public void AddToClassList(string c) { if (!_classes.Contains(c)) _classes.Add(c); }
        public void RemoveFromClassList(string c) => _classes.Remove(c);
        public bool ClassListContains(string c) => _classes.Contains(c);
        public void BringToFront() { if (parent != null) { var p = parent; p._children.Remove(this); p._children.Add(this); } }
        /// <summary>
        /// This stub does nothing, because it draws nothing; Unity schedules the element to be
        /// drawn again.
        /// </summary>
        public void MarkDirtyRepaint() { }

        /// <summary>Every element below this one, depth first.</summary>
        public IEnumerable<VisualElement> Descendants() { foreach (var c in _children) { yield return c; foreach (var d in c.Descendants()) yield return d; } }
        public T Q<T>(string name = null) where T : VisualElement => Descendants().OfType<T>().FirstOrDefault(e => name == null || e.name == name);
        public VisualElement Q(string name) => Q<VisualElement>(name);
        public List<T> Query<T>() where T : VisualElement => Descendants().OfType<T>().ToList();

        /// <summary>The element's text, for a tree print-out: the text of text elements, else empty.</summary>
        public virtual string DebugText => "";
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
        public override string DebugText => text;
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public Sprite sprite { get; set; }
    }

    public class Button : TextElement
    {
        public event Action clicked;
        public Button() { }
        public Button(Action clickEvent) { clicked += clickEvent; }
        /// <summary>A click, as the pointer or the host gives it: ignored while disabled.</summary>
        public bool Click()
        {
            if (!enabledInHierarchy || clicked == null) return false;
            clicked();
            return true;
        }
    }

    public sealed class ChangeEvent<T>
    {
        public T previousValue { get; }
        public T newValue { get; }
        public ChangeEvent(T previous, T next) { previousValue = previous; newValue = next; }
    }

    public abstract class BaseField<T> : VisualElement
    {
        private T _value;
        private readonly List<Action<ChangeEvent<T>>> _changed = new List<Action<ChangeEvent<T>>>();
        public Label labelElement { get; } = new Label();
        public string label { get => labelElement.text; set => labelElement.text = value; }
        protected BaseField(string label) { this.label = label ?? ""; if (label != null) base.Add(labelElement); }
        protected virtual T Coerce(T v) => v;
        public virtual T value
        {
            get => _value;
            set
            {
                var v = Coerce(value);
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                var old = _value; _value = v;
                foreach (var cb in _changed.ToList()) cb(new ChangeEvent<T>(old, v));
            }
        }
        public void SetValueWithoutNotify(T v) => _value = Coerce(v);
        public void RegisterValueChangedCallback(Action<ChangeEvent<T>> cb) => _changed.Add(cb);
        public void UnregisterValueChangedCallback(Action<ChangeEvent<T>> cb) => _changed.Remove(cb);
        public override string DebugText => label + " = " + value;
    }

    public class TextField : BaseField<string>
    {
        public TextField() : this(null) { }
        public TextField(string label) : base(label) { SetValueWithoutNotify(""); }
        public int maxLength { get; set; } = -1;
        public bool isDelayed { get; set; }
        public string text { get => value; set => this.value = value; }
        protected override string Coerce(string v) => v == null ? "" : maxLength >= 0 && v.Length > maxLength ? v.Substring(0, maxLength) : v;
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label) { }
    }

    public class Slider : BaseField<float>
    {
        public float lowValue { get; set; }
        public float highValue { get; set; } = 10f;
        public SliderDirection direction { get; set; }
        public bool showInputField { get; set; }
        public Slider() : this(null) { }
        /// <summary>
        /// This constructor drops pageSize, while Unity keeps it as the slider's pageSize property.
        /// </summary>
        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : base(label)
        { lowValue = start; highValue = end; this.direction = direction; }
        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : this(null, start, end, direction, pageSize) { }
        protected override float Coerce(float v) => Mathf.Clamp(v, Math.Min(lowValue, highValue), Math.Max(lowValue, highValue));
    }

    public class ScrollView : VisualElement
    {
        private readonly VisualElement _content = new VisualElement { name = "unity-content-container" };
        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode mode) { AddOwn(_content); this.mode = mode; }
        public ScrollViewMode mode { get; set; }
        public override VisualElement contentContainer => _content;
        public Vector2 scrollOffset { get; set; }
        /// <summary>
        /// ScrollTo does nothing here and leaves scrollOffset unchanged, while Unity scrolls until
        /// the element is in view.
        /// </summary>
        public void ScrollTo(VisualElement e) { }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public bool isLoaded => true;
    }
    public enum LoadSceneMode { Single, Additive }
    public static class SceneManager
    {
        /// <summary>
        /// This stub always returns a new scene named main, whatever is loaded, while Unity returns
        /// the scene that is active.
        /// </summary>
        public static Scene GetActiveScene() => new Scene { name = "main" };
        /// <summary>
        /// SceneManager here never raises sceneLoaded or sceneUnloaded, while Unity raises them as
        /// scenes load and unload.
        /// </summary>
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
    }
}
