/*
 * Queue of Msg items in which every operation goes through a Queue.Synchronized wrapper, so
 * threads can enqueue and dequeue concurrently. Calling deq on an empty queue throws
 * InvalidOperationException.
 */
using System;
using System.Collections;

namespace VideoOS.CentralSession
{
	internal class XQueue
	{
		private Queue queue;
		private Queue syncQueue;

		internal XQueue()
		{
            queue = new Queue();
            syncQueue = Queue.Synchronized(queue);
		}

		internal void enq(XQueue sender, Guid guid, string server, string messageId, string data, string parm)
		{
			syncQueue.Enqueue(new Msg(sender, guid, server, messageId, data, parm));
		}

		internal Msg deq()
		{
			return (Msg) syncQueue.Dequeue();
		}

		internal int count()
		{
            return syncQueue.Count;
		}
	}
}
