/*
 * Supplies an ITrader that blocks execution: the order and kill methods always throw
 * ConnectorException with one fixed message, the reply event silently drops subscribers, and
 * Dispose does nothing. The private constructor leaves Null as the only instance.
 */
using System;

namespace TaldaNix.Connector.Null {
	internal sealed class NullTrader : ITrader {
		private const string message = "Блокировка исполнения заявок";
		
		public static readonly NullTrader Null = new NullTrader();
		
		event TraderReplyHandler ITrader.TraderReplyHandler {
			add { }
			remove { }
		}
		
		private NullTrader() { }
		
		int ITrader.SendBuyOrder(int price, int quantity) {
			throw new ConnectorException(message);
		}
		
		int ITrader.SendSellOrder(int price, int quantity) {
			throw new ConnectorException(message);
		}
		
		void ITrader.KillOrder(long oid) {
			throw new ConnectorException(message);
		}
		
		void IDisposable.Dispose() { }
	}
}
