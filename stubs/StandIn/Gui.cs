// Stand-in of the host's IMGUI side (Unity), for running the plug-in without the game: records each GUI
// frame's controls and hands them the input the host queued for that frame.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace StandIn
{
    // One control of a GUI frame, as the host reads it.
    public sealed class GuiControl
    {
        public int Number;
        public string Kind;
        public string Text;
        public string Name;
        public string Value;
        public bool Enabled;
    }

    public static class Gui
    {
        // Input queued by the host, waiting for its control.
        private sealed class Queued
        {
            public string Kind;   // "click", "type" or "slide"
            public string Control;
            public string Text;
            public float Value;
        }

        private static List<Queued> queued = new List<Queued>();    // for the next frame
        private static List<Queued> pending = new List<Queued>();   // for this frame
        private static List<GuiControl> controls = new List<GuiControl>();
        private static List<string> groups = new List<string>();    // open Begin* kinds
        private static string groupProblem;
        private static string nextName;

        // The controls of the last completed GUI frame.
        public static IReadOnlyList<GuiControl> LastFrame { get; private set; } = new List<GuiControl>();

        // Name of the focused text field ("" when none).
        public static string Focus { get; private set; } = "";

        public static void Click(string control)
        {
            queued.Add(new Queued { Kind = "click", Control = control });
        }

        public static void Type(string control, string text)
        {
            queued.Add(new Queued { Kind = "type", Control = control, Text = text });
        }

        public static void Slide(string control, float value)
        {
            queued.Add(new Queued { Kind = "slide", Control = control, Value = value });
        }

        // Clears the whole input and GUI group: GUI state, queued input, held keys, mouse position and locks.
        public static void Reset()
        {
            queued = new List<Queued>();
            pending = new List<Queued>();
            controls = new List<GuiControl>();
            groups = new List<string>();
            groupProblem = null;
            nextName = null;
            LastFrame = new List<GuiControl>();
            Focus = "";
            GUI.enabled = true;
            GUI.color = new Color(1f, 1f, 1f, 1f);
            GUI.skin = new GUISkin();
            Input.Reset();
            Event.current.mousePosition = default(Vector2);
            InputLockManager.Reset();
        }

        public static void BeginFrame()
        {
            pending = queued;
            queued = new List<Queued>();
            controls = new List<GuiControl>();
            groups = new List<string>();
            groupProblem = null;
            nextName = null;
            GUI.enabled = true;
            GUI.color = new Color(1f, 1f, 1f, 1f);
        }

        public static void EndFrame()
        {
            CheckGroups("the GUI frame");
            // Input whose address matched nothing is dropped.
            pending = new List<Queued>();
            LastFrame = controls;
        }

        internal static void Window(int id, GUI.WindowFunction func, string title)
        {
            Record("window", title, null);
            // A window lays out its own groups.
            List<string> outerGroups = groups;
            string outerProblem = groupProblem;
            groups = new List<string>();
            groupProblem = null;
            func(id);
            CheckGroups("window " + id);
            groups = outerGroups;
            groupProblem = outerProblem;
        }

        internal static void SetNextName(string name)
        {
            nextName = name;
        }

        internal static void Begin(string kind)
        {
            groups.Add(kind);
        }

        internal static void End(string kind)
        {
            if (groups.Count > 0 && groups[groups.Count - 1] == kind)
                groups.RemoveAt(groups.Count - 1);
            else if (groupProblem == null)
                groupProblem = "End" + kind + " called with no matching Begin" + kind;
        }

        internal static void Label(string text)
        {
            Record("label", text, null);
        }

        internal static bool Button(string text)
        {
            Queued input = Record("button", text, null);
            return input != null && input.Kind == "click";
        }

        internal static bool Toggle(bool value, string text)
        {
            Queued input = Record("toggle", text, value ? "on" : "off");
            return input != null && input.Kind == "click" ? !value : value;
        }

        internal static string TextField(string text)
        {
            string name = nextName;
            Queued input = Record("textfield", null, text);
            if (input == null)
                return text;
            if (input.Kind == "click")
                Focus = name ?? "";
            if (input.Kind != "type")
                return text;
            Focus = name ?? "";
            return input.Text;
        }

        internal static float Slider(float value, float min, float max)
        {
            Queued input = Record("slider", null, value.ToString("0.####", CultureInfo.InvariantCulture));
            if (input == null || input.Kind != "slide")
                return value;
            return System.Math.Min(System.Math.Max(input.Value, min), max);
        }

        internal static int Toolbar(int selected, string[] texts)
        {
            int result = selected;
            for (int i = 0; i < texts.Length; i++)
            {
                Queued input = Record("toolbar", texts[i], i == selected ? "on" : "off");
                if (input != null && input.Kind == "click")
                    result = i;
            }
            return result;
        }

        // Records a control and returns the input it receives: null when none, or when it is disabled.
        // Every queued input addressed to it is used up here; the last one queued counts.
        private static Queued Record(string kind, string text, string value)
        {
            GuiControl control = new GuiControl
            {
                Number = controls.Count + 1,
                Kind = kind,
                Text = text,
                Name = nextName,
                Value = value,
                Enabled = GUI.enabled
            };
            nextName = null;
            controls.Add(control);

            Queued received = null;
            // Labels and windows take no input, so an address that names a row's label and its
            // field reaches the field.
            for (int i = 0; kind != "label" && kind != "window" && i < pending.Count; i++)
            {
                string address = pending[i].Control;
                if (address == control.Number.ToString(CultureInfo.InvariantCulture) || address == control.Name || address == control.Text)
                {
                    received = pending[i];
                    pending.RemoveAt(i);
                    i--;
                }
            }
            if (received == null || !control.Enabled)
                return null;
            // A click on any other control drops the text field's focus.
            if (received.Kind == "click")
                Focus = "";
            return received;
        }

        // Logs one error for this window or frame if its Begin*/End* calls were out of balance.
        private static void CheckGroups(string where)
        {
            string problem = groupProblem;
            if (problem == null && groups.Count > 0)
                problem = groups.Count + " layout group(s) left open, the last Begin" + groups[groups.Count - 1] + " with no End" + groups[groups.Count - 1];
            if (problem != null)
                Debug.LogError("GUI Error: " + problem + ", at the end of " + where + ".");
            groups = new List<string>();
            groupProblem = null;
        }
    }
}
