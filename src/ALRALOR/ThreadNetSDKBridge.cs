/*
 * Connects a native networking library to per-task-loop listeners, and decodes received WebSocket
 * messages on a background thread. Update drains the native receive queue in _UpdateWs: state
 * events become listener callbacks, and message payloads are split, copied and queued in
 * m_RecvedWsData. The worker in _runInternal moves queued items to m_DecodingWsData, calls Decode,
 * and appends them to m_DecodedWsData. A later Update delivers them through _updateDecodedWsData,
 * so a message reaches OnWsRecieveData no earlier than the Update after the one that read it.
 * Start, OnApplicationPause and OnApplicationQuit drive the worker through the IMsgLoop members.
 */
using System.Collections.Generic;
using System;
using System.Threading;
using System.Text;

namespace ALRALOR
{
    public class ThreadNetSDKBridge : NetSDKBridge,IMsgLoop
    {
        /// <summary>
        /// Worker thread created by Run; _runInternal sets it to null when its loop ends.
        /// </summary>
        protected Thread m_Thread;
        /// <summary>
        /// Checked by the worker about once a millisecond; clearing it through Quit or Pause makes
        /// the worker leave its loop.
        /// </summary>
        protected bool m_bKeepRunning = false;
        protected bool m_bPausing = false;
        /// <summary>
        /// Set by Pause only when it actually stops a running loop; Resume restarts only if this is
        /// true.
        /// </summary>
        protected bool m_bRunningBeforePause = false;
        /// <summary>
        /// Each flag has its own lock; Pause holds these three nested in declaration order.
        /// </summary>
        protected object m_KeepRunningLock = new object();
        protected object m_PausingLock = new object();
        protected object m_RunningBeforePauseLock = new object();

        protected object m_RecvedWsDataLock = new object();
        /// <summary>
        /// Filled by _UpdateWs on the calling thread and drained by the worker, so every access
        /// holds m_RecvedWsDataLock.
        /// </summary>
        protected List<ISocketRecvData> m_RecvedWsData = new List<ISocketRecvData>();

        protected object m_DecodedWsDataLock = new object();
        protected List<ISocketRecvData> m_DecodedWsData = new List<ISocketRecvData>();
        /// <summary>
        /// Touched only by the worker, so it needs no lock.
        /// </summary>
        protected List<ISocketRecvData> m_DecodingWsData = new List<ISocketRecvData>();
        /// <summary>
        /// Touched only by _updateDecodedWsData, so listener callbacks run outside any lock.
        /// </summary>
        protected List<ISocketRecvData> m_TempDataList = new List<ISocketRecvData>();

        public override void Start(String packageName, String gameName)
        {
            // Only the first call while uninitialized does anything; later calls are ignored until
            // OnApplicationQuit resets the state.
            if (_EMgrState == EManagerState.MgrState_Uninited)
            {
                NetDllWrapper.u2_init(packageName, gameName);
                _EMgrState = EManagerState.MgrState_Inited;
                ((IMsgLoop)this).Run();
            }
        }

        public override void Update()
        {
            // Does nothing before Start or after OnApplicationQuit.
            if (_EMgrState != EManagerState.MgrState_Inited)
            {
                return;
            }

            // Hands over messages the worker finished since the previous call before new native
            // tasks are read.
            _updateDecodedWsData();

            // Iterates over a copy of the keys so the map can change during callbacks; the
            // ContainsKey check skips names removed meanwhile.
            List<string> taskLoopNameList = new List<string>(_TaskLoopMap.Keys);
            foreach (string taskLoopName in taskLoopNameList)
            {
                if (!_TaskLoopMap.ContainsKey(taskLoopName))
                {
                    continue;
                }
                ETaskLoopType taskLoopType = _TaskLoopMap[taskLoopName];
                if (taskLoopType == ETaskLoopType.TaskLoopType_Http)
                {
                    _UpdateHttp(taskLoopName);
                }
                else if (taskLoopType == ETaskLoopType.TaskLoopType_WebSocket)
                {
                    _UpdateWs(taskLoopName);
                }
                else if (taskLoopType == ETaskLoopType.TaskLoopType_Udp)
                {
                    _UpdateUdp(taskLoopName);
                }
                else if (taskLoopType == ETaskLoopType.TaskLoopType_Socket)
                {
                    Debugger.Log("[u2] Socket not support now, task loop name = " + taskLoopName);
                }
                else
                {
                    Debugger.Log("[u2] Unknown task loop type, task loop name = " + taskLoopName);
                }
            }
        }

