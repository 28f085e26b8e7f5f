/*
 * Implements the connector interface so that every subscribe, unsubscribe and fixed-data request
 * fails with a ConnectorException carrying the constant message. Dispose does nothing, so it can
 * be disposed like any other connector.
 */
using System;
using TaldaNix.Data;
using TaldaNix.Data.Fixed;

namespace TaldaNix.Connector.Null {
	internal sealed class NullConnector: IConnector, IDisposable {
		public const string Message = "Подключение не найдено";

		void IConnector.Subscribe(StreamDataRequest request) {
			throw new ConnectorException(Message);
		}

		void IConnector.Unsubscribe(StreamDataRequest request) {
			throw new ConnectorException(Message);
		}

		void IConnector.RequestFixedData(FixedDataRequest request) {
			throw new ConnectorException(Message);
		}

		void IDisposable.Dispose() {
		}
	}
}
