/*
 * Runs one shared connection to the Transaq server through a CntrManager, which calls OnStarting,
 * then OnStateCheck periodically, and OnStopped when stopping. OnStarting clears cached boards,
 * credit securities and clients and hooks TXmlMessenger handlers. Those handlers fill the caches
 * that the public getters read, and they flip the two flags behind IsConnected. OnStateCheck
 * starts a new connect attempt whenever the link is down and connectTimeout has passed since the
 * last attempt. OnStopped disconnects, waits for the status handler to confirm, and then unhooks
 * the handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using TaldaNix.Shared;
using TXml;

namespace qsc.Transaq
{
    internal static class Transaq
    {
        const string srvListFile = "srvlist.ini";
        /// <summary>
        /// stateCheckInterval and checkerStopTimeout go to CntrManager, disconnectTimeout bounds
        /// the wait in OnStopped, and sessionTimeout is sent with each connect.
        /// </summary>
        const int stateCheckInterval = 1000, checkerStopTimeout = 60000,
            disconnectTimeout = 2500, sessionTimeout = 25;
        const string authFailedText = "Неверный идентификатор, пароль",
            tcFailedText = "Ошибка подключения";

        /// <summary>
        /// Declared before SrvListPath, so static initialization in textual order sets it first;
        /// SrvListPath is built from it.
        /// </summary>
        static readonly string location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        
        static readonly CntrManager cmgr = new CntrManager(stateCheckInterval, checkerStopTimeout, true, true,
            OnStateCheck, OnStarting, OnStopped);
        
        static Settings settings = new Settings();

        static HashSet<DoubleString> creditSecList = new HashSet<DoubleString>();
        
        static Dictionary<string, TXmlBoard> boards = new Dictionary<string, TXmlBoard>(0);
        static TXmlClient[] clients = new TXmlClient[0];

        /// <summary>
        /// Built from settings.ConnectTimeout seconds in OnStarting.
        /// </summary>
        static TimeSpan connectTimeout;
        /// <summary>
        /// DateTime.MinValue means no attempt is pending. Because now minus MinValue always exceeds
        /// connectTimeout, the next check connects at once.
        /// </summary>
        static DateTime connectStarted;
        
        /// <summary>
        /// isConnected follows the server status, and serverReady is set by positions or by status
        /// when ReadyCheck is off. Both must be true for IsConnected.
        /// </summary>
        static bool serverReady, isConnected;
        
        public static bool IsConnected
        {
            get { return isConnected && serverReady; }
        }
        
        public static event Action Connected
        {
            add    { cmgr.Connected += value; }
            remove { cmgr.Connected -= value; }
        }

        public static Settings Settings
        {
            get { return settings; }
            // Restarting the manager makes OnStarting read the new settings, including the connect
            // timeout.
            set
            {
                settings = value;
                cmgr.Restart();
            }
        }
        
        public static void Attach(IChannel c)
        {
            cmgr.Attach(c);
        }

        public static void Detach(IChannel c)
        {
            cmgr.Detach(c);
        }

        public static void Stop()
        {
            cmgr.Stop();
        }
        
        /// <summary>
        /// The wrapper shares the current array, so an in-place client update in ClientHandler
        /// shows through it. Add and remove operations replace the array instead.
        /// </summary>
        public static ReadOnlyCollection<TXmlClient> GetClients()
        {
            return new ReadOnlyCollection<TXmlClient>(clients);
        }

        /// <summary>
        /// Unknown ids or blank names return the id in braces, for example "{ABC}".
        /// </summary>
        public static string GetBoardName(string boardId)
        {
            TXmlBoard board;

            if (boards.TryGetValue(boardId, out board) &&
                !String.IsNullOrWhiteSpace(board.Name))
            {
                return board.Name;
            }
            
            return "{" + boardId + "}";
        }
        
        /// <summary>
        /// Returns 0 when the board is unknown.
        /// </summary>
        public static int GetBoardMarket(string boardId)
        {
            TXmlBoard board;
            
            if (!boards.TryGetValue(boardId, out board))
            {
                return 0;
            }
            
            return board.Market;
        }

        /// <summary>
        /// Argument order matches SecuritiesHandler, which keys on (SecCode, Board).
        /// </summary>
        public static bool CanUseCredit(string secCode, string board)
        {
            return creditSecList.Contains(new DoubleString(secCode, board));
        }

        /// <summary>
        /// Builds a new dictionary and swaps it in whole, so readers see either the old set or the
        /// complete new one. Duplicate ids keep the last entry.
        /// </summary>
        static void BoardsHandler(TXmlBoard[] obj)
        {
            var newBoards = new Dictionary<string, TXmlBoard>(obj.Length);
            
            foreach (var i in obj)
            {
                newBoards[i.Id] = i;
            }

            boards = newBoards;
        }
        
        /// <summary>
        /// Only adds entries; the set is emptied only by OnStarting.
        /// </summary>
        static void SecuritiesHandler(TXmlSecurity[] obj)
        {
            foreach (var i in obj)
            {
                if (i.OpMask.UseCredit == YesNo.Yes)
                {
                    creditSecList.Add(new DoubleString(i.SecCode, i.Board));
                }
            }
        }

        /// <summary>
        /// A client marked Remove is filtered out by id. Otherwise a known id is replaced in place,
        /// and an unknown one is appended by resizing a copy, filling its new last slot and then
        /// publishing it.
        /// </summary>
        static void ClientHandler(TXmlClient obj)
        {
            if (obj.Remove)
            {
                clients = Array.FindAll(clients, item => item.Id != obj.Id);
            }
            else
            {
                var i = Array.FindIndex(clients, item => item.Id == obj.Id);
                
                if (i == -1)
                {
                    var c = clients;
                    Array.Resize(ref c, c.Length + 1);
                    c[clients.Length] = obj;
                    clients = c;
                }
                else
                {
                    clients[i] = obj;
                }
            }
        }
        
        /// <summary>
        /// The first positions message marks the server ready. If the status already said
        /// connected, this is the moment the manager learns of the connection, so with ReadyCheck
        /// the connection is reported after both events in either order.
        /// </summary>
        static void PositionsHandler(object obj)
        {
            if (!serverReady)
            {
                serverReady = true;
                
                if (isConnected)
                {
                    cmgr.SetConnected();
                }
            }
        }
        
        /// <summary>
        /// Any status other than "true" drops an active connection. "error" also resets
        /// connectStarted, so the next check retries at once instead of waiting out the timeout.
        /// </summary>
        static void ServerStatusHandler(TXmlServerStatus status)
        {
            if (status.Connected == "true")
            {
                if (!isConnected)
                {
                    isConnected = true;
                    connectStarted = DateTime.MinValue;

                    if (serverReady || !settings.ReadyCheck)
                    {
                        serverReady = true;
                        cmgr.SetConnected();
                    }
                }
            }
            else
            {
                if (status.Connected == "error")
                {
                    connectStarted = DateTime.MinValue;

                    string err;

                    if (String.IsNullOrWhiteSpace(status.Text))
                    {
                        err = "{empty error}";
                    }
                    else
                    {
                        err = status.Text;
                    }

                    // Bad credentials are fatal, while other errors are only reported so that
                    // retries continue.
                    if (err.Contains(authFailedText))
                    {
                        cmgr.FatalError("Сервер отверг заданное имя пользователя или пароль");
                    }
                    else
                    {
                        // An exact match on tcFailedText gets extra explanatory text appended.
                        if (err == tcFailedText)
                        {
                            err += ". Вероятно, услуга Transaq Connector не активирована";
                        }

                        cmgr.PutError(err);
                    }
                }
                
                if (isConnected)
                {
                    isConnected = false;
                    cmgr.SetDisconnected("Соединение разорвано");
                }
            }
        }

        static void OnStarting()
        {
            boards = new Dictionary<string, TXmlBoard>(0);
            creditSecList = new HashSet<DoubleString>();
            clients = new TXmlClient[0];

            connectTimeout = new TimeSpan(0, 0, settings.ConnectTimeout);
            connectStarted = DateTime.MinValue;

            TXmlMessenger.ErrorHandler += cmgr.PutError;
            TXmlMessenger.Boards.Handler += BoardsHandler;
            TXmlMessenger.Securities.Handler += SecuritiesHandler;
            TXmlMessenger.Client.Handler += ClientHandler;
            TXmlMessenger.Positions.Handler += PositionsHandler;
            TXmlMessenger.ServerStatus.Handler += ServerStatusHandler;
        }
        
        /// <summary>
        /// Runs on every manager tick. Example: with ConnectTimeout 30, an attempt made at time t
        /// that is still unconnected at t+30s is reported as timed out and a new attempt starts in
        /// the same tick.
        /// </summary>
        static void OnStateCheck()
        {
            if (!isConnected)
            {
                var now = DateTime.UtcNow;
                
                if ((now - connectStarted) >= connectTimeout)
                {
                    try
                    {
                        if (connectStarted != DateTime.MinValue)
                        {
                            cmgr.PutError("Превышено время ожидания соединения");
                        }
                        
                        // Tears down any previous connector session before each new attempt.
                        TXmlHelper.UnInitialize();

                        // Missing credentials leave connectStarted unchanged and stop here.
                        if (String.IsNullOrEmpty(settings.Login) || settings.Password.IsEmpty)
                        {
                            cmgr.FatalError("Подключение не настроено");
                            return;
                        }

                        connectStarted = now;
                        serverReady = false;

                        // The messenger is attached before the connector is initialized and the
                        // connect command is sent; this order is kept.
                        TXmlMessenger.Attach();

                        TXmlHelper.Initialize(location + "\\", settings.LogLevel);

                        var srv = new TServer(settings.Server);
                        
                        // The request timeout is one below the session timeout, giving 25 and 24.
                        TXmlHelper.SendConnect(settings.Login, (string)settings.Password,
                            srv.Address, srv.Port, srv.RQDelay,
                            settings.ProxyType, settings.ProxyAddr,
                            settings.ProxyPort.ToString(), settings.ProxyLogin, (string)settings.ProxyPassword,
                            sessionTimeout, sessionTimeout - 1);
                    }
                    catch (Exception ex)
                    {
                        // Clearing the start time makes the next check retry at once.
                        connectStarted = DateTime.MinValue;
                        cmgr.PutError(ex.Message);
                    }
                }
            }
            else if (!serverReady)
            {
                // Repeats on every check while connected but still without positions.
                cmgr.PutError("Сервер не готов (нет позиций)");
            }
        }
        
        static void ForceDisconnect(string text)
        {
            isConnected = false;
            cmgr.PutError(text);
            cmgr.SetDisconnected("Соединение разорвано принудительно");
        }

        /// <summary>
        /// Handlers stay hooked during the wait, because only ServerStatusHandler clears
        /// isConnected. They are unhooked afterwards.
        /// </summary>
        static void OnStopped()
        {
            if (isConnected)
            {
                try
                {
                    TXmlHelper.SendDisconnect();
                    // Waits up to disconnectTimeout for isConnected to become false.
                    SpinWaiter.WaitFor(ref isConnected, false, disconnectTimeout);
                }
                catch (Exception ex)
                {
                    ForceDisconnect("Ошибка отключения от сервера: " + ex.Message);
                }
            }

            try
            {
                // Errors while uninitializing are ignored so that the handlers are still unhooked.
                TXmlHelper.UnInitialize();
            }
            catch
            {
            }

            TXmlMessenger.ErrorHandler -= cmgr.PutError;
            TXmlMessenger.Boards.Handler -= BoardsHandler;
            TXmlMessenger.Securities.Handler -= SecuritiesHandler;
            TXmlMessenger.Client.Handler -= ClientHandler;
            TXmlMessenger.Positions.Handler -= PositionsHandler;
            TXmlMessenger.ServerStatus.Handler -= ServerStatusHandler;

            // Still true here only if the server never confirmed the disconnect within the wait.
            if (isConnected)
            {
                ForceDisconnect("Превышено время ожидания отключения");
            }
        }
        
        public static readonly string SrvListPath = Path.Combine(location, srvListFile);
    }
}
