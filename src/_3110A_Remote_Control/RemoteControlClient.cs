using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Diagnostics;

namespace _3110A_Remote_Control
{
    public class RemoteControlClient
    {
        /// <summary>
        /// Not used; the port actually used comes from the constructor.
        /// </summary>
        private const int listenPort = 47777;

        private SocketClient Connection = new SocketClient();

        /// <summary>
        /// Set by ProcessResponse when a FileList reply has been read into LastRequestedDir.
        /// </summary>
        private AutoResetEvent FileListReceived = new AutoResetEvent(false);

        private bool _enabled = false;
        private bool _disposed = false;

        /// <summary>
        /// Maps status bit values to names; the keys are single byte values.
        /// </summary>
        private Dictionary<Byte, string> States = new Dictionary<Byte, string>();

        private string rootNode = "/storage/emulated/0/Android/data/com.tornelor.swg_3110/files/Documents/";

        int debugLevel = 0;

        private const string FILELIST = "FileList";

        /// <summary>
        /// Request adds this and SendString adds EOL as well, so every command goes out ending in
        /// two terminators.
        /// </summary>
        private const char LAN_EOL = '|';

        /// <summary>
        /// Constructor for the Remote Control Client derived class.
        /// </summary>
        /// <param name="ipAddress"></param> IP address for the remote server (LANPort).
        /// <param name="port"></param> Listening port for the remote server. Defaults to 8182.
        public RemoteControlClient(String ipAddress, Int32 port = 8182)
        {
            States.Add(1, "Interlock");
            States.Add(2, "Fault");
            States.Add(4, "Overload");
            States.Add(8, "Overvoltage");
            States.Add(16, "Overtemp");
            States.Add(32, "Run");
            States.Add(128, "Ready");

            // Hooked up before StartClient so no reply is lost between connecting and subscribing.
            Connection.ReceivedMessage += ProcessResponse;
            Connection.StartClient(ipAddress, port);
            Request("Settings"); //Request initial state
        }

        //Properties
        /// <summary>
        /// Returns the root directory on the remote server.
        /// </summary>
        public String RootNode
        {
            get { return rootNode; }
            // Setter does nothing, so rootNode stays at its initial path.
            private set { } //Read-only property, cannot write.
        }

        /// <summary>
        /// Stores the current state of the remote control device.
        /// </summary>
        public State CurrentState
        {
            get;
            private set;
        }

        /// <summary>
        /// Stores the last requested directory listing from the remote control device.
        /// </summary>
        public Directory LastRequestedDir
        {
            get;
            private set;
        }


        //Private methods
        private void Request(String request)
        {
            Connection.SendString(request + LAN_EOL);
        }

        /// <summary>
        /// Returns a list object containing a directory on the remote control device.
        /// </summary>
        public List<Directory> RequestDirList(string pathName)
        {
            List<Directory> dirList = new List<Directory>();
            List<Directory> subDirList = new List<Directory>();

            FileListReceived.Reset(); //Forget a reply that came in after an earlier request gave up.
            Request(String.Concat(FILELIST, " ", pathName));

            int reply_timeout = 5000;
            // Waits for the FileList reply, so neither the previous listing nor an empty one is used.
            if (!FileListReceived.WaitOne(reply_timeout))
                throw new TimeoutException("No FileList reply for " + pathName);

            // Directory is a struct, so this is a copy and changing parent here leaves
            // LastRequestedDir as it is.
            Directory dir = LastRequestedDir;

            dir.folderType = true; //Set this directory to a folder, albeit not a leaf node.
            dir.parent = String.Concat(dir.parent, "/");
            dirList.Add(dir);

            // Reads dir.folders before recursing, because each recursive call overwrites
            // LastRequestedDir.
            for (int f = 0; f < (dir.folders?.Count ?? 0); f++)
            {
                Directory subDir = new Directory();
                subDirList.Clear(); //Just to make sure we don't get garbish.

                subDir.name = dir.folders[f].ToString();
                subDir.parent = pathName;
                // Child paths are built by appending to pathName, so pathName should end with '/'.
                subDir.path = pathName + subDir.name + '/';
                subDir.folderType = true; //It's a folder


                // Recursion makes one request and one wait per folder, so deep trees take
                // correspondingly long.
                subDirList = RequestDirList(subDir.path);

                foreach (Directory myDir in subDirList)
                {
                    dirList.Add(myDir);
                }
            }

            for (int g = 0; g < (dir.files?.Count ?? 0); g++)
            {
                Directory filedir = new Directory();
                subDirList.Clear(); //Just to make sure we don't get garbish.

                filedir.name = dir.files[g].ToString();
                filedir.parent = pathName;
                filedir.path = pathName + filedir.name;
                filedir.folderType = false;


                dirList.Add(filedir);
            }

            return dirList;

        }


