// Stand-in for UnityEditor (EditorWindow, MenuItem, InitializeOnLoad, EditorGUILayout, EditorStyles): windows are plain objects; nothing is drawn, field labels go to EngineLoop.GuiLabels.
using System;
using System.Linq;
using UnityEngine;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class MenuItem : Attribute
    {
        public string menuItem;
        public MenuItem(string itemName) { menuItem = itemName; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InitializeOnLoadAttribute : Attribute { }

    public class EditorWindow : ScriptableObject
    {
        public GUIContent titleContent { get; set; } = new GUIContent("");

        // The open window of that type, or a new one (CreateInstance runs Awake and OnEnable).
        public static EditorWindow GetWindow(Type t)
        {
            var open = ScriptableObject.s_All.FirstOrDefault(o => o.GetType() == t && !o.m_Destroyed) as EditorWindow;
            if (open != null) return open;
            var w = (EditorWindow)CreateInstance(t);
            w.titleContent = new GUIContent(t.Name);
            return w;
        }
    }

    public static class EditorStyles
    {
        public static GUIStyle foldout { get; } = new GUIStyle();
    }

    public static class EditorGUILayout
    {
        public static bool Foldout(bool foldout, GUIContent content, GUIStyle style) { EngineLoop.GuiLabels.Add(content.text); return foldout; }
        public static float FloatField(string label, float value) { EngineLoop.GuiLabels.Add(label + ": " + value.ToString(System.Globalization.CultureInfo.InvariantCulture)); return value; }
    }
}
