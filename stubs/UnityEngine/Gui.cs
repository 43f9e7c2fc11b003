// Stand-in of Unity's IMGUI (GUI, GUILayout, GUILayoutUtility, GUISkin, GUIStyle, GUILayoutOption),
// for running the plug-in without the game. Nothing is drawn: the controls are recorded and take the
// host's queued input through StandIn.Gui.

namespace UnityEngine
{
    public class GUIStyle
    {
    }

    public class GUISkin
    {
        public GUIStyle button = new GUIStyle();
    }

    // Layout is not simulated, so an option carries nothing.
    public sealed class GUILayoutOption
    {
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static GUISkin skin { get; set; } = new GUISkin();

        // Runs the window's function at once; no dragging is simulated, so the rect comes back as given.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            StandIn.Gui.Window(id, func, text);
            return clientRect;
        }

        public static void DragWindow()
        {
        }

        public static void DragWindow(Rect position)
        {
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void SetNextControlName(string name)
        {
            StandIn.Gui.SetNextName(name);
        }

        public static string GetNameOfFocusedControl()
        {
            return StandIn.Gui.Focus;
        }
    }

    public static class GUILayout
    {
        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            StandIn.Gui.Begin("Horizontal");
        }

        public static void EndHorizontal()
        {
            StandIn.Gui.End("Horizontal");
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
            StandIn.Gui.Begin("Vertical");
        }

        public static void EndVertical()
        {
            StandIn.Gui.End("Vertical");
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            StandIn.Gui.Begin("ScrollView");
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            StandIn.Gui.End("ScrollView");
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            StandIn.Gui.Label(text);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return StandIn.Gui.Button(text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return StandIn.Gui.Toggle(value, text);
        }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return StandIn.Gui.Toggle(value, text);
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            return StandIn.Gui.TextField(text);
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return StandIn.Gui.Slider(value, leftValue, rightValue);
        }

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            return StandIn.Gui.Toolbar(selected, texts);
        }

        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption();
        }
    }

    public static class GUILayoutUtility
    {
        // Only the size matters to the plug-in.
        public static Rect GetRect(float width, float height)
        {
            return new Rect(0f, 0f, width, height);
        }
    }
}
