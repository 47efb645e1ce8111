/*
 * Keeps the configured servers and one ServerSessionInfo per server, and runs a once-per-second
 * supervision thread, started by AfterLoad, that drives their sessions through PacketHandler. Each
 * pass connects servers with no session yet, reconnects after the delay, disconnects sessions
 * whose alive packets stopped, and asks for statistics from the selected server. PacketHandler
 * reports back through setState, setAlive and setAliveInterval, which take the same lock as the
 * loop. ServerSessionInfo holds each session's state, alive clock and reconnect time.
 */
using System;
using System.Windows.Forms;
using System.Timers;
using DisplayStatus.ServerState;
using System.ServiceProcess;
using System.Collections;
using DisplayStatus.Util;

namespace VideoOS.CentralSession
{
    /// <summary>
    /// Description of ServerController.
    /// </summary>
    internal class ServerController
    {
        /// <summary>
        /// The controller itself is the lock object for the loop and for the state callbacks; Add,
        /// getServer and getServerSessionInfo do not take it.
        /// </summary>
        internal object SyncRoot { get { return this; } }
        private System.Collections.Hashtable ServerSessionInfos = new System.Collections.Hashtable();
        internal static readonly VideoOS.CentralSession.ServerController Instance = new VideoOS.CentralSession.ServerController();

        private System.Threading.ThreadStart threadStart;
        private System.Threading.Thread thread;
        internal System.Collections.Hashtable engineNames = new System.Collections.Hashtable();
        private System.Collections.Hashtable servers = new System.Collections.Hashtable();

        /// <summary>
        /// UTC ticks of the most recent session event, updated on connects, reconnects, timeouts
        /// and state changes.
        /// </summary>
        internal long lastStatusChange = System.DateTime.Now.ToUniversalTime().Ticks;

        internal string StatIdServer;
        /// <summary>
        /// Statistics are requested only while both are set and StatIdServer equals a server's
        /// GuidHost as a string.
        /// </summary>
        internal string StatIdCamera;
        
        internal ServerController()
        {
        }

        internal Server Add(string address, string port, string user, string password)
        {
            Server s = new Server(address, port, user, password);
            // Servers are keyed by GuidHost; Hashtable.Add throws if that guid is already present.
            servers.Add(s.GuidHost, s);

            return s;
        }

        private bool shutDown;

