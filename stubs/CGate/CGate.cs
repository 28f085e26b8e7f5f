// Stand-in for the CGate library's environment, states, codes and exception (ru.micexrts.cgate), written
// from qsc.Plaza2's calls only. See Router.cs for the in-process router the connections reach.
using System;
using System.Collections.Generic;
using System.IO;

namespace ru.micexrts.cgate
{
	public enum State { Closed, Error, Opening, Active }

	public enum ErrorCode { Ok, TimeOut, InvalidArgument, IncorrectState, NotFound }

	public enum MessageKeyType { KEY_ID, KeyName }

	[Flags]
	public enum PublishFlag { NeedReply = 1 }

	public class CGateException : Exception
	{
		public readonly ErrorCode ErrCode;

		public CGateException(ErrorCode code, string message) : base(message) { ErrCode = code; }
	}

	/// <summary>
	/// The library's environment: opened with "ini=path;key=..." before any connection; each Open is
	/// matched by a Close.
	/// </summary>
	public static class CGate
	{
		static readonly object sync = new object();
		static int opened;

		internal static bool IsOpened { get { lock (sync) return opened > 0; } }

		public static void Open(string settings)
		{
			var p = Settings.Parse(settings);
			string ini, key;
			if (!p.TryGetValue("ini", out ini) || !File.Exists(ini))
				throw new CGateException(ErrorCode.InvalidArgument, "Не найден файл настроек: " + ini);
			if (!p.TryGetValue("key", out key) || key.Length == 0)
				throw new CGateException(ErrorCode.InvalidArgument, "Не задан ключ");
			IniText.Load(ini);
			lock (sync) opened++;
		}

		public static void Close()
		{
			lock (sync)
			{
				if (opened == 0) throw new CGateException(ErrorCode.IncorrectState, "CGate не открыт");
				opened--;
			}
		}
	}

	/// <summary>Settings strings: "proto://target;key=value;..." (head under the empty key, proto under "://").</summary>
	static class Settings
	{
		public static Dictionary<string, string> Parse(string s)
		{
			var d = new Dictionary<string, string>();
			var parts = (s ?? "").Split(';');
			for (int i = 0; i < parts.Length; i++)
			{
				var part = parts[i].Trim();
				int k = part.IndexOf("://", StringComparison.Ordinal);
				if (i == 0 && k >= 0)
				{
					d["://"] = part.Substring(0, k);
					d[""] = part.Substring(k + 3);
					continue;
				}
				int e = part.IndexOf('=');
				if (e > 0) d[part.Substring(0, e).Trim()] = part.Substring(e + 1).Trim();
			}
			return d;
		}

		public static string Get(Dictionary<string, string> d, string key)
		{
			string v;
			return d.TryGetValue(key, out v) ? v : null;
		}
	}

	/// <summary>Plain ini reader: [section], key = value (keys kept in file order), ';' and '#' comments.</summary>
	static class IniText
	{
		public static List<KeyValuePair<string, List<KeyValuePair<string, string>>>> Load(string path)
		{
			var sections = new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();
			List<KeyValuePair<string, string>> cur = null;
			foreach (var raw in File.ReadAllLines(path))
			{
				var line = raw.Trim();
				if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
				if (line[0] == '[' && line.EndsWith("]"))
				{
					cur = new List<KeyValuePair<string, string>>();
					sections.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(
						line.Substring(1, line.Length - 2).Trim(), cur));
					continue;
				}
				int e = line.IndexOf('=');
				if (e <= 0 || cur == null)
					throw new CGateException(ErrorCode.InvalidArgument, "Ошибка разбора " + path + ": " + line);
				cur.Add(new KeyValuePair<string, string>(line.Substring(0, e).Trim(), line.Substring(e + 1).Trim()));
			}
			return sections;
		}

		public static List<KeyValuePair<string, string>> Section(string path, string name)
		{
			foreach (var s in Load(path))
				if (s.Key == name) return s.Value;
			return null;
		}
	}
}