        protected override void _UpdateWs(String taskLoopName)
        {
            IWsListener wsListener = null;
            if (_WsListenerMap.ContainsKey(taskLoopName))
            {
                wsListener = _WsListenerMap[taskLoopName];
            }
            // Returns without popping, so the tasks stay queued for a later call. With no listener
            // and an inactive loop, the tasks are still popped below and dropped.
            if (wsListener == null && NetDllWrapper.u2_isTaskLoopActive(taskLoopName))
            {
                Debugger.Log("[u2] no socket listener for '" + taskLoopName + "', and task loop is active.");
                return; // 当taskLoop绑定了ws任务且taskLoop没有挂起的情况下，允许不添加socket监听器
            }

            // The count is read once, and each pass pops exactly one task, so the loop consumes
            // exactly this many.
            int recvTaskCount = NetDllWrapper.u2_getRecvTaskCount(taskLoopName);
            for (int i = 0; i < recvTaskCount; ++i)
            {
                // Clearing before each fetch keeps bytes from a longer earlier GUID from trailing
                // a shorter one.
                Array.Clear(m_WsTaskGuidCache, 0, m_WsTaskGuidCache.Length);
                int byteOfTaskGuid = NetDllWrapper.u2_frontWebSocketRecvTask(taskLoopName, m_WsTaskGuidCache, NetSDKBridge.STRINGBUILDER_MAX);
                // The type is compared byte for byte with _ByteArrayEquals, so stale bytes must
                // not remain from the previous task.
                Array.Clear(m_WsTaskTypeCache, 0, m_WsTaskTypeCache.Length);

                byteOfTaskGuid = NetDllWrapper.u2_frontWebSocketRecvTask_type(taskLoopName, m_WsTaskGuidCache, m_WsTaskTypeCache, STRINGBUILDER_MAX);
                if (_ByteArrayEquals(m_WsTaskTypeCache, NetSDKBridge.BYTE_OT_WsOpenRST))
                {
                    if (wsListener != null)
                    {
                        Debugger.Log("[u2] OT_WsOpenRST");
                        // Reports how many reconnect tries came before this open, then resets the
                        // shared counter.
                        wsListener.OnWsOpend(taskLoopName, _nWsReconnectCount);
                        _nWsReconnectCount = 0;
                    }

                }
                else if (_ByteArrayEquals(m_WsTaskTypeCache, NetSDKBridge.BYTE_OT_WsConnectErrorRST))
                {
                    if (wsListener != null)
                    {
                        // Short-circuiting means the counter goes up and the listener is asked
                        // only while under the maximum. If the maximum were 3, three failed tries
                        // leave the count at 3, and the fourth error goes straight to
                        // OnWsConnectError. A listener that declines still leaves the count
                        // raised.
                        if (_nWsReconnectCount<WS_RECONNECT_MAX&&wsListener.PreWsTryReconnect(taskLoopName, "WsConnectError", ++_nWsReconnectCount))
                        {
                            Debugger.Log("[u2] ws reconnect, times = " + _nWsReconnectCount + ", reason = WsConnectError");
                            RunTaskLoop(taskLoopName);
                        }
                        else
                        {
                            Debugger.Log("[u2] OT_WsConnectErrorRST");
                            wsListener.OnWsConnectError(taskLoopName);
                        }
                    }

                }
                else if (_ByteArrayEquals(m_WsTaskTypeCache, NetSDKBridge.BYTE_OT_WsConnectCancelRST))
                {
                    if (wsListener != null)
                    {
                        Debugger.Log("[u2] OT_WsConnectCancelRST");
                        wsListener.OnWsConnectCancel(taskLoopName);
                    }

                }
                else if (_ByteArrayEquals(m_WsTaskTypeCache, NetSDKBridge.BYTE_OT_WsCloseSelfRST))
                {
                    if (wsListener != null)
                    {
                        Debugger.Log("[u2] OT_WsCloseSelfRST");
                        wsListener.OnWsClosedBySelf(taskLoopName);
                    }

                }
                else if (_ByteArrayEquals(m_WsTaskTypeCache, NetSDKBridge.BYTE_OT_WsClosePauseRST))
                {
                    if (wsListener != null)
                    {
                        Debugger.Log("[u2] OT_WsClosePauseRST");
                        wsListener.OnWsClosedByPause(taskLoopName);
                    }

                }
                else if (_ByteArrayEquals(m_WsTaskTypeCache, NetSDKBridge.BYTE_OT_WsCloseTimeoutRST))
                {
                    if (wsListener != null)
                    {
                        Debugger.Log("[u2] OT_WsCloseTimeoutRST");
                        wsListener.OnWsClosedByTimeout(taskLoopName);
                    }

                }
                else if (_ByteArrayEquals(m_WsTaskTypeCache, NetSDKBridge.BYTE_OT_WsCloseElseRST))
                {
                    if (wsListener != null)
                    {
                        // The close reason is read from the task content and decoded as UTF-8 over
                        // exactly the returned length.
                        int lengthOfContent = NetDllWrapper.u2_frontWebSocketRecvTask_content(taskLoopName, m_WsTaskGuidCache, m_Buffer, NetSDKBridge.BUFFER_MAX);
                    
                        string reason = Encoding.UTF8.GetString(m_Buffer, 0, lengthOfContent);
                        // Uses the same counter and limit as the connect-error case, so close and
                        // connect failures share one retry budget.
                        if (_nWsReconnectCount<WS_RECONNECT_MAX&&wsListener.PreWsTryReconnect(taskLoopName, reason, ++_nWsReconnectCount))
                        {
                            Debugger.Log("[u2] ws reconnect, times = " + _nWsReconnectCount + ", reason = " + reason);
                            RunTaskLoop(taskLoopName);
                        }
                        else
                        {
                            Debugger.Log("[u2] OT_WsCloseElseRST, reason = " + reason);
                            wsListener.OnWsClosedByElse(taskLoopName, reason);
                        }
                    }

                }
                else if (_ByteArrayEquals(m_WsTaskTypeCache, NetSDKBridge.BYTE_OT_WsOverstockRiseRST))
                {
                    if (wsListener != null)
                    {
                        Debugger.Log("[u2] OT_WsOverstockRiseRST");
                        wsListener.OnWsOverstockRise(taskLoopName);
                    }

                }
                else if (_ByteArrayEquals(m_WsTaskTypeCache, NetSDKBridge.BYTE_OT_WsOverstockDropRST))
                {
                    if (wsListener != null)
                    {
                        Debugger.Log("[u2] OT_WsOverstockDropRST");
                        wsListener.OnWsOverstockDrop(taskLoopName);
                    }

                }
                else if (_ByteArrayEquals(m_WsTaskTypeCache, NetSDKBridge.BYTE_OT_WsOverstockMaxRST))
                {
                    if (wsListener != null)
                    {
                        Debugger.Log("[u2] OT_WsOverstockMaxRST");
                        wsListener.OnWsOverstockMax(taskLoopName);
                    }

                }
                else
                {
                    // 收到消息
                    if (wsListener != null)
                    {
                        // Any task type that matched none of the known results is treated as a
                        // data message.
                        int lengthOfContent = NetDllWrapper.u2_frontWebSocketRecvTask_content(taskLoopName, m_WsTaskGuidCache, m_Buffer, NetSDKBridge.BUFFER_MAX);
                        long recvTime = NetDllWrapper.u2_frontWebSocketRecvTask_recvTime(taskLoopName, m_WsTaskGuidCache);
                        // A null result means the listener rejected the payload, and it is
                        // dropped.
                        ISocketRecvData socketRecvData = wsListener._SplitWsRecieveData(taskLoopName, m_Buffer, lengthOfContent);
                        if (socketRecvData != null)
                        {
                            // m_Buffer is reused for the next task, so the item keeps its own copy
                            // of the raw bytes for the worker to decode later.
                            byte[] originData = new byte[lengthOfContent];
                            System.Array.Copy(m_Buffer, originData, lengthOfContent);
                            socketRecvData.SetOriginData(taskLoopName, originData, recvTime);

                            lock (m_RecvedWsDataLock)
                            {
                                m_RecvedWsData.Add(socketRecvData);
                            }
                        }
                    }

                }
                // Every task is popped, even when no listener took it, so the native queue
                // advances.
                NetDllWrapper.u2_popRecvTask(taskLoopName);
            }
        }

