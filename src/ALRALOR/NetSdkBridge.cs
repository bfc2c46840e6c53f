/*
 * Connects a Unity game to a native networking library through NetDllWrapper. Start initializes
 * the library once. CreateTaskLoop then creates named HTTP, WebSocket or UDP loops and records
 * each one's type in _TaskLoopMap. Each Update call drains every recorded loop's receive queue.
 * HTTP replies go to callbacks stored by task guid, and WebSocket and UDP results are matched
 * against ASCII type constants and sent to the listener registered for that loop name. Connect
 * errors and other closes can trigger reconnects, bounded by a per-protocol counter. All reply
 * content passes through the one shared m_Buffer.
 */
using System;
using System.Text;
using System.Collections.Generic;
using ALRALOR;
using UnityEngine;

namespace ALRALOR
{
    public class NetSDKBridge
    {
        /// <summary>
        /// Lifecycle of the bridge: Start moves it from Uninited to Inited, and OnApplicationQuit
        /// moves it back to Uninited.
        /// </summary>
        public enum EManagerState
        {
            MgrState_Uninited    = 0,
            MgrState_Inited      = 1,
            MgrState_WillDestroy = 2,
        }

        /// <summary>
        /// Type strings accepted by CreateTaskLoop. _CheckTaskLoopType maps each one to an
        /// ETaskLoopType, and the same string is passed on to the native library as the loop type.
        /// </summary>
        public static string ActiveHttpTaskLoop = "OT_ActiveHttpTaskLoop";
        public static string BridgeWsTaskLoop   = "OT_BridgeWsTaskLoop";
        public static string UdpTaskLoop        = "OT_UdpTaskLoop";

        /// <summary>
        /// Decides which update routine Update runs for a loop. _CheckTaskLoopType never returns
        /// Socket, and CreateTaskLoop refuses Unknown, so Update reaches those two branches only
        /// for entries added some other way.
        /// </summary>
        public enum ETaskLoopType
        {
            TaskLoopType_Unknown   = 0,
            TaskLoopType_Http      = 1,
            TaskLoopType_WebSocket = 2,
            TaskLoopType_Udp       = 3,
            TaskLoopType_Socket    = 4,
        }

        /// <summary>
        /// Starts as MgrState_Uninited, the enum's zero value, because nothing assigns it before
        /// Start.
        /// </summary>
        protected EManagerState _EMgrState;
        /// <summary>
        /// Maps loop name to type. A name appears here only after its native loop was created, and
        /// most task loop calls below do nothing for a name that is not here.
        /// </summary>
        protected Dictionary<string, ETaskLoopType> _TaskLoopMap = new Dictionary<string, ETaskLoopType>();

        #region Http

        /// <summary>
        /// Pending HTTP callbacks, keyed by the guid the native library returned when the request
        /// was posted. _UpdateHttp removes each entry once its reply has been handled.
        /// </summary>
        protected Dictionary<string, HttpCallback> _CallbackMap = new Dictionary<string, HttpCallback>();
        /// <summary>
        /// BUFFER_MAX sizes m_Buffer, the most reply content read for one task. STRINGBUILDER_MAX
        /// sizes every guid, type and error string buffer.
        /// </summary>
        protected static int BUFFER_MAX = 65536;
        protected static int STRINGBUILDER_MAX = 4096;
        /// <summary>
        /// One content buffer shared by HTTP, WebSocket and UDP replies, and each reply overwrites
        /// it. A callback that keeps HttpResponse.aContent will see it change when the next reply
        /// is read.
        /// </summary>
        protected byte[] m_Buffer = new byte[BUFFER_MAX];

        #endregion

        #region Ws

        /// <summary>
        /// One listener per WebSocket loop name, stored by SetWsCallBackListener and looked up by
        /// _UpdateWs.
        /// </summary>
        protected Dictionary<string, IWsListener> _WsListenerMap = new Dictionary<string, IWsListener>();

        /// <summary>
        /// Reconnect attempts since the last open. One counter serves all WebSocket loops, and it
        /// resets to zero after OnWsOpend. With the default limit of 1, one error gets one retry
        /// and the next error reaches the listener's error callback.
        /// </summary>
        protected int _nWsReconnectCount;
        protected int WS_RECONNECT_MAX = 1;

        /// <summary>
        /// Result type strings the native library reports for WebSocket events, encoded as ASCII in
        /// advance so each reply's type bytes can be compared with _ByteArrayEquals.
        /// </summary>
        protected static readonly byte[] BYTE_OT_WsOpenRST = Encoding.ASCII.GetBytes("OT_WsOpenRST");
        protected static readonly byte[] BYTE_OT_WsConnectErrorRST = Encoding.ASCII.GetBytes("OT_WsConnectErrorRST");
        protected static readonly byte[] BYTE_OT_WsConnectCancelRST = Encoding.ASCII.GetBytes("OT_WsConnectCancelRST");
        protected static readonly byte[] BYTE_OT_WsCloseSelfRST = Encoding.ASCII.GetBytes("OT_WsCloseSelfRST");
        protected static readonly byte[] BYTE_OT_WsClosePauseRST = Encoding.ASCII.GetBytes("OT_WsClosePauseRST");
        protected static readonly byte[] BYTE_OT_WsCloseTimeoutRST = Encoding.ASCII.GetBytes("OT_WsCloseTimeoutRST");
        protected static readonly byte[] BYTE_OT_WsCloseElseRST = Encoding.ASCII.GetBytes("OT_WsCloseElseRST");
        protected static readonly byte[] BYTE_OT_WsOverstockRiseRST = Encoding.ASCII.GetBytes("OT_WsOverstockRiseRST");
        protected static readonly byte[] BYTE_OT_WsOverstockDropRST = Encoding.ASCII.GetBytes("OT_WsOverstockDropRST");
        protected static readonly byte[] BYTE_OT_WsOverstockMaxRST = Encoding.ASCII.GetBytes("OT_WsOverstockMaxRST");

