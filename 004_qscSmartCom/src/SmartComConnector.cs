/*
 * Exposes SmartCOM as a single-instance connector. The constructor cleans old client logs,
 * initializes the shared SmartCom connection and creates the quote, deal and auxiliary-info
 * providers, and Subscribe and Unsubscribe route to these by request type. Fixed-data requests for
 * securities and accounts run on the thread pool, and each trader context gets a new Trader.
 * Settings are read and replaced through SmartCom.Settings, and the configuration control edits a
 * copy of them.
 */
using System;
using System.Threading;
using System.Windows;
using TaldaNix.Data;
using TaldaNix.Data.Fixed;
using TaldaNix.Connector;
using TaldaNix.Shared;

namespace qsc.SmartCom
{
	[Connector("SmartCOM", QuotesProvider = true, DealsProvider = true,
		AuxInfoProvider = true, TraderProvider = true, StopOrderTrader = true)]
	public sealed class SmartComConnector : IConnector, ITraderProvider, IConfigurable
	{
		static int instances;

		readonly QuotesProvider quotesProvider;
		readonly DealsProvider dealsProvider;
		readonly AuxInfoProvider auxInfoProvider;

		/// <summary>Тип настроек соединителя</summary>
		public Type SettingsType
		{
			get { return typeof(Settings); }
		}

		/// <summary>Создание соединителя</summary>
		public SmartComConnector(IConnectorContext context)
		{
			// Atomically moves instances from 0 to 1; if it was already 1, another connector is
			// live and this one is refused.
			if(Interlocked.CompareExchange(ref instances, 1, 0) != 0)
				throw new MultipleNotSupportedException();
			try
			{
				LogHelper.CleanFiles(context.LogPath, "smartcom3-cli.log.????-??-??_??????", context.LogFilesTtl);
				SmartCom.Initialize(context);
				quotesProvider = new QuotesProvider();
				dealsProvider = new DealsProvider();
				auxInfoProvider = new AuxInfoProvider();
			}
			catch
			{
				// Releases the slot when setup fails, so a later attempt can still construct a
				// connector.
				Interlocked.Exchange(ref instances, 0);
				throw;
			}
		}

		/// <summary>Уничтожение соединителя</summary>
		public void Dispose()
		{
			// Providers are disposed before the shared connection is stopped, and the slot is
			// freed last.
			quotesProvider.Dispose();
			dealsProvider.Dispose();
			auxInfoProvider.Dispose();
			SmartCom.Stop();
			Interlocked.Exchange(ref instances, 0);
		}

		/// <summary>Подписка на потоковые данные</summary>
		public void Subscribe(StreamDataRequest request)
		{
			switch(request.Type)
			{
			case StreamDataRequestType.Quotes:
				quotesProvider.Subscribe(request); break;
			case StreamDataRequestType.Deals:
				dealsProvider.Subscribe(request); break;
			case StreamDataRequestType.AuxInfo:
				auxInfoProvider.Subscribe(request); break;
			default:
				throw new RequestNotSupportedException();
			}
		}

		/// <summary>Отписка от потоковых данных</summary>
		public void Unsubscribe(StreamDataRequest request)
		{
			switch(request.Type)
			{
			case StreamDataRequestType.Quotes:
				quotesProvider.Unsubscribe(request); break;
			case StreamDataRequestType.Deals:
				dealsProvider.Unsubscribe(request); break;
			case StreamDataRequestType.AuxInfo:
				auxInfoProvider.Unsubscribe(request); break;
			default:
				throw new RequestNotSupportedException();
			}
		}

		/// <summary>Запрос фиксированных данных</summary>
		public void RequestFixedData(FixedDataRequest request)
		{
			// Returns at once; the outcome reaches the caller through Complete or SetError on the
			// request.
			ThreadPool.QueueUserWorkItem(ProcessFixedDataRequest, request);
		}

		void ProcessFixedDataRequest(object state)
		{
			var request = (FixedDataRequest)state;
			string error = null;
			try
			{
				switch(request.Type)
				{
				case FixedDataType.Securities:
					error = new Securities((SecuritiesRequest)request).Process();
					break;
				case FixedDataType.Accounts:
					error = new Accounts((AccountsRequest)request).Process();
					break;
				default:
					throw new RequestNotSupportedException();
				}
			}
			catch(Exception e) { error = e.Message; }
			// Any exception, including an unsupported type or a failed cast, becomes the request's
			// error; Process signals failure with a non-null string.
			if(error == null)
				request.Complete();
			else
				request.SetError(error);
		}

		/// <summary>Получение торговой поддержки</summary>
		public ITrader GetTrader(ITraderContext request)
		{
			return new Trader(request);
		}

		#region IConfigurable members

		/// <summary>Настройки соединителя</summary>
		public object Settings
		{
			get { return SmartCom.Settings; }
			set
			{
				// A null or foreign object is rejected rather than stored.
				var s = value as Settings;
				if(s == null)
					throw new InvalidSettingsException();
				SmartCom.Settings = s;
			}
		}

		/// <summary>Получение элемента конфигурирования</summary>
		public FrameworkElement GetConfigElement()
		{
			var element = new ConfigControl();
			// Editing a clone leaves the live settings untouched until ApplyConfig; the password
			// is copied by hand in both directions instead of through the data context.
			var settings = (Settings)SmartCom.Settings.Clone();
			element.DataContext = settings;
			element.Password = settings.Password;
			return element;
		}

		/// <summary>Сохранение конфигурации</summary>
		/// <param name="element">Измененный ранее элемент</param>
		public void ApplyConfig(FrameworkElement element)
		{
			var c = (ConfigControl)element;
			var s = c.DataContext as Settings;
			if(s != null)
			{
				s.Password = c.Password;
				SmartCom.Settings = s;
			}
		}
		#endregion
	}
}
