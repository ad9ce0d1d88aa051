/*
 * Tests RemoteControlClient in two ways. RemoteControlClientTests serves a DeviceStandIn over a
 * fresh temporary folder for each test and drives the client against it.
 * RemoteControlClientWireTests accepts the client's TCP connection itself and reads or writes raw
 * '|'-terminated messages. Checks on CurrentState go through Poll.Until, because the state is
 * updated when replies arrive and not when a request call returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using _3110A_Remote_Control;
using Xunit;

/// <summary>
/// One test a job of RemoteControlClient, against the device stand-in hosted in this process.
/// </summary>
public class RemoteControlClientTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder, which Dispose
    /// deletes with everything in it.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("3110A").FullName;
    private readonly RemoteControlClient client;

    public RemoteControlClientTests()
    {
        var device = new DeviceStandIn(0, folder);
        // A background thread does not keep the test process alive, even if Serve never returns.
        new Thread(device.Serve) { IsBackground = true }.Start();
        client = new RemoteControlClient("127.0.0.1", device.Port);
    }

    public void Dispose()
    {
        // The client disconnects before the folder it was listing is deleted.
        client.Disconnect();
        Directory.Delete(folder, recursive: true);
    }

    private void WaitForState(Func<RemoteControlClient.State, bool> condition)
    {
        // A fresh state is requested first, because the condition can only become true once a
        // reply updates CurrentState.
        client.RequestCurrentState();
        Poll.Until(() => condition(client.CurrentState));
    }

    [Fact]
    public void ConnectingFillsCurrentState()
    {
        Poll.Until(() => client.CurrentState.SystemStatus != null);

        Assert.Equal("Ready", client.CurrentState.SystemStatus);
        Assert.True(client.CurrentState.Stopped);
    }

    [Fact]
    public void PlayPauseAndStopChangeTheDeviceState()
    {
        client.Play();
        WaitForState(state => state.SystemStatus == "Run" && !state.Stopped);
        client.Pause();
        WaitForState(state => state.SystemStatus == "Pause");
        client.Stop();
        WaitForState(state => state.SystemStatus == "Ready" && state.Stopped);
    }

    [Fact]
    public void RequestDirListReturnsTheWholeTree()
    {
        // This builds a three-level tree: top.seq at the root, songs/song.seq, and
        // songs/live/live.seq.
        Directory.CreateDirectory(Path.Combine(folder, "songs", "live"));
        File.WriteAllText(Path.Combine(folder, "top.seq"), "");
        File.WriteAllText(Path.Combine(folder, "songs", "song.seq"), "");
        File.WriteAllText(Path.Combine(folder, "songs", "live", "live.seq"), "");

        var entries = client.RequestDirList("/")
            .Select(entry => $"{entry.path} name={entry.name} parent={entry.parent} folder={entry.folderType}");

        // The comparison depends on order. Folder paths end in '/', the root has an empty name and
        // is its own parent, and the entries come in ordinal path order, so "/songs/live/live.seq"
        // comes before "/songs/song.seq".
        Assert.Equal(new[]
        {
            "/ name= parent=/ folder=True",
            "/songs/ name=songs parent=/ folder=True",
            "/songs/live/ name=live parent=/songs/ folder=True",
            "/songs/live/live.seq name=live.seq parent=/songs/live/ folder=False",
            "/songs/song.seq name=song.seq parent=/songs/ folder=False",
            "/top.seq name=top.seq parent=/ folder=False",
        }, entries);
    }

    [Fact]
    public void LoadNetworkFileAndLoadFileSetTheSequence()
    {
        client.LoadNetworkFile("x.seq");
        // A file loaded with LoadNetworkFile shows up prefixed by RootNode, while LoadFile's shows
        // up as the bare name.
        WaitForState(state => state.Sequence == client.RootNode + "x.seq");
        client.LoadFile("y.seq");
        WaitForState(state => state.Sequence == "y.seq");
    }
}

/// <summary>
/// Jobs of RemoteControlClient that need the device's end in the test's hands.
/// </summary>
public class RemoteControlClientWireTests
{
    /// <summary>
    /// Port 0 lets the system choose a free port, which the constructor reads back from
    /// LocalEndpoint.
    /// </summary>
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly RemoteControlClient client;
    private readonly NetworkStream device;

    public RemoteControlClientWireTests()
    {
        listener.Start();
        client = new RemoteControlClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        // The listener was started before the client was built, so the client's connection waits
        // in the backlog until this call accepts it.
        device = listener.AcceptTcpClient().GetStream();
        // A blocked Read throws after five seconds, so the test fails rather than hanging.
        device.ReadTimeout = 5000;
    }

    [Fact]
    public void DisconnectClosesTheConnectionAndMayBeCalledTwice()
    {
        client.Disconnect();

        // The device reads the "Settings||" request, then the close.
        var buffer = new byte[64];
        // Read returns 0 only once the client has closed its end, and the second Disconnect must
        // then not throw.
        while (device.Read(buffer, 0, buffer.Length) > 0) { }
        client.Disconnect();
    }

    [Fact]
    public void ReplyWithoutColonIsIgnored()
    {
        // Two messages arrive in one write. The first has no colon and must be skipped without
        // stopping the second from setting SystemStatus.
        byte[] replies = Encoding.UTF8.GetBytes("no colon here|LabVIEWData: {\"SystemStatus\":\"Run\"}|");
        device.Write(replies, 0, replies.Length);

        Poll.Until(() => client.CurrentState.SystemStatus == "Run");
    }

    [Fact]
    public void RequestDirListWaitsForASlowReplyWithoutFolders()
    {
        // RequestDirList blocks until its reply arrives, so it runs on a task while this thread
        // answers for the device.
        var listing = Task.Run(() => client.RequestDirList("/"));

        // The device reads the request, then answers later than 200 ms, with no folders field.
        var request = new StringBuilder();
        var buffer = new byte[64];
        // The request can come in several pieces, so reads are gathered until the whole command
        // text is seen.
        while (!request.ToString().Contains("FileList /"))
            request.Append(Encoding.UTF8.GetString(buffer, 0, device.Read(buffer, 0, buffer.Length)));
        Thread.Sleep(300);
        byte[] reply = Encoding.UTF8.GetBytes("FileList: {\"files\":[\"a.seq\"]}|");
        device.Write(reply, 0, reply.Length);

        // Result waits for the task, and the single file entry gets its path by joining "/" and
        // "a.seq".
        Assert.Equal("/a.seq", Assert.Single(listing.Result, entry => !entry.folderType).path);
    }
}
