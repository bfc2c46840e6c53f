/*
 * Wraps a native networking bridge in a process-wide singleton. The singleton owns two WebSocket
 * task loops, a UDP loop and an HTTP loop, tracks each one's start and connection state, and turns
 * the bridge's callbacks into static C# events. onStart must run first to create the bridge; after
 * that, each onUpdate call pumps the bridge and sends heartbeats. Connect methods record a start
 * time per loop name, and the open and connect-error callbacks read it back to report elapsed
 * seconds. Only WebSocket loops get heartbeats, added when a loop opens and removed when it
 * disconnects. Sending is refused unless the target is in the opened state.
 */
using System;
using ALRALOR;
using UnityEngine;
using Debugger=ALRALOR.Debugger;
using NetSDKBridge=ALRALOR.NetSDKBridge;
using System.Collections.Generic;

public class NetHandler:IWsListener,IUdpListener
{
	
	/// <summary>
	/// Created lazily on first access; the private constructor stops other code from making a
	/// second one.
	/// </summary>
	private static volatile NetHandler _Instance=null;
	private NetSDKBridge _NetSdkBridge=null;
	/// <summary>
	/// In each record, isStart means the native task loop has been created and netState tracks the
	/// connection itself. The two WebSocket loops each have their own record, while every UDP loop
	/// name shares _UdpState.
	/// </summary>
	private NetStateClass _gameSocketState = new NetStateClass();
	private NetStateClass _outSideSocketState=new NetStateClass();
	private NetStateClass _UdpState=new NetStateClass();
	private NetStateClass _httpState = new NetStateClass();
	/// <summary>
	/// Keyed by task loop name; an entry exists only between a WebSocket loop's open and its next
	/// disconnect.
	/// </summary>
	Dictionary<string,HeartbeatTask> _HeartBeatDic=new Dictionary<string, HeartbeatTask>();

	/// <summary>
	/// Holds the real-time moment each connect call started. A loop name must have been connected
	/// before its open or connect-error callback fires, or the indexer throws.
	/// </summary>
	static Dictionary<string, float> connectionTimes = new Dictionary<string, float>();
	public static event Action<string, float> OnConnected;
	public static event Action<string> OnDisconnected;
	public static event Action<string, float> OnConnectionFailed;
	public static event Action<string, string> OnConnectionDropped;
	
	private NetHandler()
	{
	}
	
	public static NetHandler Instance
	{
		get
		{
			if (_Instance == null)
			{
				_Instance = new NetHandler();
			}
			return _Instance; 
		} 
	}

	/// <summary>
	/// Must be called before any method that uses the bridge; a second call asserts instead of
	/// replacing the bridge.
	/// </summary>
	public void onStart()
	{
		if(_NetSdkBridge == null)
		{
			_NetSdkBridge = new GameNetSDKBridge();
			_NetSdkBridge.Start ("com.skidstorm","skidstorm");
			_HeartBeatDic.Clear ();
			
		}
		else 
		{
			Debugger.Assert(false);
		}
	}

	public void DebugLog(string taskLoopName)
	{
		// Logs the bridge's pending receive-task count for the given loop.
		int count = NetDllWrapper.u2_getRecvTaskCount(taskLoopName);
		Debugger.Log(taskLoopName+"  积压数量 ："+count);
	}

	/// <summary>
	/// Creates and runs the HTTP loop once; isStart blocks a second creation until disConnectHttp
	/// resets it.
	/// </summary>
	private void StartHttp() {
		if(!_httpState.isStart) {
			_httpState.isStart = true;
			_NetSdkBridge.CreateTaskLoop(NetSDKBridge.ActiveHttpTaskLoop, "Http_Skidstorm");
			_NetSdkBridge.RunTaskLoop("Http_Skidstorm");
		}
	}

	/// <summary>
	/// Unlike DisconnectWs, this also destroys the loop, so the next StartHttp builds a fresh one.
	/// </summary>
	public void disConnectHttp() {
		if(_httpState.isStart) {
			_httpState.isStart = false;
			_NetSdkBridge.QuitTaskLoop("Http_Skidstorm");
			_NetSdkBridge.DestroyTaskLoop("Http_Skidstorm");
		}
	}

