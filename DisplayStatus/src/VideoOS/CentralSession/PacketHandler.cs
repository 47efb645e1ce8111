/*
 * Runs one background thread that owns every server connection and speaks an XML session protocol
 * with each server. ServerController and others post connect, disconnect, statistics and shutdown
 * messages to the queue from getQueue, and the thread takes them one at a time. It opens one
 * HostSession per server guid and hands it the same queue, so incoming data and disconnect notices
 * come back the same way. dataReceived parses each incoming document, answers each reply with the
 * next command of the sign-in, subscribe and status-list exchange, and pushes item states, server
 * state and camera statistics into ServerController's Server objects.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Timers;
using VideoOS.CentralSession;
using DisplayStatus.ServerState;
using System.Diagnostics;

namespace VideoOS.CentralSession
{
    /// <summary>
    /// Description of PacketHandler.
    /// </summary>
    class PacketHandler
    {
        /// <summary>
        /// Replies are matched to the command that caused them by comparing the reply's token
        /// attribute with these values.
        /// </summary>
        private const string LOGIN_TOKEN = "197001";
        private const string STATUS_TOKEN = "197002";
        private const string STATUSLIST_TOKEN = "197003";
        /// <summary>
        /// Also used by ServerController's statistics path, and accepted on unsolicited command
        /// elements as well as on replies.
        /// </summary>
        internal const string CAMERASTATISTICS_TOKEN = "198001";
        private System.Threading.ThreadStart threadStart;
        private System.Threading.Thread thread;
        /// <summary>
        /// The single inbound queue: other threads enqueue into it and only the run thread dequeues
        /// from it.
        /// </summary>
        private XQueue queue = new XQueue();
        /// <summary>
        /// Creating this singleton runs the constructor, so the first use of Instance starts the
        /// PacketHandler thread.
        /// </summary>
        internal static readonly VideoOS.CentralSession.PacketHandler Instance = new VideoOS.CentralSession.PacketHandler();
        
        internal PacketHandler()
        {
            threadStart = new System.Threading.ThreadStart(run);
            thread = new System.Threading.Thread(this.threadStart);
            thread.Name = "PacketHandler";
            // The queue field is already initialised by its field initializer before run can read
            // it.
            thread.Start();
        }

        internal XQueue getQueue()
        {
            return queue;
        }
        
        private void run()
        {
            try
            {
                Msg m;
                bool stop =false;
                
                // Maps a server guid to its HostSession. Only this thread reads or changes it, so
                // it takes no lock.
                System.Collections.Hashtable activeSessions = new System.Collections.Hashtable();

                while (!stop)
                {
                    // The count check keeps deq from being called on an empty queue.
                    if (queue.count() != 0)
                    {
                        m = queue.deq();
                        HostSession activeSession;
                        switch(m.messageId)
                        {
                            case VideoOS.CentralSession.Msg.Id.IN_DATA:
                                // Data for a guid with no session, for example one already removed
                                // after a failure, is dropped.
                                activeSession = (HostSession)activeSessions[m.guid];
                                if(activeSession!=null)
                                {
                                    // False means empty data, unparsable XML or any exception
                                    // while handling it. The session is closed and marked closed,
                                    // which ServerSessionInfo turns into a delayed reconnect.
                                    if( !dataReceived(m.data, m.retQueue, m.addr, m.guid, activeSession))
                                    {
                                        activeSession.close();
                                        activeSessions.Remove(m.guid);
                                        ServerController.Instance.setState(m.guid, ServerSessionInfo.SessionState.closed);
                                    }
                                }
                                break;
                                
                            case VideoOS.CentralSession.Msg.Id.IN_DISCONNECT:
                                // Only marks the session as closing; the HostSession stays in the
                                // table until IN_DISCONNECTED arrives.
                                ServerController.Instance.setState(m.guid, ServerSessionInfo.SessionState.closing);
                                break;

                            case VideoOS.CentralSession.Msg.Id.IN_DISCONNECTED:
                                activeSessions.Remove(m.guid);
                                ServerController.Instance.setState(m.guid, ServerSessionInfo.SessionState.closed);
                                break;

                            case VideoOS.CentralSession.Msg.Id.OUT_CONNECT:
                                // connect gets this handler's queue, which is how the session's
                                // data and disconnect notices reach this loop.
                                activeSession = new HostSession(m.guid);
                                //connect
                                if(activeSession.connect(m.addr, m.parm, queue))
                                {
                                    activeSessions.Add(m.guid, activeSession);
                                }
                                else
                                {
                                    DisplayStatus.Util.Log.Info("PacketHandler", "could not connect to:" + m.addr);

                                    // Marking it closed puts the session into reconnectdelay, so
                                    // ServerController tries again about 2 seconds later.
                                    ServerController.Instance.setState(m.guid, ServerSessionInfo.SessionState.closed);
                                }
                                break;
                                
                            case VideoOS.CentralSession.Msg.Id.OUT_DISCONNECT:
                                activeSession = (HostSession)activeSessions[m.guid];
                                if(activeSession!=null)
                                {
                                    // The disconnect is forwarded to the session's own queue with
                                    // this queue as the return path; removal happens when
                                    // IN_DISCONNECTED comes back.
                                    activeSession.getQueue().enq(queue, m.guid, null, m.messageId, null, null);
                                }
                                else
                                {
                                    //Connection already down
                                    ServerController.Instance.setState(m.guid, ServerSessionInfo.SessionState.closed);
                                }
                                break;

                            case VideoOS.CentralSession.Msg.Id.OUT_STATISTICS:
                                activeSession = (HostSession)activeSessions[m.guid];
                                if(activeSession!=null)
                                {
                                    // Dropped when the guid has no session. When m.data is "all",
                                    // requestCameraStatistics asks for the whole statistics list.
                                    PacketHandler.Instance.requestCameraStatistics(queue, m.guid, m.addr, m.data, false, CAMERASTATISTICS_TOKEN, activeSession);
                                }
                                break;
                                
                            case VideoOS.CentralSession.Msg.Id.OUT_SHUTDOWN:
                                // Messages still in the queue after this one are never processed.
                                stop = true; //thread shutdown
                                break;
                        }
                    }
                    // Sleeps after every pass, including one that handled a message, so at most
                    // one message is taken per pass.
                    System.Threading.Thread.Sleep(1);
                }
            }
            catch(Exception ex)
            {
                // Any exception ends the loop and the thread, and no later message is processed.
                Console.WriteLine("PacketHandler exception: " + ex);
                DisplayStatus.Util.Log.Error("PacketHandler", "exception: " + ex);
            }
        }
        
        /// <summary>
        /// Handles one XML document from a server and returns true if it was parsed and handled. It
        /// returns false for null or empty data and for any exception, and the caller then closes
        /// the session. sender is the message's return queue and receives every command built here,
        /// except the statistics request, which goes to the HostSession's queue.
        /// </summary>
        internal bool dataReceived(string data, XQueue sender, string serverAddress, Guid serverGuid,  HostSession hs)
        {
            if (data != null && data.Length > 0)
            {
                try
                {
                    System.Diagnostics.Trace.WriteLine(data);

                    // Only object elements that come after a base of XMLSystemInfo in the same
                    // document are passed to unpackSystemStatus.
                    bool serverSessionValid = false;

                    XmlDocument d = new XmlDocument();
                    d.LoadXml(data);

                    // These values are gathered from the replies in this one document and decide
                    // after the loop whether a sign-in command is sent. They start empty on every
                    // call.
                    string ssoName = "";
                    string ssoId = "";
                    string ssoGuid= "";
                    string ssoClassification = "";
                    int ssoSaved = 0;
                    
                    // Only children of the protocol's root element are handled; a
                    // document with another root is accepted and ignores everything.
                    foreach(System.Xml.XmlNode n in d.SelectNodes("/" + DisplayStatus.OEMStrings.CentralAPINameSpace))
                    {
                        if(n.Name == DisplayStatus.OEMStrings.CentralAPINameSpace)
                        {
                            foreach(System.Xml.XmlNode ch in n)
                            {
                                switch(ch.Name)
                                {
                                    case "alive":
                                        // Refreshing lastAlive keeps ServerController's alive
                                        // timeout from disconnecting the session.
                                        ServerController.Instance.setAlive(serverGuid);
                                        break;
                                        
                                    case "base":
                                        if(ch.InnerText == "XMLSystemInfo")
                                            serverSessionValid = true;
                                        break;
                                        
                                    case "bubble":
                                        string spawnTime = null; 
                                        System.Xml.XmlNode spawnTimeNode = getNode(ch,"spawnTime");
                                        System.Xml.XmlNode bubbleBase = getNode(ch,"base");
                                        if(spawnTimeNode!=null)
                                        {
                                            spawnTime = spawnTimeNode.InnerText;
                                            DateTime spawnDT = DateTime.Parse(spawnTime,null, System.Globalization.DateTimeStyles.AllowWhiteSpaces);
                                            string format = getAttribute(spawnTimeNode, "format");

                                            if (format == null || (! format.Equals("UTC")))
                                            {
                                                spawnDT = spawnDT.ToUniversalTime();
                                                spawnTime = spawnDT.ToShortDateString() + " " + spawnDT.ToLongTimeString();
                                            }
                                        }
                                        else
                                        {
                                            DateTime dt = DateTime.Now;
                                            DateTime utc = dt.ToUniversalTime();
                                            spawnTime = utc.ToShortDateString() + " " + utc.ToLongTimeString();
                                        }
                                        // getNode returns null for a null parent, so a missing
                                        // source element also ends here with a null object and the
                                        // bubble is skipped.
                                        System.Xml.XmlNode sourceNode = getNode(ch,"source");
                                        System.Xml.XmlNode sourceObject = getNode(sourceNode,"object");
                                        if(sourceObject == null)
                                            break;
                                        // sourceObject["id"] throws if the source object has no id
                                        // child. The exception makes dataReceived return false,
                                        // which closes the session.
                                        string sourceId = sourceObject["id"].InnerText;
                                        
                                        // A bubble without a base element takes the server-state
                                        // branch, like one whose base is XMLBubble.
                                        if(bubbleBase!=null && ! bubbleBase.InnerText.Equals("XMLBubble"))
                                        {
                                            //handle status change message
                                            string objectClass = sourceObject["object"]["classification"].InnerText;
                                            // Each indexer step returns null for a missing element
                                            // and the next step throws, so a status message
                                            // without classification, id, name or status makes
                                            // dataReceived return false.
                                            string objectId = sourceObject["object"]["id"].InnerText.ToUpper();
                                            string objectName = sourceObject["object"]["name"].InnerText;
                                            string objectStatus = sourceObject["object"]["status"].InnerText;

                                            string objectGuid = "";

                                            try
                                            {
                                                // The guid element is optional; without it
                                                // objectGuid stays empty and IDalign cannot match on
                                                // it.
                                                objectGuid = sourceObject["object"]["guid"].InnerText.ToUpper();
                                            }
                                            catch(Exception ex){}

                                            //align id's with server list ids
                                            objectId = IDalign(sourceId, objectId, objectName, objectGuid);

                                            // Same mapping as in unpackStatusObject, so both paths
                                            // report the same state names.
                                            if(objectStatus == "Enabled")
                                                objectStatus = "Started";
                                            if(objectStatus == "Disabled")
                                                objectStatus = "Stopped";

                                            DisplayStatus.Util.Log.Debug("PacketHandler", "Status:" + objectName + "  " + objectStatus);

                                            DisplayStatus.ServerState.Server server = ServerController.Instance.getServer(serverGuid);

                                            // A status change for a server that ServerController
                                            // no longer holds is dropped.
                                            if (server != null)
                                                server.StateChange(objectId, objectStatus);
                                        }
                                        else
                                        {
                                            //handle server state message
                                            string serverStatus = sourceObject["status"].InnerText;

                                            DisplayStatus.ServerState.Server bubbleServer = ServerController.Instance.getServer(serverGuid);

                                            // The server status text is stored as received, with
                                            // no mapping.
                                            if (bubbleServer != null)
                                                bubbleServer.ServerState = serverStatus;
                                        }
                                            
                                        break;
                                        
                                    case "reply":
                                        //handle session reply message

                                        string replyToken = getAttribute(ch, "token");
                                        
                                        if(replyToken == null)
                                        {
                                            // A reply without a token supplies the id and
                                            // classification that the sign-in command after the
                                            // loop sends back. A missing object, id or
                                            // classification throws, and dataReceived returns
                                            // false.
                                            ssoId = ch["object"]["id"].InnerText;
                                            ssoClassification = ch["object"]["classification"].InnerText;
                                        }
                                        else if(replyToken == LOGIN_TOKEN)
                                        {
                                            //handle sign in reply message
                                            System.Xml.XmlNode idNode = getNode(getNode(ch, "object"), "id");
                                            // The object id of the sign-in reply becomes the User
                                            // id in the status request.
                                            if(idNode != null)
                                                ssoName = idNode.InnerText;
                                            System.Xml.XmlNode statusNode = getNode(getNode(ch, "object"), "status");

                                            // A sign-in reply without a status changes nothing and
                                            // the session state stays as it was.
                                            if(statusNode==null)
                                                break;

                                            string signInStatus = statusNode.InnerText;

                                            // Status values other than Enabled and Error are
                                            // ignored.
                                            if(signInStatus.Equals("Enabled"))
                                            {
                                                //confirm sign-in, request server status
                                                ssoSaved = 1; //login OK
                                                // The status request goes out before the state
                                                // becomes open; open resets lastAlive and shows the
                                                // server as responding.
                                                requestStatus(sender, serverGuid, serverAddress, ssoName, hs);
                                                
                                                ServerController.Instance.setState(serverGuid, ServerSessionInfo.SessionState.open);
                                            }
                                            else if (signInStatus.Equals("Error"))
                                            {
                                                //login NOK
                                                ssoSaved = 2; //login NOK
                                                System.Xml.XmlNode errorNode = getNode(getNode(ch, "object"), "error"); 
                                                if(errorNode != null)
                                                  DisplayStatus.Util.Log.Info("PacketHandler", "Server Login failed, server text:" + errorNode.InnerText);

                                                // Posted to this handler's own queue with no return
                                                // queue, so the disconnect runs in the run loop
                                                // after this document has been handled.
                                                PacketHandler.Instance.getQueue().enq(null, serverGuid, serverAddress, VideoOS.CentralSession.Msg.Id.OUT_DISCONNECT, null, null);
                                            }
                                        }
                                        else if(replyToken == STATUS_TOKEN)
                                        {
                                            //Reply on Gold = 197002
                                            System.Xml.XmlNode idNode = getNode(getNode(ch, "object"), "id");
                                            
                                            if(idNode == null)
                                                break;

                                            // This id is sent back as the StatusList id in the
                                            // next request.
                                            ssoGuid = idNode.InnerText;
                                            
                                            System.Xml.XmlNode statusNode = getNode(getNode(ch, "object"), "status");
                                            if(statusNode == null)
                                                break;
                                            
                                            string status = statusNode.InnerText;
                                            // Any other status leaves the session open without
                                            // asking for the status list.
                                            if(status.Equals("Enabled"))
                                            {
                                                //confirm subscribe, request object list
                                                requestStatusList(sender, serverGuid, serverAddress, ssoGuid, hs);
                                            }
                                        }
                                        else if(replyToken == STATUSLIST_TOKEN)
                                        {
                                            //Reply on Gold = 197003
                                            System.Xml.XmlNode statusListObject = getNode(getNode(getNode(ch, "object"),"statuslist"), "object");
                                            // The list sits under object, then statuslist, then
                                            // object; if any level is missing the reply is
                                            // ignored.
                                            if(statusListObject == null)
                                                break;
                                            //unpack the statusList
                                            unpackStatusList(serverGuid, serverAddress, statusListObject);
                                        }
                                        else if (replyToken == CAMERASTATISTICS_TOKEN)
                                        {
                                            System.Xml.XmlNode statList = getNode(ch, "statisticlist");
                                            if (statList == null)
                                                break;
                                            // Selects only the direct object children of the
                                            // statistics list.
                                            System.Xml.XmlNodeList objList = statList.SelectNodes("object");
                                            if (objList == null)
                                                break;

                                            foreach (System.Xml.XmlNode obj in objList)
                                            {
                                                System.Collections.Hashtable info = new System.Collections.Hashtable();
                                                foreach (System.Xml.XmlNode stat in obj)
                                                {
                                                    // Hashtable.Add throws on a repeated child name,
                                                    // which makes dataReceived return false.
                                                    info.Add(stat.Name, stat.InnerText);
                                                }

                                                unpackCameraStatus(serverGuid, serverAddress, info);
                                            }
                                        }
                                        else
                                        {
                                            // A reply with an unknown token is logged only if its
                                            // base is Error and it carries an error text.
                                            System.Xml.XmlNode replyBase = getNode(ch,"base");
                                            // getNode is evaluated twice here; the check keeps the
                                            // second call from returning null.
                                            if (replyBase != null && replyBase.InnerText == "Error" && getNode(ch, "error") != null)
                                            {
                                                DisplayStatus.Util.Log.Info("PacketHandler", "Server:" + serverAddress + " returned XML base with error:" + getNode(ch, "error").InnerText);
                                            }
                                        }
                                        break;

                                    case "object":
                                        // Depends on a base element earlier in the same document
                                        // having set the flag.
                                        if (serverSessionValid)
                                        {
                                            System.Collections.Hashtable info = new System.Collections.Hashtable();
                                            foreach (System.Xml.XmlNode stat in ch)
                                            {
                                                info.Add(stat.Name, stat.InnerText);
                                                System.Diagnostics.Trace.WriteLine("server stat: " + stat.Name + "=" + stat.InnerText);
                                            }

                                            unpackSystemStatus(serverGuid, serverAddress, info);
                                        }
                                        break;

                                    case "command":
                                        // Commands with any other token, or with no token, are
                                        // ignored.
                                        string commandToken = getAttribute(ch, "token");
                                        switch (commandToken)
                                        {
                                            // Unsolicited statistics are unpacked the same way as
                                            // a reply to a statistics request.
                                            case CAMERASTATISTICS_TOKEN:
                                                System.Xml.XmlNode statList = getNode(ch, "statisticlist");
                                                if (statList == null)
                                                    break;
                                                System.Xml.XmlNodeList objList = statList.SelectNodes("object");
                                                if (objList == null)
                                                    break;

                                                foreach (System.Xml.XmlNode obj in objList)
                                                {
                                                    System.Collections.Hashtable info = new System.Collections.Hashtable();
                                                    foreach (System.Xml.XmlNode stat in obj)
                                                    {
                                                        info.Add(stat.Name, stat.InnerText);
                                                        System.Diagnostics.Trace.WriteLine("server stat: " + stat.Name + "=" + stat.InnerText);
                                                    }

                                                    unpackCameraStatus(serverGuid, serverAddress, info);
                                                }
                                                break;
                                        }
                                        break;
                                }
                            }
                            // Sends a sign-in only when a reply without a token gave an id and no
                            // sign-in reply came in the same document.
                            if(ssoSaved == 0 && ssoId != "")
                            {
                                //now reply success on client
                                DisplayStatus.ServerState.Server server = ServerController.Instance.getServer(serverGuid);

                                if(server!=null)
                                {
                                    // Sent with LOGIN_TOKEN, so the reply is routed to the
                                    // sign-in branch above.
                                    string login = "<command token=\"" + LOGIN_TOKEN + "\">";
                                    string bs = "<base>XMLSignIn</base>";
                                    string obj = "<action><commandName>Sign In</commandName><destinations><object><classification>"
                                        + ssoClassification + "</classification><id>" + ssoId
                                        + "</id></object></destinations></action>";
                                    string pars = "<parameter><login><user>"
                                        + System.Security.SecurityElement.Escape(server.user) + "</user><pass>"  //username in original login
                                        + System.Security.SecurityElement.Escape(server.password) + "</pass></login></parameter></command>"; //passwd in original login;
                                    
                                    // XMLstart and XMLend from the session wrap the command before
                                    // it is queued to sender.
                                    sender.enq(queue, serverGuid, serverAddress, Msg.Id.IN_DATA, hs.XMLstart + login + bs + obj + pars + hs.XMLend, null);  //added from client 
                                }
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    // Parse errors, missing elements and repeated statistic names all end up here.
                    // The false result closes the session.
                    return false;
                }
                return true;
            }
            else
            {
                // Empty data is handled like a failure, so the session is closed.
                return false;
            }
        }

        /// <summary>
        /// Walks the status list. Each object child is defined and updated on the Server, and its
        /// aligned id is collected, then the server's list of available items is replaced by the
        /// collected ids.
        /// </summary>
        private void unpackStatusList(Guid serverGuid, string server, System.Xml.XmlNode statusNode)
        {
            System.Collections.ArrayList listOfIds = new System.Collections.ArrayList();
            // The list id is used to align the ids of the objects that follow it, so an object
            // that comes before the id element is aligned with an empty id.
            string slId = "";
            try
            {
                foreach (System.Xml.XmlNode n in statusNode)
                {
                    switch (n.Name)
                    {
                        case "classification":
                            break;

                        case "id":
                            slId = n.InnerText.ToUpper();
                            break;

                        case "name":
                            break;

                        case "aliveinterval":
                            int aliveInterval = 60;
                            try
                            {
                                // Falls back to 60 seconds if the text is not a base-10 integer.
                                aliveInterval = Convert.ToInt32(n.InnerText, 10);
                            }
                            catch (Exception ex)
                            {
                            }
                            ServerController.Instance.setAliveInterval(serverGuid, aliveInterval);
                            break;

                        case "object":
                            listOfIds.Add(unpackStatusObject(serverGuid, server, slId, n));
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // After an error the ids collected so far are still passed to
                // UpdateItemAvailableList.
                DisplayStatus.Util.Log.Error("PacketHandler", "UnpackStatusList:" + ex.Message);
            }

            DisplayStatus.ServerState.Server s = ServerController.Instance.getServer(serverGuid);

            if (s != null)
                s.UpdateItemAvailableList(listOfIds);
        }

        /// <summary>
        /// Reads one status list entry, defines the item on the Server, records its state and
        /// returns the aligned id. If the server is unknown, the id is returned upper-cased but not
        /// aligned.
        /// </summary>
        private string unpackStatusObject(Guid serverGuid, string serverAddr, string serverId, System.Xml.XmlNode node)
        {
            string objectName = "";
            string objectId = "";
            string objectClass = "";
            string objectStatus = "";
            string objectGuid = "";
            Guid gid = Guid.Empty;

            foreach (System.Xml.XmlNode n in node)
            {
                switch (n.Name)
                {
                    case "classification":
                        objectClass = n.InnerText;
                        break;
                    case "id":
                        objectId = n.InnerText.ToUpper();
                        break;
                    case "name":
                        objectName = n.InnerText;
                        break;
                    case "status":
                        objectStatus = n.InnerText;
                        break;
                    case "guid":
                        {
                            // Seeing a guid element moves the session to AMWrapVersion 2, which
                            // lets requestCameraStatistics send requests.
                            ServerSessionInfo ssi = ServerController.Instance.getServerSessionInfo(serverGuid);
                            if (ssi != null)
                                ssi.AMWrapVersion = 2;

                            objectGuid = n.InnerText.ToUpper();
                            // The Guid constructor throws on text that is not a guid;
                            // unpackStatusList catches the exception and skips the remaining
                            // objects.
                            gid = new Guid(objectGuid);
                        }
                        break;
                }
            }

            DisplayStatus.ServerState.Server s = ServerController.Instance.getServer(serverGuid);

            if (s != null)
            {
                objectId = IDalign(serverId, objectId, objectName, objectGuid);
                
                // The item is defined before its state is set.
                s.CheckDefineItem(objectId, objectName, objectClass, gid);

                if (objectStatus == "Enabled")
                    objectStatus = "Started";

                if (objectStatus == "Disabled")
                    objectStatus = "Stopped";

                // A failed item is first reported as Started and then as Not Responding, so it
                // passes through Started before Not Responding is recorded.
                if (objectStatus == "Failed")
                {
                    objectStatus = "Started";
                    s.StateChange(objectId, objectStatus);
                    objectStatus = "Not Responding";
                }

                s.StateChange(objectId, objectStatus);
            }
            return objectId;
        }

        private void unpackSystemStatus(Guid serverGuid, string server, System.Collections.Hashtable info)
        {
        }

        private void unpackCameraStatus(Guid serverGuid, string server, System.Collections.Hashtable info)
        {
            // An object without an id is ignored.
            string id = (string)info["id"];
            string classification = (string)info["classification"];

            if (classification == "CameraElement" && id != null)
            {
                DisplayStatus.ServerState.Server s = ServerController.Instance.getServer(serverGuid);

                // The id is upper-cased to match the ids from the status list.
                if (s != null)
                    s.CameraStat(id.ToUpper(), info);
            }
        }
        
        /// <summary>
        /// Keeps ids that already start with the server id or equal the object guid, and builds any
        /// other id as server id, id and name joined by underscores. With server id SRV, id CAM1,
        /// name Front and no guid, the result is SRV_CAM1_Front. An empty server id matches every
        /// id, so the id comes back unchanged.
        /// </summary>
        private string IDalign(string serverId, string id, string name, string guidStr)
        {
            if (id.StartsWith(serverId))
                return id;
            else if (id == guidStr)
                return id;
            else
                return serverId + '_' + id + '_' + name;
        }
        
        /// <summary>
        /// Returns the first direct child with the given name, or null. Because a null parent gives
        /// null, calls can be chained and a missing level anywhere gives null instead of an
        /// exception.
        /// </summary>
        private System.Xml.XmlNode getNode(System.Xml.XmlNode currNode, string name)
        {
            if(currNode == null)
                return null;

            System.Xml.XmlNode foundNode = currNode.FirstChild;

            while (foundNode != null && foundNode.Name != name)
                foundNode = foundNode.NextSibling;

            return foundNode;
        }

        /// <summary>
        /// Reads an attribute by searching the node's serialized start tag for name=" and taking
        /// the text up to the next quote. For a node written as &lt;reply token="abc"&gt;, asking
        /// for token returns abc. It returns null when the attribute is not found.
        /// </summary>
        private string getAttribute(System.Xml.XmlNode currNode, string attr)
        {
            int start = currNode.OuterXml.IndexOf(currNode.Name);
            if (start == -1)
                return null;

            start += currNode.Name.Length;
            
            int end = currNode.OuterXml.IndexOf(">", start);
            if (end == -1)
                return null;

            string str = currNode.OuterXml.Substring(start, end - start);
            int stofs = str.IndexOf(attr + "=\"");
            if (stofs == -1)
                return null;
            stofs += attr.Length + 2;
            
            int endofs = str.IndexOf("\"", stofs);
            if (endofs == -1)
                return null;
            
            return str.Substring(stofs, endofs - stofs);            
        }

        /// <summary>
        /// Subscribes to status for the signed-in user. The reply comes back with STATUS_TOKEN and
        /// triggers requestStatusList.
        /// </summary>
        private void requestStatus(XQueue to, Guid serverGuid, string server, string signinID, HostSession hs)
        {
            string cmd = "<command token=\"" + STATUS_TOKEN + "\">";
            string bs = "<base>XMLSimpleCommand</base>";
            string act = "<action><commandName>Request Status Condenser</commandName><destinations><object><classification>User</classification><id>"
                         + signinID + "</id></object></destinations></action>";
            string ecm = "</command>";

            to.enq(queue, serverGuid, server, Msg.Id.IN_DATA, hs.XMLstart + cmd + bs + act + ecm + hs.XMLend, null);
        }

        /// <summary>
        /// Asks for the contents of the status list whose id came in the status reply; the reply is
        /// unpacked by unpackStatusList.
        /// </summary>
        private void requestStatusList(XQueue to, Guid serverGuid, string server, string statusListID, HostSession hs)
        {
            string cmd = "<command token=\"" + STATUSLIST_TOKEN + "\">";
            string bs = "<base>XMLSimpleCommand</base>";
            string act = "<action><commandName>Request Status</commandName><destinations><object><classification>StatusList</classification><id>"
                         + statusListID + "</id></object></destinations></action>";
            string ecm = "</command>";

            to.enq(queue, serverGuid, server, Msg.Id.IN_DATA, hs.XMLstart + cmd + bs + act + ecm + hs.XMLend, null);
        }

        /// <summary>
        /// Nothing is sent until a status list entry with a guid has moved the session to
        /// AMWrapVersion 2, or when the session info is missing.
        /// </summary>
        internal void requestCameraStatistics(XQueue to, Guid serverGuid, string server, string guid, bool reset, string token, HostSession hs)
        {
            ServerSessionInfo ssi = ServerController.Instance.getServerSessionInfo(serverGuid);

            if (ssi == null || ssi.AMWrapVersion == 1)
                return;

            string cmd = "<command token=\"" + token + "\">";
            string bs = "<base>XMLSimpleCommand</base>";
            string act;
            // reset is written through bool's string form, so it appears as True or False.
            if(guid == "all")
                act = "<action><commandName>Request Statistics List</commandName><resetstatistics>" + reset + "</resetstatistics></action>";
            else
                act = "<action><commandName>Request Statistics</commandName><guid>" + guid + "</guid><resetstatistics>" + reset + "</resetstatistics></action>";
                         
            string ecm = "</command>";

            // Sent through the HostSession's own queue.
            hs.getQueue().enq(queue, serverGuid, server, Msg.Id.IN_DATA, hs.XMLstart + cmd + bs + act + ecm + hs.XMLend, null);
        }

        internal void close()
        {
        }
    }
}
