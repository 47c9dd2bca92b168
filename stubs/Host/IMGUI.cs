// Stand-in for Unity's immediate-mode GUI (IMGUI). It keeps the rules that the editor depends on: a button is
// clicked on the input pass and not while GUI.enabled is false; a text field returns what was typed into it and
// the control named by SetNextControlName gets keyboard focus; GUI.DragWindow moves the window that GUI.Window
// returns. Nothing is drawn: the Repaint pass is recorded as the screen, one line a row.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseDrag, KeyDown, Repaint, Layout, Used }

    public class Event
    {
        public static Event current { get; internal set; }

        public EventType type;
        public KeyCode keyCode;
        public bool control, command, shift;
        public Vector2 delta;

        // Stand-in only: with no layout to hit, input names its control: a button by its id, a field by
        // its name, with the text typed into it or the selection put into it.
        public int controlId;
        public string controlName, text;
        public int selectFrom, selectTo;

        public void Use() => type = EventType.Used;
    }

    public enum TextAnchor { UpperCenter, MiddleCenter }
    public enum FontStyle { Normal, Bold, Italic }
    public enum TextClipping { Overflow, Clip }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        private readonly GUIStyleState[] _states;

        public GUIStyle()
        {
            _states = Enumerable.Range(0, 8).Select(_ => new GUIStyleState()).ToArray();
        }

        public GUIStyle(GUIStyle other)
        {
            _states = other._states.Select(s => new GUIStyleState { background = s.background, textColor = s.textColor }).ToArray();
            border = other.border;
            padding = other.padding;
            margin = other.margin;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            contentOffset = other.contentOffset;
        }

        public GUIStyleState normal => _states[0];
        public GUIStyleState hover => _states[1];
        public GUIStyleState active => _states[2];
        public GUIStyleState focused => _states[3];
        public GUIStyleState onNormal => _states[4];
        public GUIStyleState onHover => _states[5];
        public GUIStyleState onActive => _states[6];
        public GUIStyleState onFocused => _states[7];

        public RectOffset border, padding, margin;
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public TextClipping clipping;
        public Vector2 contentOffset;
    }

    public class GUISkin
    {
        public GUIStyle button = new GUIStyle(), window = new GUIStyle(), label = new GUIStyle(), textField = new GUIStyle();
        public GUIStyle horizontalSlider = new GUIStyle(), horizontalSliderThumb = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
    }

    public class TextEditor
    {
        public int cursorIndex, selectIndex;
    }

    public static class GUIUtility
    {
        private static readonly Dictionary<(Type, int), object> States = new Dictionary<(Type, int), object>();

        public static int keyboardControl { get; set; }

        public static object GetStateObject(Type t, int controlID)
        {
            if (!States.TryGetValue((t, controlID), out object state)) States[(t, controlID)] = state = Activator.CreateInstance(t);
            return state;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        // Stand-in only: the screen as the last Repaint drew it, and its buttons by label for the host to click.
        public static IReadOnlyList<string> Drawn { get; private set; } = new List<string>();
        public static IReadOnlyList<(string Label, int Id)> DrawnButtons { get; private set; } = new List<(string, int)>();

        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        private static int _lastId;
        private static string _nextName, _focusRequest;
        private static List<string> _lines, _row;
        private static List<(string, int)> _buttons;
        private static int _rowDepth;
        private static Rect _window;

        internal static void BeginPass()
        {
            _lastId = 0;
            _nextName = null;
            Names.Clear();
            _row = null;
            _rowDepth = 0;
            enabled = true;
            color = Color.white;
            matrix = Matrix4x4.identity;
            if (Event.current.type != EventType.Repaint) return;
            _lines = new List<string>();
            _buttons = new List<(string, int)>();
        }

        internal static void EndPass()
        {
            if (_lines == null) return;
            Drawn = _lines;
            DrawnButtons = _buttons;
            _lines = null;
            _buttons = null;
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Record(FormattableString.Invariant($"{text}  [font {(style.font != null ? style.font.name : "default")}, at {clientRect.x:0.##}, {clientRect.y:0.##}, scale {matrix.m00:0.##}]"));
            _window = clientRect;
            func(id);
            return _window;
        }

        /// <summary>
        /// Any MouseDrag moves the window in this stub, because the position rectangle is ignored;
        /// Unity drags only when the press began inside it.
        /// </summary>
        public static void DragWindow(Rect position)
        {
            Event e = Event.current;
            if (e.type != EventType.MouseDrag) return;
            _window.x += e.delta.x / matrix.m00;
            _window.y += e.delta.y / matrix.m11;
            e.Use();
        }

        public static void Label(Rect position, string text, GUIStyle style) => Record(text);

        public static void DrawTexture(Rect position, Texture image) { }

        public static void SetNextControlName(string name) => _nextName = name;

        public static string GetNameOfFocusedControl() => Names.TryGetValue(GUIUtility.keyboardControl, out string name) ? name : "";

        public static void FocusControl(string name) => _focusRequest = name;

        private static int Control(out string name)
        {
            int id = ++_lastId;
            name = _nextName;
            _nextName = null;
            if (name == null) return id;
            Names[id] = name;
            if (name == _focusRequest)
            {
                GUIUtility.keyboardControl = id;
                _focusRequest = null;
            }
            return id;
        }

        /// <summary>
        /// A button fires on the MouseDown aimed at its id in this stub, whereas Unity's button
        /// reports a click on mouse release over it.
        /// </summary>
        internal static bool ButtonControl(string text)
        {
            int id = Control(out _);
            string label = text.Trim();
            Record("[" + label + "]" + (enabled ? "" : " (greyed)"));
            _buttons?.Add((label, id));
            Event e = Event.current;
            if (e.type != EventType.MouseDown || e.controlId != id || !enabled) return false;
            e.Use();
            return true;
        }

        internal static string FieldControl(string text)
        {
            int id = Control(out string name);
            text = text ?? "";
            Event e = Event.current;
            if (name != null && name == e.controlName && enabled && (e.type == EventType.KeyDown || e.type == EventType.MouseDown))
            {
                GUIUtility.keyboardControl = id;
                var editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
                if (e.type == EventType.KeyDown)
                {
                    // A key event replaces the whole text with the event's text in this stub,
                    // where Unity inserts typed characters at the caret.
                    text = e.text ?? "";
                    editor.cursorIndex = editor.selectIndex = text.Length;
                }
                else
                {
                    editor.selectIndex = Mathf.Clamp(e.selectFrom, 0, text.Length);
                    editor.cursorIndex = Mathf.Clamp(e.selectTo, 0, text.Length);
                }
                e.Use();
            }
            Record("<" + name + ": \"" + text + "\">");
            return text;
        }

        /// <summary>
        /// The value comes back unchanged and its range is ignored in this stub; Unity's slider
        /// follows mouse input within its range.
        /// </summary>
        internal static float SliderControl(float value)
        {
            Control(out _);
            Record(FormattableString.Invariant($"<slider {value}>"));
            return value;
        }

        internal static void Record(string item)
        {
            if (_lines == null) return;
            if (_row != null) _row.Add(item);
            else _lines.Add(item);
        }

        internal static void BeginRow()
        {
            if (_rowDepth++ == 0) _row = new List<string>();
        }

        internal static void EndRow()
        {
            if (--_rowDepth > 0) return;
            List<string> row = _row;
            _row = null;
            if (row.Count > 0) Record(string.Join("  ", row));
        }
    }

    public static class GUILayout
    {
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.ButtonControl(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(text);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.FieldControl(text);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.FieldControl(text);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
            => GUI.SliderControl(value);

        public static void BeginHorizontal(params GUILayoutOption[] options) => GUI.BeginRow();
        public static void EndHorizontal() => GUI.EndRow();
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// The position passed in is returned as is, so nothing scrolls here, whereas Unity's
        /// scroll view changes it with wheel and drag input.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();
    }

    public static class GUILayoutUtility
    {
        private static Rect _last;

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => _last = new Rect(0f, 0f, width, height);

        public static Rect GetLastRect() => _last;
    }
}
