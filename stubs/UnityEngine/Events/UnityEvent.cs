// Stand-in for UnityEngine.Events: UnityEvent and UnityAction with runtime listeners and the inspector's persistent calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    /// <summary>
    /// A call the inspector joined (UnityEditor.Events.UnityEventTools): a public method of an object, by name, with no
    /// argument or the one given. It is serialized with the event, so Instantiate copies it with its target remapped.
    /// </summary>
    [Serializable]
    internal class PersistentCall
    {
        public Object target;
        public string methodName;
        public bool hasArgument;
        public Object objectArgument;
        public int intArgument;
        public bool isObjectArgument;
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        // Not copied by Instantiate, as Unity does not copy runtime listeners.
        [NonSerialized] List<Delegate> m_Calls = new List<Delegate>();
        [SerializeField] List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

        protected void Add(Delegate call) { m_Calls.Add(call); }
        public void RemoveAllListeners() { m_Calls.Clear(); }

        internal void AddPersistent(Delegate call, PersistentCall with)
        {
            with.target = call.Target as Object ?? throw new ArgumentException("A persistent call's target is an Object of the scene: " + call.Method.Name);
            with.methodName = call.Method.Name;
            m_PersistentCalls.Add(with);
        }

        // Invokes the persistent calls (one whose target was destroyed is skipped) and gives the runtime ones to call next.
        // Listeners added or removed while invoking take effect on the next Invoke.
        protected Delegate[] InvokePersistent()
        {
            foreach (var call in m_PersistentCalls.ToArray())
            {
                if (call.target == null) continue;
                object[] args = !call.hasArgument ? new object[0] : new object[] { call.isObjectArgument ? call.objectArgument : (object)call.intArgument };
                var method = call.target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public).First(m => m.Name == call.methodName && m.GetParameters().Length == args.Length);
                try { method.Invoke(call.target, args); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            }
            return m_Calls.ToArray();
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { Add(call); }
        public void Invoke() { foreach (UnityAction a in InvokePersistent()) a(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { Add(call); }
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in InvokePersistent()) a(arg0); }
    }
}

namespace UnityEditor.Events
{
    using UnityEngine.Events;

    /// <summary>The inspector's joins of an event to a method of a scene object, as a prefab or scene stores them.</summary>
    public static class UnityEventTools
    {
        public static void AddVoidPersistentListener(UnityEventBase unityEvent, UnityAction call)
        {
            unityEvent.AddPersistent(call, new PersistentCall());
        }

        public static void AddObjectPersistentListener<T>(UnityEventBase unityEvent, UnityAction<T> call, T argument) where T : UnityEngine.Object
        {
            unityEvent.AddPersistent(call, new PersistentCall { hasArgument = true, isObjectArgument = true, objectArgument = argument });
        }

        public static void AddIntPersistentListener(UnityEventBase unityEvent, UnityAction<int> call, int argument)
        {
            unityEvent.AddPersistent(call, new PersistentCall { hasArgument = true, intArgument = argument });
        }
    }
}
