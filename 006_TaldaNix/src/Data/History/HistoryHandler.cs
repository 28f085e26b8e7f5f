/*
 * Holds the security and callbacks for a history load: deal data, load start, load finish and
 * error text. Clear swaps every callback for a no-op MethodPlug overload so late calls do nothing;
 * Null is built from those no-ops for Security.Empty.
 */
using System;

namespace TaldaNix.Data.History
{
	internal sealed class HistoryHandler
	{
		public static HistoryHandler Null = new HistoryHandler(Security.Empty,
			MethodPlug, MethodPlug, MethodPlug, MethodPlug);

		public readonly Security Security;

		public StreamDataHandler DealHandler { get; private set; }
		public Action<bool> LoadStarting { get; private set; }
		public Action LoadFinished { get; private set; }
		public StatusTextHandler ErrorHandler { get; private set; }

		/// <summary>
		/// Method-group conversion picks whichever overload fits each delegate's parameters.
		/// </summary>
		static void MethodPlug() { }
		static void MethodPlug(object obj) { }
		static void MethodPlug(bool obj) { }

		public HistoryHandler(Security security, StreamDataHandler dataHandler,
			Action<bool> onLoadStarting, Action onLoadFinished, StatusTextHandler errorHandler)
		{
			this.Security = security;
			this.DealHandler = dataHandler;
			LoadStarting = onLoadStarting;
			LoadFinished = onLoadFinished;
			ErrorHandler = errorHandler;
		}

		public void Clear()
		{
			DealHandler = MethodPlug;
			LoadStarting = MethodPlug;
			LoadFinished = MethodPlug;
			ErrorHandler = MethodPlug;
		}
	}
}
