/*
 * Connects to Plaza2 and drives the lifecycle of the whole connection. The ConnectionManager calls
 * OnStarting to start and OnStopped to stop. OnStarting opens CGate, either restarts a private
 * router process whose port it reads from router.ini or uses the configured address, and then
 * starts the Auth system connection through the shared publisher loop. Protocol and Address, which
 * it sets, are later read by consumers such as P2Trader that Attach forwards to the manager.
 * OnStopped logs out, stops the loop, closes CGate and ends the router, in that order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;
using TaldaNix.Connector;
using TaldaNix.Data;
using TaldaNix.Shared;

namespace qsc.Plaza2
{
	// Коннектор к системе Plaza2

	internal sealed partial class Plaza2 : P2Publisher
	{
		#region Общие пути и имена файлов

		/// <summary>
		/// Directory of the running assembly; every ini, scheme and router path below is resolved
		/// from it.
		/// </summary>
		private static readonly string

			location = Path.GetDirectoryName(
				Assembly.GetExecutingAssembly().Location),

			cgateIniFilePath = Path.Combine(location, "cgate.ini");

		#endregion

		#region Роутер

		private const string
			routerExeFile = "P2MQRouter",
			routerDefFile = "router.def",
			routerIniFile = "router.ini";

		/// <summary>
		/// Full executable path, used both to start the router and to recognise leftovers of this
		/// same router among running processes.
		/// </summary>
		private static readonly string
			
			routerExeFilePath = Path.Combine(location, routerExeFile + ".exe");

		public static readonly string

			RouterDefFilePath = Path.Combine(location, routerDefFile),
			RouterIniFilePath = Path.Combine(location, routerIniFile);


		// События роутера
		private enum ResultMsgId : uint
		{
			// Условные данные результирующего потока

			// Соединение с роутером
			RouterConnected = 1,

			// Разъединение с роутером
			RouterDisconnected = 2,

			// Соединение с торговой системой,
			// обработанное роутером
			ConnectionConnected = 3,

			// Разъединение,
			// обработанное роутером
			ConnectionDisconnected = 4,

			// Провал процедуры аутентификации,
			// обработанный роутером
			LoginFailed = 5
		}
		#endregion

		#region Подключение

		// Условные идентификаторы сообщений команд

		private enum CommandMsgId : uint
		{
			// Запустить соединение с торговой системой
			RouterLogin = 1,

			// Запустить отсоединение от торговой системы
			RouterLogout = 2
		}

		private const string
			cgateIniFile = "cgate.ini",
			schemeFile = "scheme.ini",
			certKey = "YOUR_CGATE_KEY",
			testKey = "11111111",
			authAppName = "Auth";

		public static readonly string
			SchemeFilePath = Path.Combine(location, schemeFile);

		#endregion

		// -------------------------------------------------------

		public readonly IConnectorContext Context;

		/// <summary>
		/// Owns start, stop and restart, and calls back into OnStateCheck, OnStarting and
		/// OnStopped.
		/// </summary>
		private readonly ConnectionManager cmgr;

		private Process router;

		private string pubSettings, lsnSettings;

		/// <summary>
		/// cgateOpened lets OnStopped close CGate only when Open succeeded; logoutNeeded tracks
		/// whether a login was posted.
		/// </summary>
		private bool logoutNeeded, isConnected, cgateOpened;

		private Settings settings = new Settings();
		/// <summary>
		/// Milliseconds to sleep after launching the router before connecting to it.
		/// </summary>
		private const int waitForRouter = 1000;


		public Plaza2(IConnectorContext context)
		{
			Context = context;


			cmgr = new ConnectionManager(
				context,
				-1,
				-1,
				true,
				OnStateCheck,
				OnStarting,
				OnStopped);
		}


		public void Dispose()
		{
			cmgr.Stop();
		}

		public void Attach(IConnectionConsumer c)
		{
			cmgr.Attach(c);
		}

		public void Detach(IConnectionConsumer c)
		{
			cmgr.Detach(c);
		}


		protected override void OnError(string text)
		{
			Context.PutStatus(StatusType.Error, text);
		}

		public Settings Settings
		{
			get { return settings; }

			// Restarting the manager makes new settings take effect through a full stop and start
			// cycle.
			set
			{
				settings = value;
				cmgr.Restart();
			}
		}

		protected override int ProcessInterval { get { return 250; } }
		protected override string PubSettings { get { return pubSettings; } }
		protected override string LsnSettings { get { return lsnSettings; } }

		protected override Listener.MessageHandler LsnMsgHandler
		{
			get { return MessageHandler; }
		}

		public string Protocol { get; private set; }
		public string Address { get; private set; }


		private void OnStarting()
		{
			// Clearing the settings first lets OnStopped tell a failed start from a successful
			// one.
			pubSettings = lsnSettings = null;
			logoutNeeded = isConnected = false;

			try
			{
				var text = "Инициализация CGate";
				string key;
				if (settings.UseTestKey)
				{
					key = testKey;
					text += " с тестовым ключом...";
				}
				else
				{
					key = certKey;
					text += "...";
				}
				cmgr.PutInfo(text);

				CGate.Open("ini=" + cgateIniFilePath + ";key=" + key);
				cgateOpened = true;
			}
			catch (Exception ex)
			{
				// A failure here ends the start before any router or connection exists, and
				// cgateOpened stays false.
				cmgr.FatalError("Ошибка инициализации CGate: " + ex.Message);
				return;
			}

			if (settings.UsePrivateRouter)
			{
				// Инициализация роутера

				try
				{
					// Завершить старый роутер, если он висит
					foreach (var p in Process.GetProcessesByName(routerExeFile))
					{
						try
						{
							// Only processes run from this exact executable path are killed, so
							// other routers are left alone; a process whose module cannot be read
							// is skipped silently.
							if (p.MainModule.FileName == routerExeFilePath &&
								!p.HasExited) p.Kill();
						}
						catch
						{
						}
					}


					// Получить параметры для подключения клиента
					try
					{
						var routerIni = new IniFile();
						routerIni.Load(RouterIniFilePath);

						var port = routerIni[routerExeFile, "port"];
						var def = routerIni["ROUTEINFO", "default"];

						// A missing port or default route is thrown as FileNotFoundException, so
						// it ends in the same "not configured" branch as an absent ini file.
						if (port == null || port.Count == 0 ||
							port[0].Length == 0 ||
							def == null || def.Count == 0)
							throw new FileNotFoundException();

						Protocol = "p2lrpcq";
						Address = "127.0.0.1:" + port[0];
					}
					catch (FileNotFoundException)
					{
						cmgr.FatalError("Роутер не настроен");
						return;
					}


					// Инициализировать роутер
					
					router = new Process();
					router.StartInfo.FileName = routerExeFilePath;
					router.StartInfo.Arguments = "\"/INI:" + RouterIniFilePath + "\" \"/DIR:" + location;
					router.StartInfo.UseShellExecute = false;
					router.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
					router.StartInfo.CreateNoWindow = true;

					router.Start();

					// Дадим роутеру подняться
					Thread.Sleep(waitForRouter);
				}
				catch (Exception ex)
				{
					cmgr.FatalError("Ошибка инициализации роутера: " + ex.Message);
					return;
				}
			}
			else
			{
				// Without the private router, an address must be configured; a blank one is a
				// fatal error.
				if (string.IsNullOrWhiteSpace(settings.Address))
				{
					cmgr.FatalError("Подключение не настроено");
					return;
				}

				Protocol = settings.Protocol;
				Address = settings.Address;
			}

			pubSettings = "p2sys://;name=AuthPub";
			lsnSettings = "p2sys://;name=AuthLsn";

			// This connection carries the router's own system stream, used for login and logout;
			// like the trading connections, it runs over Protocol and Address.
			Start(Protocol, Address, settings.AppNamePrefix, authAppName,
				settings.AuxParameters);
		}


		private void OnStateCheck()
		{
			
		}


		private void OnStopped()
		{
			// Both settings are set only after a successful OnStarting, so logout and the router's
			// end are skipped for a failed start; CGate is closed whenever it was opened.
			bool started = pubSettings != null && lsnSettings != null;
			if (started)
			{
				// Logout is posted under connectionLock so it cannot interleave with the connection loop using
				// the publisher, and before Stop, while the publisher is still open.
				lock (connectionLock) SendLogoutMessage();
				Stop();
			}

			if (cgateOpened)
			{
				try
				{
					CGate.Close();
				}
				catch (Exception ex)
				{
					OnError("Ошибка закрытия CGate: " + ex.Message);
				}
				cgateOpened = false;
			}

			if (started && router != null)
			{
				// Завершение роутера
				try { if (!router.HasExited) router.Kill(); }
				catch (Exception ex)
				{
					OnError("Ошибка остановки роутера: " + ex.Message);
				}

				router.Dispose();
				router = null;
			}
		}

		/// <summary>
		/// The publisher must be open before this is called. logoutNeeded is set only after Post
		/// succeeds, so a failed login never triggers a logout.
		/// </summary>
		private void SendLoginMessage()
		{
			cmgr.PutInfo("Аутентификация...");

			DataMessage msg = null;
			try
			{
				msg = (DataMessage)Publisher.NewMessage(
					MessageKeyType.KEY_ID, CommandMsgId.RouterLogin);

				msg["loginstr"].set(
					"USERNAME=" + settings.Login +
						";PASSWORD=" + (string)settings.Password);

				Publisher.Post(msg, 0);

				logoutNeeded = true;
				// Признак того, что надо отправить logout
				// в случае отключения
			}
			catch (Exception ex)
			{
				OnException("Ошибка отправки сообщения аутентификации", ex);
			}
			finally
			{
				if (msg != null) msg.Dispose();
			}
		}

		private void SendLogoutMessage()
		{
			// The flag is cleared before posting, so each successful login is followed by at most
			// one logout attempt, even if posting fails.
			if (!logoutNeeded) return;

			logoutNeeded = false;

			cmgr.PutInfo("Выход из системы...");

			DataMessage msg = null;
			try
			{
				msg = (DataMessage)Publisher.NewMessage(
					MessageKeyType.KEY_ID,
					CommandMsgId.RouterLogout);

				Publisher.Post(msg, 0);
			}
			catch (Exception ex)
			{
				OnException("Ошибка отправки сообщения выхода из системы", ex);
			}
			finally
			{
				if (msg != null) msg.Dispose();
			}
		}

		/// <summary>
		/// Only the first call after a connection reports a disconnect to the manager; later calls
		/// are just logged as information.
		/// </summary>
		private void TryDisconnect(string text)
		{
			if (isConnected)
			{
				isConnected = false;
				cmgr.SetDisconnected(text);
			}
			else
				cmgr.PutInfo(text);
		}
	}
}
