/*
 * Loads one server entry, chosen by its section id, from srvlist.ini in the assembly's folder. A
 * missing section throws, a missing key yields an empty string, and a key with several values uses
 * the first one.
 */
using System;
using TaldaNix.Shared;

namespace qsc.Transaq
{
    internal sealed class TServer
    {
        public readonly string Address, Port, RQDelay;

        public TServer(string id)
        {
            var iniFile = new IniFile();
            iniFile.Load(Transaq.SrvListPath);

            if (!iniFile.SectionExist(id))
            {
                throw new Exception("Неверный идентификатор сервера '" + id + "'");
            }

            Address = GetValue(iniFile, id, "Address");
            Port = GetValue(iniFile, id, "Port");
            RQDelay = GetValue(iniFile, id, "RQDelay");
        }

        static string GetValue(IniFile iniFile, string section, string key)
        {
            var ret = iniFile[section, key];

            if (ret == null || ret.Count <= 0)
            {
                return String.Empty;
            }

            return ret[0];
        }
    }
}
