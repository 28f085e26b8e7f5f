/*
 * Runs the Transaq connection lifecycle through ConnectionManager callbacks. OnStarting builds a
 * TXmlCommander from the selected server's library. OnStateCheck runs every check interval and
 * connects again when the link is down and the connect timeout has passed. OnStopped disconnects
 * and releases the commander. Messenger events on the poll thread update the board map, the client
 * list and two flags, isConnected and serverReady. The manager is told the link is up only once
 * the server reports connected and, when Settings.ReadyCheck is on, the first positions update has
 * arrived.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using TaldaNix.Data;
using TaldaNix.Connector;
using TaldaNix.Shared;
using TXml;

namespace qsc.Transaq
{
    internal sealed class ConnectorCore : IDisposable
    {
        private const string srvListFile = "srvlist.ini";
        private const int stateCheckInterval = 1000;
        private const int checkerStopTimeout = 130000;
        /// <summary>
        /// Given to SpinWaiter.WaitFor in OnStopped as the bound on waiting for the server to
        /// confirm a disconnect.
        /// </summary>
        private const int disconnectTimeout = 2500;

        // коды ошибок и сообщения
        private const string authFailedText = "Неверный идентификатор, пароль";
        private const string tcFailedText = "Ошибка подключения";
        private const string srvVerFailedText = "Несовместимая версия сервера";

        /// <summary>
        /// Directory of this assembly. The server list file and the connector library are both
        /// looked up here.
        /// </summary>
        private static readonly string location = // каталог c ядром
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public static readonly string SrvListPath = // путь к srvlist.ini
            Path.Combine(location, srvListFile);

        private readonly string logPath;
        private readonly ConnectionManager cmgr;

        /// <summary>
        /// Parsed from settings.Server in OnStarting. Supplies the library name, address, port and
        /// request delay.
        /// </summary>
        private ServerInfo tServer; // выбранный сервер
        private TimeSpan connectTimeout;
        /// <summary>
        /// DateTime.MinValue means no attempt is pending. This lets the timeout check in
        /// OnStateCheck pass at once and suppresses the timeout message.
        /// </summary>
        private DateTime connectStarted;
        private bool serverReady, isConnected;
        private Settings settings;

        /// <summary>
        /// wBoards holds the last complete board list. BoardHandler fills nBoards until BoardsDone
        /// swaps the two.
        /// </summary>
        private Dictionary<string, TXmlBoard>
            wBoards, nBoards; // подключенные и новые

        // соединение с сервером
        public TXmlCommander Commander { get; private set; }

        public Settings Settings
        {
            get { return settings; }
            set
            {
                settings = value;
                // A restart makes new settings take effect, because OnStarting and OnStateCheck
                // read them.
                cmgr.Restart(); // переподключение
            }
        }

        // список торговых кодов
        private TXmlClient[] clients;

        public ConnectorCore(string logPath, IConnectorContext context)
        {
            settings = new Settings();
            wBoards = new Dictionary<string, TXmlBoard>(0);
            nBoards = new Dictionary<string, TXmlBoard>(0);
            clients = new TXmlClient[0];
            Messenger = new TXmlMessenger();
            this.logPath = logPath + @"\";
            cmgr = new ConnectionManager(
                context, stateCheckInterval, checkerStopTimeout, true,
                OnStateCheck, OnStarting, OnStopped);
            // Errors from the messenger go straight to the manager.
            Messenger.ErrorHandler += cmgr.PutError;
            Messenger.BoardHandler += BoardHandler;
            Messenger.BoardsDone += BoardsDone;
            Messenger.ClientHandler += ClientHandler;
            Messenger.PositionsHandler += PositionsHandler;
            Messenger.ServerStatusHandler += ServerStatusHandler;
        }

        public void Dispose() => cmgr.Stop();

        // присоединить-отсоединить потребителя данных
        public void Attach(IConnectionConsumer c) => cmgr.Attach(c);
        public void Detach(IConnectionConsumer c) => cmgr.Detach(c);

        // полученные данные
        public readonly TXmlMessenger Messenger;

        public ReadOnlyCollection<TXmlClient> GetClients() =>
            new ReadOnlyCollection<TXmlClient>(clients);

        // из сообщений сервера
        public string GetBoardName(string boardId)
        {
            TXmlBoard b;
            // An unknown id or a blank name gives the id in braces, so "B1" becomes "{B1}".
            return wBoards.TryGetValue(boardId, out b) &&
                   !string.IsNullOrWhiteSpace(b.Name) ?
                       b.Name : "{" + boardId + "}";
        }

        public int GetBoardMarket(string boardId)
        {
            TXmlBoard b;
            // Returns 0 for a board that is not in the last complete list.
            return !wBoards.TryGetValue(boardId, out b) ? 0 : b.Market;
        }

        // обработчики, вызываемые в poll-потоке
        private void BoardHandler(TXmlBoard b) => nBoards[b.Id] = b;
        /// <summary>
        /// Swapping references means a reader of wBoards sees either the old full list or the new
        /// one, never one that is half built.
        /// </summary>
        private void BoardsDone()
        {
            var tmp = nBoards;
            nBoards = new Dictionary<string, TXmlBoard>(0);
            wBoards = tmp;
        }

        private void ClientHandler(TXmlClient c)
        {
            // Removal and insertion build a new array, so a collection returned earlier by
            // GetClients keeps the old contents. Updating an existing id writes into the current
            // array.
            if (c.Remove) clients = Array.FindAll(
                clients, item => item.Id != c.Id);
            else
            {
                var index = Array.FindIndex(clients, item => item.Id == c.Id);
                if (index == -1)
                {
                    var tmp = clients;
                    Array.Resize(ref tmp, tmp.Length + 1);
                    tmp[clients.Length] = c;
                    clients = tmp;
                }
                else clients[index] = c;
            }
        }

        /// <summary>
        /// Sets serverReady on the first positions message after it was cleared. If the status
        /// already said connected, SetConnected is called here; otherwise ServerStatusHandler calls
        /// it later.
        /// </summary>
        private void PositionsHandler(object obj)
        {
            if (serverReady) return;
            // первое обновление позиций
            serverReady = true;
            if (isConnected) cmgr.SetConnected();
        }

        private void ServerStatusHandler(TXmlServerStatus status)
        {
            if (status.Connected == "true")
            {
                if (status.Recover) cmgr.PutInfo("Восстановление связи с сервером...");
                if (isConnected) return;
                isConnected = true;
                // Clearing connectStarted means that after a later disconnect, OnStateCheck finds
                // the timeout already elapsed and reconnects at its next tick without reporting a
                // timeout.
                connectStarted = DateTime.MinValue;
                // With ReadyCheck off, the positions update is not waited for.
                if (serverReady || !settings.ReadyCheck)
                {
                    serverReady = true;
                    cmgr.SetConnected();
                }
            }
            else
            {
                if (status.Connected == "error")
                {
                    connectStarted = DateTime.MinValue;
                    var text = string.IsNullOrWhiteSpace(status.Text) ?
                                     "{empty error}" : status.Text;
                    // Bad credentials and an incompatible server version are fatal. Any other
                    // error is reported, and OnStateCheck retries.
                    if (text.Contains(authFailedText))
                        cmgr.FatalError(
                            "Сервер отверг заданное имя пользователя или пароль");
                    else if (text.Contains(srvVerFailedText))
                        cmgr.FatalError(srvVerFailedText);
                    else
                    {
                        if (text == tcFailedText)
                            text += ". Вероятно, услуга Transaq Connector" +
                                " не активирована";
                        cmgr.PutError(text);
                    }
                }
                // The manager is notified only on a change from connected to disconnected; a
                // repeated disconnect status does nothing.
                if (!isConnected) return;
                isConnected = false;
                cmgr.SetDisconnected(null);
            }
        }

        // бросают TXmlConnectorException при обнаружении ошибки
        private void OnStarting()
        {
            // A missing login or password is fatal, and no commander is created here.
            if (string.IsNullOrEmpty(settings.Login) ||
                settings.Password.IsEmpty)
            {
                cmgr.FatalError("Подключение не настроено");
                return;
            }
            wBoards = new Dictionary<string, TXmlBoard>(0);
            clients = new TXmlClient[0];
            // ConnectTimeout is in seconds, so 30 gives a 30-second wait before a pending attempt
            // is abandoned.
            connectTimeout = new TimeSpan(0, 0, settings.ConnectTimeout);
            connectStarted = DateTime.MinValue;
            try
            {
                tServer = new ServerInfo(settings.Server);
                Commander = new TXmlCommander(Path.Combine(
                                                  location, tServer.Lib));
                Messenger.Attach(Commander.Connector);
            }
            catch (Exception ex)
            {
                // Failing to parse the server or to load the library is fatal.
                cmgr.FatalError(ex.Message);
            }
        }

        private void OnStateCheck()
        {
            if (Commander == null) return;
            if (!isConnected)
            {
                var utcNow = DateTime.UtcNow;
                // If an attempt started at time t with a 30-second timeout, the next attempt comes
                // at the first check at or after t+30 s.
                if (utcNow - connectStarted < connectTimeout) return;
                try
                {
                    // Only a real pending attempt is reported as timed out.
                    if (connectStarted != DateTime.MinValue)
                        cmgr.PutError("Превышено время ожидания соединения");
                    Commander.UnInitialize();
                    connectStarted = utcNow;
                    // Cleared so the new session waits again for its own positions.
                    serverReady = false;
                    Commander.Initialize(logPath, settings.LogLevel);
                    cmgr.PutInfo("Установка соединения...");
                    Commander.SendConnect(
                        settings.Login, settings.Password,
                        tServer.Address, tServer.Port, tServer.RQDelay,
                        settings.ProxyType, settings.ProxyAddr,
                        settings.ProxyPort.ToString(), settings.ProxyLogin,
                        settings.ProxyPassword,
                        settings.SessionTimeout, settings.RequestTimeout);
                }
                catch (Exception ex)
                {
                    // Resetting lets a retry happen at the next check instead of after a full
                    // timeout.
                    connectStarted = DateTime.MinValue;
                    cmgr.PutError(ex.Message);
                }
            }
            else if (!serverReady)
                cmgr.PutError("Сервер не готов (нет позиций)");
        }

        private void ForceDisconnect(string text)
        {
            isConnected = false;
            cmgr.PutError(text);
        }

        /// <summary>
        /// If connected, sends a disconnect and waits, bounded by disconnectTimeout, for
        /// ServerStatusHandler on the poll thread to clear isConnected. Errors during teardown are
        /// swallowed. If the flag is still set afterwards, it is cleared and an error is reported.
        /// </summary>
        private void OnStopped()
        {
            if (Commander == null) return;
            if (isConnected)
            {
                try
                {
                    Commander.SendDisconnect();
                    SpinWaiter.WaitFor(ref isConnected, false, disconnectTimeout);
                }
                catch (Exception ex) { ForceDisconnect(
                    "Ошибка отключения от сервера: " + ex.Message); }
            }
            try
            {
                Commander.UnInitialize();
                Commander.Dispose();
                Commander = null;
            }
            catch { }
            if (isConnected) ForceDisconnect(
                "Превышено время ожидания отключения");
        }
    }
}
