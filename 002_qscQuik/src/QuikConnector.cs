/*
 * Entry point of the connector, sending stream subscriptions, fixed-data requests, trading and
 * settings through one shared AgentManager. Quote and aux-info subscriptions each get their own
 * provider, kept in a dictionary keyed by GetKey, while every deal subscription goes to the single
 * DealsProvider. Fixed-data requests run on a thread-pool thread, where a Securities, Accounts or
 * History channel processes them. Any exception there is reported on the request rather than
 * thrown to the caller. Disposing the connector disposes only the agent manager.
 */
using System;
using System.Windows;
using System.Threading;
using System.Collections.Generic;

using TaldaNix.Shared;
using TaldaNix.Data;
using TaldaNix.Data.Fixed;
using TaldaNix.Connector;

namespace qsc.Quik
{
	[ConnectorAttribute("QUIK",
		AllowMultiple = true,
		QuotesProvider = true,
		DealsProvider = true,
		AuxInfoProvider = true,
		DealsHistoryProvider = true,
		TraderProvider = true,
		StopOrderTrader = true
	)]
	public sealed class QuikConnector : IConnector, IDisposable, ITraderProvider, IConfigurable
	{
		private readonly AgentManager amgr;

		private readonly Dictionary<int, QuotesProvider> quotesProviders;
		private readonly Dictionary<int, AuxInfoProvider> auxInfoProviders;

		private readonly DealsProvider dealsProvider;

		public Type SettingsType { get { return typeof(Settings); } }

		// Вычисляет функцию, позволяющую создавать ключи для коллекций
		// по строковым идентификаторам ценной бумаги и ее тикера
		public static int GetKey(string ticker, string auxcode)
		{
			// XORs the ticker hash with the complement of the auxcode hash, which equals ~(a ^ b).
			// For example, hashes 5 and 3 give ~6 = -7. Equal hashes give -1, and distinct pairs
			// can still collide. Both strings must be non-null. String hash codes are not
			// guaranteed to stay the same across processes, so keys only have meaning within one
			// run.
			return ticker.GetHashCode() ^ ~auxcode.GetHashCode();
		}

		public QuikConnector(IConnectorContext context)
		{
			amgr = new AgentManager(context);

			quotesProviders = new Dictionary<int, QuotesProvider>();
			auxInfoProviders = new Dictionary<int, AuxInfoProvider>();

			dealsProvider = new DealsProvider(amgr);
		}

		#region IConnector implementation

		public void Subscribe(StreamDataRequest request)
		{
			switch (request.Type)
			{
				case StreamDataRequestType.Quotes:
					int idq = GetKey(request.Security.Ticker, request.Security.AuxCode);
					// A second subscription with the same key makes Add throw.
					quotesProviders.Add(idq, new QuotesProvider(amgr, request));
					break;
				case StreamDataRequestType.Deals:
					dealsProvider.Subscribe(request);
					break;
				// Вспомогательная информация о ценной бумаге
				case StreamDataRequestType.AuxInfo:
					int idi = GetKey(request.Security.Ticker, request.Security.AuxCode);
					auxInfoProviders.Add(idi, new AuxInfoProvider(amgr, request));
					break;
				default:
					throw new RequestNotSupportedException();
			}
		}

		public void Unsubscribe(StreamDataRequest request)
		{
			switch (request.Type)
			{
				case StreamDataRequestType.Quotes:
					int idq = GetKey(request.Security.Ticker, request.Security.AuxCode);
					// TryGetValue leaves qp null when the key is missing, so the null check is how
					// "not subscribed" is detected.
					quotesProviders.TryGetValue(idq, out QuotesProvider qp);
					if (qp != null)
					{
						quotesProviders.Remove(idq);
						// Disposing the provider detaches it from the agent manager.
						qp.Dispose();
					}
					else
						throw new NotSubscribedException();
					break;
				case StreamDataRequestType.Deals:
					dealsProvider.Unsubscribe(request);
					break;
				case StreamDataRequestType.AuxInfo:
					int idi = GetKey(request.Security.Ticker, request.Security.AuxCode);
					auxInfoProviders.TryGetValue(idi, out AuxInfoProvider aip);
					if (aip != null)
					{
						auxInfoProviders.Remove(idi);
						aip.Dispose();
					}
					else
						throw new NotSubscribedException();
					break;
				default:
					throw new RequestNotSupportedException();
			}
		}

		public void RequestFixedData(FixedDataRequest request)
		{
			// Returns at once. The result or the error reaches the caller only through the request
			// object.
			ThreadPool.QueueUserWorkItem(ProcessFixedDataRequest, request);
		}

		#endregion IConnector implementation

		private void ProcessFixedDataRequest(object state)
		{
			var req = (FixedDataRequest)state;
			try
			{
				switch (req.Type)
				{
					case FixedDataType.Securities:
						new Securities(amgr, (SecuritiesRequest)req).ProcessRequest();
						break;
					case FixedDataType.Accounts:
						new Accounts(amgr, (AccountsRequest)req).ProcessRequest();
						break;
					case FixedDataType.DealHistory:
						new History(amgr, (DealHistoryRequest)req).ProcessRequest();
						break;
					default:
						throw new RequestNotSupportedException();
				}
			}
			catch (Exception ex)
			{
				// Every failure ends up as an error on the request, including unsupported types
				// and failed casts. Nothing above this thread-pool callback would catch it.
				req.SetError(ex.Message);
			}
		}

		#region ITraderProvider implementation
		public ITrader GetTrader(ITraderContext context)
		{
			return new Trader(amgr, context);
		}
		#endregion

		#region IConfigurable implementation

		public object Settings
		{
			get
			{
				return amgr.Settings;
			}
			set
			{
				// The as cast yields null for both null and any other type, so both cases throw
				// InvalidSettingsException.
				var settings = value as Settings;
				if (settings == null)
					throw new InvalidSettingsException();
				amgr.Settings = settings;
			}
		}

		public FrameworkElement GetConfigElement()
		{
			// The editor works on a clone, so edits leave the live settings untouched until
			// ApplyConfig assigns them back through the validating setter.
			return new ConfigControl
			{
				DataContext = amgr.Settings.Clone()
			};
		}

		public void ApplyConfig(FrameworkElement element)
		{
			this.Settings = element.DataContext;
		}

		#endregion IConfigurable implementation

		public void Dispose()
		{
			amgr.Dispose();
		}
	}
}
