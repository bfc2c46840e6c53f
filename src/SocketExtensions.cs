using System;
using System.Net.Sockets;

public static class SocketExtensions
{
    /// <summary>
    /// True while the socket is connected: a socket that polls readable with nothing to read has
    /// been closed by the other end.
    /// </summary>
    public static bool CheckConnection(this Socket socket)
    {
        try
        {
            if (!socket.Connected)
                return false;
            return !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
        }
        catch (SocketException)
        {
            return false;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }
}
