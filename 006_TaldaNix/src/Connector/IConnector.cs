using System;
using System.Windows;
using TaldaNix.Data;
using TaldaNix.Data.Fixed;

namespace TaldaNix.Connector
{
	/// <summary>
	/// Коннектор: класс подключаемой сборки qsc.*.dll с атрибутом <see cref="ConnectorAttribute"/>
	/// и открытым конструктором, принимающим <see cref="IConnectorContext"/>.
	/// </summary>
	public interface IConnector : IDisposable
	{
		void Subscribe(StreamDataRequest request);
		void Unsubscribe(StreamDataRequest request);
		void RequestFixedData(FixedDataRequest request);
	}

	/// <summary>Окружение, которое программа дает коннектору.</summary>
	public interface IConnectorContext
	{
		int InstanceId { get; }
		string AppName { get; }
		Version AppVersion { get; }
		string WorkPath { get; }
		string LogPath { get; }
		int LogFilesTtl { get; }
		void PutStatus(StatusType type, string text);
	}

	/// <summary>Коннектор с настройками, которые программа хранит и дает редактировать.</summary>
	public interface IConfigurable
	{
		Type SettingsType { get; }
		object Settings { get; set; }
		FrameworkElement GetConfigElement();
		void ApplyConfig(FrameworkElement element);
	}

	public interface ITraderProvider
	{
		ITrader GetTrader(ITraderContext context);
	}

	/// <summary>Окружение трейдера: инструмент, счет и вывод состояния.</summary>
	public interface ITraderContext
	{
		Security Security { get; }
		Account Account { get; }
		void PutStatus(StatusType type, string text);
	}

	public delegate void TraderReplyHandler(TraderReply reply);

	/// <summary>
	/// Трейдер: выставляет и снимает заявки; цены в тиках, возвращается номер транзакции.
	/// </summary>
	public interface ITrader : IDisposable
	{
		event TraderReplyHandler TraderReplyHandler;
		int SendBuyOrder(int price, int quantity);
		int SendSellOrder(int price, int quantity);
		void KillOrder(long orderId);
	}

	public interface IStopOrderTrader
	{
		int SendBuyStopOrder(int stopPrice, int price, int quantity);
		int SendSellStopOrder(int stopPrice, int price, int quantity);
		void KillStopOrder(long stopOrderId);
	}
}
