/*
 * Editor window, opened from the Window menu, that draws the shared wheel editor for a car found
 * in the open scene.
 */
using UnityEngine;
using UnityEditor;

public class CarWindow : EditorWindow
{

    public static CarWindow instance;
    /// <summary>
    /// Static, so the car and editor survive the window reopening; the scene is searched only while
    /// car is null.
    /// </summary>
    public static ArcadeCarController car;
    public static WheelEditor wheelEditor = new WheelEditor();

    [MenuItem("Window/Car Window")]
    public static void OpenCarWindow()
    {
        instance = GetWindow(typeof(CarWindow)) as CarWindow;
        instance.titleContent.text = "Car";
    }

    public void OnEnable()
    {
        if (car == null)
        {
            car = (FindObjectOfType<ArcadeCarController>() as ArcadeCarController);
        }
    }

    public void OnGUI()
    {
        if (car == null)
        {
            return; // avoid error spam
        }

        wheelEditor.OnGUI();
    }
}
