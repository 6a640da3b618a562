// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): a plain element tree with inline styles.
// Nothing is laid out or drawn; the stand-in game prints the tree as text and clicks its buttons.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public class VisualElement
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();

        public string name { get; set; } = "";
        public VisualElement parent { get; private set; }
        public Style style { get; } = new Style();
        public ResolvedStyle resolvedStyle { get; } = new ResolvedStyle();
        public PickingMode pickingMode { get; set; }

        public IEnumerable<VisualElement> Children() => _children;
        public void Add(VisualElement child) => Insert(_children.Count, child);

        public void Insert(int index, VisualElement child)
        {
            child.parent?._children.Remove(child);
            _children.Insert(index, child);
            child.parent = this;
        }

        public int IndexOf(VisualElement child) => _children.IndexOf(child);

        public void Clear()
        {
            foreach (var c in _children) c.parent = null;
            _children.Clear();
        }

        /// <summary>This element and all below it, depth first.</summary>
        public IEnumerable<T> Query<T>() where T : VisualElement
        {
            if (this is T self) yield return self;
            foreach (var c in _children)
                foreach (var d in c.Query<T>()) yield return d;
        }

        public T Q<T>(string name = null) where T : VisualElement =>
            Query<T>().FirstOrDefault(e => name == null || e.name == name);

        /// <summary>
        /// Adds the name even when it is empty or already present, unlike Unity, which ignores an
        /// empty class name and one already in the list.
        /// </summary>
        public void AddToClassList(string className) => _classes.Add(className);
        public IEnumerable<string> GetClasses() => _classes;
    }

    public class Label : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Button : VisualElement
    {
        public string text { get; set; } = "";
        public event Action clicked;

        public Button() { }
        public Button(Action clickEvent) { clicked += clickEvent; }

        /// <summary>What a pointer click does: raises clicked.</summary>
        public void Click() => clicked?.Invoke();
    }

    public class TextField : VisualElement
    {
        public string value { get; set; } = "";
    }

    public class UIDocument : MonoBehaviour
    {
        private VisualElement _root;
        public VisualElement rootVisualElement => _root ?? (_root = new VisualElement());
        public PanelSettings panelSettings { get; set; }
        public float sortingOrder { get; set; }
    }

    public class PanelSettings : Object { }

    public class Style
    {
        public StyleEnum<Position> position { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleEnum<Overflow> overflow { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength right { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength minHeight { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleLength letterSpacing { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleFloat flexShrink { get; set; }
        public StyleFloat borderTopWidth { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleFloat borderLeftWidth { get; set; }
        public StyleFloat borderRightWidth { get; set; }
        public StyleColor color { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleColor borderRightColor { get; set; }
    }

    /// <summary>The computed layout values; with no layout pass they stay at zero.</summary>
    public class ResolvedStyle
    {
        public float fontSize { get; }
        public float height { get; }
        public float width { get; }
        public float marginLeft { get; }
        public float paddingLeft { get; }
        public float letterSpacing { get; }
        public FontStyle unityFontStyleAndWeight { get; }
    }

    public struct StyleEnum<T> where T : struct
    {
        public T value;
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T> { value = v };
    }

    public struct StyleFloat
    {
        public float value;
        public static implicit operator StyleFloat(float v) => new StyleFloat { value = v };
    }

    public struct StyleColor
    {
        public Color value;
        public static implicit operator StyleColor(Color v) => new StyleColor { value = v };
    }

    public struct Length
    {
        public float value;
        public bool percent;
        public Length(float value) { this.value = value; percent = false; }
        public static Length Percent(float value) => new Length(value) { percent = true };
    }

    public struct StyleLength
    {
        public Length value;
        public StyleKeyword keyword;
        public static implicit operator StyleLength(float v) => new StyleLength { value = new Length(v) };
        public static implicit operator StyleLength(Length v) => new StyleLength { value = v };
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength { keyword = k };
    }

    public enum StyleKeyword { Undefined, Auto }
    public enum Position { Relative, Absolute }
    public enum DisplayStyle { Flex, None }
    public enum Overflow { Visible }
    public enum WhiteSpace { Normal, NoWrap }
    public enum PickingMode { Position, Ignore }
}
