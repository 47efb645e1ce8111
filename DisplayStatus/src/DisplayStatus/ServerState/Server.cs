using System;
using System.Collections;

namespace DisplayStatus.ServerState
{
	/// <summary>
	/// Maintains a list of cameras connected to a server
	/// </summary>
	public class Server
	{
        internal String address = "127.0.0.1";
        internal String port = "1237";
        internal String user = "a";
        internal String password = "a";
        internal Guid GuidHost = Guid.NewGuid();
        internal String engineName = "";

        public delegate bool NewServerStatusEventDelegate(Server server);
        public delegate bool NewStatusEventDelegate(Camera camera);
        public delegate bool RecheckCameraListEventDelegate(Server server);

		internal Hashtable cameras = new Hashtable();

		/// <summary>
		/// Constructor
		/// </summary>
		public Server(string address, string port, string user, string password)
		{
			this.address = address;
			this.port = port;
			this.user = user;
			this.password = password;
            Config.Instance.SetupToTrackEngineName(this);
		}

		/// <summary>
		/// Property set to the Logging engine name
		/// </summary>
        internal string EngineName
        {
            get { return engineName; }
            set { engineName = value; NewServerStatusEvent(this); }
        }

		/// <summary>
		/// Property set to the ServerState (ie Responding)
		/// </summary>
        internal String ServerState
        {
            get { return LastServerState; }
			set
			{
				LastServerState = value; 
				NewServerStatusEvent(this);
				// Marking the server as not responding disables every camera and clears its
				// offline statistics. The cameras are set directly, as StateChange would mark the
				// server responding again.
				if (value == "Server Not Responding")
				{
					foreach (Camera c in cameras.Values)
					{
						c.state = "Disabled";
						NewStatusEvent(c);
						c.offLineTickStart = 0;
						c.offLineTicks = 0;
						c.offLineCount = 0;
					}
				}
			}
		}
		internal String LastServerState = "Server Not Responding";

		/// <summary>
		/// Delegate callback when a camera has changed state
		/// </summary>
        public event NewStatusEventDelegate NewStatusEvent;

		/// <summary>
		/// Delegate callback when server changes state
		/// </summary>
        public event NewServerStatusEventDelegate NewServerStatusEvent;

		/// <summary>
		/// Delegate callback to handle when the camera list has changed
		/// </summary>
        public event RecheckCameraListEventDelegate RecheckCameraListEvent;

		/// <summary>
		/// Add a new camera to the list by id
		/// </summary>
		internal void Add(Camera camera)
		{
            // Cameras are keyed by Id string; adding a duplicate Id keeps the existing camera.
            if (cameras[camera.Id] == null)
				cameras[camera.Id] = camera;
		}

		/// <summary>
		/// Remove the camera specified by id
		/// </summary>
		internal void Remove(string id)
		{
			cameras.Remove(id);
		}

		/// <summary>
		/// Re-initialize the camera list to no cameras
		/// </summary>
		internal void RemoveAll()
		{
			// Replaces the table and does not clear it, so code still holding the old table keeps
			// its entries.
			cameras = new Hashtable();
		}

		/// <summary>
		/// Remove cameras from list that are no longer in the item available list
		/// </summary>
        internal void UpdateItemAvailableList(ArrayList cameraIds)
		{
			ArrayList removeIds = new ArrayList();
			// Removals are collected first because removing from the Hashtable while enumerating
			// Keys would invalidate the enumerator.
			foreach(string cameraId in cameras.Keys)
			{
				bool found = false;
				foreach(string id in cameraIds)
				{
					if (cameraId == id)
					{
						found = true;
					}
				}
				if (!found)
					removeIds.Add(cameraId);
			}
			foreach (string id in removeIds)
			{
				cameras.Remove(id);
			}
			// Raised even when nothing was removed; throws if there is no subscriber.
			RecheckCameraListEvent(this);
		}

		/// <summary>
		/// Save the stat info for camera selected by id
		/// </summary>
        internal void CameraStat(string id, Hashtable info)
        {
            Camera camera = (Camera)cameras[id];
            if (camera != null)
                camera.StatInfo = info;
        }

		/// <summary>
		/// Check if the id is registered and add it if it is not
		/// </summary>
        internal void CheckDefineItem(string Id, string Name, string Classification, Guid cameraGuid)
        {
            if (cameras[Id] == null)
            {
                cameras[Id] = new Camera(Id, Name, "", cameraGuid, Classification, GuidHost);
            }
        }

        internal void StateChange(String id, String state)
        {
            Camera camera = (Camera)cameras[id];
            if (camera != null)
            {
                camera.state = state;
                NewStatusEvent(camera);
            }
            // Any camera state report implies the server answers, so the server state is switched
            // to "Server Responding" even when the Id is unknown.
            if (LastServerState != "Server Responding")
                ServerState = "Server Responding";
        }
    }

}
