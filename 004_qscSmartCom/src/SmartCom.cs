/*
 * Holds the process-wide SmartCOM connection state. Initialize must run first, because it creates
 * the ConnectionManager that every other member here uses. Consumers attach to and detach from
 * that manager. The server's Connected and Disconnected handlers update the isConnected and
 * tryingConnect flags and report state, errors or fatal errors to it.
 */
using System;
using System.IO;
using System.Reflection;
using SmartCOM3Lib;
using TaldaNix.Data;
using TaldaNix.Connector;
using TaldaNix.Shared;

namespace qsc.SmartCom
{
	/// <summary>Подключение к серверам SmartCOM</summary>
	internal static partial class SmartCom
	{
		#region Static

		const string srvListFile = "srvlist.ini";

		const int stateCheckInterval = 1000;
		const int checkerStopTimeout = 60000;
		const int disconnectTimeout = 1000;

		/// <summary>
		/// Directory of this assembly, so srvlist.ini is read from beside the connector rather than
		/// from the working directory.
		/// </summary>
		static readonly string location = Path.GetDirectoryName(
			Assembly.GetExecutingAssembly().Location);
		public static readonly string SrvListPath = Path.Combine(location, srvListFile);

		const int classNotReg = unchecked((int)0x80040154);

		#endregion

		static IConnectorContext context;
		static ConnectionManager cmgr;
		static bool isConnected, tryingConnect;

		/// <summary>Объект сервера SmartCOM</summary>
		public static StServerClass Server { get; private set; }

		static Settings settings = new Settings();
		/// <summary>Настройки подключения к серверам SmartCOM</summary>
		public static Settings Settings
		{
			get { return settings; }
			// Replacing the settings restarts the manager so they take effect; before Initialize,
			// cmgr is null and this throws.
			set
			{
				settings = value;
				cmgr.Restart();
			}
		}

		/// <summary>Установка соединения с сервером SmartCOM</summary>
		public static void Initialize(IConnectorContext context)
		{
			SmartCom.context = context;
			cmgr = new ConnectionManager(
				context,
				stateCheckInterval, checkerStopTimeout,
				false, OnStateCheck, null, OnStopped
			);
		}

		/// <summary>Регистрация потребителя подключения</summary>
		public static void Attach(IConnectionConsumer c)
		{
			cmgr.Attach(c);
		}

		/// <summary>Внеерегистрация потребителя подключения</summary>
		public static void Detach(IConnectionConsumer c)
		{
			cmgr.Detach(c);
		}

		static void Server_Connected()
		{
			cmgr.SetConnected();
			isConnected = true;
			tryingConnect = false;
		}

		/// <summary>
		/// Newlines become spaces and edge dots and spaces are trimmed, so "Link lost.\r\n" becomes
		/// "Link lost". While connected this is a disconnection; otherwise it is a failed attempt,
		/// fatal for bad credentials.
		/// </summary>
		static void Server_Disconnected(string reason)
		{
			if(reason != null)
				reason = reason.Replace("\r\n", " ").Trim(new char[] { ' ', '.', '\r', '\n' });
			if(isConnected)
			{
				if(String.IsNullOrWhiteSpace(reason)) reason = null;
				cmgr.SetDisconnected(reason);
				isConnected = false;
			}
			else
			{
				if(String.IsNullOrWhiteSpace(reason))
					cmgr.PutError("Ошибка подключения SmartCOM к серверу");
				else if(reason.Contains("Bad user name or password"))
					cmgr.FatalError(reason);
				else
					cmgr.PutError(reason);
			}
			tryingConnect = false;
		}

		/// <summary>
		/// Unlike Server_Disconnected, this only clears the flag and reports an error, without
		/// calling SetDisconnected.
		/// </summary>
		static void ForceDisconnect(string text)
		{
			isConnected = false;
			cmgr.PutError(text);
		}

		/// <summary>Останов соединения с сервером SmartCOM</summary>
		public static void Stop()
		{
			cmgr.Stop();
		}
	}
}
