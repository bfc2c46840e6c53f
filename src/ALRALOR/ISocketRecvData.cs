namespace ALRALOR
{
    /// <summary>
    /// One received socket message: the bridge stores a copy of the bytes, Decode may run on a
    /// worker thread, Execute runs on the main thread.
    /// </summary>
    public interface ISocketRecvData
    {
        void SetOriginData(string taskLoop, byte[] data, long recvTime);
        void Decode();
        string GetTaskLoopName();
        void Execute();
    }
}
