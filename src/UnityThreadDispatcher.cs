using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs actions queued from any thread on the main thread, in Update. The queue is static, so
/// actions queued before the component exists run once it does; the component sits on an object
/// created on the main thread at startup (the Singleton object).
/// </summary>
public class UnityThreadDispatcher : MonoBehaviour
{
    static readonly Queue<Action> queue = new Queue<Action>();

    public static void RunOnMainThread(Action action)
    {
        lock (queue)
        {
            queue.Enqueue(action);
        }
    }

    void Update()
    {
        while (true)
        {
            Action action;
            lock (queue)
            {
                if (queue.Count == 0)
                    return;
                action = queue.Dequeue();
            }
            action();
        }
    }
}
