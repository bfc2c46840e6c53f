using System;
using System.Threading;
using UnityEngine;

/// <summary>
/// Runs an action on a background thread, once or (loopThread) again and again with loopWaitMs
/// between runs, until Abort.
/// </summary>
public class ThreadedJob
{
    public bool loopThread;
    public int loopWaitMs;

    Thread thread;
    volatile bool aborted;

    public void Start(Action job)
    {
        aborted = false;
        thread = new Thread(() =>
        {
            do
            {
                // An exception is logged and the loop goes on, as Unity logs a thread's exceptions.
                try
                {
                    job();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                if (loopThread && !aborted && loopWaitMs > 0)
                    Thread.Sleep(loopWaitMs);
            } while (loopThread && !aborted);
        });
        thread.IsBackground = true;
        thread.Start();
    }

    /// <summary>
    /// Stops the loop after the current run; it does not wait for it.
    /// </summary>
    public void Abort()
    {
        aborted = true;
    }
}
