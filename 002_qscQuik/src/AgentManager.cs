/*
 * Keeps a connection to an external agent through named shared memory and builds the command
 * channel that other channels use. ConnectionManager gets OnStarting, OnStateCheck and OnStopped
 * as callbacks, with a 1000 ms check interval. OnStarting derives the executable path and the
 * kernel object names from settings.QuikFolder, and can launch the terminal. OnStateCheck opens
 * the agent's info memory and uses its lock to see whether the agent is alive. It then reads the
 * version and the command mutex name, and replaces CmdChannel when that name changes. OnStopped
 * releases CmdChannel and agentInfo, so the next check reopens both.
 */
using System;
using System.Threading;
using TaldaNix;
using TaldaNix.Connector;
using TaldaNix.Shared;

namespace qsc.Quik
{

  internal sealed class AgentManager : IDisposable
  {

    public CmdChannel CmdChannel { get; private set; }

    /// <summary>
    /// Serves both as the process name searched for in IsQuikRunning and as the base of the
    /// executable file name built in OnStarting.
    /// </summary>
    public const string QuikProcessName = "info";

    private const int stateCheckInterval = 1000;
    private const int checkerStopTimeout = 30 * 1000;

    private const string agentName = "TaldaNixAgent";
    /// <summary>
    /// Compared with the first Int32 in the info memory, but only when a new command channel is
    /// about to be built.
    /// </summary>
    private const int requiredAgentVersion = 7;

    private readonly ConnectionManager cmgr;

    /// <summary>
    /// These are empty until OnStarting runs. IsQuikRunning and the opening of agentInfo depend on
    /// them.
    /// </summary>
    private string quikExePath;
    private string infoMutexName, infoMemName;

    /// <summary>
    /// Stays null until OnStateCheck opens it. It is cleared again when the agent is found stopped
    /// or in OnStopped.
    /// </summary>
    private LckMemory agentInfo;

    public readonly IConnectorContext Context;

    private Settings settings = new Settings();

    public AgentManager(IConnectorContext context)
    {
      this.Context = context;
      cmgr = new ConnectionManager(
        context, stateCheckInterval, checkerStopTimeout, false,
        OnStateCheck, OnStarting, OnStopped);
    }

    public Settings Settings
    {
      get { return settings; }
      // Paths and names are derived from the folder only in OnStarting, so the connection manager
      // is restarted for a new value to take effect.
      set
      {
        settings = value;
        cmgr.Restart();
      }
    }

    public void Attach(DataChannel dc)
    {
      cmgr.Attach(dc);
    }

    public void Detach(DataChannel dc)
    {
      cmgr.Detach(dc);
    }

    /// <summary>
    /// Matches each process by its full executable path, so a terminal started from another folder
    /// does not count. Any exception, such as one from reading MainModule, ends the scan and
    /// returns what was found so far.
    /// </summary>
    private bool IsQuikRunning()
    {
      bool result = false;

      try {
        foreach (var p in System.Diagnostics.Process.GetProcessesByName(QuikProcessName)) {
          if (!result && p.MainModule.FileName == quikExePath)
            result = true;
          p.Dispose();
        }
      } catch {
      }
      return result;
    }

    private void OnStarting()
    {
      // For example, folder C:\Q gives path C:\Q\info.exe and mutex name TaldaNixAgent$C::Q.
      // Backslashes are replaced because Windows treats a backslash in a kernel object name as a
      // namespace separator.
      quikExePath = settings.QuikFolder + "\\" + QuikProcessName + ".exe";
      infoMutexName = "TaldaNixAgent$" + settings.QuikFolder.Replace('\\', ':');
      infoMemName = infoMutexName + "$mem";

      // A launch failure is only logged, and the state checks go on as usual.
      if (settings.StartQuik && !IsQuikRunning())
        try {
          // Disposing the Process object releases only the handle; the started program keeps
          // running.
          using (var p = new System.Diagnostics.Process()) {
            p.StartInfo.FileName = quikExePath;
            p.StartInfo.WorkingDirectory = settings.QuikFolder;
            p.Start();
          }
          cmgr.PutInfo("Успешный запуск " + quikExePath);
        } catch {
          cmgr.PutInfo("Не удалось запустить " + quikExePath);
        }
    }

