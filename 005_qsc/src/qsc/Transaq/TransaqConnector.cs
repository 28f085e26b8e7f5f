/*
 * Bundles the connector the host loads: stream requests go by type to a quotes, a deals or an
 * aux-info provider. All three providers and the trader share one ConnectorCore. Fixed-data
 * requests (securities, accounts) run on pool threads and end in Complete or SetError. Settings
 * pass through to the core, and the configuration control edits a clone that ApplyConfig writes
 * back.
 */
using System;
using System.Threading;
using System.Windows;
using TaldaNix.Data;
using TaldaNix.Data.Fixed;
using TaldaNix.Connector;

namespace qsc.Transaq {
	/// <summary>
	/// TRANSAQ connector: the entry ConnectorManager loads
	/// </summary>
	[Connector("Transaq", AllowMultiple = true, QuotesProvider = true, DealsProvider = true,
		AuxInfoProvider = true, TraderProvider = true, StopOrderTrader = true)]
	public sealed class TransaqConnector : IConnector, ITraderProvider, IConfigurable {
		private readonly ConnectorCore core;
		private readonly QuotesProvider quotesProvider;
		private readonly DealsProvider dealsProvider;
		private readonly AuxInfoProvider auxInfoProvider;

		/// <summary>
		/// Key of a security in the channels' collections, from its ticker and board
		/// </summary>
		public static int GetKey(string ticker, string auxcode) {
			// The complement keeps equal ticker and board hashes from cancelling to 0.
			return ticker.GetHashCode() ^ ~auxcode.GetHashCode();
		}

		public TransaqConnector(IConnectorContext context) {
			// The core is built first because every provider and trader is built over it.
			core = new ConnectorCore(context.LogPath, context);
			quotesProvider = new QuotesProvider(core);
			dealsProvider = new DealsProvider(core);
			auxInfoProvider = new AuxInfoProvider(core);
		}

		/// <summary>
		/// The providers are disposed before the core they use.
		/// </summary>
		public void Dispose() {
			quotesProvider.Dispose();
			dealsProvider.Dispose();
			auxInfoProvider.Dispose();
			core.Dispose();
		}

		#region IConnector Members

		public void Subscribe(StreamDataRequest request) {
			switch (request.Type) {
			case StreamDataRequestType.Quotes: quotesProvider.Subscribe(request); break;
			case StreamDataRequestType.Deals: dealsProvider.Subscribe(request); break;
			case StreamDataRequestType.AuxInfo: auxInfoProvider.Subscribe(request); break;
			// Request types other than quotes, deals and aux info are refused with
			// RequestNotSupportedException.
			default: throw new RequestNotSupportedException();
			}
		}

		public void Unsubscribe(StreamDataRequest request) {
			switch (request.Type) {
			case StreamDataRequestType.Quotes: quotesProvider.Unsubscribe(request); break;
			case StreamDataRequestType.Deals: dealsProvider.Unsubscribe(request); break;
			case StreamDataRequestType.AuxInfo: auxInfoProvider.Unsubscribe(request); break;
			default: throw new RequestNotSupportedException();
			}
		}

		public void RequestFixedData(FixedDataRequest request) {
			// The channels wait for the server, so the request runs on a pool thread.
			ThreadPool.QueueUserWorkItem(ProcessFixedDataRequest, request);
		}

		/// <summary>
		/// GetData returns null on success or an error text. Exceptions, including the one for
		/// unknown types, are turned into that text, so every request ends in exactly one of
		/// Complete or SetError.
		/// </summary>
		private void ProcessFixedDataRequest(object state) {
			var request = (FixedDataRequest)state;
			string error;
			try {
				switch (request.Type) {
				case FixedDataType.Securities:
					error = new Securities(core, (SecuritiesRequest)request).GetData();
					break;
				case FixedDataType.Accounts:
					error = new Accounts(core, (AccountsRequest)request).GetData();
					break;
				default:
					throw new RequestNotSupportedException();
				}
			}
			catch (Exception e) {
				error = e.Message;
			}
			if (error == null) request.Complete();
			else request.SetError(error);
		}

		#endregion

		#region ITraderProvider Members

		public ITrader GetTrader(ITraderContext context) {
			// Each call builds a new Trader over the shared core.
			return new Trader(core, context);
		}

		#endregion

		#region IConfigurable Members

		public Type SettingsType {
			get { return typeof(Settings); }
		}

		/// <summary>
		/// Setting them (re)starts the connection
		/// </summary>
		public object Settings {
			get { return core.Settings; }
			set {
				var s = value as Settings;
				// A value that is not a Settings instance is refused rather than passed to the
				// core.
				if (s == null) throw new InvalidSettingsException();
				core.Settings = s;
			}
		}

		public FrameworkElement GetConfigElement() {
			// The control edits a copy; the password goes to it directly, not through binding.
			var settings = (Settings)core.Settings.Clone();
			return new ConfigControl { DataContext = settings, Password = settings.Password };
		}

		public void ApplyConfig(FrameworkElement element) {
			// The cast throws unless the element is the ConfigControl that GetConfigElement made.
			var c = (ConfigControl)element;
			var s = c.DataContext as Settings;
			// If the DataContext is no longer Settings, the call changes nothing.
			if (s != null) {
				// The password is read back from the control before the settings go to the core,
				// because it is not bound.
				s.Password = c.Password;
				core.Settings = s;
			}
		}

		#endregion
	}
}
