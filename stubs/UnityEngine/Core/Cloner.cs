// Stand-in for Unity's Instantiate: copies a GameObject tree with its components' serialized fields, references inside the tree remapped to the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        // With a parent the copy keeps the original's local values under it; without, the original's world position and rotation.
        internal static Object Clone(Object original, Transform parent, Action<Transform> place)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)New(original.GetType());
                CopyFields(original, copy, map, 0);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject) { Messages.Send(copy, "Awake"); Messages.Send(copy, "OnEnable"); }
                return copy;
            }
            var root = CloneTree(srcGo, map);
            foreach (var pair in map)
                if (pair.Key is Component && !(pair.Key is Transform)) CopyFields(pair.Key, pair.Value, map, 0);
            var rt = root.transform;
            if (parent != null) { rt.m_Parent = parent; parent.m_Children.Add(rt); }
            else { rt.localPosition = srcGo.transform.position; rt.localRotation = srcGo.transform.rotation; }
            place?.Invoke(rt);
            root.name = srcGo.name + "(Clone)";
            Lifecycle.RefreshTree(root);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            map[src] = go;
            foreach (var c in src.m_Components)
            {
                if (c.m_Destroyed) continue;
                if (c is Transform t)
                {
                    var ct = t is RectTransform ? go.MakeRectTransform() : go.transform;
                    ct.CopyValues(t);
                    map[t] = ct;
                    continue;
                }
                var copy = (Component)New(c.GetType());
                copy.m_GameObject = go;
                if (copy is Behaviour b) b.m_Enabled = ((Behaviour)c).m_Enabled;
                go.m_Components.Add(copy);
                if (copy is MonoBehaviour mb) Lifecycle.s_Behaviours.Add(mb);
                map[c] = copy;
            }
            foreach (var child in src.transform.m_Children)
            {
                var cc = CloneTree(child.m_GameObject, map).transform;
                cc.m_Parent = go.transform;
                go.transform.m_Children.Add(cc);
            }
            return go;
        }

        static object New(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        static bool IsCore(Type t)
        {
            return t == typeof(object) || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject);
        }

        // Unity serializes public or [SerializeField] fields (of the game's scripts) whose type it can serialize;
        // for the engine stand-in's own classes every such field counts. Other fields keep what the constructor gave.
        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            for (var t = src.GetType(); t != null && !IsCore(t); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || !Serializable(f.FieldType)) continue;
                    if (!engine && !f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                    f.SetValue(dst, CloneValue(f.GetValue(src), map, depth));
                }
            }
        }

        static bool Serializable(Type t)
        {
            // Every value type counts here; Unity copies a custom struct only when it is marked
            // [Serializable].
            if (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]);
            return t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly;
        }

        static object CloneValue(object v, Dictionary<Object, Object> map, int depth)
        {
            // A null field stays null in the copy; Unity gives a serialized field of a
            // [Serializable] class a fresh instance instead.
            if (v == null) return null;
            if (v is Object o) return o != null && map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            // Past depth 10 the original instance is shared with the copy; Unity stops serializing
            // at its depth limit rather than sharing.
            if (t.IsValueType || v is string || depth > 10) return v;
            if (v is Array a)
            {
                var c = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) c.SetValue(CloneValue(a.GetValue(i), map, depth + 1), i);
                return c;
            }
            if (v is IList list)
            {
                var c = (IList)Activator.CreateInstance(t);
                foreach (var item in list) c.Add(CloneValue(item, map, depth + 1));
                return c;
            }
            var copy = New(t);
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }
    }
}
