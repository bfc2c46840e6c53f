/*
 * Wraps one TCP socket that connects, reconnects, reads and pings from repeated Update calls.
 * SetServer stores the target and a connected callback. The first Update connects; later ones read
 * available bytes and send a one-byte ping every 2 seconds while connected, or retry 5 seconds
 * after a drop. Connect results and received data reach the main thread through
 * UnityThreadDispatcher, and every connection shares the three static events, so each event passes
 * the connection as its first argument.
 */
using System.Collections.Generic;
using System;
using System.Net.Sockets;
using UnityEngine;
using System.Net.NetworkInformation;

public class TcpConnection
{
    TcpClient mySocket;
    NetworkStream theStream;

	public string host;
	public int port;

    bool wasConnected = false;
	bool initialConnect = false;

	Action connectedCallback;

    public static event Action<TcpConnection, bool> OnConnected;
    public static event Action<TcpConnection> OnDisconnected;
    public static event Action<TcpConnection, byte[]> OnDataReceived;

    public bool IsConnected
    {
        get
        {
            if (mySocket == null || mySocket.Client == null)
                return false;
            
            return mySocket.Client.CheckConnection();
        }
    }

	public void SetServer(string host, int port, Action connectedCallback)
	{
		this.host = host;
		this.port = port;
		this.connectedCallback = connectedCallback;
	}

	/// <summary>
	/// The TcpClient constructor connects synchronously, so this blocks the calling thread until
	/// the socket connects or fails; a failure is only logged, and the next attempt comes from
	/// Update.
	/// </summary>
	public void Connect(string host, int port) 
	{
		if (string.IsNullOrEmpty(host) || port <= 0)
		{
            Debug.LogError("Server host not set");
			return;
		}

		try
		{
			mySocket = new TcpClient(host, port);
			theStream = mySocket.GetStream();

            Debug.Log("ChatClient connected to " + host + ":" + port + " = " + IsConnected);

            UnityThreadDispatcher.RunOnMainThread(() =>
            {
                // The callback runs before OnConnected, in the same main-thread action.
                if (connectedCallback != null)
                {
                    connectedCallback();
                }
                
                if (OnConnected != null)
                    OnConnected(this, IsConnected);       

            });
		}
		catch (Exception e)
		{
			Debug.LogError ("Socket error: " + e);
		}
	}

	public void Write(byte[] bytes) 
	{
		if (!IsConnected) 
		{
			Debug.LogError ("Write: socket not ready");
			return;
		}

		theStream.Write(bytes, 0, bytes.Length);      
        theStream.Flush();
    }

	public List<byte> data = new List<byte>(1024 * 10);

    byte[] buffer = new byte[1024 * 10];

    public void Read() 
	{
        data.Clear();

		if (!IsConnected) 
		{
			Debug.LogError ("Read: socket not ready");
			return;
		}

       
        while (theStream.DataAvailable && theStream.CanRead)
        { 
            int numberOfBytesRead = theStream.Read(buffer, 0, buffer.Length);

            for (int i = 0; i < numberOfBytesRead; i++)
            {
                data.Add(buffer[i]);
            }
        }
        
        // data is reused by every call, so it is copied to an array before being handed to the
        // main thread.
        var dataBytes = data.ToArray();

        if (dataBytes.Length > 0)
        {
            UnityThreadDispatcher.RunOnMainThread(() =>
            {
                if (OnDataReceived != null)
                    OnDataReceived(this, dataBytes);
            });
        }            
    }

    public void CloseConnection()
    {
        if (mySocket != null)
            mySocket.Close();


        if (theStream != null)
            theStream.Close();
    }

    DateTime dcTime = DateTime.Now;
    DateTime lastPing = DateTime.Now;

    public void Update()
    {
		if (!initialConnect) 
		{
			initialConnect = true;
			Connect (this.host, this.port);
		}
		else if (!IsConnected)
        {
            // wasConnected still holds the previous call's state, so OnDisconnected fires once per
            // drop, on the updating thread rather than the main thread.
            if (wasConnected)
            {
                dcTime = DateTime.Now;
                Debug.LogError("Connection lost");

                if (OnDisconnected != null)
                    OnDisconnected(this);
            }
            else
            {
                // Retries once more than 5 seconds pass after the drop or the last attempt: a drop
                // at 0 s brings retries just after 5 s, 10 s and so on while the connection stays
                // down.
                var time = DateTime.Now.Subtract(dcTime).TotalSeconds;

                if (time > 5)
                {
                    Debug.Log("Trying to reconnect after 5 sec");

                    dcTime = DateTime.Now;
				    Connect (this.host, this.port);
                }
            }
        }
        else if (IsConnected)
        {
            Read();

            var time = DateTime.Now.Subtract(lastPing).TotalSeconds;

            if (time > 2)
            {
                Write(new byte[] { 1 });
                lastPing = DateTime.Now;
            }
        }


        wasConnected = IsConnected;
    }


}