	/// <summary>
	/// Only creates the native loop, and only for the two recognized WebSocket names; other names
	/// are ignored. ConnectWs starts the loop later with RunTaskLoop.
	/// </summary>
	private void StartWs(string taskLoopName)
	{
		if(taskLoopName == "WS_Skidstorm_Game")
		{
			if(!_gameSocketState.isStart)
			{
				_gameSocketState.isStart = true;
				_NetSdkBridge.CreateTaskLoop (NetSDKBridge.BridgeWsTaskLoop,taskLoopName);
			}
		}
        else if (taskLoopName == "WS_Skidstorm_OutSide")
        {
            if(!_outSideSocketState.isStart)
			{
				_outSideSocketState.isStart = true;
				_NetSdkBridge.CreateTaskLoop (NetSDKBridge.BridgeWsTaskLoop,taskLoopName);
			}
		}
	}
	
	/// <summary>
	/// taskLoopName must be one of the two WebSocket names, since any other leaves netStateC null.
	/// A new connection is set up only from the disconnected state; a loop that is already
	/// connecting or open is only logged.
	/// </summary>
	public virtual void ConnectWs(string url, string taskLoopName)
	{
		StartWs(taskLoopName);
		NetStateClass netStateC = null;
		if(taskLoopName == "WS_Skidstorm_Game")
		{
			netStateC = _gameSocketState;
		}
		else if(taskLoopName == "WS_Skidstorm_OutSide") {
			netStateC = _outSideSocketState;
		}
		if(netStateC.netState == NETState.NET_DisConnet)
		{
			// Marked as connecting before the bridge runs, so a second ConnectWs in between is
			// refused.
			changeNetState(taskLoopName,NETState.NET_Conneting);
			_NetSdkBridge.SetWsReconnectCount (0);
			_NetSdkBridge.SetWsThreshold(taskLoopName,3,1,6);
			_NetSdkBridge.SetWsTimeout(taskLoopName,10,10);
			_NetSdkBridge.SetWsUrl(taskLoopName,url);
			_NetSdkBridge.SetWsCallBackListener(taskLoopName,this);
			_NetSdkBridge.RunTaskLoop(taskLoopName);
			connectionTimes[taskLoopName] = Time.realtimeSinceStartup;

			Debugger.Log("connect socket url=" + url);
		}else{
			Debugger.Log("socket is connenting-------please not to connent--------------");
		}

	}
	
	/// <summary>
	/// Quits the loop and clears isStart but leaves netState alone; only the close callbacks change
	/// it. Nothing is done once the bridge is back in the uninitialized state.
	/// </summary>
	public virtual void DisconnectWs(string taskLoopName)
	{
		if(!hasQuited())
		{
			NetStateClass socketState = getSocketState(taskLoopName);
			socketState.isStart = false;
			_NetSdkBridge.QuitTaskLoop(taskLoopName);
		}
		else
		{
			Debugger.Log("socket is disconnen-------please not to disconnent--------------");
		}
	}

	/// <summary>
	/// Returns null for any name other than the two WebSocket loops.
	/// </summary>
	NetStateClass getSocketState(string taskLoopName)
	{
		if(taskLoopName == "WS_Skidstorm_Game")
		{
			return _gameSocketState;
		}
        else if (taskLoopName == "WS_Skidstorm_OutSide")
        {
            return _outSideSocketState;
		}

		return null;
	}
    

	/// <summary>
	/// Pumps the bridge, then sends one heartbeat round per opened WebSocket loop. Heartbeats run
	/// even while the bridge is null.
	/// </summary>
	public void onUpdate()
	{
		if(_NetSdkBridge != null)
		{
			_NetSdkBridge.Update ();
		}

		UpdateHeartBeatTask();
	}

	void UpdateHeartBeatTask()
	{
		foreach (var item in _HeartBeatDic.Values) {
			item.sendTask();
		}
	}

