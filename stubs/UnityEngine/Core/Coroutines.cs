// Stand-in for Unity's coroutine scheduler and yield instructions: coroutines resume on the EngineLoop frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal float m_ResumeAt;
        internal int m_StepFrame;
        internal bool m_Done;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float m_Until;
        public WaitForSecondsRealtime(float time) { m_Until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting { get { return Time.realtimeSinceStartup < m_Until; } }
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal static IEnumerable<Coroutine> Of(MonoBehaviour owner) { return s_Running.Where(c => c.m_Owner == (object)owner).ToArray(); }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_Owner = owner };
            co.m_Stack.Push(routine);
            s_Running.Add(co);
            Step(co);
            return co;
        }

        // Runs the coroutine up to its next wait; a yielded IEnumerator (also WWW, CustomYieldInstruction) runs nested.
        // One that ends in the same step that started it still costs its parent a frame.
        static void Step(Coroutine co)
        {
            co.m_StepFrame = Time.frameCount;
            int pushedDepth = int.MaxValue;
            while (!co.m_Done)
            {
                var top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(co); return; }
                if (co.m_Done) return;
                if (!moved)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) { Finish(co); return; }
                    if (co.m_Stack.Count >= pushedDepth) { co.m_Wait = null; return; }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested)
                {
                    co.m_Stack.Push(nested);
                    pushedDepth = Math.Min(pushedDepth, co.m_Stack.Count - 1);
                    continue;
                }
                if (y is WaitForSeconds w) co.m_ResumeAt = Time.time + w.m_Seconds;
                co.m_Wait = y;
                return;
            }
        }

        static void Finish(Coroutine co)
        {
            co.m_Done = true;
            foreach (var waiter in s_Running.ToArray())
                if (!waiter.m_Done && waiter.m_Wait == co) Step(waiter);
        }

        static bool Ready(Coroutine co)
        {
            switch (co.m_Wait)
            {
                case null: return true;
                case WaitForSeconds _: return Time.time >= co.m_ResumeAt;
                case Coroutine c: return c.m_Done;
                case AsyncOperation op: return op.isDone;
                // Any other yielded value resumes on the next frame; Unity gives WaitForEndOfFrame
                // and WaitForFixedUpdate their own timing.
                default: return true;
            }
        }

        internal static void Resume()
        {
            foreach (var co in s_Running.ToArray())
            {
                if (co.m_Done) continue;
                if (co.m_Owner.m_Destroyed) { co.m_Done = true; continue; }
                bool due = co.m_StepFrame != Time.frameCount && Ready(co);
                if (due) Step(co);
            }
            s_Running.RemoveAll(c => c.m_Done);
        }

        internal static void Clear() { foreach (var c in s_Running) c.m_Done = true; s_Running.Clear(); }
    }

    internal static class Invokes
    {
        class Entry { public MonoBehaviour owner; public string method; public float time; public bool done; }
        static readonly List<Entry> s_List = new List<Entry>();

        internal static void Add(MonoBehaviour owner, string method, float time)
        {
            s_List.Add(new Entry { owner = owner, method = method, time = Time.time + time });
        }
        internal static void Cancel(MonoBehaviour owner)
        {
            foreach (var e in s_List) if (e.owner == (object)owner) e.done = true;
        }

        internal static void Run()
        {
            foreach (var e in s_List.ToArray())
            {
                if (e.done) continue;
                if (e.owner.m_Destroyed) { e.done = true; continue; }
                if (Time.time < e.time) continue;
                e.done = true;
                if (Messages.Find(e.owner.GetType(), e.method, 0) == null)
                    Debug.LogError("Trying to Invoke method: " + e.owner.GetType().Name + "." + e.method + " couldn't be called.");
                else Messages.Send(e.owner, e.method);
            }
            s_List.RemoveAll(e => e.done);
        }

        internal static void Clear() { s_List.Clear(); }
    }
}