    /// <summary>
    /// Every failure below ends up as a ConnectorException message. The outer catch reports it and
    /// tears down any command channel, so a failed check never leaves a half-built connection.
    /// </summary>
    private void OnStateCheck()
    {
      try {

        // Проверка соединения с информационной памятью
        if (agentInfo == null) {
          if (String.IsNullOrEmpty(settings.QuikFolder)) {
            cmgr.FatalError("Подключение не настроено");
            return;
          }
          try {
            // If the memory cannot be opened, the error tells apart a terminal that is running
            // without the agent from a terminal that is not running at that path.
            agentInfo = new LckMemory(infoMutexName, infoMemName, false);
          } catch {
            // Не удалось открыть память агента
            if (IsQuikRunning())
              throw new ConnectorException("Не удалось установить связь с агентом");
            else
              throw new ConnectorException("Терминал по заданному пути не запущен");
          }
        }
        // Блокировка памяти
        try {
          // The agent is expected to hold this lock. Acquiring it at once, or getting
          // AbandonedMutexException because its owner exited, both mean the agent has stopped. In
          // either case the lock is held here, so it is released, and agentInfo is disposed and
          // cleared so that the next check reopens it.
          if (agentInfo.TryLock(0))
            // Так не должно быть
            throw new AbandonedMutexException();
        } catch (AbandonedMutexException) {
          // Агент завершил работу
          agentInfo.Unlock();
          agentInfo.Dispose();
          agentInfo = null;
          throw new ConnectorException("Агент остановлен");
        }
        // Чтение параметров
        agentInfo.Offset = 0;
        int ver;
        string cmdMutexName;
        try {
          ver = agentInfo.ReadInt32();
          cmdMutexName = agentInfo.ReadString();
        } catch {
          // Не удалось прочитать данные
          throw new ConnectorException("Ошибка установки соединения с агентом");
        }
        // A changed command mutex name shows that the agent was restarted. With the same name, the
        // check ends after reading the first two fields.
        if (CmdChannel == null || CmdChannel.MutexName != cmdMutexName) {
          if (CmdChannel != null) {
            cmgr.PutInfo("Уничтожение канала управления...");
            cmgr.SetDisconnected(null);   // Для принудительного завершения диалога
            CmdChannel.Dispose();
            CmdChannel = null;
          }
          // The version is checked after the old channel is torn down, so an incompatible agent
          // leaves no channel behind.
          if (ver != requiredAgentVersion)
            throw new ConnectorException("Несовместимая версия агента");
          string cmdMemName;
          string rqstEventName, rplyEventName;
          uint quikVersion;
          try {
            cmdMemName = agentInfo.ReadString();
            agentInfo.ReadInt32();
            rqstEventName = agentInfo.ReadString();
            rplyEventName = agentInfo.ReadString();
            quikVersion = (uint)agentInfo.ReadInt32();
          } catch {
            // Не удалось прочитать данные
            throw new ConnectorException("Ошибка согласования соединения с агентом");
          }
          try {
            // The top three bytes of quikVersion hold the terminal version, shown as A.B.C.
            uint verA = (quikVersion >> 24) & 0xff;
            uint verB = (quikVersion >> 16) & 0xff;
            uint verC = (quikVersion >> 8) & 0xff;
            // For example, quikVersion 0x08130200 is shown as 8.19.2; the low byte is not shown.
            cmgr.PutInfo("Подключение к QUIK " + verA + "." + verB + "." + verC + "...");
            // The constructor opens the agent's existing events, and it throws if the agent has
            // not created them.
            CmdChannel = new CmdChannel(
              cmdMutexName, cmdMemName, rqstEventName, rplyEventName);
          } catch {
            throw new ConnectorException("Ошибка создания канала управления агентом");
          }
          // The connected state is set only after the new channel exists.
          cmgr.SetConnected();
        }

      } catch (Exception ex) {

        // Не удалось подключиться
        cmgr.PutError(ex.Message);
        if (CmdChannel != null) {
          cmgr.SetDisconnected(null);   // Для принудительного завершения диалога
          CmdChannel.Dispose();
          CmdChannel = null;
        }
      }
    }

    /// <summary>
    /// CmdChannel is released before the info memory, and both fields are cleared so that the next
    /// OnStateCheck rebuilds them from the current settings.
    /// </summary>
    private void OnStopped()
    {
      // Смена параметров подключения
      if (CmdChannel != null) {
        cmgr.SetDisconnected(null);   // Для принудительного завершения диалога
        CmdChannel.Dispose();
        CmdChannel = null;
      }
      if (agentInfo != null) {
        agentInfo.Dispose();
        agentInfo = null;
      }
    }

    /// <summary>
    /// Only stops the connection manager; CmdChannel and agentInfo are released in OnStopped, not
    /// here.
    /// </summary>
    public void Dispose()
    {
      cmgr.Stop();
    }

  } // AgentManager

}