	public void onAppQuit()
	{
		if(_NetSdkBridge != null)
		{
			_NetSdkBridge.OnApplicationQuit ();
		}
	}

	public void onAppPause(bool isPause)
	{
		if(_NetSdkBridge != null)
		{
			_NetSdkBridge.OnApplicationPause (isPause);
		}
	}

	public void onAppFocus(bool hasFocus)
	{
		if(_NetSdkBridge != null)
		{
			_NetSdkBridge.OnApplicationFocus (hasFocus);
		}
	}

	public void clearRecvTasks(string taskLoopName)
	{
		_NetSdkBridge.ClearRecvTasks (taskLoopName);
	}
	
	/// <summary>
	/// True when the bridge reports the uninitialized state, which the disconnect methods treat as
	/// already shut down.
	/// </summary>
	public bool hasQuited()
	{
		return NetSDKBridge.EManagerState.MgrState_Uninited == _NetSdkBridge.GetState();
	}

	//------------http-------------

	public string postHttpTask(string taskLoopName,EHttpType httpReqType,string url,string content,HttpCallback callback)
	{
		// Unlike postImmediateHttpTask, this does not start the HTTP loop.
		return _NetSdkBridge.PostHttpTask (taskLoopName,httpReqType,url,content,callback);
	}

	public string postImmediateHttpTask(string taskLoopName, EHttpType httpReqType, string url, string content, HttpCallback callback)
	{
		// Starts the HTTP loop on first use.
		StartHttp();
		return _NetSdkBridge.PostImmediateHttpTask (taskLoopName,httpReqType,url,content,callback);
	}
	//----------ws--------
	public void postWsTask(string taskLoopName,string content,bool isBinary)
	{
		// Content is sent only while the loop is opened; otherwise it is logged and dropped, with
		// nothing kept for later.
		if(getSocketState(taskLoopName).netState == NETState.NET_Opend)
		{
			_NetSdkBridge.PostWsTask(taskLoopName,content,isBinary);
		}
		else
		{
			Debugger.Log("hack---------------------socket not connented-------please connent--------------");

		}
	}
	public void postWsTask(string taskLoopName,byte[] content,int len,bool isBinary)
	{
		if(getSocketState(taskLoopName).netState == NETState.NET_Opend)
		{
			// Only the first len bytes of content are sent.
			_NetSdkBridge.PostWsTask(taskLoopName,content,len,isBinary);
		}
		else
		{
			Debugger.Log("hack---------------------socket not connented-------please connent--------------");

		}
	}

	public void OnStartHeartBeatTask(string taskLoopName)
	{
		// Creates at most one heartbeat task per loop, so a repeated open keeps the existing one.
		if(!_HeartBeatDic.ContainsKey(taskLoopName))
		{
			_HeartBeatDic [taskLoopName] = new HeartbeatTask ();
			_HeartBeatDic[taskLoopName].init(taskLoopName);
		}
	}
	public void OnRemoveHeartBeatTask(string taskLoopName)
	{
		if(_HeartBeatDic.ContainsKey(taskLoopName))
		{
			_HeartBeatDic.Remove (taskLoopName);
		}
	}

	/// <summary>
	/// The central state change for WebSocket loops: opening adds the heartbeat and disconnecting
	/// removes it. The connecting state leaves heartbeats untouched.
	/// </summary>
	void changeNetState(string taskLoopName,NETState state)
	{
		getSocketState(taskLoopName).netState = state;
		if(state == NETState.NET_Opend)
		{
			OnStartHeartBeatTask(taskLoopName);
		}
		else if(state == NETState.NET_DisConnet)
		{
			OnRemoveHeartBeatTask(taskLoopName);
		}
	}


