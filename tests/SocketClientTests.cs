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
    public void MessageInTwoPiecesArrivesOnceAndWhole()
    {
        Write("Lab");
        Thread.Sleep(100); // a pause, so the two pieces come in separate receives
        Write("VIEWData: {}|");
        Write("next|");

        Assert.Equal(new[] { "LabVIEWData: {}", "next" }, WaitForMessages(2));
    }

    [Fact]
    public void TwoMessagesWrittenAtOnceArriveAsTwoInOrder()
    {
        // The first holds a character of two bytes, so the split must count bytes, not characters.
        Write("Pièce|second|");

        Assert.Equal(new[] { "Pièce", "second" }, WaitForMessages(2));
    }

    [Fact]
    public void MessageLongerThanTheBufferArrivesWhole()
    {
        string message = new string('x', 3 * TransmissionProgress.BufferSize + 7);
        Write(message + "|");

        Assert.Equal(new[] { message }, WaitForMessages(1));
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
