// Stand-in of the engine's API, written from the plug-in's calls: the immediate-mode GUI.
// Nothing is laid out or drawn: each control is recorded as one line of StandIn.Controls, and a
// click or typing the host asked for (StandIn.Click, StandIn.Type) is given to the control it
// names.
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, Repaint = 7 }

    /// <summary>One Repaint event a frame, with the pointer at the screen's centre.</summary>
    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; internal set; }
        public int button { get; internal set; }
        public Vector2 mousePosition { get; internal set; }
        public void Use() { }
    }

    public sealed class GUIContent
    {
        internal readonly string Text;

        public GUIContent(string text, string tooltip) => Text = text;

        public static GUIContent none => new GUIContent("", "");
    }

    public class GUIStyle
    {
        public bool wordWrap { get; set; }
        public static GUIStyle none => new GUIStyle();
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        private static string _nextName, _focused;

        public delegate void WindowFunction(int id);

        public static bool changed { get; set; }
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = new GUISkin();

        public static void Label(Rect position, string text) => Labelled(text);
        public static void Box(Rect position, GUIContent content) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DragWindow() { }
        public static void SetNextControlName(string name) => _nextName = name;
        public static string GetNameOfFocusedControl() => _focused ?? "";

        /// <summary>Records a label; typing the host asked for goes to the next text field
        /// if this label names it.</summary>
        internal static void Labelled(string text)
        {
            StandIn.Control("Label", text, null);
            StandIn.TypeArmed = StandIn.PendingLabel != null && text.Trim() == StandIn.PendingLabel;
        }

        /// <summary>True when text is what the host clicks. A click takes the focus away from a
        /// text field.</summary>
        internal static bool Take(string text)
        {
            _nextName = null;
            if (StandIn.PendingClick == null || text.Trim() != StandIn.PendingClick) return false;
            StandIn.PendingClick = null;
            _focused = null;
            changed = true;
            return true;
        }

        /// <summary>Records a text field; it gets the host's typing if it follows the named
        /// label, and then has the focus.</summary>
        internal static string Field(string text)
        {
            string name = _nextName;
            _nextName = null;
            if (StandIn.TypeArmed)
            {
                text = StandIn.PendingValue;
                StandIn.PendingLabel = StandIn.PendingValue = null;
                StandIn.TypeArmed = false;
                _focused = name;
                changed = true;
            }
            StandIn.Control("TextField", null, text);
            return text;
        }
    }

    public static class GUILayout
    {
        private static readonly GUILayoutOption Option = new GUILayoutOption();

        public static GUILayoutOption Width(float width) => Option;
        public static GUILayoutOption Height(float height) => Option;

        /// <summary>Records the window and draws its content at once.</summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            StandIn.Control("Window", text, null);
            func(id);
            return screenRect;
        }

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Labelled(text);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Button(content.Text);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            StandIn.Control("Button", text, null);
            return GUI.Take(text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            StandIn.Control("Toggle", text, value ? "on" : "off");
            return GUI.Take(text) ? !value : value;
        }

        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options)
        {
            StandIn.Control("SelectionGrid", null, string.Join(" | ", texts.Select((t, i) => i == selected ? "[" + t + "]" : t)));
            for (int i = 0; i < texts.Length; i++)
                if (GUI.Take(texts[i])) return i;
            return selected;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            StandIn.Control("Slider", null, value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            return value;
        }

        public static string TextField(string text, params GUILayoutOption[] options) => GUI.Field(text);

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void Space(float pixels) { }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    }
}
