// Stand-in for UnityEngine's immediate-mode GUI (GUILayout, GUIContent, GUIStyle) and Gizmos: nothing is drawn; label texts are kept in EngineLoop.GuiLabels.
namespace UnityEngine
{
    public class GUIContent
    {
        public string text { get; set; }

        public GUIContent(string text) : this(text, "") { }
        public GUIContent(string text, string tooltip) { this.text = text; }
    }

    public class GUIStyle { }

    public static class GUILayout
    {
        public static void Label(string text) { EngineLoop.GuiLabels.Add(text); }
        public static void Space(float pixels) { }
    }

    public static class Gizmos
    {
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
}
