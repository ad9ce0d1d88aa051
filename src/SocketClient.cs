using System;
using System.Net.Sockets;

/// <summary>
/// Client side of the shared socket code; it owns ServerSocket, and Active is true only while
/// ServerSocket is set and connected.
/// </summary>
public class SocketClient : SocketCommon
{
    public void StartClient(string ipAddress, int port)
    {
        if (Active)
        {
            Console.WriteLine("Socket Already Started!");
            return;
        }

        // IPv4 only, so an IPv6 address string fails at Connect.
        ServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

        // Connect ServerSocket to the remote endpoint.
        ServerSocket.Connect(ipAddress, port);

        Console.WriteLine("Connected to Server Socket: " + ServerSocket.RemoteEndPoint.ToString());

        // Listen for data prematurely
        ListenForData(ServerSocket);
    }

    public void StopClient()
    {
        if (!Active)
        {
            Console.WriteLine("Client Not Started!");
            return;
        }

        Console.WriteLine("Stopping Socket Client...");

        // CloseSocket sets ServerSocket to null, which makes Active false and lets StartClient run
        // again.
        CloseSocket(ref ServerSocket);

        Console.WriteLine("Socket Client Stopped.");
    }

    public void SendString(string message)
    {
        SendString(ServerSocket, message);
    }
}
