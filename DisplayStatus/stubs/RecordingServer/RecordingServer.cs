// Stand-in for the recording server, which these machines lack: a console program speaking the
// XML protocol over TCP as HostSession and PacketHandler read and write it (UTF-8, one document per
// message, root element from OEMStrings). Usage: RecordingServer.exe <settings file>. The settings
// (key=value lines) give port, user, password, aliveinterval (seconds) and cameras, a file of
// "id;name;status;width;height;fps" lines with status Enabled, Disabled or Failed. Every answer is
// computed from the settings, the camera file and what the client sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace RecordingServer
{
    /// <summary>
    /// Holds one line of the camera file, plus counters that the file does not hold: Failures,
    /// Frames and OfflineSince survive each reread because the same object is updated in place.
    /// </summary>
    class Camera
    {
        internal string Id, Name, Status;
        internal int Width, Height, Fps, Failures;
        /// <summary>
        /// Frames is a double, so half-second rounds add up exactly: 25 fps over 0.5 s adds 12.5.
        /// </summary>
        internal double Frames;
        /// <summary>
        /// Every path into Failed sets this, including a camera first read as Failed. It is not
        /// cleared when the camera recovers, and it is reported only while the status is Failed.
        /// </summary>
        internal DateTime? OfflineSince;

        // The camera's guid, also its protocol id, follows from its id in the file.
        internal string Guid
        {
            // Hashing the id's UTF-8 bytes with MD5 gives the 16 bytes a Guid needs, so the same
            // file id maps to the same protocol id on every run.
            get { return new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Id))).ToString().ToUpper(); }
        }

        internal string ProtocolStatus(bool bubble)
        {
            // The status list reports Failed; a bubble reports it as the display names it.
            return bubble && Status == "Failed" ? "Not Responding" : Status;
        }
    }

    /// <summary>
    /// Cameras and Sessions are shared by the accept loop, the watcher thread and every session
    /// thread, so each use of them takes a lock on the collection itself.
    /// </summary>
    static class Program
    {
        internal static Dictionary<string, string> Settings;
        internal static readonly Dictionary<string, Camera> Cameras = new Dictionary<string, Camera>();
        internal static readonly List<Session> Sessions = new List<Session>();
        internal const string StatusListId = "STATUSLIST";
        /// <summary>
        /// A new id is made on each run, so a client sees a different server id after a restart.
        /// </summary>
        internal static readonly string ServerId = System.Guid.NewGuid().ToString().ToUpper();

        static void Main(string[] args)
        {
            string settingsFile = Path.GetFullPath(args[0]);
            // Each key is the text before the first '=' and its value is the rest: "password=a=b"
            // gives key "password" with value "a=b". A repeated key makes ToDictionary throw.
            Settings = File.ReadAllLines(settingsFile).Where(l => l.Contains("=")).ToDictionary(l => l.Split('=')[0].Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
            // The camera file name is resolved against the settings file's folder, not the working
            // directory.
            string cameraFile = Path.Combine(Path.GetDirectoryName(settingsFile), Settings["cameras"]);
            // With zero seconds no frames are counted. Every camera is new at this point, so
            // nothing is reported as changed.
            ReadCameras(cameraFile, 0);

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(Settings["port"]));
            listener.Start();
            Console.WriteLine("Recording server stand-in listening on 127.0.0.1:" + Settings["port"]);
            new Thread(() => WatchCameras(cameraFile)) { IsBackground = true }.Start();
            while (true)
            {
                // The session is listed before it starts, so the removal at the end of its Run
                // always finds it.
                Session session = new Session(listener.AcceptTcpClient());
                lock (Sessions)
                    Sessions.Add(session);
                session.Start();
            }
        }

        /// <summary>Reads the camera file; counts frames for the time gone by and failures for new Failed states.</summary>
        static List<Camera> ReadCameras(string cameraFile, double seconds)
        {
            // Only cameras already known whose status differs are reported; a camera new in the
            // file is added silently. A camera dropped from the file stays in Cameras.
            List<Camera> changed = new List<Camera>();
            lock (Cameras)
            {
                // Frames are credited before the reread, so the elapsed time counts under the old
                // status and fps: an Enabled camera at 10 fps gains 5 frames for 0.5 s.
                foreach (Camera camera in Cameras.Values.Where(c => c.Status == "Enabled"))
                    camera.Frames += camera.Fps * seconds;
                foreach (string line in File.ReadAllLines(cameraFile).Where(l => l.Trim() != "" && !l.StartsWith("#")))
                {
                    string[] f = line.Split(';').Select(s => s.Trim()).ToArray();
                    Camera camera;
                    if (!Cameras.TryGetValue(f[0], out camera))
                        Cameras[f[0]] = camera = new Camera { Id = f[0] };
                    else if (camera.Status != f[2])
                        changed.Add(camera);
                    // A failure is counted only on the transition into Failed. A camera read as
                    // Failed round after round counts once.
                    if (f[2] == "Failed" && camera.Status != "Failed")
                    {
                        camera.Failures++;
                        camera.OfflineSince = DateTime.UtcNow;
                    }
                    camera.Name = f[1];
                    camera.Status = f[2];
                    camera.Width = int.Parse(f[3]);
                    camera.Height = int.Parse(f[4]);
                    camera.Fps = int.Parse(f[5]);
                }
            }
            return changed;
        }

        static void WatchCameras(string cameraFile)
        {
            while (true)
            {
                Thread.Sleep(500);
                try
                {
                    // The watcher credits a fixed 0.5 s per round. A bubble goes only to sessions
                    // that have asked for the status list, and it is sent while Sessions is
                    // locked, so no session can be removed mid-loop.
                    foreach (Camera camera in ReadCameras(cameraFile, 0.5))
                        lock (Sessions)
                            foreach (Session session in Sessions.Where(s => s.Subscribed))
                                session.Send(Bubble(camera));
                }
                catch (IOException)
                {
                    // The file is being written; read it again on the next round.
                }
            }
        }

        internal static string CameraObject(Camera camera, bool bubble)
        {
            // The camera's guid fills both id and guid. Only the name is escaped, since it is the
            // only free text.
            return "<object><classification>CameraElement</classification><id>" + camera.Guid + "</id><name>" + SecurityElement.Escape(camera.Name)
                + "</name><status>" + camera.ProtocolStatus(bubble) + "</status><guid>" + camera.Guid + "</guid></object>";
        }

        static string Bubble(Camera camera)
        {
            // The bubble's source is the status list object with the camera nested inside it, and
            // the camera's status is in bubble form.
            return "<bubble><spawnTime format=\"UTC\">" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "</spawnTime><base>XMLStatusBubble</base><source><object><id>"
                + StatusListId + "</id>" + CameraObject(camera, true) + "</object></source></bubble>";
        }

        internal static string StatusList()
        {
            StringBuilder list = new StringBuilder("<object><statuslist><object><classification>StatusList</classification><id>" + StatusListId
                + "</id><name>Status</name><aliveinterval>" + Settings["aliveinterval"] + "</aliveinterval>");
            lock (Cameras)
                foreach (Camera camera in Cameras.Values)
                    list.Append(CameraObject(camera, false));
            return list.Append("</object></statuslist></object>").ToString();
        }

        internal static string StatisticList()
        {
            StringBuilder list = new StringBuilder("<statisticlist>");
            lock (Cameras)
                foreach (Camera camera in Cameras.Values)
                {
                    // For example, 1000 frames at 640×480 give 1000 × 307200 / 8 / 1024 = 37500
                    // KB.
                    list.Append("<object><id>" + camera.Guid + "</id><classification>CameraElement</classification><width>" + camera.Width + "</width><height>" + camera.Height
                        + "</height><running>" + (camera.Status == "Enabled" ? "Yes" : "No") + "</running><fps>" + camera.Fps + "</fps><totalframes>" + (long)camera.Frames
                        // A frame is taken to be one byte for every eight pixels.
                        + "</totalframes><receivedkbytes>" + (long)(camera.Frames * camera.Width * camera.Height / 8 / 1024) + "</receivedkbytes><notrespondnumber>" + camera.Failures + "</notrespondnumber>");
                    if (camera.Status == "Failed")
                        list.Append("<offlinesince>" + camera.OfflineSince.Value.ToString("yyyy-MM-dd HH:mm:ss") + "</offlinesince>");
                    list.Append("</object>");
                }
            return list.Append("</statisticlist>").ToString();
        }
    }

    /// <summary>
    /// One Session exists per TCP client. Its own thread reads and answers, a second thread sends
    /// alive messages, and the watcher thread sends bubbles, so Send is called from three threads.
    /// </summary>
    class Session
    {
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly string root = DisplayStatus.OEMStrings.CentralAPINameSpace;
        private string userId;
        /// <summary>
        /// Set by Request Status and never cleared; the watcher thread reads it.
        /// </summary>
        internal bool Subscribed;
        /// <summary>
        /// Stops the alive thread once the session has ended.
        /// </summary>
        private bool closed;

        internal Session(TcpClient client)
        {
            this.client = client;
            stream = client.GetStream();
        }

        internal void Start()
        {
            new Thread(Run) { IsBackground = true }.Start();
        }

        internal void Send(string body)
        {
            // Each message is one complete XML document: a declaration, then the root element with
            // protocolVersion 2.0 wrapping the body.
            byte[] data = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><" + root + " protocolVersion=\"2.0\">" + body + "</" + root + ">");
            try
            {
                // The lock keeps messages from different threads from interleaving on the stream.
                lock (this)
                    stream.Write(data, 0, data.Length);
            }
            catch (Exception)
            {
                // The client has gone; Run ends the session.
            }
        }

        private void Run()
        {
            try
            {
                // The server object is sent first, before any command is read.
                Send("<reply><object><classification>Server</classification><id>" + Program.ServerId + "</id></object></reply>");
                int aliveInterval = int.Parse(Program.Settings["aliveinterval"]);
                // The thread sleeps half the interval, so aliveinterval 10 gives an alive message
                // every 5 s. It notices closed only after its next sleep.
                new Thread(() => { while (!closed) { Thread.Sleep(aliveInterval * 500); Send("<alive/>"); } }) { IsBackground = true }.Start();

                // A message may be split across reads, or several may arrive in one read, so text
                // builds up here until a closing root tag is found.
                string received = "";
                string end = "</" + root + ">";
                byte[] buffer = new byte[10000];
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    received += Encoding.UTF8.GetString(buffer, 0, count);
                    int at;
                    // Each complete document up to its closing root tag is parsed and cut off;
                    // whatever follows waits for more data.
                    while ((at = received.IndexOf(end)) >= 0)
                    {
                        XmlDocument document = new XmlDocument();
                        document.LoadXml(received.Substring(0, at + end.Length));
                        received = received.Substring(at + end.Length);
                        // Only command elements directly under the root are answered, in document
                        // order.
                        foreach (XmlNode command in document.DocumentElement.SelectNodes("command"))
                            Answer(command);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the session, including a malformed document or a command
                // missing its token attribute.
                Console.WriteLine("Session ended: " + e.Message);
            }
            // Removing the session first stops the watcher sending to it; setting closed then ends
            // the alive thread, and the client is closed last.
            lock (Program.Sessions)
                Program.Sessions.Remove(this);
            closed = true;
            client.Close();
        }

        private void Answer(XmlNode command)
        {
            string token = command.Attributes["token"].Value;
            string name = command.SelectSingleNode("action/commandName").InnerText;
            // When no destination id is given, the command's own text stands in for it.
            string destination = (command.SelectSingleNode("action/destinations/object/id") ?? command).InnerText;
            // Sign In is accepted at any time. Every other command needs a signed-in user, and the
            // condenser and status requests also need the matching destination id.
            if (token == "197001" && name == "Sign In")
            {
                bool known = command.SelectSingleNode("parameter/login/user").InnerText == Program.Settings["user"]
                    && command.SelectSingleNode("parameter/login/pass").InnerText == Program.Settings["password"];
                // User "op" becomes "USER-OP". A failed sign-in sets userId to null, which signs
                // out a session that was signed in.
                userId = known ? "USER-" + Program.Settings["user"].ToUpper() : null;
                // A refused sign-in echoes the destination instead of a user id.
                Send("<reply token=\"197001\"><object><id>" + (userId ?? destination) + "</id><status>" + (known ? "Enabled" : "Error")
                    + "</status>" + (known ? "" : "<error>Unknown user name or wrong password</error>") + "</object></reply>");
            }
            else if (userId == null)
                Send("<reply token=\"" + token + "\"><base>Error</base><error>Not signed in</error></reply>");
            else if (token == "197002" && name == "Request Status Condenser" && destination == userId)
                Send("<reply token=\"197002\"><object><id>" + Program.StatusListId + "</id><status>Enabled</status></object></reply>");
            else if (token == "197003" && name == "Request Status" && destination == Program.StatusListId)
            {
                // The flag is set before the reply is sent, so a bubble can reach the client ahead
                // of the full list.
                Subscribed = true;
                Send("<reply token=\"197003\">" + Program.StatusList() + "</reply>");
            }
            else if (name == "Request Statistics List")
                Send("<reply token=\"" + token + "\">" + Program.StatisticList() + "</reply>");
            else
                Send("<reply token=\"" + token + "\"><base>Error</base><error>Unknown command " + SecurityElement.Escape(name) + "</error></reply>");
        }
    }
}