        /// <summary>
        /// Reused for every WebSocket reply to hold the front task's guid and its type string. Each
        /// is zeroed before the native call fills it.
        /// </summary>
        protected byte[] m_WsTaskGuidCache = new byte[STRINGBUILDER_MAX];
        protected byte[] m_WsTaskTypeCache = new byte[STRINGBUILDER_MAX];

        #endregion

        #region UDP

        /// <summary>
        /// One listener per UDP loop name, stored by SetUdpCallBackListener and looked up by
        /// _UpdateUdp.
        /// </summary>
        protected Dictionary<string, IUdpListener> _UdpListenerMap = new Dictionary<string, IUdpListener>();

        /// <summary>
        /// UDP counterpart of _nWsReconnectCount. One counter serves all UDP loops, it resets after
        /// OnUdpOpend, and it is limited by UDP_RECONNECT_MAX.
        /// </summary>
        protected int _nUdpReconnectCount;
        protected int UDP_RECONNECT_MAX = 1;

        /// <summary>
        /// Result type strings for UDP events, matched in _UpdateUdp. Unlike WebSocket, UDP has no
        /// overstock results.
        /// </summary>
        protected static readonly byte[] BYTE_OT_UdpOpenRST = Encoding.ASCII.GetBytes("OT_UdpOpenRST");
        protected static readonly byte[] BYTE_OT_UdpConnectErrorRST = Encoding.ASCII.GetBytes("OT_UdpConnectErrorRST");
        protected static readonly byte[] BYTE_OT_UdpCloseSelfRST = Encoding.ASCII.GetBytes("OT_UdpCloseSelfRST");
        protected static readonly byte[] BYTE_OT_UdpClosePauseRST = Encoding.ASCII.GetBytes("OT_UdpClosePauseRST");
        protected static readonly byte[] BYTE_OT_UdpCloseTimeoutRST = Encoding.ASCII.GetBytes("OT_UdpCloseTimeoutRST");
        protected static readonly byte[] BYTE_OT_UdpCloseElseRST = Encoding.ASCII.GetBytes("OT_UdpCloseElseRST");

        /// <summary>
        /// Reused guid and type buffers for UDP replies, kept apart from the WebSocket ones.
        /// </summary>
        protected byte[] m_UdpTaskGuidCache = new byte[STRINGBUILDER_MAX]; 
        protected byte[] m_UdpTaskTypeCache = new byte[STRINGBUILDER_MAX];

        #endregion

        /// <summary>
        /// The single registered bridge: the first constructor sets it, and OnApplicationQuit
        /// clears it once Start has run.
        /// </summary>
        protected static NetSDKBridge _NetSdkBridge = null;

        /// <summary>
        /// The first instance claims _NetSdkBridge. A later one calls Debugger.Assert(false) and
        /// then its own OnApplicationQuit, which acts only if that instance is in the Inited state.
        /// </summary>
        public NetSDKBridge()
        {
            if(_NetSdkBridge == null)
            {
                _NetSdkBridge = this;
            }
            else
            {
                Debugger.Assert(false);
                OnApplicationQuit();
            }
        }

        public EManagerState GetState()
        {
            return _EMgrState;
        }

        /// <summary>
        /// Initializes the native library with the package and game names. Calls made while Inited
        /// do nothing, and after OnApplicationQuit the state is Uninited again, so Start can run a
        /// second time.
        /// </summary>
        public virtual void Start(string packageName, string gameName)
        {
            if( _EMgrState == EManagerState.MgrState_Uninited )
            {
                NetDllWrapper.u2_init(packageName, gameName);
                _EMgrState = EManagerState.MgrState_Inited;
            }
        }

        /// <summary>
        /// Does nothing until Start has run. After that, each call runs the update routine that
        /// matches each recorded loop's type.
        /// </summary>
        public virtual void Update()
        {
            if ( _EMgrState != EManagerState.MgrState_Inited)
            {
                return;
            }

            // Iterates over a copy of the keys so that a callback or listener calling
            // CreateTaskLoop or DestroyTaskLoop during dispatch does not change the collection
            // being enumerated, which would throw. The ContainsKey check below then skips loops
            // removed earlier in the same pass.
            List<string> keys = new List<string>(_TaskLoopMap.Keys);
            foreach (string taskLoopName in keys)
            {
                if (!_TaskLoopMap.ContainsKey(taskLoopName))
                {
                  continue;
                }

                ETaskLoopType type = _TaskLoopMap[taskLoopName];
                if (type == ETaskLoopType.TaskLoopType_Http)
                {
                    _UpdateHttp(taskLoopName);
                }
                else if (type == ETaskLoopType.TaskLoopType_WebSocket)
                {
                    _UpdateWs(taskLoopName);
                }
                else if (type == ETaskLoopType.TaskLoopType_Udp)
                {
                    _UpdateUdp(taskLoopName);
                }
                else if (type == ETaskLoopType.TaskLoopType_Socket)
                {
                    Debugger.Log("[u2] Socket not support now, task loop name = " + taskLoopName);
                }
                else
                {
                    Debugger.Log("[u2] Unknown task loop type, task loop name = " + taskLoopName);
                }
            }
        }

