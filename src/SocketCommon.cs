using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// Shared send and receive logic; messages on the wire are UTF-8 text ended by the EOL character.
/// </summary>
public class SocketCommon
{
    protected Socket ServerSocket;

    /// <summary>
    /// Static and shared by every instance; a non-null list marks the process as a server.
    /// </summary>
    protected static List<Socket> ClientSockets;

    protected char EOL = '|';

    // access hook to get info from the server when data arrives
    public event Action<Socket, string> ReceivedMessage;

    static bool IsServer
    {
        get { return ClientSockets != null; }
    }

    protected bool Active
    {
        get { return ServerSocket != null && ServerSocket.Connected; }
    }

    protected static void CloseSocket(ref Socket socket)
    {
        // Shutdown only on a connected socket, because calling it on an unconnected one throws.
        if (socket.Connected)
            socket.Shutdown(SocketShutdown.Both);

        socket.Disconnect(reuseSocket: false);

        // Clears the caller's reference, so Active turns false when ServerSocket is passed in.
        socket = null;

        if (IsServer)
        {
            // Walks backwards so removing entries does not skip the next one.
            for (int index = ClientSockets.Count - 1; index >= 0; index--)
            {
                var client = ClientSockets[index];
                if (client == null || !client.Connected)
                    ClientSockets.Remove(client);
            }
        }
    }

    /// <summary>
    /// Pass the previous transmission to keep its partial message bytes across receives; pass none
    /// to start fresh.
    /// </summary>
    protected void ListenForData(Socket remoteSocket, TransmissionProgress transmission = null)
    {
        if (transmission == null)
        {
            // New transmission initialize
            transmission = new TransmissionProgress();
            transmission.RemoteSocket = remoteSocket;
        }

        remoteSocket.BeginReceive(
            transmission.ReceiveBuffer,
            0,
            TransmissionProgress.BufferSize,
            SocketFlags.None,
            ReceiveCallback,
            transmission
        );
    }

    protected void ReceiveCallback(IAsyncResult asyncResult)
    {
        var transmission = (TransmissionProgress)asyncResult.AsyncState;
        var remoteSocket = transmission.RemoteSocket;

        // EndReceive returns zero when the peer has closed the connection; a reset connection
        // throws, and is closed in the same way.
        int receivedSize;
        try
        {
            receivedSize = remoteSocket.EndReceive(asyncResult);
        }
        catch (SocketException)
        {
            receivedSize = 0;
        }

        bool transmissionFinished = false;

        if (receivedSize == 0)
        {
            Console.WriteLine("Connection was closed: " + remoteSocket.RemoteEndPoint?.ToString());
            // Only the local copy of the socket is cleared here, so ServerSocket keeps its value;
            // being disconnected, it no longer counts as Active, and StartClient can connect again.
            CloseSocket(ref remoteSocket);
        }
        else
        {
            // loop to group together packets
            int index = 0;
            while (index != receivedSize)
            {
                string dataReceived = string.Empty;
                int EOLIndex = 0;

                // Joins bytes kept from earlier receives with this receive so a message split
                // across packets is read whole.
                byte[] receivedBytes = new byte[transmission.IncompletePacketBytes.Count + receivedSize];
                
                Buffer.BlockCopy(
                    transmission.IncompletePacketBytes.ToArray(),
                    0,
                    receivedBytes,
                    0,
                    transmission.IncompletePacketBytes.Count
                );

                Buffer.BlockCopy(
                    transmission.ReceiveBuffer,
                    0,
                    receivedBytes,
                    transmission.IncompletePacketBytes.Count,
                    receivedSize
                );

                // TrimEnd strips trailing whitespace, so the re-encoded bytes can be shorter than
                // what was received.
                dataReceived = Encoding.UTF8.GetString(receivedBytes, index, receivedBytes.Length - index).TrimEnd();

                // Byte offset just past the first EOL, taken relative to the kept bytes; with 3 kept
                // bytes and EOL at byte 7 this gives 5. Counted in bytes, as UTF-8 text may hold
                // characters of several bytes.
                EOLIndex = Encoding.UTF8.GetByteCount(dataReceived.Substring(0, dataReceived.IndexOf(EOL) + 1)) - transmission.IncompletePacketBytes.Count;
                transmissionFinished = dataReceived.Contains(EOL);

                byte[] dataReceivedBytes = Encoding.UTF8.GetBytes(dataReceived);

                if (transmissionFinished)
                {
                    // extend complete packet byte array to include current packet bytes
                    int incompleteCount = transmission.IncompletePacketBytes.Count;
                    for(int i = incompleteCount; i < incompleteCount + EOLIndex; i++)
                        transmission.IncompletePacketBytes.Add(dataReceivedBytes[i]);

                    // call packet received hook
                    if (ReceivedMessage != null) //Prevent null reference exceptions by checking that the hook isn't null.
                    {
                        // The text is cut at the first EOL, so the event receives the message
                        // without its terminator.
                        string response = TransmissionToString(transmission, EOL);
                        ReceivedMessage(transmission.RemoteSocket, response); //Invoke event and pass arguments.
                    }
                    
                    // Resets the partial buffer so the next message starts empty.
                    transmission.IncompletePacketBytes.Clear();
                    transmission.CompletePacketSize = 0;
                    
                    index += EOLIndex;
                }
                else
                {
                    // if message is not complete on this recv, add it to the incomplete
                    // message bytes and wait for the rest of the transmission. The bytes are kept
                    // as received, not trimmed and re-encoded, so trailing whitespace and a
                    // character cut by the split survive.
                    int incompleteCount = transmission.IncompletePacketBytes.Count;
                    for (int i = incompleteCount + index; i < receivedBytes.Length; i++)
                        transmission.IncompletePacketBytes.Add(receivedBytes[i]);

                    // No terminator yet: keep the bytes and wait for the next receive.
                    break;
                }
            }

            // Get the rest of the data if not complete.
            if (transmissionFinished)
                ListenForData(remoteSocket);
            else
                ListenForData(remoteSocket, transmission);
        }
    }

    static string TransmissionToString(TransmissionProgress transmission, char EOL)
    {
        byte[] transmissionBytes = transmission.IncompletePacketBytes.ToArray();
        string outputString = Encoding.UTF8.GetString(transmissionBytes, 0, transmissionBytes.Length);
        return outputString.Substring(0, outputString.IndexOf(EOL));
    }

    protected void SendBytesToSocket(Socket target, byte[] bytesToSend)
    {
        if (!target.Connected)
        {
            Console.WriteLine("Target socket not connected!");
            CloseSocket(ref target);
            return;
        }

        var transmission = new TransmissionProgress();
        transmission.RemoteSocket = target;

        target.BeginSend(
            bytesToSend,
            0,
            bytesToSend.Length,
            SocketFlags.None,
            SendCallback,
            transmission);
    }

    public void SendString(Socket socket, string strData)
    {
        // Appends EOL so the receiver can find where the message ends.
        SendBytesToSocket(socket, Encoding.UTF8.GetBytes(strData + EOL));
    }

    private static void SendCallback(IAsyncResult asyncResult)
    {
        var state = (TransmissionProgress)asyncResult.AsyncState;
        try
        {
            // Ends the send, so that an error in it is shown rather than lost.
            state.RemoteSocket.EndSend(asyncResult);
        }
        catch (SocketException exception)
        {
            Console.WriteLine("Send failed: " + exception.Message);
        }
    }
}
