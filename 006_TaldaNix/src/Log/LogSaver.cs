/*
 * Copies the in-memory log to a daily file in the workspace logs folder. The constructor prunes
 * old log files, opens today's file for appending, writes a header line, then starts a timer that
 * periodically writes new entries from the MemLog. Dispose stops the timer, waits for any running
 * callback, does a final save and closes the writer.
 */
using System;
using System.IO;
using System.Threading;
using TaldaNix.Shared;

namespace TaldaNix.Log
{
    sealed class LogSaver : IDisposable
    {
        const string fileNameFormat = "TaldaNix.{0}.log";

        readonly MemLog log;
        readonly StreamWriter sw;
        Timer timer;
        int lastIndex;

        public LogSaver(MemLog log) {
            this.log = log;

            // Очистка устаревших файлов протокола
            var lp = Path.Combine(Program.ExeFolder, Env.Workspace.LogsFolder);
            if (!Directory.Exists(lp))
                Directory.CreateDirectory(lp);
            else
                LogHelper.CleanFiles(lp,
                    string.Format(fileNameFormat, "????????"),
                    Env.Workspace.LogFilesTtl);
            
            // Создание и открытие файла протокола
            var fpath = Path.Combine(Program.ExeFolder, Env.Workspace.LogsFolder,
                string.Format(fileNameFormat, DateTime.Now.ToString("yyyyMMdd")));
            sw = new StreamWriter(new FileStream(fpath, FileMode.Append, FileAccess.Write, FileShare.Read));

            // A blank line separates this session's header from earlier output appended to the
            // same day's file.
            if (sw.BaseStream.Length != 0)
                sw.WriteLine();
            sw.Write("TaldaNix");
            sw.Write(" ");
            sw.Write(Program.Version.ToString(3));
            sw.Write(", ");
            sw.Write(Program.Token.ToString("X"));
            sw.Write(", ");
            sw.WriteLine(Env.UserId);
            sw.WriteLine();
            
            log.Put("Протокол работы сохраняется в " + fpath);

            // Timer saves pass skip 1 and the final save in Dispose passes 0.
            timer = new Timer(
                a => SaveLogData(1),
                null,
                Env.Workspace.WorkLogSaveInterval,
                Env.Workspace.WorkLogSaveInterval);
        }

        void SaveLogData(int skip) {
            try {
                // The index that Write returns is stored and passed into the next call.
                lastIndex = log.Write(sw, Env.Workspace.WorkLogDTFormat, lastIndex, skip);
                sw.Flush();
            }
            catch (Exception e) {
                log.Put("Ошибка записи файла протокола работы: " + e.Message);
            }
        }

        public void Dispose() {
            if (timer != null) {
                using (var we = new ManualResetEvent(false)) {
                    // The wait handle is signalled only after pending callbacks finish, so the
                    // final save cannot overlap a timer save on the same writer.
                    timer.Dispose(we);
                    we.WaitOne();
                }

                log.Put("Закрытие файла протокола работы");
                SaveLogData(0);
                try {
                    sw.Close();
                }
                catch (Exception e) {
                    log.Put("Ошибка при закрытии файла протокола работы: " + e.Message);
                }
                timer = null;
            }
        }
    }
}
