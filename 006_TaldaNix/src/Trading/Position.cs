using System;
using TaldaNix.Data;

namespace TaldaNix.Trading
{
	/// <summary>
	/// Рыночная позиция, которую ведут собственные сделки. Каждая сделка делится на действия с
	/// позицией (открытие, увеличение, уменьшение, закрытие; сделка через ноль дает закрытие и
	/// открытие) и каждое действие уходит в запрос как OwnTrade.
	/// </summary>
	internal sealed class Position
	{
		private readonly object sync = new object();

		// Сумма цен открытия (цена * количество) текущей позиции
		private double openSum;
		// Результат частичных закрытий текущей позиции, в тиках
		private double result;

		/// <summary>Размер позиции: покупка положительна.</summary>
		public int Quantity { get; private set; }

		/// <summary>Средняя цена открытия, без учета сделок по закрытию; 0 без позиции.</summary>
		public double GeneralPrice { get; private set; }

		/// <summary>
		/// Средняя цена с учетом результата частичных закрытий (цена безубыточности); 0 без
		/// позиции. Например, 3 куплено по 100, 1 продан по 110: 100 - 10 / 2 = 95.
		/// </summary>
		public double ReducedPrice { get; private set; }

		public void ProcessReply(StreamDataRequest request, OwnTradeReply reply)
		{
			lock (sync)
			{
				int q = reply.Quantity;
				if (q == 0)
					return;

				if (Quantity == 0)
				{
					Open(request, reply, q);
				}
				else if (Math.Sign(Quantity) == Math.Sign(q))
				{
					Quantity += q;
					openSum += (double)reply.Price * q;
					GeneralPrice = openSum / Quantity;
					ReducedPrice = GeneralPrice - result / Quantity;
					Put(request, reply, PositionAction.Upsize, q, 0);
				}
				else
				{
					// Закрывается не больше, чем есть; остаток открывает позицию другого знака
					int closing = Math.Abs(q) > Math.Abs(Quantity) ? -Quantity : q;
					double r = (GeneralPrice - reply.Price) * closing;
					Quantity += closing;
					if (Quantity == 0)
					{
						openSum = 0;
						result = 0;
						GeneralPrice = 0;
						ReducedPrice = 0;
						Put(request, reply, PositionAction.Close, closing, r);
					}
					else
					{
						// Средняя цена открытия остатка не меняется
						openSum = GeneralPrice * Quantity;
						result += r;
						ReducedPrice = GeneralPrice - result / Quantity;
						Put(request, reply, PositionAction.Downsize, closing, r);
					}
					if (closing != q)
						Open(request, reply, q - closing);
				}
			}
		}

		/// <summary>
		/// Forgets the position without a trade, as when the window's security changes.
		/// </summary>
		public void Clear()
		{
			lock (sync)
			{
				Quantity = 0;
				openSum = 0;
				result = 0;
				GeneralPrice = 0;
				ReducedPrice = 0;
			}
		}

		private void Open(StreamDataRequest request, OwnTradeReply reply, int q)
		{
			Quantity = q;
			openSum = (double)reply.Price * q;
			result = 0;
			GeneralPrice = reply.Price;
			ReducedPrice = reply.Price;
			Put(request, reply, PositionAction.Open, q, 0);
		}

		private void Put(StreamDataRequest request, OwnTradeReply reply, PositionAction action,
			int quantity, double r)
		{
			request.PutData(new OwnTrade(request, reply, action, quantity, reply.Price * quantity,
				r, Quantity, GeneralPrice, ReducedPrice));
		}
	}
}
