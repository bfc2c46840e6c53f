// Stand-in for Unity's object lifecycle: message methods found by name, Awake/OnEnable/OnDisable/OnDestroy, Destroy at end of frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Messages
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> s_Cache = new Dictionary<(Type, string, int), MethodInfo>();

        // The most derived method of that name and parameter count, private or public, as Unity finds message methods.
        internal static MethodInfo Find(Type type, string name, int args)
        {
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue((type, name, args), out var found)) return found;
                for (var t = type; t != null && found == null; t = t.BaseType)
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args && !m.IsGenericMethodDefinition);
                s_Cache[(type, name, args)] = found;
                return found;
            }
        }

        // Calls the message method if the object has one; an exception is logged and the caller carries on, as in Unity.
        // A method that returns IEnumerator (IEnumerator Start) runs as a coroutine.
        internal static void Send(Object target, string name, params object[] args)
        {
            var m = Find(target.GetType(), name, args.Length);
            if (m == null) return;
            try
            {
                var result = m.Invoke(target, args.Length == 0 ? null : args);
                // Here any message returning IEnumerator starts a coroutine; Unity allows that for
                // Start and some event messages, but not for Awake or Update.
                if (result is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }
    }

    internal static class Lifecycle
    {
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Object> s_PendingDestroy = new List<Object>();

        // Creates the component without calling any message (Refresh does that).
        internal static Component Create(GameObject go, Type type)
        {
            if (type == typeof(Transform)) return go.transform;
            if (type == typeof(RectTransform)) return go.MakeRectTransform();
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract) throw new ArgumentException("AddComponent: " + type + " is not a component type");
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var f in typeof(RequireComponent).GetFields())
                    if (f.GetValue(req) is Type t && go.GetComponent(t) == null) Refresh(Create(go, t));
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = go;
            go.m_Components.Add(c);
            if (c is MonoBehaviour mb) s_Behaviours.Add(mb);
            return c;
        }

        internal static void RefreshTree(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray()) Refresh(c);
            foreach (var child in go.transform.m_Children.ToArray()) RefreshTree(child.m_GameObject);
        }

        // Brings the component's Awake/OnEnable/OnDisable state in line with its enabled flag and its GameObject's activity.
        internal static void Refresh(Component c)
        {
            if (c.m_Destroyed || c.m_GameObject == null) return;
            if (!c.m_GameObject.activeInHierarchy)
            {
                if (c.m_EnableCalled) { c.m_EnableCalled = false; Messages.Send(c, "OnDisable"); }
                (c as MonoBehaviour)?.StopAllCoroutines();
                return;
            }
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                Messages.Send(c, "Awake");
                if (c.m_Destroyed || !c.m_GameObject.activeInHierarchy) return;
            }
            bool en = !(c is Behaviour b) || b.m_Enabled;
            if (en != c.m_EnableCalled) { c.m_EnableCalled = en; Messages.Send(c, en ? "OnEnable" : "OnDisable"); }
        }

        internal static void ScheduleDestroy(Object obj)
        {
            if (!s_PendingDestroy.Contains(obj)) s_PendingDestroy.Add(obj);
        }

        internal static void RunPendingDestroys()
        {
            var due = s_PendingDestroy.ToArray();
            s_PendingDestroy.Clear();
            foreach (var o in due) DestroyNow(o);
        }

        internal static void DestroyNow(Object o)
        {
            if (o.m_Destroyed) return;
            if (o is GameObject go)
            {
                var all = new List<GameObject>();
                Subtree(go, all);
                foreach (var g in all)
                    foreach (var c in g.m_Components.ToArray())
                        if (c.m_EnableCalled && !c.m_Destroyed) { c.m_EnableCalled = false; Messages.Send(c, "OnDisable"); }
                foreach (var g in all)
                    foreach (var c in g.m_Components.ToArray()) Kill(c);
                foreach (var g in all) { g.m_Destroyed = true; GameObject.s_All.Remove(g); }
                go.transform.m_Parent?.m_Children.Remove(go.transform);
            }
            else if (o is Transform) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            else if (o is Component c)
            {
                if (c.m_EnableCalled) { c.m_EnableCalled = false; Messages.Send(c, "OnDisable"); }
                Kill(c);
                c.m_GameObject?.m_Components.Remove(c);
            }
            else if (o is ScriptableObject so)
            {
                Messages.Send(so, "OnDisable");
                Messages.Send(so, "OnDestroy");
                so.m_Destroyed = true;
                ScriptableObject.s_All.Remove(so);
            }
            else o.m_Destroyed = true;
        }

        static void Subtree(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (var t in go.transform.m_Children.ToArray()) Subtree(t.m_GameObject, all);
        }

        static void Kill(Component c)
        {
            if (c.m_Destroyed) return;
            if (c.m_Awoken) Messages.Send(c, "OnDestroy");
            c.m_Destroyed = true;
            if (c is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                Invokes.Cancel(mb);
                s_Behaviours.Remove(mb);
            }
        }

        // Forgets every object (used by EngineLoop.Reset); no messages are sent.
        internal static void Clear()
        {
            foreach (var go in GameObject.s_All) { go.m_Destroyed = true; foreach (var c in go.m_Components) c.m_Destroyed = true; }
            foreach (var so in ScriptableObject.s_All) so.m_Destroyed = true;
            GameObject.s_All.Clear();
            ScriptableObject.s_All.Clear();
            s_Behaviours.Clear();
            s_PendingDestroy.Clear();
        }
    }
}
