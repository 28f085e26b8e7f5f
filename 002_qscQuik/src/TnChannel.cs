/*
 * Runs one blocking fixed-data transfer with the agent. ProcessRequest attaches to AgentManager
 * and waits up to five seconds for OnConnected or OnDisconnected to signal done. It then sends the
 * request, whose reply names a memory block and a pair of request and reply events. The first
 * reply carries the total item count. Each later exchange delivers a batch that starts with a
 * count and is read item by item through ReadData; a count of zero ends the transfer.
 */
using System;
using System.Threading;

using TaldaNix.Connector;
using TaldaNix.Data.Fixed;

namespace qsc.Quik
{
	internal abstract class TnChannel : DataChannel
	{
		private const int waitForLink = 5000;
		private readonly EventWaitHandle done = new EventWaitHandle(false, EventResetMode.AutoReset);

		private readonly int agentRequest;
		private readonly FixedDataRequest dataRequest;
		private string memName;
		private string rqstName;
		private string rplyName;
		private string error;

		protected abstract void ReadData(ShMemory mem);

		protected TnChannel(
			AgentManager amgr,
			int agentRequest,
			FixedDataRequest dataRequest
		)
			: base(amgr)
		{
			this.agentRequest = agentRequest;
			this.dataRequest = dataRequest;
		}

		public sealed override void OnConnected()
		{
			done.Set();
		}

		public sealed override void OnDisconnected(bool cleanup)
		{
			// The error is set before done is signalled, so the waiter sees it. It is also checked
			// after every batch, so a disconnect in the middle of a transfer stops it at the next
			// exchange.
			error = "Потеряна связь с агентом";
			done.Set();
		}

		protected sealed override void ReadReplyData(ShMemory cmd)
		{
			memName = cmd.ReadString();
			rqstName = cmd.ReadString();
			rplyName = cmd.ReadString();
		}

		public void ProcessRequest()
		{
			try
			{
				amgr.Attach(this);

				if (!done.WaitOne(waitForLink))
					throw new ConnectorException("Истекло время ожидания агента");
				if (error != null)
					throw new ConnectorException(error);

				SendRequest(agentRequest);

				using (ShMemory mem = new ShMemory(memName))
				using (DlgEvents evt = new DlgEvents(rqstName, rplyName))
				{
					if (!evt.WaitReply())
						throw new ConnectorException("Истекло время ожидания передачи");

					mem.Offset = 0;
					int total = mem.ReadInt32();

					// The request learns the total before any items are delivered.
					dataRequest.Initialize(total);

					for (;;)
					{
						if (!evt.RequestAndWaitReply())
							throw new ConnectorException("Истекло время ожидания данных");

						if (error != null)
							throw new ConnectorException(error);
							
						mem.Offset = 0;
						
						int count = mem.ReadInt32();
						if (count == 0)
							break;

						for (int i = 0; i < count; i++)
						{
							// Cancellation is checked before each item and raised as an exception,
							// so it reaches SetError, and the finally block still detaches.
							if (dataRequest.IsCanceled)
								throw new ConnectorException("Процесс прерван");

							ReadData(mem);
						}
					}
				}

				dataRequest.Complete();
			}
			catch (Exception ex)
			{
				dataRequest.SetError(ex.Message);
			}
			finally
			{
				amgr.Detach(this);
			}
		}
	}
}
