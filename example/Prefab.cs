using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Plays the part of a prefab's wiring, which is not here: each object reference that a game component's
/// inspector holds (a GameObject or a component) gets a child object of its own with that component; a button gets its label, and
/// the children of a UI object are UI objects.
/// </summary>
public static class Prefab
{
    public static T Wire<T>(T component) where T : Component
    {
        for (Type type = component.GetType(); type != null && type.Assembly == typeof(Backend).Assembly; type = type.BaseType)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                bool serialized = field.IsPublic || field.IsDefined(typeof(SerializeField), false);
                Type t = field.FieldType;
                if (!serialized || field.IsDefined(typeof(NonSerializedAttribute), false) || t.IsAbstract || field.GetValue(component) as UnityEngine.Object != null)
                    continue;
                if (t != typeof(GameObject) && !typeof(Component).IsAssignableFrom(t))
                    continue;
                var child = new GameObject(field.Name);
                if (component.transform is RectTransform)
                    child.AddComponent<RectTransform>();
                child.transform.SetParent(component.transform, false);
                field.SetValue(component, t == typeof(GameObject) ? (object)child : t == typeof(Transform) ? child.transform : child.AddComponent(t));
                // A button carries its label, as Unity's button does.
                if (typeof(UnityEngine.UI.Button).IsAssignableFrom(t))
                    new GameObject("Text").AddComponent<TMPro.TextMeshProUGUI>().transform.SetParent(child.transform, false);
            }
        }
        return component;
    }
}
