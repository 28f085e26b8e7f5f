using System;
using System.Globalization;
using System.IO;
using System.Text;
using TaldaNix.Context;
using TaldaNix.Data;

namespace TaldaNix.TradeLog
{
	/// <summary>
	/// Общий журнал сделок всех окон: файл Env.Workspace.TradeLogFileName в папке программы,
	/// открытый на дозапись, пока в настройках включено сохранение журнала. Каждая сделка от
	/// трейдера - строка через ';': сквозной номер (Env.Workspace.TradeLogLastSN), время, окно,
	/// инструмент, счет, источник, номер сделки, номер заявки, цена, количество со знаком.
	/// </summary>
	internal static class TradeLogStore
	{
		// Сделки приходят из потоков трейдеров разных окон.
		static readonly object sync = new object();
		static StreamWriter writer;

		public static void Open()
		{
			lock (sync) {
				if (writer != null) return;
				try {
					string path = Path.Combine(Program.ExeFolder, Env.Workspace.TradeLogFileName);
					writer = new StreamWriter(path, true, Encoding.UTF8) { AutoFlush = true };
				}
				catch (Exception e) {
					Program.Log.Put("Ошибка открытия журнала сделок: " + e.Message);
				}
			}
		}

		public static void Put(WindowContext wc, OwnTradeReply trade)
		{
			Security s = wc.Settings.Security;
			CultureInfo ic = CultureInfo.InvariantCulture;
			lock (sync) {
				if (writer == null) return;
				writer.WriteLine(string.Join(";",
					(++Env.Workspace.TradeLogLastSN).ToString(ic),
					trade.DateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", ic),
					wc.IdText, s.ToString("c/t a"), wc.Settings.Account.ToString(),
					trade.Source.ToString(), trade.TradeId.ToString(ic), trade.OrderId.ToString(ic),
					s.GetString(trade.Price, "F"), trade.Quantity.ToString(ic)));
			}
		}

		public static void Close()
		{
			lock (sync) {
				if (writer == null) return;
				writer.Dispose();
				writer = null;
			}
		}
	}
}
