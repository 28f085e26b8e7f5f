/*
 * Handles log folders: it prunes files matching a pattern by the day they were last written, and
 * it creates log folders for each connector instance.
 */
using System;
using System.IO;
using TaldaNix.Connector;

namespace TaldaNix.Shared
{
    public static class LogHelper
    {
        struct FileInfo
        {
            public readonly string Path;
            public readonly DateTime Date;

            public FileInfo(string path, DateTime date) {
                Path = path;
                Date = date;
            }
        }

        /// <summary>
        /// Orders the newest day first, so the pruning loop sees recent files before older ones.
        /// </summary>
        static int Comparer(FileInfo x, FileInfo y) {
            if (x.Date < y.Date) return 1;
            if (x.Date > y.Date) return -1;
            return 0;
        }

        public static void CleanFiles(string folder, string pattern, int leaveDays) {
            try {
                var fns = Directory.GetFiles(folder, pattern);
                var fia = new FileInfo[fns.Length];

                for (int i = 0; i < fns.Length; ++i)
                    fia[i] = new FileInfo(fns[i], File.GetLastWriteTime(fns[i]).Date);

                Array.Sort(fia, Comparer);

                var date = DateTime.MaxValue;
                int j = 0;
                // The loop counts distinct days, newest first, and stops at the first file that
                // needs one day more than leaveDays allows. For example, days 5, 5, 4, 3 with
                // leaveDays 2 keep both 5s and the 4 and delete the 3. A leaveDays of zero or less
                // deletes every matching file.
                while (j < fia.Length) {
                    if (date > fia[j].Date) {
                        if (leaveDays <= 0)
                            break;
                        date = fia[j].Date;
                        leaveDays--;
                    }
                    j++;
                }
                while (j < fia.Length)
                    File.Delete(fia[j++].Path);
            }
            catch {
            }
        }

        public static string GetInstanseLogPath(string cname, IConnectorContext cc) {
            var path = cc.LogPath + Path.DirectorySeparatorChar + cname + "." + cc.InstanceId;
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            return path;
        }
    }
}