	public virtual void OnWsOpend(string taskLoopName, int reconnectCount)
	{
		// The state becomes opened before elapsed time is reported, so handlers can send at once.
		changeNetState(taskLoopName,NETState.NET_Opend);

		if (OnConnected != null)
			OnConnected(taskLoopName, Time.realtimeSinceStartup - connectionTimes[taskLoopName]);

		Debugger.Log ("OnWsOpend---"+taskLoopName);

	}
	/// <summary>
	/// The close paths differ only in the event they raise. A self close raises OnDisconnected, a
	/// timeout or other close raises OnConnectionDropped, and a pause close raises nothing.
	/// </summary>
	public virtual void OnWsClosedBySelf(string taskLoopName)
	{
		changeNetState(taskLoopName,NETState.NET_DisConnet);
		Debugger.Log ("OnWsClosedBySelf-------"+taskLoopName);

		if (OnDisconnected != null)
			OnDisconnected(taskLoopName);
	}
	public virtual void OnWsClosedByPause(string taskLoopName)
	{
		changeNetState(taskLoopName,NETState.NET_DisConnet);
		Debugger.Log ("OnWsClosedByPause------"+taskLoopName);

	}
	public virtual void OnWsClosedByTimeout(string taskLoopName)
	{
		changeNetState(taskLoopName,NETState.NET_DisConnet);
		Debugger.Log ("OnWsClosedByTimeout--"+taskLoopName);
		if (OnConnectionDropped != null)
			OnConnectionDropped(taskLoopName, "timeout");
	}
	/// <summary>
	/// Subscribers get the fixed string "else", not the reason argument.
	/// </summary>
	public virtual void OnWsClosedByElse(string taskLoopName, string reason)
	{
		changeNetState(taskLoopName,NETState.NET_DisConnet);
		Debugger.Log ("OnWsClosedByElse----"+taskLoopName);
		if (OnConnectionDropped != null)
			OnConnectionDropped(taskLoopName, "else");
	}
	public virtual void OnWsOverstockRise(string taskLoopName)
	{

	}
	public virtual void OnWsOverstockDrop(string taskLoopName)
	{

	}
	public virtual void OnWsOverstockMax(string taskLoopName)
	{

	}
	/// <summary>
	/// Reports the time from ConnectWs to the failure through OnConnectionFailed.
	/// </summary>
	public virtual void OnWsConnectError(string taskLoopName)
	{
		changeNetState(taskLoopName,NETState.NET_DisConnet);
		Debugger.Log ("hack---------------------OnWsConnectError---------------------"+taskLoopName);
		if (OnConnectionFailed != null)
			OnConnectionFailed(taskLoopName, Time.realtimeSinceStartup - connectionTimes[taskLoopName]);
	}
	/// <summary>
	/// A cancelled connect resets the state but raises no event.
	/// </summary>
	public virtual void OnWsConnectCancel(string taskLoopName)
	{
		changeNetState(taskLoopName,NETState.NET_DisConnet);
		Debugger.Log ("hack---------------------OnWsConnectCancel---------------------"+taskLoopName);	
	}

	/// <summary>
	/// Answers true for every reconnect attempt, whatever the reason or count; the UDP counterpart
	/// answers false.
	/// </summary>
	public virtual bool PreWsTryReconnect(string taskLoopName, string reason, int reconnectCount){
		return true;
	}
	/// <summary>
	/// Each decoded message runs its own handler through Execute; null results are skipped.
	/// </summary>
	public virtual void OnWsRecieveData(string taskLoopName, ISocketRecvData data)
	{
		if(data != null){
			data.Execute();
		}
	}

