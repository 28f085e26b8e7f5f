/*
 * Wraps one connector instance built by reflection, forwarding subscribe, unsubscribe and
 * fixed-data requests to it and turning any exception into a status or error on the request
 * instead of letting it escape. The connector is given a ConnectorContext that doubles as the
 * container's Status, so status raised by the connector reaches listeners of this container, and a
 * Connected status stamps LastDataReceive. Null is a shared placeholder backed by a NullConnector.
 * Disposal reaches the connector at most once, whether from Dispose or the finalizer, and disposal
 * failures are reported through the app service rather than thrown.
 */
using System;
using System.Windows;
using TaldaNix.Data;
using TaldaNix.Data.Fixed;
using TaldaNix.Data.Requests;
using TaldaNix.Types;

namespace TaldaNix.Connector.Manager
{
	internal sealed class ConnectorContainer : IDisposable
	{
		/// <summary>
		/// Shared placeholder from the private constructor; its Id keeps the default value.
		/// </summary>
		public static readonly ConnectorContainer Null = new ConnectorContainer();
		public readonly string Name;
		public readonly Quid Id;
		public readonly ConnectorAttribute Attribute;
		public readonly IConnector Connector;
		public readonly StatusRequest Status;
		public DateTime LastDataReceive { get; set; }
		public bool IsDisposed { get; private set; }

		
		private ConnectorContainer()
		{
			Name = "Null";
			Attribute = new ConnectorAttribute(Name);
			Connector = new TaldaNix.Connector.Null.NullConnector();
			Status = new StatusRequest(Name + ": ");
		}
		
		public ConnectorContainer(string name, Quid id, ConnectorBlank blank)
		{
			this.Name = name;
			this.Id = id;
			this.Attribute = blank.Attribute;
			try {
				ConnectorContext ctx = new ConnectorContext(id, name + ": ");
				// The blank's constructor must accept exactly one ConnectorContext argument; that
				// same context then becomes Status.
				Connector = (IConnector)blank.Constructor.Invoke(new object[] { ctx });
				Status = ctx;
				Status.Connected += ConnectorConnected;
			}
			catch (System.Reflection.TargetInvocationException e) {
				// Unwraps the reflection wrapper so callers see the exception the connector's own
				// constructor threw.
				throw e.InnerException;
			}
		}

		private void ConnectorConnected(string text)
		{
			// A fresh connection counts as a data receipt, so the timestamp restarts from the
			// moment of connecting.
			LastDataReceive = DateTime.UtcNow;
		}

		public void Subscribe(MarketDataRequest request)
		{
			// Clears any status left by an earlier subscription before the connector reports a new
			// one.
			request.Status.Reset();
			try {
				Connector.Subscribe(request);
			}
			catch (Exception e) {
				// Если у коннектора нет AuxInfoProvider'а, то нет и запросов AuxInfo:
				if (e is RequestNotSupportedException
					&& request.Type == StreamDataRequestType.AuxInfo
					&& !Attribute.AuxInfoProvider
				) {
					// A connector not marked as an AuxInfoProvider that rejects an AuxInfo request
					// is an expected case, so the request shows Connected with the message instead
					// of Error.
					request.PutStatus(StatusType.Connected, e.Message);
				}
				else {
					request.PutStatus(StatusType.Error, e.Message);
				}
			}
		}

		public void Unsubscribe(MarketDataRequest request)
		{
			try {
				Connector.Unsubscribe(request);
			}
			catch (Exception e) {
				// Если у коннектора нет AuxInfoProvider'а, то нет и запросов AuxInfo:
				if (e is RequestNotSupportedException
					&& request.Type == StreamDataRequestType.AuxInfo
					&& !Attribute.AuxInfoProvider
				) {
					request.PutStatus(StatusType.Disconnected, e.Message);
				}
				else {
					request.PutStatus(StatusType.Error, e.Message);
				}
			}
		}

		public void RequestFixedData(FixedDataRequest request)
		{
			try {
				Connector.RequestFixedData(request);
			}
			catch (Exception e) {
				// Any failure, thrown synchronously by the connector, is stored on the request as
				// its error text.
				request.SetError(e.Message);
			}
		}

		private void DisposeConnector()
		{
			if (IsDisposed)
				return;
			try {
				// The flag is set before calling the connector, so a throwing Dispose is never
				// retried from the finalizer.
				IsDisposed = true;
				if (Connector != null)
					Connector.Dispose();
			}
			catch (Exception e) {
				// Not rethrown, which matters when this runs on the finalizer thread.
				AppService.AppServiceRequest.Send(AppService.RequestType.Error,
					"#### " + Attribute.Name + " crash (dispose): " + e, null);
			}
		}

		public void Dispose()
		{
			DisposeConnector();
			GC.SuppressFinalize(this);
		}

		~ConnectorContainer()
		{
			DisposeConnector();
		}
	}
}
