// Stand-in for the CGate scheme descriptions (ru.micexrts.cgate): SchemeDesc, MessageDesc, FieldDesc,
// read from a scheme file named as "|FILE|path|section". Stand-in file format, one line per message:
//     name = [id:] field type, field type, ...
// types: i1 i2 i4 i8 (integers), d (double), t (date and time), cN (string of at most N chars).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ru.micexrts.cgate
{
	public sealed class FieldDesc
	{
		public readonly string Name;
		public readonly string Type;

		public FieldDesc(string name, string type) { Name = name; Type = type; }

		/// <summary>Value as the field keeps it: numbers by the field's type, strings cut to their size.</summary>
		internal object Convert(object v)
		{
			if (v == null) return null;
			var ic = CultureInfo.InvariantCulture;
			switch (Type[0])
			{
				case 'i': return Type == "i8" ? (object)System.Convert.ToInt64(v, ic) : System.Convert.ToInt32(v, ic);
				case 'd': return System.Convert.ToDouble(v, ic);
				case 't': return System.Convert.ToDateTime(v, ic);
				case 'c':
					var s = System.Convert.ToString(v, ic);
					int n;
					if (int.TryParse(Type.Substring(1), out n) && s.Length > n) s = s.Substring(0, n);
					return s;
			}
			return v;
		}
	}

	public sealed class MessageDesc
	{
		public readonly string Name;
		public readonly uint Id;
		public readonly FieldDesc[] Fields;

		public MessageDesc(string name, uint id, FieldDesc[] fields) { Name = name; Id = id; Fields = fields; }

		internal int IndexOf(string field)
		{
			for (int i = 0; i < Fields.Length; i++)
				if (Fields[i].Name == field) return i;
			return -1;
		}
	}

	public sealed class SchemeDesc
	{
		public readonly MessageDesc[] Messages;

		public SchemeDesc(MessageDesc[] messages) { Messages = messages; }

		internal MessageDesc Find(string name)
		{
			foreach (var m in Messages) if (m.Name == name) return m;
			return null;
		}

		internal MessageDesc Find(uint id)
		{
			foreach (var m in Messages) if (m.Id == id) return m;
			return null;
		}

		/// <summary>Loads "|FILE|path|section"; null for no scheme given.</summary>
		internal static SchemeDesc Load(string scheme)
		{
			if (string.IsNullOrEmpty(scheme)) return null;
			var p = scheme.Split('|');
			if (p.Length != 4 || p[1] != "FILE")
				throw new CGateException(ErrorCode.InvalidArgument, "Неверное описание схемы: " + scheme);
			var lines = IniText.Section(p[2], p[3]);
			if (lines == null)
				throw new CGateException(ErrorCode.NotFound, "Схема " + p[3] + " не найдена в " + p[2]);
			var msgs = new List<MessageDesc>();
			foreach (var kv in lines)
			{
				var body = kv.Value;
				uint id = 0;
				int c = body.IndexOf(':');
				if (c >= 0)
				{
					id = uint.Parse(body.Substring(0, c).Trim(), CultureInfo.InvariantCulture);
					body = body.Substring(c + 1);
				}
				var fields = new List<FieldDesc>();
				foreach (var f in body.Split(','))
				{
					var nt = f.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
					if (nt.Length != 2)
						throw new CGateException(ErrorCode.InvalidArgument, "Неверное поле " + kv.Key + ": " + f);
					fields.Add(new FieldDesc(nt[0], nt[1]));
				}
				msgs.Add(new MessageDesc(kv.Key, id, fields.ToArray()));
			}
			return new SchemeDesc(msgs.ToArray());
		}
	}
}
