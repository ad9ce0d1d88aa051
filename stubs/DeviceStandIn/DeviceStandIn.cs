// Stand-in for the 3110A device's LAN remote-control server, not the device itself: it keeps a
// plain state and serves a folder of this machine as the device's file tree, so that
// RemoteControlClient can run here. Start: dotnet run --project stubs/DeviceStandIn -- PORT FOLDER
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

int port = args.Length > 0 ? int.Parse(args[0]) : 8182;
new DeviceStandIn(port, args.Length > 1 ? args[1] : ".").Serve();

/// <summary>
/// Answers RemoteControlClient's commands on 127.0.0.1 through SocketCommon's framing. It leaves
/// ClientSockets unset, so a test can host it in the same process as the client.
/// </summary>
public class DeviceStandIn : SocketCommon
{
    private readonly string folder;
    private readonly Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
    private readonly DeviceState state = new DeviceState();

    public DeviceStandIn(int port, string folder)
    {
        this.folder = Path.GetFullPath(folder);
        listener.Bind(new IPEndPoint(IPAddress.Loopback, port));
        listener.Listen(10);
        ReceivedMessage += Answer;
        Console.WriteLine("Device stand-in listening on " + listener.LocalEndPoint + ", serving " + this.folder);
    }

    public int Port
    {
        get { return ((IPEndPoint)listener.LocalEndPoint).Port; }
    }

    /// <summary>
    /// Accepts clients until the process ends.
    /// </summary>
    public void Serve()
    {
        while (true)
            ListenForData(listener.Accept());
    }

    private void Answer(Socket client, string message)
    {
        // Every command is followed by an empty message, since Request and SendString each add EOL.
        if (message.Length == 0)
            return;

        Console.WriteLine("Command: " + message);
        int space = message.IndexOf(' ');
        string command = space < 0 ? message : message.Substring(0, space);
        string argument = space < 0 ? "" : message.Substring(space + 1);

        lock (state)
        {
            switch (command)
            {
                case "Settings":
                    SendString(client, "LabVIEWData: " + JsonSerializer.Serialize(state));
                    break;
                case "FileList":
                    SendString(client, "FileList: " + JsonSerializer.Serialize(ListFolder(argument)));
                    break;
                case "Start":
                    state.Stopped = false;
                    state.SystemStatus = "Run";
                    break;
                case "Pause":
                    state.SystemStatus = "Pause";
                    break;
                case "Stop":
                    state.Stopped = true;
                    state.SystemStatus = "Ready";
                    break;
                case "LoadFile":
                case "FileLoad":
                    state.Sequence = argument;
                    break;
            }
        }
    }

    /// <summary>
    /// The listing of path, taken below the served folder, under the names of
    /// RemoteControlClient.Directory; parent has no closing '/', as RequestDirList adds it.
    /// </summary>
    private object ListFolder(string path)
    {
        var directory = new DirectoryInfo(Path.Combine(folder, path.TrimStart('/')));
        string trimmed = path.TrimEnd('/');
        return new
        {
            name = Path.GetFileName(trimmed),
            path,
            parent = trimmed.Substring(0, Math.Max(0, trimmed.LastIndexOf('/'))),
            folders = directory.Exists ? Names(directory.GetDirectories()) : new List<string>(),
            files = directory.Exists ? Names(directory.GetFiles()) : new List<string>(),
            mounted = true
        };
    }

    private static List<string> Names(FileSystemInfo[] entries)
    {
        return entries.Select(entry => entry.Name).OrderBy(name => name, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The device's state under the JSON names of RemoteControlClient.State.
    /// </summary>
    private class DeviceState
    {
        public bool Stopped { get; set; } = true;
        public string SystemStatus { get; set; } = "Ready";
        public string Sequence { get; set; } = "";
        public string PlayingSegment { get; set; } = "";
        public float SystemOffset { get; set; }
        public float SystemGain { get; set; }
        public int AmpStatus { get; set; }
        public string SerialNumber { get; set; } = "STAND-IN";
    }
}
