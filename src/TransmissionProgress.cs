/*
 * Carries one socket's receive state between callbacks: the buffer BeginReceive fills, and the
 * bytes of a message still waiting for its EOL.
 */
using System.Collections.Generic;
using System.Net.Sockets;

public class TransmissionProgress
{
    /// <summary>
    /// Length of ReceiveBuffer.
    /// </summary>
    public const int BufferSize = 1024;
    public Socket RemoteSocket;
    public int CompletePacketSize = 0;
    public byte[] ReceiveBuffer = new byte[BufferSize];
    /// <summary>
    /// Cleared after each complete message is passed to ReceivedMessage.
    /// </summary>
    public List<byte> IncompletePacketBytes = new List<byte>();
}
