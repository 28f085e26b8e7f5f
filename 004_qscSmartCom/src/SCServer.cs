/*
 * Resolves a server id to its address and port by loading the ini file at SmartCom.SrvListPath,
 * where each id is a section with Address and Port keys; an unknown id throws.
 */
using System;
using TaldaNix.Shared;

namespace qsc.SmartCom
{
	/// <summary>Подключение к SmartCOM-серверу</summary>
	internal sealed class SCServer
	{
		#region Static

		/// <summary>
		/// Takes the first value listed for the key, or an empty string if there is none; an empty
		/// Port then makes UInt16.Parse throw.
		/// </summary>
		static string GetValue(IniFile iniFile, string section, string key)
		{
			var v = iniFile[section, key];
			return v != null && v.Count > 0 ? v[0] : string.Empty;
		}
		#endregion

		/// <summary>Адрес SmartCOM-сервера</summary>
		public readonly string Address;

		/// <summary>Порт SmartCOM-сервера</summary>
		public readonly ushort Port;

		/// <summary>Конструктор</summary>
		/// <param name="id">Идентификатор сервера</param>
		public SCServer(string id)
		{
			var iniFile = new IniFile();
			iniFile.Load(SmartCom.SrvListPath);
			if(!iniFile.SectionExist(id))
				throw new Exception("Неверный идентификатор сервера '" + id + "'");
			Address = GetValue(iniFile, id, "Address");
			Port = UInt16.Parse(GetValue(iniFile, id, "Port"));
		}
	}
}
