using UnityEngine;
using UnityEditor;

/// <summary>
/// Draws the tire settings of the car the Car window holds; edited values are written back.
/// </summary>
public class WheelSetupGWC
{
    public virtual void OnGUI()
    {
        ArcadeCarController car = CarWindow.car;
        if (car == null)
            return;

        foreach (TireController tire in car.tires)
        {
            GUILayout.Label(tire.name);
            tire.suspensionDistance = EditorGUILayout.FloatField("Suspension distance", tire.suspensionDistance);
            tire.forceMultiplier = EditorGUILayout.FloatField("Force multiplier", tire.forceMultiplier);
            tire.tireSize = EditorGUILayout.FloatField("Tire size", tire.tireSize);
        }
    }
}