	/// <summary>
	/// Builds an empty ReceiveSocketData without reading content or contentLen.
	/// </summary>
	public virtual ISocketRecvData _SplitWsRecieveData(string taskLoopName, byte[] content, int contentLen){
		return new ReceiveSocketData();
	}
	//------udp----------
	public void postUdpTask(string taskLoopName,byte[] content,int len)
	{
		// Checks the shared UDP state, not a state tied to taskLoopName, before posting.
		if(_UdpState.netState == NETState.NET_Opend)
		{
			_NetSdkBridge.PostUdpTask(taskLoopName,content,len);
		}
		else
		{
			Debugger.Log("hack---------udp not connented-------please connent--------------");

		}
	}
	/// <summary>
	/// Creates the native UDP loop under one fixed name, once, until disconnectUdp clears isStart.
	/// connectUdp and disconnectUdp address the loop by the taskLoopName they are given.
	/// </summary>
	public void StartUdp()
	{
		if(!_UdpState.isStart)
		{
			_UdpState.isStart = true;
			_NetSdkBridge.CreateTaskLoop (NetSDKBridge.UdpTaskLoop,"Skidstorm_Udp");
		}
	}
	/// <summary>
	/// Mirrors ConnectWs without heartbeats: it sets _UdpState directly and acts only from the
	/// disconnected state.
	/// </summary>
	public virtual void connectUdp(string url,int port,string taskLoopName)
	{
		StartUdp ();
		if(_UdpState.netState == NETState.NET_DisConnet)
		{
			_UdpState.netState = NETState.NET_Conneting;
			_NetSdkBridge.SetUdpReconnectCount(0);
			_NetSdkBridge.SetUdpTimeout(taskLoopName,100);
			_NetSdkBridge.SetUdpUrl(taskLoopName,url,port);
			_NetSdkBridge.SetUdpCallBackListener(taskLoopName,this);
			_NetSdkBridge.RunTaskLoop(taskLoopName);
			connectionTimes[taskLoopName] = Time.realtimeSinceStartup;
		}
	}
	public virtual void disconnectUdp(string taskLoopName)
	{
		if(!hasQuited())
		{
			_UdpState.isStart = false;
			_NetSdkBridge.QuitTaskLoop(taskLoopName);
		}
	}
	
	/// <summary>
	/// UDP callbacks set _UdpState directly instead of going through changeNetState, so no
	/// heartbeat is added or removed. Their events match the WebSocket ones.
	/// </summary>
	public virtual void OnUdpOpend(string taskLoopName, int reconnectCount)
	{
		_UdpState.netState = NETState.NET_Opend;
		if (OnConnected != null)
			OnConnected(taskLoopName, Time.realtimeSinceStartup - connectionTimes[taskLoopName]);

		Debugger.Log ("OnUdpOpend---"+taskLoopName);
		
	}
	public virtual void OnUdpClosedBySelf(string taskLoopName){
		
		_UdpState.netState = NETState.NET_DisConnet;
		Debugger.Log ("OnUdpClosedBySelf---"+taskLoopName);

		if (OnDisconnected != null)
			OnDisconnected(taskLoopName);
	}
	public virtual void OnUdpClosedByPause(string taskLoopName){

		_UdpState.netState = NETState.NET_DisConnet;
		Debugger.Log ("OnUdpClosedByPause---"+taskLoopName);

	}
	public virtual void OnUdpClosedByTimeout(string taskLoopName){

		_UdpState.netState = NETState.NET_DisConnet;
		Debugger.Log ("OnUdpClosedByTimeout---"+taskLoopName);
		if (OnConnectionDropped != null)
			OnConnectionDropped(taskLoopName, "timeout");

	}
	public virtual void OnUdpClosedByElse(string taskLoopName,string reason){

		_UdpState.netState = NETState.NET_DisConnet;
		Debugger.Log ("OnUdpClosedByElse---"+taskLoopName);
		if (OnConnectionDropped != null)
			OnConnectionDropped(taskLoopName, "else");
	}
	
	public virtual void OnUdpConnectError(string taskLoopName)
	{
		_UdpState.netState = NETState.NET_DisConnet;
		Debugger.Log ("OnUdpConnectError---"+taskLoopName);	
		if (OnConnectionFailed != null)
			OnConnectionFailed(taskLoopName, Time.realtimeSinceStartup - connectionTimes[taskLoopName]);
	}
	
	public virtual bool PreUdpTryReconnect(string taskLoopName , string reason, int reconnectCount)
	{
		return false;
	}
	public virtual void OnUdpRecieveData(string taskLoopName,ISocketRecvData data)
	{
		if(data != null){
			data.Execute();
		}
	}

	public virtual ISocketRecvData _SplitUdpRecieveData(string taskLoopName, byte[] content, int contentLen){
		return new ReceiveSocketData();
	}
	
}