        private void run()
        {
            this.shutDown = false;
            try
            {
                Guid guid;

                while (!this.shutDown)
                {
                    lock (this.SyncRoot)
                    {
                        //loop target servers
                        foreach(DisplayStatus.ServerState.Server s in this.servers.Values)
                        {
                            guid = s.GuidHost;
                                
                            // A server with no session info has never been connected, so one is
                            // created and a connect is posted.
                            ServerSessionInfo ssi = (ServerSessionInfo)this.ServerSessionInfos[guid];
                            if(ssi == null)
                            {
                                //server unknown, open session
                                lastStatusChange = System.DateTime.Now.ToUniversalTime().Ticks;
                                ssi = new ServerSessionInfo(guid);
                                ssi.address = s.address;
                                ssi.engineName = s.EngineName;
                                PacketHandler.Instance.getQueue().enq(null, guid, s.address, VideoOS.CentralSession.Msg.Id.OUT_CONNECT, s.address, s.port);
                                ssi.setState(ServerSessionInfo.SessionState.connecting);
                                this.ServerSessionInfos.Add(guid, ssi);
                                this.engineNames[guid] = s.EngineName;
                            }
                            else if(ssi.getState() == ServerSessionInfo.SessionState.reconnectdelay)
                            {
                                //close etc done, ready to reopen?
                                if(ssi.readyToConnect()) 
                                {
                                    //tid to re-request new session
                                    lastStatusChange = System.DateTime.Now.ToUniversalTime().Ticks;
                                    PacketHandler.Instance.getQueue().enq(null, guid, s.address, VideoOS.CentralSession.Msg.Id.OUT_CONNECT, s.address, s.port);
                                    ssi.setState(ServerSessionInfo.SessionState.connecting);
                                }
                            }
                            else
                            {
                                //verify connection state and send alive if overtime.
                                if(ssi.getState() == ServerSessionInfo.SessionState.open || ssi.getState() == ServerSessionInfo.SessionState.connecting)
                                {
                                    // Only open or connecting sessions are checked; the timeout
                                    // posts a disconnect and skips the statistics request for this
                                    // server.
                                    if(ssi.aliveTimeOut())
                                    {
                                        lastStatusChange = System.DateTime.Now.ToUniversalTime().Ticks;
                                        PacketHandler.Instance.getQueue().enq(null, guid, null, VideoOS.CentralSession.Msg.Id.OUT_DISCONNECT, null, null);
                                        Log.Info("AliveCheck", "Session timed out to server:" + ssi.address + ", no alive packet received");
                                        continue;
                                    }
                                }

                                if(ssi.getState() == ServerSessionInfo.SessionState.open && StatIdServer != null && StatIdCamera != null && s.GuidHost.ToString() == StatIdServer)
                                {
                                    // Repeats on every pass, so the selected open server is asked
                                    // for its full statistics list about once per second.
                                    PacketHandler.Instance.getQueue().enq(null, guid, ssi.address, VideoOS.CentralSession.Msg.Id.OUT_STATISTICS, "all", null);
                                }
                            }
                        }
                    }
                    // One pass per second sets the pace for reconnects, alive checks and
                    // statistics requests.
                    System.Threading.Thread.Sleep(1000); //slow down, to get time for other threads
                }
            }
            catch (Exception ex)
            {
                DisplayStatus.Util.Log.Error("ServerController", "exception:" + ex);
            }
        }

        internal void AfterLoad()
        {
            this.threadStart = new System.Threading.ThreadStart(this.run);
            this.thread = new System.Threading.Thread(this.threadStart);
            thread.Name = "ServerController";
            this.thread.Start();
        }

        internal void DisconnectAll()
        {
            lock (this.SyncRoot)
            {
                //loop target servers
                foreach (DisplayStatus.ServerState.Server s in this.servers.Values)
                {
                    PacketHandler.Instance.getQueue().enq(null, s.GuidHost, "", VideoOS.CentralSession.Msg.Id.OUT_DISCONNECT, null, null);
                }
                // With fresh tables, later callbacks for these guids find no session info or
                // server and are ignored.
                servers = new System.Collections.Hashtable();
                ServerSessionInfos = new System.Collections.Hashtable();
                this.shutDown = true;
            }
        }

        internal Server getServer(Guid serverId)
        {
            return (Server)this.servers[serverId];
        }

        internal ServerSessionInfo getServerSessionInfo(Guid serverId)
        {
            return (ServerSessionInfo)this.ServerSessionInfos[serverId];
        }

        internal void setState(Guid guid, ServerSessionInfo.SessionState ss)
        {
            lock (this.SyncRoot)
            {
                ServerSessionInfo si = (ServerSessionInfo)this.ServerSessionInfos[guid];
                if (si != null)
                {
                    this.lastStatusChange = System.DateTime.Now.ToUniversalTime().Ticks;
                    si.setState(ss);

                    // Closed is stored as reconnectdelay by ServerSessionInfo.setState, so a
                    // closed session is reopened by the loop.
                    if (ss == ServerSessionInfo.SessionState.closed)
                    {
                        
                        Server server = this.getServer(guid);

                        if (server != null)
                            server.ServerState = "Server Not Responding";
                    }

                    if (ss == ServerSessionInfo.SessionState.open)
                    {
                        Server server = this.getServer(guid);

                        if (server != null)
                            server.ServerState = "Server Responding";
                    }


                }
            }
        }