        protected void _updateDecodedWsData()
        {
            // Items are moved out under the lock and delivered after it is released, so a slow
            // listener does not block the worker from adding more.
            lock (m_DecodedWsDataLock)
            {
                while (m_DecodedWsData.Count > 0)
                {
                    m_TempDataList.Add(m_DecodedWsData[0]);
                    m_DecodedWsData.RemoveAt(0);
                }
            }

            // Delivery keeps arrival order; items whose task loop has no listener are logged and
            // discarded.
            while (m_TempDataList.Count > 0)
            {
                String taskLoopName = m_TempDataList[0].GetTaskLoopName();
                IWsListener wsListener = null;
                if (_WsListenerMap.ContainsKey(taskLoopName))
                {
                    wsListener = _WsListenerMap[taskLoopName];
                }
                if (wsListener == null)
                {
                    Debugger.Log("[u2] no socket listener for '" + taskLoopName + ".");
                }
                else
                {
                    wsListener.OnWsRecieveData(taskLoopName, m_TempDataList[0]);
                }
                m_TempDataList.RemoveAt(0);
            }
        }

        protected void _runInternal()
        {
            while(true)
            {
                // The one-millisecond sleep stops an idle loop from spinning the CPU.
                Thread.Sleep(1);
                lock(m_KeepRunningLock)
                {
                    if(!m_bKeepRunning)
                    {
                        break;
                    }
                }
                // The whole received list is taken in one short lock, so _UpdateWs can keep adding
                // while decoding runs.
                lock(m_RecvedWsDataLock)
                {
                    while (m_RecvedWsData.Count > 0)
                    {
                        m_DecodingWsData.Add(m_RecvedWsData[0]);
                        m_RecvedWsData.RemoveAt(0);
                    }
                }
                // Decode runs outside every lock. Each item is published on its own, so Update can
                // pick up part of a batch, and the batch is finished before the run flag is read
                // again.
                while(m_DecodingWsData.Count > 0)
                {
                    m_DecodingWsData[0].Decode();
                    lock(m_DecodedWsDataLock)
                    {
                        m_DecodedWsData.Add(m_DecodingWsData[0]);
                        m_DecodingWsData.RemoveAt(0);
                    }
                }
            }
            // Runs only after the loop ends, so Run's Join makes sure this happens before a new
            // thread is stored.
            if(m_Thread != null)
            {
                m_Thread = null;
            }
        }

