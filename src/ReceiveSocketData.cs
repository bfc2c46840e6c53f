using System;
using ALRALOR;

/// <summary>
/// A received game-server message. It carries the raw bytes unchanged; Execute, on the main
/// thread, hands them to OnReceivedData.
/// </summary>
public class ReceiveSocketData : ISocketRecvData
{
    public static event Action<string, byte[], long> OnReceivedData;

    string taskLoopName;
    byte[] data;
    long recvTime;

    public void SetOriginData(string taskLoop, byte[] data, long recvTime)
    {
        taskLoopName = taskLoop;
        this.data = data;
        this.recvTime = recvTime;
    }

    /// <summary>
    /// Nothing to decode: the listeners parse the bytes themselves.
    /// </summary>
    public void Decode()
    {
    }

    public string GetTaskLoopName()
    {
        return taskLoopName;
    }

    public void Execute()
    {
        if (OnReceivedData != null)
            OnReceivedData(taskLoopName, data, recvTime);
    }
}
