// Stand-in for UnityEngine's immediate-mode GUI (GUILayout, GUIContent, GUIStyle) and Gizmos: nothing is drawn; label texts are kept in EngineLoop.GuiLabels.
namespace UnityEngine
{
    public class GUIContent
    {
        public string text { get; set; }
        public string tooltip { get; set; }

        public GUIContent() { text = ""; tooltip = ""; }
        public GUIContent(string text) : this(text, "") { }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
    }

    public class GUIStyle { }

    public sealed class GUILayoutOption { }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) { EngineLoop.GuiLabels.Add(text); }
        public static void Space(float pixels) { }
    }

    public static class Gizmos
    {
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
}