        /// <summary>
        /// Shuts down the native library and clears the static instance, but only if Start has run.
        /// _TaskLoopMap and the callback and listener maps keep their entries.
        /// </summary>
        public virtual void OnApplicationQuit()
        {
            if ( _EMgrState == EManagerState.MgrState_Inited)
            {
                NetDllWrapper.u2_destroy();
                _EMgrState = EManagerState.MgrState_Uninited;
                _NetSdkBridge = null;
            }
        }

        /// <summary>
        /// Pauses or resumes the native library as a whole, and only while Inited. PauseTaskLoop
        /// and ResumeTaskLoop work on a single loop instead.
        /// </summary>
        public virtual void OnApplicationPause(bool isPause)
        {
            if ( _EMgrState != EManagerState.MgrState_Inited )
            {
                return;
            }

            if (isPause)
            {
                NetDllWrapper.u2_pause();
            }
            else
            {
                NetDllWrapper.u2_resume();
            }
        }

        public void OnApplicationFocus(bool hasFocus)
        {
            if (_EMgrState != EManagerState.MgrState_Inited)
            {
                return;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against the three loop type strings, so any other value
        /// gives Unknown. A null argument throws, because Equals is called on it.
        /// </summary>
        protected ETaskLoopType _CheckTaskLoopType(string taskLoopType)
        {
            if ( taskLoopType.Equals(NetSDKBridge.ActiveHttpTaskLoop) )
            {
                return ETaskLoopType.TaskLoopType_Http;
            }
            else if (taskLoopType.Equals(NetSDKBridge.BridgeWsTaskLoop))
            {
                return ETaskLoopType.TaskLoopType_WebSocket;
            }
            else if (taskLoopType.Equals(NetSDKBridge.UdpTaskLoop))
            {
                return ETaskLoopType.TaskLoopType_Udp;
            }

            return ETaskLoopType.TaskLoopType_Unknown;
        }

        /// <summary>
        /// A name already in the map is ignored even if the type differs. An unknown type is logged
        /// and nothing is created. The native loop is created before the name is added to the map.
        /// </summary>
        public void CreateTaskLoop(string taskLoopType, string taskLoopName)
        {
            if (!_TaskLoopMap.ContainsKey(taskLoopName))
            {
                ETaskLoopType type = _CheckTaskLoopType(taskLoopType);
                if (type == ETaskLoopType.TaskLoopType_Unknown)
                {
                    Debugger.Log("[u2] unknown task loop type.");

                    return;
                }

                NetDllWrapper.u2_createTaskLoop(taskLoopType, taskLoopName);
                _TaskLoopMap.Add(taskLoopName, type);
            }
        }

        /// <summary>
        /// Destroys the native loop and removes its type. Any listener registered for the name in
        /// _WsListenerMap or _UdpListenerMap stays registered.
        /// </summary>
        public void DestroyTaskLoop(string taskLoopName)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {
                NetDllWrapper.u2_destroyTaskLoop(taskLoopName);
                _TaskLoopMap.Remove(taskLoopName);
            }
        }

        /// <summary>
        /// Run, Quit, Pause and Resume forward to the native library only for names created through
        /// CreateTaskLoop, and other names are ignored without a log.
        /// </summary>
        public void RunTaskLoop(string taskLoopName)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {
                NetDllWrapper.u2_runTaskLoop(taskLoopName);
            }
        }

        public void QuitTaskLoop(string taskLoopName)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {
                NetDllWrapper.u2_quitTaskLoop(taskLoopName);
            }
        }