        /// <summary>
        /// Requests current settings.
        /// </summary>
        public void RequestCurrentState()
        {
            Request("Settings");
        }

        public void LoadNetworkFile(string filename)
        {
            // RootNode ends with '/', so filename should be given without a leading slash.
            Request(String.Concat("LoadFile", " ", RootNode, filename));
        }

        public void Play()
        {
            Request("Start");
        }

        public void Pause()
        {
            Request("Pause");
        }

        public void Stop()
        {
            Request("Stop");
        }

        public void LoadFile(string fileLoadRequest)
        {
            Request("FileLoad " + fileLoadRequest);
        }


        private List<string> ListDirectoryContents()
        {
            string WriteString = "Last Requested Directory: " + LastRequestedDir.path;
            List<string> dirList = new List<string>();
            if (LastRequestedDir.folders != null)
            {
                if (LastRequestedDir.folders.Count > 0)
                {
                    for (int f = 0; f < LastRequestedDir.folders.Count; f++)
                    {
                        WriteString = "Folder " + f.ToString() + " " + LastRequestedDir.folders[f].ToString();
                        dirList.Add(WriteString);
                    }
                }
            }

            if (LastRequestedDir.files != null)
            {
                if (LastRequestedDir.files.Count > 0)
                {
                    for (int f = 0; f < LastRequestedDir.files.Count; f++)
                    {
                        WriteString = "      File " + f.ToString() + " " + LastRequestedDir.files[f].ToString();
                        dirList.Add(WriteString);
                    }
                }
            }
            return dirList;
        }

        private T Deserialize<T>(string JSON) //Generic deserialzation function
        {
            return JsonSerializer.Deserialize<T>(JSON);
        }


        //Function to process responses. 
        private void ProcessResponse(Socket socket, String response)
        {
            int colonIndex = response.IndexOf(':');
            // Needs a colon, then at least one character after it, which is skipped as the
            // separator before the payload.
            if (colonIndex < 0 || colonIndex + 2 > response.Length)
            {
                Debug.WriteLine("Malformed 3110 RemoteControl response.");
                return;
            }
            String prefix = response.Substring(0, colonIndex); //Response prefix is what kind of data is contained in response
            // Drops any leftover terminators so the JSON parses.
            String payload = response.Substring(colonIndex + 2).TrimEnd(LAN_EOL); //Saving payload (JSON format)

            switch (prefix)
            {
                case FILELIST: //FileList
                    LastRequestedDir = Deserialize<Directory>(payload);
                    FileListReceived.Set();
                    break;

                case "LabVIEWData": //Settings dump
                    // Replaces the whole state with each settings reply.
                    CurrentState = Deserialize<State>(payload);
                    break;

                default: //Generic response
                    // Any other prefix trips only in debug builds; in release the message is
                    // ignored.
                    Debug.Assert(false, "Unexpected 3110 RemoteControl response.");
                    break;
            }
        }

        /// <summary>
        /// Disconnects from the 3110 device. Call this before freeing the class object.
        /// </summary>
        public void Disconnect()
        {
            Connection.StopClient();
        }

        /// <summary>
        /// Unknown JSON fields are skipped so extra device fields do not break parsing.
        /// </summary>
        [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Skip)]
        public struct State
        {
            /// <summary>
            /// JsonInclude lets the deserializer fill the private setters.
            /// </summary>
            [JsonInclude] public bool Stopped { get; private set; }
            [JsonInclude] public string SystemStatus { get; private set; }
            [JsonInclude] public string Sequence { get; private set; }
            [JsonInclude] public string PlayingSegment { get; private set; }
            [JsonInclude] public float SystemOffset { get; private set; }
            [JsonInclude] public float SystemGain { get; private set; }
            [JsonInclude] public Int32 AmpStatus { get; private set; }
            [JsonInclude] public string SerialNumber { get; private set; }
        }

        [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Skip)]
        public struct Directory
        {
            [JsonInclude] public string name { get; set; }
            [JsonInclude] public string path { get; set; }
            [JsonInclude] public bool folderType { get; set; }      //true for folder, false for regular file
            [JsonInclude] public bool mounted { get; private set; }
            /// <summary>
            /// Null when the reply has no folders field; RequestDirList then lists no folders.
            /// </summary>
            [JsonInclude] public List<string> folders { get; private set; }
            [JsonInclude] public List<string> files { get; private set; }
            [JsonInclude] public string parent { get; set; }
            [JsonInclude] public int parentId { get; set; }
        }
    }
}
