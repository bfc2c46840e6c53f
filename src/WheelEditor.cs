/*
 * Editor GUI that wraps the inherited wheel setup inspector in a "Vehicle Settings" foldout and
 * draws it only while the foldout is expanded.
 */
using UnityEngine;
using UnityEditor;

[InitializeOnLoad]
public class WheelEditor : WheelSetupGWC
{
    private bool wheelSetupFoldout = true;
    public override void OnGUI()
    {
        GUILayout.Space(10);
        wheelSetupFoldout = EditorGUILayout.Foldout(wheelSetupFoldout, new GUIContent("Vehicle Settings", ""), EditorStyles.foldout);
        if (wheelSetupFoldout)
        {
            base.OnGUI();
        }
    }
}
