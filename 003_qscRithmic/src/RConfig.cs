/*
 * Loads the connection settings for one named system from the INI file at Rithmic.SysListPath into
 * read-only fields. The constructor throws if the file has no section with that name. Otherwise
 * each key is read from that section, and a missing or empty key yields an empty string instead of
 * an error.
 */
using System;
using TaldaNix.Shared;

namespace qsc.Rithmic
{
	sealed class RConfig
	{
		public readonly string AdmCnnctPt;
		public readonly string DmnSrvrAddr;
		public readonly string DomainName;
		public readonly string LicSrvrAddr;
		public readonly string LocBrokAddr;
		public readonly string LoggerAddr;
		public readonly string TsCnnctPt;
		public readonly string MdCnnctPt;
		public readonly string MdCnnctPtAggr;
		public readonly string IhCnnctPt;

		public RConfig(string system)
		{
			var iniFile = new IniFile();
			iniFile.Load(Rithmic.SysListPath);
			if (!iniFile.SectionExist(system))
			{
				throw new Exception("Не найдена конфигурация для системы '" + system + "'");
			}
			AdmCnnctPt		= GetValue(iniFile, system, "AdmCnnctPt");
			DmnSrvrAddr		= GetValue(iniFile, system, "DmnSrvrAddr");
			DomainName		= GetValue(iniFile, system, "DomainName");
			LicSrvrAddr		= GetValue(iniFile, system, "LicSrvrAddr");
			LocBrokAddr		= GetValue(iniFile, system, "LocBrokAddr");
			LoggerAddr		= GetValue(iniFile, system, "LoggerAddr");
			TsCnnctPt		= GetValue(iniFile, system, "TsCnnctPt");
			MdCnnctPt		= GetValue(iniFile, system, "MdCnnctPt");
			MdCnnctPtAggr	= GetValue(iniFile, system, "MdCnnctPtAggr");
			IhCnnctPt		= GetValue(iniFile, system, "IhCnnctPt");
		}

		static string GetValue(IniFile iniFile, string section, string key)
		{
			var list = iniFile[section, key];
			// When a key has several values, only the first is kept.
			return (list == null || list.Count <= 0) ? string.Empty : list[0];
		}
	}
}
