using System;
using System.IO;
using System.Text;

namespace TaldaNix.TradeLog
{
	/// <summary>
	/// Общий журнал сделок всех окон: файл Env.Workspace.TradeLogFileName в папке программы,
	/// открытый на дозапись, пока в настройках включено сохранение журнала.
	/// </summary>
	internal static class TradeLogStore
	{
		static StreamWriter writer;

		public static void Open()
		{
			if (writer != null) return;
			try {
				string path = Path.Combine(Program.ExeFolder, Env.Workspace.TradeLogFileName);
				writer = new StreamWriter(path, true, Encoding.UTF8) { AutoFlush = true };
			}
			catch (Exception e) {
				Program.Log.Put("Ошибка открытия журнала сделок: " + e.Message);
			}
		}

		public static void Close()
		{
			if (writer == null) return;
			writer.Dispose();
			writer = null;
		}
	}
}
