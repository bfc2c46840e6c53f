using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Plays the part of a prefab's wiring, which is not here: each object reference that a game component's
/// inspector holds (a GameObject or a component) gets a child object of its own with that component; a button gets its label, and
/// the children of a UI object are UI objects. Part and Asset make a component on a new object, wired so.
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
                if (typeof(Button).IsAssignableFrom(t))
                    Text(child.transform);
            }
        }
        return component;
    }

    /// <summary>A game component on a new object (under parent, or an inactive scene root), the inspector's values set,
    /// then its other references wired as its prefab holds them, and theirs, to the depth given (below 0: not wired);
    /// activated if it has a parent.</summary>
    public static T Part<T>(Transform parent, Action<T> inspector = null, int depth = 3) where T : Component
    {
        var go = new GameObject(typeof(T).Name, typeof(RectTransform));
        go.SetActive(false);
        if (parent != null) go.transform.SetParent(parent, false);
        T component = go.AddComponent<T>();
        if (inspector != null) inspector(component);
        if (depth >= 0) Wire(component, depth);
        if (parent != null) go.SetActive(true);
        return component;
    }

    /// <summary>A prefab: an active Part under an inactive holder, so no scene runs it and its copies start active.</summary>
    public static GameObject Asset<T>(Action<T> inspector = null, int depth = 3) where T : Component
    {
        var holder = new GameObject(typeof(T).Name + " prefab");
        holder.SetActive(false);
        return Part(holder.transform, inspector, depth).gameObject;
    }

    /// <summary>A button with its look (ButtonHelper or a kind of it) and its label, under parent; without one, a prefab.</summary>
    public static T Button<T>(Transform parent, Action<T> inspector = null) where T : ButtonHelper
    {
        Action<T> button = b => {
            b.gameObject.AddComponent<Button>();
            b.normalState = ScriptableObject.CreateInstance<ButtonState>();
            b.pressedState = ScriptableObject.CreateInstance<ButtonState>();
            b.inactiveState = ScriptableObject.CreateInstance<ButtonState>();
            Text(b.transform);
            if (inspector != null) inspector(b);
        };
        return parent != null ? Part(parent, button) : Asset(button).GetComponent<T>();
    }

    /// <summary>A labelled button under parent, named as its handler unless a label is given, its onClick joined to the
    /// handler as a prefab's inspector joins it.</summary>
    public static Button Tap(Transform parent, UnityAction handler, string label = null)
    {
        var go = new GameObject(label ?? handler.Method.Name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Text(go.transform).text = go.name;
        return Tap(go, handler);
    }

    /// <summary>The object as a button (made one if it is not), its onClick joined to the handler (if one is given) by a
    /// persistent call, which a copy of the prefab keeps, pointing at the copy's own components.</summary>
    public static Button Tap(GameObject go, UnityAction handler)
    {
        var button = go.GetComponent<Button>();
        if (button == null) button = go.AddComponent<Button>();
        if (handler != null) UnityEventTools.AddVoidPersistentListener(button.onClick, handler);
        return button;
    }

    public static TMPro.TextMeshProUGUI Text(Transform parent)
    {
        var text = new GameObject("Text").AddComponent<TMPro.TextMeshProUGUI>();
        text.transform.SetParent(parent, false);
        return text;
    }

    static void Wire(Component component, int depth)
    {
        var fields = component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        var before = fields.Select(f => f.GetValue(component)).ToArray();
        Wire(component);
        for (int i = 0; i < fields.Length && depth > 0; i++)
            if (before[i] == null && fields[i].GetValue(component) is Component made && made.GetType().Assembly == typeof(Backend).Assembly)
                Wire(made, depth - 1);
    }
}
