using System;

namespace VideoOS.CentralSession
{
    // Messages are distributed between packetQueues of CentralServerSessionHost, Server Sessions and the Viewer.
    // The packetQueue can contain 3 different layers of packages. They are the following:
    // (1) Viewer -> CentralServerSessionHost, arrives in LifeQueue
    // (2) CentralServerSessionHost -> Server Session operating on h->LifeQueue
    // (3) Server Session -> CentralServerSessionHost or Viewer operating on h->LifeQueue

    internal class Msg
    {
        internal Msg(XQueue senderQueue, Guid guid, string server, string messageId, string data, string parm)
        {
            this.guid = guid;
            addr = server;
            retQueue = senderQueue;
            this.messageId = messageId;
            this.data = data;
            this.parm = parm;
        }
        internal Guid guid;
        internal string addr;
        internal string messageId;
        internal string data;
        internal XQueue retQueue;
        internal string parm;

        // Message ids, as PacketHandler and HostSession compare and send them.
        internal class Id
        {
            internal const string IN_DATA = "IN_DATA";
            internal const string IN_DISCONNECT = "IN_DISCONNECT";
            internal const string IN_DISCONNECTED = "IN_DISCONNECTED";
            internal const string OUT_CONNECT = "OUT_CONNECT";
            internal const string OUT_DISCONNECT = "OUT_DISCONNECT";
            internal const string OUT_STATISTICS = "OUT_STATISTICS";
            internal const string OUT_SHUTDOWN = "OUT_SHUTDOWN";
        }
    }

}
