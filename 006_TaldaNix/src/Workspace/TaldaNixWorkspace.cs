/*
 * Holds application-wide workspace settings as public fields with defaults: persisted counters and
 * license text, nested settings and window data, folder and file names, log formats and depths,
 * F1–F12 key bindings and timing values. Field initializers give every new instance these
 * defaults, and the class carries attributes from the project's serialization namespace.
 */
using System;
using System.Windows.Input;
using TaldaNix.Serialization;

namespace TaldaNix.Workspace
{
    [FinishInit]
    sealed class TaldaNixWorkspace
    {
        /// <summary>
        /// A const belongs to the type, not to instances, and is fixed at compile time.
        /// </summary>
        public const int Version=5;

        public DateTime Initialized;

        public int AppSvcLastId;
        public int AppSvcFlags;
        public uint TradeLogLastSN;
        public string License;

        [ObjectInitValue]
        public TaldaNixSettings Settings;

        public WindowData[] WindowData;

        public string ConnectorsFolder="Connectors";
        public string CacheFolder="Cache";
        public string TemplatesFolder="Templates";

        public string LogsFolder="Logs";
        public int LogFilesTtl=10;
        public string TradeLogFileName="TradeLog.csv";

        /// <summary>
        /// Each of the twelve commands is bound to its own function key from the WPF Key
        /// enumeration.
        /// </summary>
        public Key FKeyShowMain=Key.F1;
        public Key FKeySaveConf=Key.F2;
        public Key FKeyLoadConf=Key.F3;
        public Key FKeyCfgOrExit=Key.F4;
        public Key FKeyTradeLog=Key.F5;
        public Key FKeyEmulator=Key.F6;
        public Key FKeyPosWindow=Key.F7;
        public Key FKeyClearGraph=Key.F8;
        public Key FKeyClearLevels=Key.F9;
        public Key FKeyShowMenu=Key.F10;
        public Key FKeyRecord=Key.F11;
        public Key FKeyReplay=Key.F12;
        /// <summary>
        /// A custom .NET date format: day.month.four-digit year, then 24-hour time with
        /// milliseconds.
        /// </summary>
        public string WorkLogDTFormat="dd.MM.yyyy HH:mm:ss.fff";
        public int WorkLogDepth=200;
        public int WorkLogSaveInterval=3517;
        public string StatusLogDTFormat="HH:mm:ss";
        public int StatusLogDepth=5;
        public int StatusLogErrorShowTime=1500;
        public int StatusShowDuration=20*1000;

        public int InitialViewPrice=5000;
        public int HistoryTimePortion=50;
        public int EmulatorTickInterval=20;

        public int OrphanCleanDelay=20*1000;

        public int AutoStopId=9001;
        public int AutoTakeId=9002;

        public bool QshCompression=true;

        public double LicenseExpireWarning=3;

        /// <summary>
        /// The field initializers run as part of this constructor, so an instance created through
        /// it starts with every default above.
        /// </summary>
        public TaldaNixWorkspace()
        {}
    }
}
