/*
 * Feeds XML messages to PacketHandler.dataReceived and checks three things: what the handler
 * queues to send, how the ServerSessionInfo state moves, and how the Server's cameras and state
 * change. Each test gets a new instance. Its constructor registers a Server and its session with
 * the ServerController singleton, so the handler works against them. Receive wraps a body into a
 * full message and passes it in. Sent takes the next queued outgoing message, if any. Other tests
 * drive HostSession framing over a real loopback socket, the handler's private IDalign and
 * getAttribute through reflection, and ServerSessionInfo's reconnect and alive timing on their
 * own.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DisplayStatus;
using DisplayStatus.ServerState;
using VideoOS.CentralSession;
using Xunit;

namespace Tests.DisplayStatus
{
    /// <summary>The rules the status window's protocol rests on: framing, the handler's branches, ids, attributes, session timing.</summary>
    [Collection("DisplayStatus")]
    public class ProtocolTests
    {
        /// <summary>
        /// Builds a complete message: the XML declaration, a root element named by
        /// OEMStrings.CentralAPINameSpace with protocolVersion 2.0, the body, and the closing root
        /// tag. Every message these tests feed in is built here, so all of them carry the same
        /// header and root.
        /// </summary>
        private static string Document(string body)
        {
            return "<?xml version=\"1.0\"?><" + OEMStrings.CentralAPINameSpace + " protocolVersion=\"2.0\">" + body + "</" + OEMStrings.CentralAPINameSpace + ">";
        }

        private readonly Server server;
        private readonly ServerSessionInfo session;
        private readonly HostSession host;
        /// <summary>
        /// Outgoing messages the handler queues while it handles a Receive; Sent takes them one at
        /// a time.
        /// </summary>
        private readonly XQueue sent = new XQueue();

        public ProtocolTests()
        {
            ServerController controller = ServerController.Instance;
            // The controller is shared by the whole test collection, so the server and its session
            // are registered under its SyncRoot.
            lock (controller.SyncRoot)
            {
                // The user and password contain < and &, so the sign-in test can check that both
                // are XML-escaped in the command sent.
                server = controller.Add("127.0.0.1", "1", "us<er", "p&ss");
                session = new ServerSessionInfo(server.GuidHost);
                // Starts in connecting; the sign-in test expects the handler to move it to open.
                session.setState(ServerSessionInfo.SessionState.connecting);
                // The session goes into the controller's private ServerSessionInfos table, keyed
                // by the server's host guid, which is the same guid Receive passes.
                Helpers.Field<Hashtable>(controller, "ServerSessionInfos").Add(server.GuidHost, session);
            }
            // Each of the server's three events gets a handler that only returns true, so a test
            // can raise them without a window listening.
            server.NewServerStatusEvent += s => true;
            server.NewStatusEvent += c => true;
            server.RecheckCameraListEvent += s => true;
            // XMLstart is Document("") cut at its first "</": the declaration and opening root
            // tag. XMLend is the closing root tag. Together they frame a body exactly as Document
            // does.
            host = new HostSession(server.GuidHost) { XMLstart = Document("").Split(new[] { "</" }, StringSplitOptions.None)[0], XMLend = "</" + OEMStrings.CentralAPINameSpace + ">" };
        }

        private bool Receive(string body)
        {
            // The bool is the handler's verdict on the data; the bad-data test expects false for
            // text that is not a complete XML document.
            return PacketHandler.Instance.dataReceived(Document(body), sent, "127.0.0.1", server.GuidHost, host);
        }

        private string Sent()
        {
            // Returns null when nothing was queued, so a test can assert that a message brought no
            // reply.
            return sent.count() == 0 ? null : sent.deq().data;
        }

        [Fact]
        public void Concat_SplitsMessages_AndDropsByteOrderMarksAndNuls()
        {
            string one = Document("<alive/>");
            string two = Document("<reply/>");
            HostSession session = new HostSession(Guid.Empty);
            string[] buf = new string[3];
            // The buffer holds a byte order mark, a message, two NULs and CRLF, a second message,
            // and the start of a third. It is set directly, so concat is tested without a socket.
            typeof(HostSession).GetField("receiveBuffer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(session, "\uFEFF" + one + "\0\0\r\n" + two + "<?xml");
            // concat returns the length of the first complete message and puts it in buf[0]. The
            // byte order mark does not appear in it.
            Assert.Equal(one.Length, session.concat(buf));
            Assert.Equal(one, buf[0]);
            // The NULs and CRLF between the messages are dropped, so the second call yields
            // exactly the second document.
            Assert.Equal(two.Length, session.concat(buf));
            Assert.Equal(two, buf[0]);
            // With only "<?xml" left there is no complete message, so concat returns 0 and keeps
            // the tail in the buffer for the next read.
            Assert.Equal(0, session.concat(buf));
            Assert.Equal("<?xml", Helpers.Field<string>(session, "receiveBuffer"));
        }

        [Fact]
        public void HostSession_JoinsACharacterSplitAcrossReads_AndSendsLongMessages()
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            XQueue received = new XQueue();
            HostSession session = new HostSession(Guid.NewGuid());
            try
            {
                Assert.True(session.connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port.ToString(), received));
                Assert.False(session.isInactive());
                using (Socket peer = listener.AcceptSocket())
                {
                    // The server speaks UTF-16 after a byte order mark; an odd split cuts a character in two.
                    string alive = Document("<alive>\u00e6</alive>");
                    // FF FE is the UTF-16 little-endian byte order mark; the text follows two
                    // bytes per character.
                    byte[] bytes = new byte[] { 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes(alive)).ToArray();
                    // The first 41 bytes are the 2-byte mark plus 39 bytes of text, which is 19
                    // whole characters and half of the 20th.
                    peer.Send(bytes, 0, 41, SocketFlags.None);
                    // The pause gives the first part time to arrive on its own, so the session
                    // must carry the half character over to the next read.
                    System.Threading.Thread.Sleep(200);
                    peer.Send(bytes, 41, bytes.Length - 41, SocketFlags.None);
                    Assert.True(Helpers.PumpUntil(() => received.count() != 0, 5000));
                    Assert.Equal(alive, received.deq().data);

                    string longMessage = Document(new string('x', 6000));
                    session.getQueue().enq(null, Guid.Empty, "", Msg.Id.IN_DATA, longMessage, null);
                    // The server side expects two bytes before the UTF-16 text and two after it.
                    // That is 12004 bytes of text for the 6000-character body plus its frame.
                    byte[] sent = new byte[2 + 2 * longMessage.Length + 2];
                    peer.ReceiveTimeout = 5000;
                    // A single Receive may return fewer bytes than asked for, so it loops until
                    // the whole expected length is in.
                    for (int count = 0; count < sent.Length; )
                        count += peer.Receive(sent, count, sent.Length - count, SocketFlags.None);
                    Assert.Equal(longMessage, Encoding.Unicode.GetString(sent, 2, 2 * longMessage.Length));
                }
                // Disposing the peer socket closes the connection, after which the session must
                // report itself inactive.
                Assert.True(Helpers.PumpUntil(() => session.isInactive(), 5000));
            }
            finally { session.close(); listener.Stop(); }
        }

        [Fact]
        public void SignIn_FollowsTheTokenlessReply_AndOpensTheSession()
        {
            // A reply without a token brings the sign-in command, which takes its classification
            // and id from the reply's object.
            Assert.True(Receive("<reply><object><id>SRV</id><classification>Server</classification></object></reply>"));
            string signIn = Sent();
            Assert.Contains("<command token=\"197001\">", signIn);
            Assert.Contains("<classification>Server</classification><id>SRV</id>", signIn);
            Assert.Contains("<user>us&lt;er</user><pass>p&amp;ss</pass>", signIn);

            // The reply to the sign-in token names the user. The handler then asks that user for a
            // status condenser, marks the session open and the server responding.
            Assert.True(Receive("<reply token=\"197001\"><object><id>USER1</id><status>Enabled</status></object></reply>"));
            Assert.Contains("<commandName>Request Status Condenser</commandName><destinations><object><classification>User</classification><id>USER1</id>", Sent());
            Assert.Equal(ServerSessionInfo.SessionState.open, session.getState());
            Assert.Equal("Server Responding", server.ServerState);

            // The reply to the next token names the status list. The command that follows
            // addresses it by classification StatusList and its id.
            Assert.True(Receive("<reply token=\"197002\"><object><id>SL</id><status>Enabled</status></object></reply>"));
            Assert.Contains("<classification>StatusList</classification><id>SL</id>", Sent());
        }

        [Fact]
        public void SignIn_Error_DisconnectsForARetry()
        {
            // An Error status in the reply to the sign-in token queues nothing. The session drops
            // to reconnectdelay, which is polled for, and the server reads as not responding.
            Assert.True(Receive("<reply token=\"197001\"><object><id>X</id><status>Error</status><error>bad password</error></object></reply>"));
            Assert.Null(Sent());
            Assert.True(Helpers.PumpUntil(() => session.getState() == ServerSessionInfo.SessionState.reconnectdelay, 5000));
            Assert.Equal("Server Not Responding", server.ServerState);
        }

        [Fact]
        public void StatusList_DefinesItems_AndBubblesChangeThem()
        {
            string guid = Guid.NewGuid().ToString().ToUpper();
            // OLD is defined before the list arrives and is absent from it. The key check below
            // shows it was dropped.
            server.CheckDefineItem("OLD", "Old", "CameraElement", Guid.Empty);
            Assert.True(Receive("<reply token=\"197003\"><object><statuslist><object><id>sl</id><aliveinterval>5</aliveinterval>"
                + "<object><classification>CameraElement</classification><id>" + guid + "</id><name>A</name><status>Failed</status><guid>" + guid + "</guid></object>"
                + "<object><classification>CameraElement</classification><id>7</id><name>B</name><status>Disabled</status></object>"
                + "</object></statuslist></object></reply>"));
            // Keys are sorted ordinally so the comparison does not depend on hashtable order.
            string[] keys = (string[])new ArrayList(server.cameras.Keys).ToArray(typeof(string));
            Array.Sort(keys, StringComparer.Ordinal);
            // The item with a guid is keyed by that guid. The one without is keyed as list id,
            // item id and name joined by underscores.
            Assert.Equal(new[] { guid, "SL_7_B" }, keys);
            // In this list, Failed maps to "Not Responding" and Disabled to "Stopped".
            Assert.Equal("Not Responding", ((Camera)server.cameras[guid]).state);
            Assert.Equal("Stopped", ((Camera)server.cameras["SL_7_B"]).state);
            // The list's aliveinterval element sets the session's alive interval; AMWrapVersion
            // reads 2 afterwards.
            Assert.Equal(5L, Helpers.Field<long>(session, "aliveInterval"));
            Assert.Equal(2, session.AMWrapVersion);

            // An XMLStatusBubble carries one item's new status. Enabled turns the camera to
            // "Started".
            Assert.True(Receive("<bubble><base>XMLStatusBubble</base><source><object><id>SL</id><object><classification>CameraElement</classification>"
                + "<id>7</id><name>B</name><status>Enabled</status></object></object></source></bubble>"));
            Assert.Equal("Started", ((Camera)server.cameras["SL_7_B"]).state);

            // An XMLBubble with a status on the list object itself sets the whole server's state.
            Assert.True(Receive("<bubble><base>XMLBubble</base><source><object><id>SL</id><status>Disabled</status></object></source></bubble>"));
            Assert.Equal("Disabled", server.ServerState);
        }

        [Fact]
        public void Statistics_FromAReplyOrAPushedCommand_ReachTheCamera()
        {
            server.CheckDefineItem("CAM", "Cam", "CameraElement", Guid.Empty);
            // The statistic object's id is "cam" while the camera is keyed "CAM", yet the fps
            // value still lands on it.
            Assert.True(Receive("<reply token=\"198001\"><statisticlist><object><id>cam</id><classification>CameraElement</classification><fps>12</fps></object></statisticlist></reply>"));
            Assert.Equal("12", ((Camera)server.cameras["CAM"]).StatInfo["fps"]);
            // The same statistics sent as a command rather than a reply update the camera too.
            Assert.True(Receive("<command token=\"198001\"><statisticlist><object><id>cam</id><classification>CameraElement</classification><fps>3</fps></object></statisticlist></command>"));
            Assert.Equal("3", ((Camera)server.cameras["CAM"]).StatInfo["fps"]);
        }

        [Fact]
        public void UnknownOrBadData_KeepsOrClosesTheSession()
        {
            // An Error reply keeps the session, with or without an error text.
            Assert.True(Receive("<reply token=\"5\"><base>Error</base><error>no such command</error></reply>"));
            Assert.True(Receive("<reply token=\"5\"><base>Error</base></reply>"));
            // Unparseable and empty input return false.
            Assert.False(PacketHandler.Instance.dataReceived("<unclosed", sent, "", server.GuidHost, host));
            Assert.False(PacketHandler.Instance.dataReceived("", sent, "", server.GuidHost, host));
        }

        [Fact]
        public void IdAlign_AndGetAttribute()
        {
            Func<string, string, string, string, object> align = (s, i, n, g) => Helpers.Call(PacketHandler.Instance, "IDalign", s, i, n, g);
            // An item id that already starts with the list id is kept as it is.
            Assert.Equal("SL1", align("SL", "SL1", "A", ""));
            // A non-empty guid becomes the id.
            Assert.Equal("G", align("SL", "G", "A", "G"));
            // Otherwise the id is list id, item id and name joined by underscores.
            Assert.Equal("SL_7_A", align("SL", "7", "A", ""));

            System.Xml.XmlDocument document = new System.Xml.XmlDocument();
            document.LoadXml("<reply token=\"2\"><object token=\"3\"/></reply>");
            // Only the element passed in is read, so the root's token "2" is returned, not the
            // child's "3".
            Assert.Equal("2", Helpers.Call(PacketHandler.Instance, "getAttribute", document.DocumentElement, "token"));
            Assert.Null(Helpers.Call(PacketHandler.Instance, "getAttribute", document.DocumentElement, "format"));
        }

        [Fact]
        public void SessionInfo_DelaysReconnect_AndTimesOutWithoutAlive()
        {
            ServerSessionInfo info = new ServerSessionInfo(Guid.NewGuid());
            // Setting closed reports true but the state lands in reconnectdelay, and the session
            // is not ready to connect until connectNow.
            Assert.True(info.setState(ServerSessionInfo.SessionState.closed));
            Assert.Equal(ServerSessionInfo.SessionState.reconnectdelay, info.getState());
            Assert.False(info.readyToConnect());
            info.connectNow();
            Assert.True(info.readyToConnect());

            info.setState(ServerSessionInfo.SessionState.open);
            Assert.False(info.aliveTimeOut());
            // With an interval of 0, the 5 ms pause is enough for an open session to count as
            // timed out.
            info.setAliveInterval(0);
            System.Threading.Thread.Sleep(5);
            Assert.True(info.aliveTimeOut());
        }
    }
}