        /// <summary>
        /// Stops and waits for any earlier worker first, so at most one worker runs, then clears
        /// the pause flags before starting a new one.
        /// </summary>
        void IMsgLoop.Run()
        {
            ((IMsgLoop)this).Quit();
            ((IMsgLoop)this).Join();

            lock (m_KeepRunningLock)
            {
                m_bKeepRunning = true;
            }
            lock (m_PausingLock)
            {
                m_bPausing = false;
            }
            lock (m_RunningBeforePauseLock)
            {
                m_bRunningBeforePause = false;
            }

            // A background thread does not keep the process alive on exit.
            m_Thread = new Thread(_runInternal) { IsBackground = true };
            m_Thread.Start();
        }
        /// <summary>
        /// Only signals the worker; it does not wait, so the worker may still be decoding when this
        /// returns.
        /// </summary>
        void IMsgLoop.Quit()
        {
            lock (m_KeepRunningLock)
            {
                m_bKeepRunning = false;
            }
        }
        /// <summary>
        /// The nested locks make the check and the change atomic against Quit. Pause takes effect
        /// only for a running loop that is not already paused; Join is called either way and blocks
        /// until the worker ends.
        /// </summary>
        void IMsgLoop.Pause()
        {
            lock(m_KeepRunningLock)
            {
                lock(m_PausingLock)
                {
                    if(m_bKeepRunning && !m_bPausing)
                    {
                        m_bKeepRunning = false;
                        m_bPausing = true;
                        lock(m_RunningBeforePauseLock)
                        {
                            m_bRunningBeforePause = true;
                        }
                    }
                }
            }
            
            ((IMsgLoop)this).Join();
        }
        /// <summary>
        /// A loop stopped by Quit has m_bPausing false and so stays stopped; Run clears the pause
        /// flags again.
        /// </summary>
        void IMsgLoop.Resume()
        {
            IMsgLoop msgLoop = (IMsgLoop)this;
            if(!msgLoop.IsRunning()
                && msgLoop.IsPausing()
                && msgLoop.IsRunningBeforePause())
            {
                msgLoop.Run();
            }
        }
        void IMsgLoop.Join()
        {
            // A local copy is taken because the worker sets m_Thread to null when it ends, which
            // could happen between the check and the call.
            Thread thread = m_Thread;
            if (thread != null)
            {
                thread.Join();
            }
        }
        bool IMsgLoop.IsRunning()
        {
            lock (m_KeepRunningLock)
            {
                return m_bKeepRunning;
            }
        }
        bool IMsgLoop.IsPausing()
        {
            lock (m_PausingLock)
            {
                return m_bPausing;
            }
        }
        bool IMsgLoop.IsRunningBeforePause()
        {
            lock (m_RunningBeforePauseLock)
            {
                return m_bRunningBeforePause;
            }
        }

