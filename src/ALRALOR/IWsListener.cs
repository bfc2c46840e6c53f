namespace ALRALOR
{
    /// <summary>
    /// Receives the WebSocket events of a task loop from the bridge.
    /// </summary>
    public interface IWsListener
    {
        void OnWsOpend(string taskLoopName, int reconnectCount);
        void OnWsConnectError(string taskLoopName);
        void OnWsConnectCancel(string taskLoopName);
        void OnWsClosedBySelf(string taskLoopName);
        void OnWsClosedByPause(string taskLoopName);
        void OnWsClosedByTimeout(string taskLoopName);
        void OnWsClosedByElse(string taskLoopName, string reason);
        void OnWsOverstockRise(string taskLoopName);
        void OnWsOverstockDrop(string taskLoopName);
        void OnWsOverstockMax(string taskLoopName);
        bool PreWsTryReconnect(string taskLoopName, string reason, int reconnectCount);
        void OnWsRecieveData(string taskLoopName, ISocketRecvData data);
        ISocketRecvData _SplitWsRecieveData(string taskLoopName, byte[] content, int contentLen);
    }
}
