// Stand-in for UnityEngine.Events: UnityEvent and UnityAction with runtime listeners (inspector-set persistent calls are not modelled).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract class UnityEventBase
    {
        // Not copied by Instantiate, as Unity does not copy runtime listeners.
        [NonSerialized] List<Delegate> m_Calls = new List<Delegate>();

        protected void Add(Delegate call) { m_Calls.Add(call); }
        public void RemoveAllListeners() { m_Calls.Clear(); }

        // Listeners added or removed while invoking take effect on the next Invoke.
        protected Delegate[] Snapshot() { return m_Calls.ToArray(); }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { Add(call); }
        public void Invoke() { foreach (UnityAction a in Snapshot()) a(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { Add(call); }
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in Snapshot()) a(arg0); }
    }
}