        /// <summary>
        /// With no worker thread, this asserts and returns an empty string.
        /// </summary>
        public string GetThreadId()
        {
            if (m_Thread != null)
            {
                return (m_Thread.Name);
            }
            Debugger.Assert(false);
            return string.Empty;
        }

        /// <summary>
        /// Counts only decoded items waiting for Update, not items still received or being decoded.
        /// </summary>
        public int GetQueueSize()
        {
            lock (m_DecodedWsDataLock)
            {
                return m_DecodedWsData.Count;
            }
        }
        /// <summary>
        /// Discards only decoded, undelivered items; received and in-progress items are kept.
        /// </summary>
        public void ClearQueue()
        {
            lock (m_DecodedWsDataLock)
            {
                m_DecodedWsData.Clear();
            }
        }

        /// <summary>
        /// Signals the worker without waiting, destroys the native library, returns to the
        /// uninitialized state and clears the static bridge reference.
        /// </summary>
        public override void OnApplicationQuit()
        {
            if (_EMgrState == EManagerState.MgrState_Inited)
            {
                ((IMsgLoop)this).Quit();
                NetDllWrapper.u2_destroy();
                _EMgrState = EManagerState.MgrState_Uninited;
                NetSDKBridge._NetSdkBridge = null;
            }
        }

        /// <summary>
        /// On pause, the worker is stopped and joined before the native pause; on resume, it is
        /// restarted before the native resume.
        /// </summary>
        public override void OnApplicationPause(bool isPause)
        {
            if (_EMgrState != EManagerState.MgrState_Inited)
            {
                return;
            }
            if (isPause)
            {
                ((IMsgLoop)this).Pause();
                NetDllWrapper.u2_pause();
            }
            else
            {
                ((IMsgLoop)this).Resume();
                NetDllWrapper.u2_resume();
            }
        }
    }
}
