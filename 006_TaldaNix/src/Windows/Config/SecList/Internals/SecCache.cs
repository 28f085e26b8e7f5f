/*
 * Stores a connector's security list in a binary file under the workspace cache folder, named from
 * the connector attribute name and id, and loads it back while it has not expired. The file holds
 * the raw prefix bytes, the expiry time in UTC ticks, the record count, and then each record's
 * four strings, int Id and double Step. Read must consume these in exactly the order and types
 * that Write produces.
 */
using System;
using System.IO;
using System.Text;
using TaldaNix.Connector.Manager;

namespace TaldaNix.Windows.Config.SecList.Internals
{
	static class SecCache
	{
		#region Открытые методы

		public static void Write(ListRequest request)
		{
			// A non-positive time to live means nothing is cached.
			if (request.ResultTtl <= 0) return;

			BinaryWriter bw = null;
			var cc = request.ConnectorContainer;

			try
			{
				// Каталог
				string dir = Path.Combine(Program.ExeFolder, Env.Workspace.CacheFolder);
				if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

				// Файл
				string fn = Path.Combine(dir, cc.Attribute.Name + "." + cc.Id + ".slc");
				bw = new BinaryWriter(File.Create(fn));


				bw.Write(prefix);
				bw.Write(DateTime.UtcNow.AddSeconds(request.ResultTtl).Ticks);
				bw.Write(request.Result.Count);

				foreach (var si in request.Result)
				{
					bw.Write(si.Group);
					bw.Write(si.Description);
					bw.Write(si.Ticker);
					bw.Write(si.AuxCode);
					bw.Write(si.Id);
					bw.Write(si.Step);
				}
			}
			catch (Exception e) { Program.Log.Put("Ошибка сохранения списка инструментов для " + cc.Name + ": " + e.Message); }
			finally { if (bw != null) bw.Dispose(); }
		}

		public static void Read(ListRequest request)
		{
			string defMsg = "актуален";
			BinaryReader br = null;
			var cc = request.ConnectorContainer;
			try
			{
				// Валидация файла
				string fn = Path.Combine(Program.ExeFolder, Env.Workspace.CacheFolder, cc.Attribute.Name + "." + cc.Id + ".slc");
				br = new BinaryReader(File.OpenRead(fn));
				byte[] pref = new byte[prefix.Length];
				// BinaryWriter writes a byte array without a length, so exactly prefix.Length
				// bytes are compared; a short or different header rejects the file.
				if(br.Read(pref, 0, pref.Length) != prefix.Length)
					throw new Exception("неверный формат файла");
				for (int i = 0; i < pref.Length; ++i)
					if (pref[i] != prefix[i])
						throw new Exception("неверный формат файла");

				// Проверяем дату и время истечения
				if (DateTime.UtcNow.Ticks >= br.ReadInt64()) throw new Exception("просрочен");

				// Читаем записи
				int n = br.ReadInt32();
				request.Initialize(n);
				for (int i = 0; i < n; ++i)
				{
					request.PutInfo(new TaldaNix.Data.Fixed.SecurityInfo(
						br.ReadString(),	// Group
						br.ReadString(),	// Description
						br.ReadString(),	// Ticker
						br.ReadString(),	// AuxCode
						br.ReadInt32(),		// Id
						br.ReadDouble()		// Step
						));
				}

				// Reached only after all n records were read; any exception skips it.
				request.ReadCacheDone();
			}
			catch (Exception e)
			{
				// A missing folder or file is logged as absent, other failures log their message,
				// and success keeps the default text.
				if(e is DirectoryNotFoundException || e is FileNotFoundException)
					defMsg = "отсутствует";	
				else
					defMsg = e.Message;
			}
			finally
			{
				if (br != null) br.Dispose();
				Program.Log.Put("Кэш инструментов для " + cc.Name + ": " + defMsg);
			}
		}

		#endregion

		#region Константы и статические поля

		static readonly byte[] prefix = Encoding.ASCII.GetBytes("TaldaNix SecList Cache");

		#endregion
	}
}
