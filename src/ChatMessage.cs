/*
 * Frames chat messages for the socket stream and splits received bytes back into messages.
 * Serialize writes a frame of the HEADER bytes, two Int32 lengths in BitConverter byte order, then
 * the UTF-8 room name and the UTF-8 message text. The byte constructor reads one such frame at an
 * offset and tries to turn the text into a JsonObject. ParseMessages scans a chunk for HEADER,
 * builds a message for each frame, and hands back the unparsed tail through the overflow reference
 * so the caller can prepend it to the next chunk.
 */
using System;
using SimpleJson;
using UnityEngine;
using System.Collections.Generic;
using System.Text;

public class ChatMessage
{
    /// <summary>
    /// Size of the whole frame read by the byte constructor: 6 header bytes + 8 length bytes + room
    /// bytes + message bytes, so room "a" with message "{}" gives 17. ParseMessages uses it to jump
    /// past the frame; it stays 0 for messages built from a room and an object.
    /// </summary>
    public int byteCount {get; private set; }
    public static readonly byte[] HEADER = new byte[] { 1, 2, 3, 4, 5, 6 };

    public object Message;
    public string Room;

    public ChatMessage(string room, object message)
    {
        Message = message;
        Room = room;
    }

    public ChatMessage(byte[] bytes, int offset = 0)
    {
        // Throws a plain Exception when the two lengths can't be read yet; ParseMessages treats
        // this as a cut-off frame and keeps the bytes for the next chunk.
        if (bytes.Length <= offset + HEADER.Length + 8)
        {
            throw new Exception(string.Format("(1) bytes length: {0}, offset: {1} <-- too small for {2} bytes. adding to overflow.", bytes.Length, offset, HEADER.Length + 8));
        }

        var messageStart = offset;

        offset += HEADER.Length;

        int roomNameLength = BitConverter.ToInt32(bytes, offset);
        offset += 4;

        int messageLength = BitConverter.ToInt32(bytes, offset);
        offset += 4;

        // Negative lengths raise FormatException instead, which ParseMessages skips past rather
        // than saving as overflow.
        if (roomNameLength < 0 || messageLength < 0)
        {
            throw new FormatException(string.Format("invalid lengths at offset {0}: room {1}, message {2}", messageStart, roomNameLength, messageLength));
        }

        // The long casts keep a huge length from overflowing int in the sum.
        if ((long)bytes.Length < (long)offset + roomNameLength + messageLength)
        {
            throw new Exception(string.Format("(2) bytes length: {0}, offset: {1} <-- too small for {2} bytes. adding to overflow.", bytes.Length, offset, HEADER.Length + roomNameLength + messageLength + 8));
        }


        Room = Encoding.UTF8.GetString(bytes, offset, roomNameLength);
        offset += roomNameLength;

        Message = Encoding.UTF8.GetString(bytes, offset, messageLength);
        offset += messageLength;

        byteCount = offset - messageStart;

        try
        {
            // On failure Message stays the raw string.
            Message = SimpleJson.SimpleJson.DeserializeObject<JsonObject>((string)Message);
        }
        catch (Exception)
        {
            Debug.LogError("Could not parse chat message json");
            Debug.LogError((string)Message);
        }
    }

    /// <summary>
    /// Requires Message to hold a JsonObject; a string left by failed parsing, or any other object,
    /// makes the cast throw.
    /// </summary>
    public JsonObject MessageJson
    {
        get
        {
            return (JsonObject)Message;
        }
    }

    public static ChatMessage Create(string room, string message, string user)
    {
        JsonObject messageObj = new JsonObject();
        messageObj["message"] = message;
        messageObj["timestamp"] = Utils.Timestamp();
        messageObj["sender"] = user;

        return new ChatMessage(room, messageObj);
    }

    public static ChatMessage CreateCommand(string room, string command, object value = null)
    {
        JsonObject messageObj = new JsonObject();
        messageObj["isCommand"] = true;
        messageObj["command"] = command;
        messageObj["value"] = value;

        return new ChatMessage(room, messageObj);
    }

    /// <summary>
    /// Message must not be null; its ToString text is sent, and empty text is replaced by the PNG
    /// command string so the frame always carries a body.
    /// </summary>
    public byte[] Serialize()
    {
        var text = Message.ToString();
        if (string.IsNullOrEmpty(text))
            text = "PNG";

        var nameBytes = Encoding.UTF8.GetBytes(Room);
        var bytes = Encoding.UTF8.GetBytes(text);

        var list = new List<byte>();
        list.AddRange(HEADER);
        list.AddRange(BitConverter.GetBytes(nameBytes.Length));
        list.AddRange(BitConverter.GetBytes(bytes.Length));
        list.AddRange(nameBytes);
        list.AddRange(bytes);

        return list.ToArray();
    }

    public static List<ChatMessage> ParseMessages(byte[] bytes, ref byte[] overflow)
    {
        if (overflow != null && overflow.Length > 0)
        {
            var buff = new byte[overflow.Length + bytes.Length];
            System.Buffer.BlockCopy(overflow, 0, buff, 0, overflow.Length);
            System.Buffer.BlockCopy(bytes, 0, buff, overflow.Length, bytes.Length);
            bytes = buff;
        }


        var messages = new List<ChatMessage>();

        int i;
        // Stops HEADER.Length bytes short of the end so the header comparison never reads past the
        // array.
        for (i = 0; i < bytes.Length - HEADER.Length; ++i)
        {            
            var headerOk = true;

            for (int h = 0; h < HEADER.Length; ++h)
            {
                if (HEADER[h] != bytes[i + h])
                {
                    headerOk = false;
                    break;
                }
            }

            if (headerOk)
            {
                try
                {
                    var msg = new ChatMessage(bytes, i);
                    messages.Add(msg);

                    // Together with the loop's ++i this lands i on the first byte after the frame.
                    i += msg.byteCount - 1;
                }
                catch (FormatException e)
                {
                    Debug.LogError (e.Message);
                    continue;
                }
                catch (Exception e)
                {
					Debug.LogError (e.Message);
                    // Leaves i at the start of the incomplete frame, so it and everything after it
                    // go into overflow.
                    break;
                }
            }
            else
            {
                Debug.LogError("header not ok");
            }
        }

        // When the scan ends without a cut frame, i sits at Length - 6 and the last six bytes are
        // kept in case a header was split; a non-empty chunk shorter than the header is kept
        // whole. Overflow is null only when a frame ended exactly at the array's end or the
        // combined input is empty.
        if (i < bytes.Length)
        {
            var remaining = bytes.Length - i;
            overflow = new byte[remaining];
            System.Buffer.BlockCopy(bytes, i, overflow, 0, remaining);
        }
        else
        {
            overflow = null;
        }

        return messages;
    }
}
