/*
 * Exposes the Rithmic session to the host as a single-instance connector that streams quotes and
 * deals, serves fixed data, creates traders and edits settings. Construction claims a static
 * instance flag, initializes the shared session and builds both stream providers. Dispose releases
 * them, stops the session and frees the flag. Stream requests go to a provider by type. Fixed-data
 * requests run on a pool thread through a short-lived channel whose ProcessRequest returns an
 * error text or null.
 */
using System;
using System.Threading;
using System.Windows;
using TaldaNix.Connector;
using TaldaNix.Data;
using TaldaNix.Data.Fixed;
using TaldaNix.Shared;

namespace qsc.Rithmic
{
	[Connector
	(
		"Rithmic",
		QuotesProvider = true,
		DealsProvider = true,
		DealsHistoryProvider = true,
		TraderProvider = true,
		StopOrderTrader = true,
		TextLogo = "\u2003 Trading Platform by Rithmic™ \u2003 Powered by OMNE™"
	)]
	public sealed class RithmicConnector : IConnector, ITraderProvider, IConfigurable
	{
		static int instances;

		readonly QuotesProvider quotesProvider;
		readonly DealsProvider dealsProvider;

		public Type SettingsType
		{
			get { return typeof(Settings); }
		}

		public RithmicConnector(IConnectorContext context)
		{
			// The flag goes from 0 to 1 only for the first live instance; any further constructor
			// throws until Dispose resets it.
			if (Interlocked.CompareExchange(ref instances, 1, 0) != 0)
			{
				throw new MultipleNotSupportedException();
			}
			try
			{
				LogHelper.CleanFiles(context.LogPath, "rithmic.log.???", context.LogFilesTtl);
				Rithmic.Initialize(context);
				quotesProvider = new QuotesProvider();
				dealsProvider  = new DealsProvider();
			}
			catch
			{
				// Resetting on failure lets a later attempt construct again.
				Interlocked.Exchange(ref instances, 0);
				throw;
			}
		}

		public void Dispose()
		{
			quotesProvider.Dispose();
			dealsProvider.Dispose();
			Rithmic.Stop();
			Interlocked.Exchange(ref instances, 0);
		}

		#region IConnector
		public void Subscribe(StreamDataRequest request)
		{
			switch(request.Type)
			{
				case StreamDataRequestType.Quotes:
					quotesProvider.Subscribe(request);
					break;
				case StreamDataRequestType.Deals:
					dealsProvider.Subscribe(request);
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
					quotesProvider.Unsubscribe(request);
					break;
				case StreamDataRequestType.Deals:
					dealsProvider.Unsubscribe(request);
					break;
				default:
					throw new RequestNotSupportedException();
			}
		}
		#endregion

		#region IFixedDataProvider
		public void RequestFixedData(FixedDataRequest request)
		{
			ThreadPool.QueueUserWorkItem(ProcessFixedDataRequest, request);
		}

		/// <summary>
		/// Every exception, including the unsupported-type one and a failed cast, becomes an error
		/// text, so the request ends with either Complete or SetError.
		/// </summary>
		void ProcessFixedDataRequest(object state)
		{
			FixedDataRequest request = (FixedDataRequest)state;

			string error = null;
			try
			{
				switch (request.Type)
				{
					case FixedDataType.Securities:
						error = new Securities((SecuritiesRequest)request).ProcessRequest();
						break;
					case FixedDataType.Accounts:
						error = new Accounts((AccountsRequest)request).ProcessRequest();
						break;
					case FixedDataType.DealHistory:
						error = new History((DealHistoryRequest)request).ProcessRequest();
						break;
					default:
						throw new RequestNotSupportedException();
				}
			}
			catch (Exception ex)
			{
				error = ex.Message;
			}
			if (error == null) request.Complete();
			else request.SetError(error);
		}
		#endregion

		#region ITraderProvider
		public ITrader GetTrader(ITraderContext context)
		{
			return new Trader(context, Rithmic.Context);
		}
		#endregion

		#region IConfigurable
		public object Settings
		{
			get { return Rithmic.Settings;	}
			set
			{
				// Anything other than a Settings instance, null included, is rejected.
				Settings s = value as Settings;
				if (s == null)
				{
					throw new InvalidSettingsException();
				}
				Rithmic.Settings = s;
			}
		}

		public FrameworkElement GetConfigElement()
		{
			ConfigControl cc = new ConfigControl();
			// A clone is edited, so the live settings change only when ApplyConfig assigns the
			// edited copy back.
			Settings s = (Settings)Rithmic.Settings.Clone();
			cc.DataContext = s;
			// The password travels apart from DataContext and is copied back into the settings in
			// ApplyConfig.
			cc.Password = s.Password;
			return cc;
		}

		public void ApplyConfig(FrameworkElement element)
		{
			ConfigControl cc = (ConfigControl)element;
			// If DataContext is not a Settings, the current settings stay as they are.
			Settings s = cc.DataContext as Settings;
			if (s != null)
			{
				s.Password = cc.Password;
				Rithmic.Settings = s;
			}
		}
		#endregion
	}
}
