/*
 * Runs one TCP connection to a host on a thread of its own. connect parses the port, creates
 * inQueue and the socket, and starts run. run connects, then loops: it reads available bytes,
 * picks UTF-16 or UTF-8 from the first read, decodes them into receiveBuffer, and uses concat to
 * cut out each complete XML document. Each document is posted to packetQueue as IN_DATA, tagged
 * with guid and with inQueue as the reply queue. Messages taken from inQueue are encoded and sent
 * to the host, or end the loop on OUT_DISCONNECT. close only sets shutDown, and isInactive reports
 * isClosed, which becomes true when run exits.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DisplayStatus.Util;

namespace VideoOS.CentralSession
{
    internal class HostSession
    {
        /// <summary>
        /// The guid is attached to every message this session posts, so the receiver can tell
        /// sessions apart.
        /// </summary>
        internal HostSession(Guid guid)
        {
            this.guid = guid;
            firstTime = true;
        }

        internal bool isUnicode()
        {
            // This is meaningful only after the first read has chosen the encoding; before that it
            // returns the field's initial true.
            return unicodeChar;
        }

        internal bool connect(string host, string strPort, XQueue packetQueue)
        {
            hostIP = host;
            // Int32.Parse is outside the try block, so a non-numeric port throws to the caller
            // instead of returning false.
            port = Int32.Parse(strPort);
            this.packetQueue = packetQueue;
            inQueue = new XQueue();
            try
            {
                mySocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Cleared before the thread starts, so isInactive reports the session active from
                // here until run finishes.
                isClosed = false;
                threadStart = new ThreadStart(run);
                thread = new Thread(threadStart);
                thread.Name = "ServerRequest:" + host;
                thread.Start();
            }
            catch (Exception e)
            {
                Log.Info("HostSession", "connect:" + host + " Exception :" + e.Message);
                return false;
            }
            return true;
        }

        private void run()
        {
            try
            {
                try
                {
                    Log.Debug("HostSession", "Try to establish connection to:" + hostIP);
                    // The connect blocks on the session thread, not in connect, so a true return
                    // from connect only means that the thread was started.
                    mySocket.Connect(hostIP, port);
                    if (!mySocket.Connected)
                    {
                        mySocket = null;
                        shutDown = true;
                        Log.Debug("HostSession", "connection failed to:" + hostIP);
                    }
                    else
                    {
                        Log.Debug("HostSession", "connection established to:" + hostIP);
                    }
                }
                catch (Exception)
                {
                    // With the socket nulled and shutDown set, the loop is skipped and the code
                    // after it posts IN_DISCONNECTED.
                    mySocket.Close();
                    mySocket = null;
                    shutDown = true;
                }
                while (!shutDown)
                {
                    // Receive is called only when bytes are waiting, so the loop never blocks and
                    // can still service inQueue.
                    if (mySocket.Available > 0)
                    {
                        int byteCount = mySocket.Receive(byteBuf, 0, byteBufSize, SocketFlags.None);
                        int offset = 0;
                        if (firstTime)
                        {
                            // The encoding is decided once, from the first read. A leading 0xFF
                            // (the FF FE byte order mark) or a zero second byte (an ASCII
                            // character in UTF-16LE, such as '<' as 3C 00) selects UTF-16;
                            // anything else selects UTF-8. This also chooses the XMLstart and
                            // XMLend strings.
                            if (byteBuf[offset] == 0xFF || byteBuf[offset + 1] == 0)
                            {
                                unicodeChar = true;
                                XMLstart = XMLstartUnicode;
                                XMLend = XMLendUnicode;
                            }
                            else
                            {
                                unicodeChar = false;
                                XMLstart = XMLstartUTF8;
                                XMLend = XMLendUTF8;
                            }
                            firstTime = false;
                        }

                        if (unicodeChar)
                        {
                            char[] chars = new char[unicodeDecoder.GetCharCount(byteBuf, offset, byteCount)];
                            unicodeDecoder.GetChars(byteBuf, offset, byteCount, chars, 0);
                            receiveBuffer += new String(chars);
                        }
                        else
                        {
                            char[] chars = new char[UTF8decoder.GetCharCount(byteBuf, offset, byteCount)];
                            UTF8decoder.GetChars(byteBuf, offset, byteCount, chars, 0);
                            receiveBuffer += new String(chars);
                        }

                        bool moreStrings = true;
                        // Drains every complete document now in receiveBuffer, since one read may
                        // hold several; an incomplete tail stays for later reads.
                        while (moreStrings)
                        {
                            string[] buf = new string[3];
                            if (concat(buf) > 0)
                            {
                                // Passing inQueue as the sender queue lets replies to this
                                // document come back to this thread.
                                packetQueue.enq(inQueue, guid, hostIP, Msg.Id.IN_DATA, buf[0], null);
                            }
                            else
                            {
                                moreStrings = false;
                            }
                        }
                    }
                    else
                    {
                        // A 1-microsecond poll that reports the socket readable while no bytes are
                        // available means the peer closed the connection.
                        if (mySocket.Poll(1, SelectMode.SelectRead))
                        {
                            if (mySocket.Available == 0)
                            {
                                // Connection closed
                                shutDown = true;
                            }
                        }
                    }

                    // receive a packet
                    if (inQueue.count() != 0)
                    {
                        // Only one message is taken per loop pass, so a backlog drains at about
                        // one message per Sleep.
                        Msg retMsg = inQueue.deq();
                        if (retMsg.messageId.Equals(Msg.Id.IN_DATA))
                        {
                            // handle packet
                            byte[] sendBuffer = new byte[UTF8encoder.GetMaxByteCount(retMsg.data.Length) + 4];
                            // The buffer is sized by UTF-8's worst case plus 4, which also covers
                            // UTF-16. For example, 10 characters give 33 + 4 = 37 bytes, while
                            // UTF-16 needs 2 + 20 + 2 = 24.
                            int sendOffset = 0;
                            int sendLength;
                            if (unicodeChar)
                            {
                                // The FF FE byte order mark is written by hand, because the
                                // encoder emits no preamble.
                                sendBuffer[0] = 255;
                                sendBuffer[1] = 254;
                                sendOffset = 2;
                                sendLength = encoder.GetBytes(retMsg.data, 0, retMsg.data.Length, sendBuffer, sendOffset);
                            }
                            else
                            {
                                sendLength = UTF8encoder.GetBytes(retMsg.data, 0, retMsg.data.Length, sendBuffer, sendOffset);
                            }

                            if (unicodeChar)
                            {
                                // UTF-16 messages end with two zero bytes. Adding 4 counts the 2
                                // mark bytes and the 2 terminator bytes, so 10 characters go out
                                // as 24 bytes. UTF-8 messages get neither the mark nor the
                                // terminator.
                                sendBuffer[sendLength + sendOffset] = 0;
                                sendBuffer[sendLength + sendOffset + 1] = 0;
                                sendLength += 4;
                            }
                            int bytesSent = mySocket.Send(sendBuffer, 0, sendLength, SocketFlags.None);
                            if (bytesSent != sendLength)
                            {
                                Console.WriteLine("Debug: UPS .. send did NOT send all bytes !");
                                int remainingBytes = sendLength - bytesSent;
                                while (remainingBytes > 0)
                                {
                                    // Send may accept only part of the buffer, so the rest is
                                    // resent from offset bytesSent until none remains.
                                    int sent = mySocket.Send(sendBuffer, bytesSent, remainingBytes, SocketFlags.None);
                                    bytesSent += sent;
                                    remainingBytes -= sent;
                                }
                            }
                        }
                        else if (retMsg.messageId.Equals(Msg.Id.OUT_DISCONNECT))
                        {
                            // Any other message id is dequeued and dropped without effect.
                            shutDown = true;
                        }
                    }
                    Thread.Sleep(1); // too long could result in bad performance and lost packages, less is often better
                }

                // received shutdown, in which case we end up here...
                if (mySocket != null)
                {
                    // The socket is shut down before Close so that both directions end in an
                    // orderly way. The IN_DISCONNECTED that follows, with null data, tells the
                    // owner the session is over.
                    mySocket.Shutdown(SocketShutdown.Both);
                    mySocket.Close();
                }
                packetQueue.enq(inQueue, guid, hostIP, Msg.Id.IN_DISCONNECTED, null, null);
                Log.Info("HostSession", "connection closed to:" + hostIP);
            }
            catch (Exception e)
            {
                // A failed receive or send also ends the session and posts IN_DISCONNECTED, like a
                // normal close.
                Log.Error("HostSession", "mainloop: (" + hostIP + ") exception : " + e);
                shutDown = true;
                mySocket.Close();

                // Other side closes sessions
                packetQueue.enq(inQueue, guid, hostIP, Msg.Id.IN_DISCONNECTED, null, null);
            }
            // isClosed is set on both the normal and the exception path, but only after the
            // disconnect message has been queued.
            isClosed = true;
        }

        /// <summary>
        /// This returns the queue through which others send data or OUT_DISCONNECT to this session;
        /// it is null until connect runs.
        /// </summary>
        internal XQueue getQueue()
        {
            return (inQueue);
        }

        /// <summary>
        /// The UTF-16 variants carry CRLF and the UTF-8 ones do not. One pair is copied into
        /// XMLstart and XMLend on the first read, and both fields stay empty until then.
        /// </summary>
        private string XMLstartUnicode = "<?xml version=\"1.0\"?>\r\n<" + DisplayStatus.OEMStrings.CentralAPINameSpace + " protocolVersion=\"2.0\">";
        private string XMLendUnicode = "</" + DisplayStatus.OEMStrings.CentralAPINameSpace + ">\r\n";
        private string XMLstartUTF8 = "<?xml version=\"1.0\"?><" + DisplayStatus.OEMStrings.CentralAPINameSpace + " protocolVersion=\"2.0\">";
        private string XMLendUTF8 = "</" + DisplayStatus.OEMStrings.CentralAPINameSpace + ">";

        internal string XMLstart = "";
        internal string XMLend = "";
        private string hostIP = "";
        private Socket mySocket;
        private int port = 1237;
        private bool shutDown;
        private bool isClosed = true;
        private ThreadStart threadStart;
        private Thread thread;
        private string receiveBuffer = "";
        /// <summary>
        /// This equals the UTF-8 end tag without CRLF, so after decoding it matches documents in
        /// either encoding.
        /// </summary>
        private string endString = "</" + DisplayStatus.OEMStrings.CentralAPINameSpace + ">";
        private XQueue packetQueue;		// outgoing packets enqueued by viewer
        private XQueue inQueue;			// incoming packets enqueued by host session
        private Guid guid;				// gives each Host-Session a unique id

        /// <summary>
        /// Little-endian with no byte order mark, which matches the FF FE mark written by hand
        /// before each send.
        /// </summary>
        private System.Text.UnicodeEncoding encoder = new System.Text.UnicodeEncoding(false, false);
        private System.Text.UTF8Encoding UTF8encoder = new System.Text.UTF8Encoding();
        // Decoders keep a character that is split across two reads until its last byte arrives.
        private System.Text.Decoder unicodeDecoder = new System.Text.UnicodeEncoding(false, false).GetDecoder();
        private System.Text.Decoder UTF8decoder = new System.Text.UTF8Encoding().GetDecoder();
        private bool firstTime = true;
        private bool unicodeChar = true;
        private byte[] byteBuf = new byte[10000];
        /// <summary>
        /// Passed to Receive as the byte count, so it must not exceed the length of byteBuf.
        /// </summary>
        private int byteBufSize = 10000;

        /// <summary>
        /// Returns the length of the first complete document and stores it in buf[0], or returns 0
        /// when no end tag is buffered. Leading CR, LF, NUL and U+FEFF characters are skipped. For
        /// example, with "\r\nX", then endString, then "Y": idx is 3, isize is 3 plus the tag
        /// length, skipping two characters gives toff 2, buf[0] becomes "X" plus the tag, and "Y"
        /// remains.
        /// </summary>
        internal int concat(string[] buf)
        {

            // validate
            if (receiveBuffer.Length == 0)
            {
                return 0;
            }
            // search for the end string

            int idx = receiveBuffer.IndexOf(endString);
            int isize;
            if (idx != -1)
            {
                isize = idx + endString.Length;
                int toff = 0;
                bool found = true;
                while (toff < receiveBuffer.Length && found != false)
                {
                    char c = receiveBuffer[toff];
                    if (c == '\r' || c == '\n' || c == 0 || c == '\uFEFF') // 0xfeff is a unicode byte order mark
                    {
                        toff++;
                        isize--;
                    }
                    else
                        found = false;
                }

                buf[0] = receiveBuffer.Substring(toff, isize);
                receiveBuffer = receiveBuffer.Substring(toff + isize);
                return isize;
            }
            return 0;
        }

        internal void close()
        {
            // This only raises the flag; the session thread sees it on its next pass, then closes
            // the socket and posts IN_DISCONNECTED.
            shutDown = true;
        }
        internal bool isInactive()
        {
            return isClosed;
        }
    }
}
