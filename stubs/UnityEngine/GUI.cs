// Stand-in for Unity's immediate-mode GUI (no renderer): a pass records each window's rows, and
// a press, flip or slider value queued by the runner is answered by the first matching control
// of the next pass, then used up, as a mouse click is.
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIRow
    {
        public string kind, text;
        public float value;

        public override string ToString()
        {
            switch (kind)
            {
                case "button": return "[" + text + "]";
                case "toggle": return (value != 0 ? "[x] " : "[ ] ") + text;
                case "slider": return "slider " + text + ": " + value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                default: return text;
            }
        }
    }

    public class GUIWindow
    {
        public int id;
        public string title;
        public List<GUIRow> rows = new List<GUIRow>();
    }

    public class GUISkin { }

    public class GUILayoutOption { }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin;

        /// <summary>The windows of the pass being drawn, or of the last one.</summary>
        public static List<GUIWindow> windows = new List<GUIWindow>();
        private static GUIWindow current;
        private static string pendingButton, pendingToggle, pendingSlider;
        private static float pendingValue;

        /// <summary>Starts a pass; what was queued before it is answered during it.</summary>
        public static void BeginPass() { windows = new List<GUIWindow>(); }

        /// <summary>Ends a pass; what no control matched is used up.</summary>
        public static void EndPass() { pendingButton = pendingToggle = pendingSlider = null; }

        /// <summary>Press the next pass's first button whose caption starts with prefix.</summary>
        public static void QueueButton(string prefix) { pendingButton = prefix; }
        public static void QueueToggle(string caption) { pendingToggle = caption; }
        /// <summary>Set the next pass's first slider that follows the toggle or label caption.</summary>
        public static void QueueSlider(string caption, float value) { pendingSlider = caption; pendingValue = value; }

        internal static Rect Window(int id, Rect rect, WindowFunction func, string title)
        {
            GUIWindow outer = current;
            current = new GUIWindow { id = id, title = title };
            func(id);
            windows.RemoveAll(w => w.id == id && w.title == title);
            windows.Add(current);
            current = outer;
            return rect;
        }

        internal static GUIRow Row(string kind, string text, float value)
        {
            var row = new GUIRow { kind = kind, text = text, value = value };
            current?.rows.Add(row);
            return row;
        }

        internal static bool TakeButton(string caption)
        {
            if (pendingButton == null || !caption.StartsWith(pendingButton)) return false;
            pendingButton = null;
            return true;
        }

        internal static bool TakeToggle(string caption)
        {
            if (pendingToggle != caption) return false;
            pendingToggle = null;
            return true;
        }

        /// <summary>The caption of the last label or toggle drawn in the current window.</summary>
        internal static string LastCaption()
        {
            GUIRow before = current?.rows.FindLast(r => r.kind == "label" || r.kind == "toggle");
            return before?.text;
        }

        internal static bool TakeSlider(string caption, ref float value)
        {
            if (pendingSlider == null || caption != pendingSlider) return false;
            pendingSlider = null;
            value = pendingValue;
            return true;
        }

        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect rect, GUI.WindowFunction func, string title, params GUILayoutOption[] options)
        {
            return GUI.Window(id, rect, func, title);
        }

        public static GUILayoutOption MinWidth(float width) { return new GUILayoutOption(); }

        public static void Label(string text) { GUI.Row("label", text, 0); }

        public static bool Button(string text)
        {
            GUI.Row("button", text, 0);
            return GUI.TakeButton(text);
        }

        public static bool Toggle(bool value, string text)
        {
            if (GUI.TakeToggle(text)) value = !value;
            GUI.Row("toggle", text, value ? 1 : 0);
            return value;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue)
        {
            string caption = GUI.LastCaption();
            GUI.TakeSlider(caption, ref value);
            value = System.Math.Clamp(value, leftValue, rightValue);
            GUI.Row("slider", caption, value);
            return value;
        }

        public static void Space(float pixels) { }
        public static void BeginVertical() { }
        public static void EndVertical() { }
    }
}
