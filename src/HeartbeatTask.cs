/*
 * Sends a WebSocket heartbeat code at most once per interval when polled through sendTask; init
 * must run first to set the task loop, start time and encoded bytes.
 */
using System;
using UnityEngine;

public class HeartbeatTask
{
    public bool isStart;
    private short codeId = GameConfig.WS_Heart;           //10000 心跳
    private float sendTime = 2f;                          //2秒一次
    private float _lastTime;
    private String _taskLoopName;
    private Byte[] _codeByte;


    public void init(String taskLoopName)
    {
        _taskLoopName = taskLoopName;
        _lastTime = Time.realtimeSinceStartup;
        // BitConverter on a short yields two bytes in machine byte order.
        _codeByte = BitConverter.GetBytes(codeId);
    }

    public void sendTask()
    {
        // The strict comparison with a 2-second interval means a send happens on the first poll
        // after more than 2 seconds have passed, so polling frequency sets the real spacing.
        if ((Time.realtimeSinceStartup - _lastTime) > sendTime)
        {
            _lastTime = Time.realtimeSinceStartup;
            sendWebSocketMsg();
        }
    }

    private void sendWebSocketMsg()
    {
        NetHandler.Instance.postWsTask(_taskLoopName, _codeByte, _codeByte.Length, true);
    }
}
