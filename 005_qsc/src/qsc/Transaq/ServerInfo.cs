/*
 * Reads the Address, Port, RQDelay and Lib keys of one srvlist.ini section into readonly strings.
 * An id with no such section throws, and the message quotes the id.
 */
using System;
using TaldaNix.Shared;

namespace qsc.Transaq
{
    /// <summary>
    /// One server of srvlist.ini beside the assembly, read each time it is built.
    /// </summary>
    internal sealed class ServerInfo
    {
        public readonly string Address, Port, RQDelay, Lib;

        public ServerInfo(string id)
        {
            var iniFile = new IniFile();
            iniFile.Load(ConnectorCore.SrvListPath);
            if (!iniFile.SectionExist(id))
                throw new Exception("Неверный идентификатор сервера '" + id + "'");
            Address = GetValue(iniFile, id, "Address");
            Port = GetValue(iniFile, id, "Port");
            RQDelay = GetValue(iniFile, id, "RQDelay");
            Lib = GetValue(iniFile, id, "Lib");
        }

        /// <summary>
        /// Returns the first value of the key, so later duplicates are ignored; a null or empty
        /// value list gives string.Empty.
        /// </summary>
        static string GetValue(IniFile iniFile, string section, string key)
        {
            var v = iniFile[section, key];
            return v != null && v.Count > 0 ? v[0] : string.Empty;
        }
    }
}
