using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// The framing of SocketClient, with a TcpListener in the test playing the other end.
/// </summary>
public class SocketClientTests : IDisposable
{
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly SocketClient client = new SocketClient();
    private readonly List<string> received = new List<string>();
    private readonly NetworkStream peer;

    public SocketClientTests()
    {
        listener.Start();
        client.ReceivedMessage += (socket, message) => { lock (received) received.Add(message); };
        client.StartClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        peer = listener.AcceptTcpClient().GetStream();
    }

    public void Dispose()
    {
        client.StopClient();
        listener.Stop();
    }

    private void Write(string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        peer.Write(bytes, 0, bytes.Length);
        peer.Flush();
    }

    private string[] WaitForMessages(int count)
    {
        Poll.Until(() => { lock (received) return received.Count >= count; });
        lock (received) return received.ToArray();
    }

    [Fact]
    public void MessageInPiecesArrivesOnceAndWhole()
    {
        // A first message, so that the receives are running before the pieces come.
        Write("first|");
        WaitForMessages(1);

        // Cut right after a space and inside the two bytes of 'è', with a pause after each piece
        // so that each comes in its own receive.
        byte[] bytes = Encoding.UTF8.GetBytes("Une pièce|next|");
        foreach (var (start, end) in new[] { (0, 4), (4, 7), (7, bytes.Length) })
        {
            peer.Write(bytes, start, end - start);
            Thread.Sleep(100);
        }

        Assert.Equal(new[] { "first", "Une pièce", "next" }, WaitForMessages(3));
    }

    [Fact]
    public void TwoMessagesWrittenAtOnceArriveAsTwoInOrder()
    {
        // The first holds a character of two bytes, so the split must count bytes, not characters.
        Write("Pièce|second|");

        Assert.Equal(new[] { "Pièce", "second" }, WaitForMessages(2));
    }

    [Fact]
    public void StartClientConnectsAgainAfterThePeerResetsOrCloses()
    {
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        void ConnectsAgain() => Poll.Until(() => { client.StartClient("127.0.0.1", port); return listener.Pending(); });

        // With a linger time of zero, closing sends a reset.
        peer.Socket.LingerState = new LingerOption(true, 0);
        peer.Socket.Close();
        ConnectsAgain();

        listener.AcceptTcpClient().Close();
        ConnectsAgain();
    }

    [Fact]
    public void SendStringWritesTheTextThenEol()
    {
        client.SendString("Settings");

        var bytes = new byte["Settings|".Length];
        peer.ReadTimeout = 5000;
        peer.ReadExactly(bytes, 0, bytes.Length);

        Assert.Equal("Settings|", Encoding.UTF8.GetString(bytes));
    }
}
