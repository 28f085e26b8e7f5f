using System;
using SecurityT = TaldaNix.Security;
using TaldaNix.Data.Requests;

namespace TaldaNix.Data
{
	/// <summary>
	/// Fires internal event.
	/// </summary>
	internal sealed class InternalEvent : SafeRequest
	{
		/// <summary>
		/// The action to call.
		/// </summary>
		private readonly Action handler;

		/// <summary>
		/// Ctor.
		/// </summary>
		/// <param name="handler">
		/// The action that perform all event dependent work.
		/// </param>
		public InternalEvent(Action handler):
			base(StreamDataRequestType.None, SecurityT.Empty)
		{
			this.handler = handler;
			SafeHandler += DataHandler;
		}

		/// <summary>
		/// Handles stream data.
		/// </summary>
		private void DataHandler(StreamData data)
		{
			// The stream data is ignored. Only its delivery triggers the handler.
			handler();
		}

		/// <summary>
		/// Puts fake stream data into the data queue.
		/// </summary>
		public void Generate()
		{
			// Each call enqueues one item with no market data. It carries an empty security and
			// DateTime.MinValue.
			DataQueue.Enqueue(new StreamData(this, DateTime.MinValue));
		}
	}
}