        internal void setAlive(Guid guid)
        {
            lock (this.SyncRoot)
            {
                ServerSessionInfo si = (ServerSessionInfo)this.ServerSessionInfos[guid];
                if (si != null)
                {
                    si.setAlive();
                }
            }
        }

        internal void setAliveInterval(Guid guid, long ai)
        {
            lock (this.SyncRoot)
            {
                ServerSessionInfo si = (ServerSessionInfo)this.ServerSessionInfos[guid];
                if (si != null)
                {
                    // The interval comes from a server's status list and sets how long
                    // aliveTimeOut waits.
                    si.setAliveInterval(ai);
                }
            }
        }
        
        internal void close()
        {
            lock (this.SyncRoot)
            {
                //loop target servers
                foreach (DisplayStatus.ServerState.Server s in this.servers.Values)
                {
                    PacketHandler.Instance.getQueue().enq(null, s.GuidHost, "", VideoOS.CentralSession.Msg.Id.OUT_DISCONNECT, null, null);
                }
            }

            //wait before exit
            System.Threading.Thread.Sleep(1000);
            // The 1 second wait gives PacketHandler time to handle the disconnects before its
            // shutdown message, which stops it from handling anything queued after it.
            PacketHandler.Instance.getQueue().enq(null, Guid.Empty, "", VideoOS.CentralSession.Msg.Id.OUT_SHUTDOWN, null, null);
            System.Threading.Thread.Sleep(500);

            this.shutDown = true;
            // The wait is just over the loop's 1000 ms sleep, so run can see shutDown before close
            // returns.
            System.Threading.Thread.Sleep(1100);

        }
    }

    /// <summary>
    /// Per-server session state. DateTime ticks are 100 ns, so 10,000,000 ticks make one second.
    /// </summary>
    public class ServerSessionInfo
    {
        public enum SessionState { undefined, connecting, connected, open, closing, closed, reconnectdelay, nolicense, disabled };
        
        private SessionState sessionState;
        private long aliveInterval = 60; //seconds
        private long lastAlive;
        private long nextconnect;
        public Guid serverGuid;
        public DateTime connectTime;
        public DateTime trafficTime;
        public string engineName;
        public bool hasSlaves;
        /// <summary>
        /// Starts at 1; PacketHandler raises it to 2 when a status list entry carries a guid.
        /// </summary>
        public int AMWrapVersion = 1;
        public string address;
        
        public ServerSessionInfo(Guid serverGuid)
        {
            this.serverGuid = serverGuid;
            this.AMWrapVersion = 1;
        }

        public void setAliveInterval(long ai)
        {
            this.aliveInterval = ai;
        }

        public bool setState(SessionState ss)
        {
            // The change check uses the requested state before closed is rewritten, so closing an
            // already delayed session still returns true.
            bool chg = !(this.sessionState == ss);
            this.sessionState = ss;

            if (ss == SessionState.open || ss == SessionState.connecting)
                lastAlive = DateTime.Now.Ticks;
            if(ss == SessionState.reconnectdelay || ss == SessionState.closed)
            {
                this.sessionState = SessionState.reconnectdelay;
                // 20,000,000 ticks put the next connect 2 seconds from now.
                this.nextconnect = DateTime.Now.Ticks + 20000000;
            }
            return chg;
        }

        public void connectNow()
        {
            // Zero makes readyToConnect true on the loop's next pass.
            this.nextconnect = 0;
        }

        public bool readyToConnect()
        {
            if(DateTime.Now.Ticks > nextconnect)
                return true;
            else
                return false;
        }
        
        public SessionState getState()
        {
            return this.sessionState;
        }

        public void setAlive()
        {
            this.lastAlive = DateTime.Now.Ticks;
        }

        public bool aliveTimeOut()
        {
            // Allows 2.5 alive intervals: with the default 60, 60 × 25,000,000 ticks is 150
            // seconds without an alive packet before timing out.
            if (lastAlive + (this.aliveInterval * 25000000) < DateTime.Now.Ticks)
                return true;
            else
                return false;
        }
    }
}