        public void PauseTaskLoop(string taskLoopName)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {
                NetDllWrapper.u2_pauseTaskLoop(taskLoopName);
            }
        }

        public void ResumeTaskLoop(string taskLoopName)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {
                NetDllWrapper.u2_resumeTaskLoop(taskLoopName);
            }
        }

        /// <summary>
        /// Unlike the neighbouring calls, this one forwards any name without checking _TaskLoopMap.
        /// </summary>
        public void ClearRecvTasks(string taskLoopName)
        {
            NetDllWrapper.u2_clearRecvTasks(taskLoopName);
        }

        #region Http
        /// <summary>
        /// Headers are kept per loop and per request type, and EHttpType is passed as its integer
        /// value.
        /// </summary>
        public void AddHttpHeader(string taskLoopName, EHttpType httpReqType, string header)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {
                NetDllWrapper.u2_addHttpHeader(taskLoopName, (int)httpReqType, header);
            }
        }

        public void ClearHttpHeader(string taskLoopName, EHttpType httpReqType)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {
                NetDllWrapper.u2_clearHttpHeader(taskLoopName, (int)httpReqType);
            }
        }

        public void SetHttpTimeout(string taskLoopName, int timeout4Connect, int timeout4Read)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {
                NetDllWrapper.u2_setHttpTimeout(taskLoopName, timeout4Connect, timeout4Read);
            }
        }

        /// <summary>
        /// Posts only if the native library reports the loop active, not merely created. Returns
        /// the new task guid, or an empty string when nothing was posted, in which case the
        /// callback is not stored.
        /// </summary>
        public string PostHttpTask(string taskLoopName, EHttpType httpReqType, string url, string content, 
            HttpCallback callback)
        {
            if (NetDllWrapper.u2_isTaskLoopActive(taskLoopName))
            {
                // The native call writes the guid into this buffer and returns its length.
                // Substring then drops the trailing zero bytes: a 36-byte guid decodes to 4096
                // characters, and the first 36 are kept. A length outside 0 to 4096 makes
                // Substring throw ArgumentOutOfRangeException.
                byte[] taskGuidBuffer = new byte[STRINGBUILDER_MAX];
                int length = NetDllWrapper.u2_postHttpTask(taskLoopName, (int)httpReqType, url, content, taskGuidBuffer, STRINGBUILDER_MAX);
                string taskGuid = Encoding.ASCII.GetString(taskGuidBuffer);
                taskGuid = taskGuid.Substring(0, length);

                _RegisterHttpCallback(taskGuid, callback);

                return taskGuid;
            }

            return string.Empty;
        }

        /// <summary>
        /// Same as PostHttpTask, except it checks only that the loop was created here, not that it
        /// is active.
        /// </summary>
        public string PostImmediateHttpTask(string taskLoopName, EHttpType httpReqType, string url, string content, 
            HttpCallback callback)
        {
            if (_TaskLoopMap.ContainsKey(taskLoopName))
            {
                byte[] taskGuidBuffer = new byte[STRINGBUILDER_MAX];
                int length = NetDllWrapper.u2_postImmediateHttpTask(taskLoopName, (int)httpReqType, url, content, taskGuidBuffer, STRINGBUILDER_MAX);
                string taskGuid = Encoding.ASCII.GetString(taskGuidBuffer);
                taskGuid = taskGuid.Substring(0, length);

                _RegisterHttpCallback(taskGuid, callback);

                return taskGuid;
            }

            return string.Empty;
        }

        /// <summary>
        /// Keeps the first callback stored for a guid. For a repeated guid the new callback is
        /// logged and dropped, so it is never called.
        /// </summary>
        protected void _RegisterHttpCallback(string reqTaskGuid, HttpCallback callback)
        {
            if (_CallbackMap.ContainsKey(reqTaskGuid))
            {
                //出现guid重复的情况
                Debugger.Log("[u2] duplication http task id = " + reqTaskGuid);

                return;
            }

            _CallbackMap.Add(reqTaskGuid, callback);
        }

        /// <summary>
        /// Removing a guid that has no entry does nothing.
        /// </summary>
        protected void _RemoveHttpCallback(string reqTaskGuid)
        {
            if ( _CallbackMap.ContainsKey(reqTaskGuid) )
            {
                _CallbackMap.Remove(reqTaskGuid);
            }
        }

        /// <summary>
        /// Runs the callback synchronously inside Update. A reply whose guid has no entry is
        /// dropped without a log.
        /// </summary>
        protected void _InvokeHttpCallback(HttpResponse resp)
        {
            if (_CallbackMap.ContainsKey(resp.szReqTaskGuid))
            {
                HttpCallback callback = _CallbackMap[resp.szReqTaskGuid];
                // A null callback only logs when its reply arrives; the entry is removed after it either way.
                if (callback == null)
                {
                    //没有设置回调
                    Debugger.Log("[u2] no http callback, req task guid = " + resp.szReqTaskGuid);

                    return;
                }

                //回调
                callback(resp);
            }
        }
        #endregion

        #region Ws

        /// <summary>
        /// Both overloads drop the message without notice when the loop is not active. The array
        /// overload passes len along with the array.
        /// </summary>
        public void PostWsTask(string taskLoopName, string content, bool isBinary)
        {
            if (NetDllWrapper.u2_isTaskLoopActive(taskLoopName))
            {
                NetDllWrapper.u2_postWebSocketTask(taskLoopName, content, isBinary);
            }
        }

        public void PostWsTask(string taskLoopName, byte[] content, int len, bool isBinary)
        {
            if (NetDllWrapper.u2_isTaskLoopActive(taskLoopName))
            {
                NetDllWrapper.u2_postWebSocketTask_Array(taskLoopName, content, len, isBinary);
            }
        }

        /// <summary>
        /// The timeout, threshold and URL setters forward any name to the native library without
        /// checking _TaskLoopMap or the manager state.
        /// </summary>
        public void SetWsTimeout(string taskLoopName, int connectTimeout, int respTimeout)
        {
            NetDllWrapper.u2_setWebSocketTimeout(taskLoopName, connectTimeout, respTimeout);
        }

        public void SetWsThreshold(string taskLoopName, int rise, int drop, int max)
        {
            NetDllWrapper.u2_setWebSocketThreshold(taskLoopName, rise, drop, max);
        }

        public void SetWsUrl(string taskLoopName, string url)
        {
            NetDllWrapper.u2_setWebSocketUrl(taskLoopName, url);
        }

        /// <summary>
        /// The first listener stored for a name stays. Later calls are logged and ignored.
        /// </summary>
        public void SetWsCallBackListener(string taskLoopName, IWsListener listener)
        {
            if (_WsListenerMap.ContainsKey(taskLoopName))
            {
                Debugger.Log("[u2] Socket listener of '" + taskLoopName + "' already exists.");
            }
            else
            {
                _WsListenerMap.Add(taskLoopName, listener);
            }
        }

        /// <summary>
        /// Sets one retry limit for all WebSocket loops. With 0, every connect error and other
        /// close goes straight to the listener's error or close callback.
        /// </summary>
        public void SetWsReconnectCount(int count)
        {
            WS_RECONNECT_MAX = count;
        }
        #endregion

        #region Udp

        /// <summary>
        /// The task is dropped without notice when the loop is not active.
        /// </summary>
        public void PostUdpTask(string taskLoopName, byte[] content, int len)
        {
            if (NetDllWrapper.u2_isTaskLoopActive(taskLoopName))
            {
                NetDllWrapper.u2_postSocketTask(taskLoopName, content, len, true);
            }
        }

        public void SetUdpTimeout(string taskLoopName, int respTimeout)
        {
            NetDllWrapper.u2_setUdpTimeout(taskLoopName, respTimeout);
        }

        public void SetUdpUrl(string taskLoopName, string address, int port)
        {
            NetDllWrapper.u2_setUdpAddress(taskLoopName, address, port);
        }

        /// <summary>
        /// As with WebSocket, the first listener stored for a name stays.
        /// </summary>
        public void SetUdpCallBackListener(string taskLoopName, IUdpListener listener)
        {
            if (_UdpListenerMap.ContainsKey(taskLoopName))
            {
                Debugger.Log("[u2] Socket listener of '" + taskLoopName + "' already exists.");
            }
            else
            {
                _UdpListenerMap.Add(taskLoopName, listener);
            }
        }

        /// <summary>
        /// Sets one retry limit for all UDP loops, checked in _UpdateUdp.
        /// </summary>
        public void SetUdpReconnectCount(int count)
        {
            UDP_RECONNECT_MAX = count;
        }
        #endregion

        #region update

        /// <summary>
        /// Reads the reply count once, then handles that many replies from the front of the queue,
        /// popping each one after reading it.
        /// </summary>
        protected virtual void _UpdateHttp(string taskLoopName)
        {
            int count = NetDllWrapper.u2_getRecvTaskCount(taskLoopName);
            for ( int i = 0; i < count; ++i )
            {
                HttpResponse resp = new HttpResponse();

                // Guid of the front reply. Every following native call for this reply is keyed by
                // it.
                byte[] taskGuidBuffer = new byte[STRINGBUILDER_MAX];
                int len = NetDllWrapper.u2_frontHttpRecvTask(taskLoopName, taskGuidBuffer, STRINGBUILDER_MAX );
                string taskGuid = Encoding.ASCII.GetString(taskGuidBuffer);
                taskGuid = taskGuid.Substring(0, len);

                if ( NetDllWrapper.u2_frontHttpRecvTask_success(taskLoopName, taskGuid) )
                {
                    //收到http成功返回
                    resp.bSuc = true;
                    resp.szReqTaskGuid = taskGuid;

                    // Content goes into the shared m_Buffer, and nContentLen tells the callback
                    // how many bytes belong to this reply. After a 200-byte body, bytes from index
                    // 200 on still hold whatever earlier replies wrote.
                    int respLen = NetDllWrapper.u2_frontHttpRecvTask_content(taskLoopName, taskGuid, m_Buffer, BUFFER_MAX);
                    resp.aContent = m_Buffer; ;
                    resp.nContentLen = respLen;

                    resp.lResultCode = NetDllWrapper.u2_frontHttpRecvTask_resultCode(taskLoopName, taskGuid);
                }
                else
                {
                    //http失败
                    resp.bSuc = false;
                    resp.szReqTaskGuid = taskGuid;
                    resp.lResultCode = NetDllWrapper.u2_frontHttpRecvTask_resultCode(taskLoopName, taskGuid);;

                    // The error text is decoded as ASCII and cut to errorLen, the same way as the
                    // guid.
                    byte[] errorMsgBuffer = new byte[STRINGBUILDER_MAX];
                    int errorLen = NetDllWrapper.u2_frontHttpRecvTask_error(taskLoopName, taskGuid, errorMsgBuffer, STRINGBUILDER_MAX );
                    string errorStr = Encoding.ASCII.GetString(errorMsgBuffer);
                    resp.szErrorStr = errorStr.Substring(0, errorLen);
                }

                // The reply is popped before the callback runs. If the callback throws, the queue
                // has already moved on, but the guid stays in _CallbackMap because
                // _RemoveHttpCallback is not reached.
                NetDllWrapper.u2_popRecvTask(taskLoopName);

                // The callback entry is removed after it runs, so _CallbackMap only keeps
                // entries for guids still awaiting a reply.
                _InvokeHttpCallback(resp);
                _RemoveHttpCallback(taskGuid);
            }
        }

        /// <summary>
        /// Dispatches each queued WebSocket result to the loop's listener by its type string. With
        /// no listener, an active loop's results stay queued. An inactive loop's results are still
        /// popped but reach no one.
        /// </summary>
        protected virtual void _UpdateWs(string taskLoopName)
        {
            IWsListener listener = null;
            if (_WsListenerMap.ContainsKey(taskLoopName))
            {
                listener = _WsListenerMap[taskLoopName];
            }

            if (listener == null && NetDllWrapper.u2_isTaskLoopActive(taskLoopName))
            {
                Debugger.Log("[u2] no socket listener for '" + taskLoopName + "', and task loop is active.");
                return;
            }

            int count = NetDllWrapper.u2_getRecvTaskCount(taskLoopName);
            for (int i = 0; i < count; ++i)
            {
                Array.Clear(m_WsTaskGuidCache, 0, m_WsTaskGuidCache.Length);
                int nLen = NetDllWrapper.u2_frontWebSocketRecvTask(taskLoopName, m_WsTaskGuidCache, STRINGBUILDER_MAX);

                Array.Clear(m_WsTaskTypeCache, 0, m_WsTaskTypeCache.Length);
                // Fetches the type string by the guid just read. The branches below test it
                // against each constant in turn, and a type that matches none is treated as
                // received data.
                nLen = NetDllWrapper.u2_frontWebSocketRecvTask_type(taskLoopName, m_WsTaskGuidCache, m_WsTaskTypeCache, STRINGBUILDER_MAX);

                // The listener receives how many retries led to this open, for example 1 after a
                // single retry, and then the shared counter resets.
                if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsOpenRST))
                {
                    //ws连上
                    if (listener != null)
                    {
                        Debugger.Log("[u2] OT_WsOpenRST");
                        listener.OnWsOpend(taskLoopName, _nWsReconnectCount);

                        _nWsReconnectCount = 0;
                    }
                }
                else if (_ByteArrayEquals( m_WsTaskTypeCache, BYTE_OT_WsConnectErrorRST))
                {
                    //ws连接错误
                    if (listener != null)
                    {
                        // The counter is incremented before PreWsTryReconnect is asked, so a
                        // refusal still uses an attempt. With WS_RECONNECT_MAX at 2 and every
                        // retry accepted, the first error is attempt 1, the second is attempt 2,
                        // and the third goes to OnWsConnectError.
                        if ( _nWsReconnectCount < WS_RECONNECT_MAX )
                        {
                            if( listener.PreWsTryReconnect(taskLoopName, "WsConnectError", ++_nWsReconnectCount) )
                            {
                                Debugger.Log("[u2] ws reconnect, times = " + _nWsReconnectCount + ", reason = WsConnectError");
                                // RunTaskLoop restarts only names in _TaskLoopMap, but the reply
                                // is popped either way.
                                RunTaskLoop(taskLoopName);
                                // continue skips u2_popRecvTask at the end of the loop, so this
                                // reply is popped here before the loop moves on.
                                NetDllWrapper.u2_popRecvTask(taskLoopName);
                                continue;
                            }
                        }

                        Debugger.Log("[u2] OT_WsConnectErrorRST");
                        listener.OnWsConnectError(taskLoopName);
                    }
                }
                else if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsConnectCancelRST))
                {
                    //ws连接被取消
                    if (listener != null)
                    {
                        Debugger.Log("[u2] OT_WsConnectCancelRST");
                        listener.OnWsConnectCancel(taskLoopName);
                    }
                }
                else if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsCloseSelfRST))
                {
                    //本地关闭ws
                    if (listener != null)
                    {
                        Debugger.Log("[u2] OT_WsCloseSelfRST");
                        listener.OnWsClosedBySelf(taskLoopName);
                    }
                }
                else if (_ByteArrayEquals(m_WsTaskTypeCache , BYTE_OT_WsClosePauseRST))
                {
                    //进入Pause状态关闭ws
                    if (listener != null)
                    {
                        Debugger.Log("[u2] OT_WsClosePauseRST");
                        listener.OnWsClosedByPause(taskLoopName);
                    }
                }
                else if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsCloseTimeoutRST))
                {
                    //超时关闭ws
                    if (listener != null)
                    {
                        Debugger.Log("[u2] OT_WsCloseTimeoutRST");
                        listener.OnWsClosedByTimeout(taskLoopName);
                    }
                }
                else if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsCloseElseRST))
                {
                    //其它原因关闭ws
                    if (listener != null)
                    {
                        // For this type, the content holds the reason text. It is decoded as UTF-8
                        // from the first tempDataLen bytes and used both as the retry reason and
                        // for OnWsClosedByElse.
                        int tempDataLen = NetDllWrapper.u2_frontWebSocketRecvTask_content(taskLoopName, m_WsTaskGuidCache, m_Buffer, BUFFER_MAX);
                        string errorMsg = Encoding.UTF8.GetString(m_Buffer, 0, tempDataLen);

                        // Follows the same retry rule as connect errors with the same counter, so
                        // both kinds together count toward WS_RECONNECT_MAX.
                        if (_nWsReconnectCount < WS_RECONNECT_MAX)
                        {
                            if (listener.PreWsTryReconnect(taskLoopName, errorMsg, ++_nWsReconnectCount))
                            {
                                Debugger.Log("[u2] ws reconnect, times = " + _nWsReconnectCount + ", reason = " + errorMsg);
                                RunTaskLoop(taskLoopName);
                                NetDllWrapper.u2_popRecvTask(taskLoopName);
                                continue;
                            }
                        }

                        Debugger.Log("[u2] OT_WsCloseElseRST, reason = " + errorMsg);
                        listener.OnWsClosedByElse(taskLoopName, errorMsg);
                    }
                }
                else if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsOverstockRiseRST))
                {
                    //接收buffer到了上限线
                    if (listener != null)
                    {
                        Debugger.Log("[u2] OT_WsOverstockRiseRST");
                        listener.OnWsOverstockRise(taskLoopName);
                    }
                }
                else if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsOverstockDropRST))
                {
                    //接收buffer到了下限线
                    if (listener != null)
                    {
                        Debugger.Log("[u2] OT_WsOverstockDropRST");
                        listener.OnWsOverstockDrop(taskLoopName);
                    }
                }
                else if (_ByteArrayEquals(m_WsTaskTypeCache, BYTE_OT_WsOverstockMaxRST))
                {
                    //接收buffer到了缓冲池上限
                    if (listener != null)
                    {
                        Debugger.Log("[u2] OT_WsOverstockMaxRST");
                        listener.OnWsOverstockMax(taskLoopName);
                    }
                }
                else
                {
                    //收到了数据
                    if (listener != null)
                    {
                        // Reads the content length and receive time from the native side. The
                        // listener splits m_Buffer into an ISocketRecvData, and a null result
                        // drops the reply.
                        int tempDataLen = NetDllWrapper.u2_frontWebSocketRecvTask_content(taskLoopName, m_WsTaskGuidCache, m_Buffer, BUFFER_MAX);
                        long recvTime = NetDllWrapper.u2_frontWebSocketRecvTask_recvTime(taskLoopName, m_WsTaskGuidCache);

                        ISocketRecvData data = listener._SplitWsRecieveData(taskLoopName, m_Buffer, tempDataLen);
                        if (data != null)
                        {
                            // Copies to an exact-length array so the data object keeps its bytes
                            // after later replies overwrite m_Buffer. With tempDataLen 120, bytes
                            // 0 to 119 are copied.
                            byte[] originData = new byte[tempDataLen];
                            Array.Copy(m_Buffer, originData, tempDataLen);
                            data.SetOriginData(taskLoopName, originData, recvTime);
                            // Decode runs only after SetOriginData, and the listener receives the
                            // decoded object.
                            data.Decode();
                            listener.OnWsRecieveData(taskLoopName, data);
                        }
                    }
                }

                // Pops every reply that reaches here, whatever its type and whether or not a
                // listener exists. Retry branches pop their own reply before continue.
                NetDllWrapper.u2_popRecvTask(taskLoopName);
            }
        }

        /// <summary>
        /// Mirrors _UpdateWs for UDP loops, using the UDP constants, counter and limit. There are
        /// no overstock results.
        /// </summary>
        protected virtual void _UpdateUdp(string taskLoopName)
        {
            IUdpListener listener = null;
            if (_UdpListenerMap.ContainsKey(taskLoopName))
            {
                listener = _UdpListenerMap[taskLoopName];
            }

            if (listener == null && NetDllWrapper.u2_isTaskLoopActive(taskLoopName))
            {
                Debugger.Log("[u2] no socket listener for '" + taskLoopName + "', and task loop is active.");
                return;
            }

            int count = NetDllWrapper.u2_getRecvTaskCount(taskLoopName);
            for (int i = 0; i < count; ++i)
            {
                Array.Clear(m_UdpTaskGuidCache, 0, m_UdpTaskGuidCache.Length);
                int nLen = NetDllWrapper.u2_frontSocketRecvTask(taskLoopName, m_UdpTaskGuidCache, STRINGBUILDER_MAX);

                Array.Clear(m_UdpTaskTypeCache, 0, m_UdpTaskTypeCache.Length);
                nLen = NetDllWrapper.u2_frontSocketRecvTask_type(taskLoopName, m_UdpTaskGuidCache, m_UdpTaskTypeCache, STRINGBUILDER_MAX);
                // Matching is by prefix, as in _UpdateWs. A type that matches no UDP constant
                // falls through to the data branch.
                if (_ByteArrayEquals(m_UdpTaskTypeCache, BYTE_OT_UdpOpenRST))
                {
                    //udp连上
                    if (listener != null)
                    {
                        Debugger.Log("[u2] OT_UdpOpenRST");
                        // Passes the retries that led to this open, then resets the shared UDP
                        // counter.
                        listener.OnUdpOpend(taskLoopName, _nUdpReconnectCount);

                        _nUdpReconnectCount = 0;
                    }
                }
                else if (_ByteArrayEquals(m_UdpTaskTypeCache, BYTE_OT_UdpConnectErrorRST))
                {
                    //udp连接错误
                    if (listener != null)
                    {
                        // Connect errors and other closes share _nUdpReconnectCount. It is
                        // incremented before PreUdpTryReconnect is asked, so a refusal still
                        // counts.
                        if (_nUdpReconnectCount < UDP_RECONNECT_MAX)
                        {
                            if (listener.PreUdpTryReconnect(taskLoopName, "UdpConnectError", ++_nUdpReconnectCount))
                            {
                                Debugger.Log("[u2] udp reconnect, times = " + _nUdpReconnectCount + ", reason = UdpConnectError");
                                RunTaskLoop(taskLoopName);
                                // As in the WebSocket branch, the reply is popped before the
                                // retry.
                                NetDllWrapper.u2_popRecvTask(taskLoopName);
                                continue;
                            }
                        }

                        Debugger.Log("[u2] OT_UdpConnectErrorRST");
                        listener.OnUdpConnectError(taskLoopName);
                    }
                }
                else if (_ByteArrayEquals(m_UdpTaskTypeCache, BYTE_OT_UdpCloseSelfRST))
                {
                    //本地关闭udp
                    if (listener != null)
                    {
                        Debugger.Log("[u2] OT_UdpCloseSelfRST");
                        listener.OnUdpClosedBySelf(taskLoopName);
                    }
                }
                else if (_ByteArrayEquals(m_UdpTaskTypeCache, BYTE_OT_UdpClosePauseRST))
                {
                    //进入Pause状态时关闭udp
                    if (listener != null)
                    {
                        Debugger.Log("[u2] OT_UdpClosePauseRST");
                        listener.OnUdpClosedByPause(taskLoopName);
                    }
                }
                else if (_ByteArrayEquals(m_UdpTaskTypeCache, BYTE_OT_UdpCloseTimeoutRST))
                {
                    //监控线程发现超时主动关闭udp
                    if (listener != null)
                    {
                        Debugger.Log("[u2] OT_UdpCloseTimeoutRST");
                        listener.OnUdpClosedByTimeout(taskLoopName);
                    }
                }
                else if (_ByteArrayEquals(m_UdpTaskTypeCache, BYTE_OT_UdpCloseElseRST))
                {
                    //其它原因关闭udp
                    if (listener != null)
                    {
                        // The reason text for this close type is decoded as UTF-8 from m_Buffer
                        // and serves as both the retry reason and the close reason.
                        int tempDataLen = NetDllWrapper.u2_frontSocketRecvTask_content(taskLoopName, m_UdpTaskGuidCache, m_Buffer, BUFFER_MAX);
                        string errorMsg = Encoding.UTF8.GetString(m_Buffer, 0, tempDataLen);

                        if (_nUdpReconnectCount < UDP_RECONNECT_MAX)
                        {
                            if (listener.PreUdpTryReconnect(taskLoopName, errorMsg, ++_nUdpReconnectCount))
                            {
                                Debugger.Log("[u2] udp reconnect, times = " + _nUdpReconnectCount + ", reason = " + errorMsg);
                                RunTaskLoop(taskLoopName);
                                NetDllWrapper.u2_popRecvTask(taskLoopName);
                                continue;
                            }
                        }

                        Debugger.Log("[u2] OT_UdpCloseElseRST, reason = " + errorMsg);
                        listener.OnUdpClosedByElse(taskLoopName, errorMsg);
                    }
                }
                else
                {
                    //收到了数据
                    if (listener != null)
                    {
                        // Reads the content into the shared buffer, and _SplitUdpRecieveData may
                        // return null to drop the reply.
                        int tempDataLen = NetDllWrapper.u2_frontSocketRecvTask_content(taskLoopName, m_UdpTaskGuidCache, m_Buffer, BUFFER_MAX);
                        long recvTime = NetDllWrapper.u2_frontSocketRecvTask_recvTime(taskLoopName, m_UdpTaskGuidCache);

                        {
                            ISocketRecvData data = listener._SplitUdpRecieveData(taskLoopName, m_Buffer, tempDataLen);
                            if (data != null)
                            {
                                // An exact-length copy, so the data object does not depend on
                                // m_Buffer.
                                byte[] originData = new byte[tempDataLen];
                                Array.Copy(m_Buffer, originData, tempDataLen);
                                data.SetOriginData(taskLoopName, originData, recvTime);
                                data.Decode();
                                listener.OnUdpRecieveData(taskLoopName, data);
                            }
                        }
                    }
                }

                // Pops every reply not already popped by a retry branch.
                NetDllWrapper.u2_popRecvTask(taskLoopName);
            }
        }
        #endregion

        /// <summary>
        /// Compares only the first min(a.Length, b.Length) bytes. Against a 4096-byte cache this
        /// tests whether the cache starts with the constant: a cache holding OT_WsOpenRST followed
        /// by zeros matches BYTE_OT_WsOpenRST after 12 bytes. An empty array matches anything.
        /// </summary>
        protected bool _ByteArrayEquals(byte[] a, byte[] b)
        {
            int mix = a.Length < b.Length ? a.Length : b.Length;

            for (int i = 0; i < mix; ++i)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
