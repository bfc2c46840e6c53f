namespace ALRALOR
{
    /// <summary>
    /// Receives the UDP events of a task loop from the bridge.
    /// </summary>
    public interface IUdpListener
    {
        void OnUdpOpend(string taskLoopName, int reconnectCount);
        void OnUdpConnectError(string taskLoopName);
        void OnUdpClosedBySelf(string taskLoopName);
        void OnUdpClosedByPause(string taskLoopName);
        void OnUdpClosedByTimeout(string taskLoopName);
        void OnUdpClosedByElse(string taskLoopName, string reason);
        bool PreUdpTryReconnect(string taskLoopName, string reason, int reconnectCount);
        void OnUdpRecieveData(string taskLoopName, ISocketRecvData data);
        ISocketRecvData _SplitUdpRecieveData(string taskLoopName, byte[] content, int contentLen);
    }
}
