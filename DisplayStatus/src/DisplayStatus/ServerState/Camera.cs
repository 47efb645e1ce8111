/*
 * Holds one camera's id, display name, state text, classification, the Guid of its host Server,
 * its latest statistics table and offline counters. Server creates these objects, updates them,
 * and resets the counters when the server stops responding.
 */
using System;
using System.Collections;

namespace DisplayStatus.ServerState
{
	public class Camera
	{
        internal Guid guid;
		internal String Id;
		internal String name;
		internal String state;
        internal string classification;
        internal Guid serverGuid;
        internal Hashtable StatInfo = null;
        internal int offLineCount = 0;
		internal long offLineTicks = 0;
		internal long offLineTickStart = 0;

		/// <summary>
		/// Constructor
		/// </summary>
		public Camera(string id, string name, string state, Guid guid, string classification, Guid serverGuid)
		{
			Id = id;
			this.name = name;
			this.state = state;
            this.guid = guid;
            this.classification = classification;
            this.serverGuid = serverGuid;
		}
	}
}
