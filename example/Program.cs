// Example: dotnet run --project example -- HOST PORT PATH (defaults 127.0.0.1, 8182 and "/").
using System;
using System.Threading;
using _3110A_Remote_Control;

// Connects to a device at the host, port and path given on the command line, prints the state it
// pushes and the listing under the path, then plays, stops and disconnects. Both waits give up
// after 50 tries of 100 ms, which is about five seconds, and then print whatever state has
// arrived, even if it is unchanged.
string host = args.Length > 0 ? args[0] : "127.0.0.1";
int port = args.Length > 1 ? int.Parse(args[1]) : 8182;
string path = args.Length > 2 ? args[2] : "/";

var client = new RemoteControlClient(host, port);

// The state arrives on its own after connecting; wait for it.
for (int tries = 0; client.CurrentState.SystemStatus == null && tries < 50; tries++)
    Thread.Sleep(100);
PrintState("Connected", client.CurrentState);

foreach (var entry in client.RequestDirList(path))
    Console.WriteLine((entry.folderType ? "folder " : "file   ") + entry.path);

client.Play();
// The device is asked for a fresh state here, so the loop below can see "Run" after Play.
client.RequestCurrentState();
for (int tries = 0; client.CurrentState.SystemStatus != "Run" && tries < 50; tries++)
    Thread.Sleep(100);
PrintState("After Play", client.CurrentState);

client.Stop();
client.Disconnect();

static void PrintState(string when, RemoteControlClient.State state)
{
    Console.WriteLine(when + ": SystemStatus=" + state.SystemStatus + " Stopped=" + state.Stopped
        + " Sequence=" + state.Sequence + " SerialNumber=" + state.SerialNumber);
}
