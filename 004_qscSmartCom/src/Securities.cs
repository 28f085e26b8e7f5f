/*
 * Loads the security list for one SecuritiesRequest from the server's symbol callbacks, keeping
 * only current instruments of known types and reporting percentage progress. The first callback
 * sizes the request and sets its lifetime, and Done is set after the last row or on cancellation.
 */
using System;
using System.Collections.Generic;
using TaldaNix.Data.Fixed;

namespace qsc.SmartCom
{
	internal sealed class Securities : TnChannel
	{
		/// <summary>
		/// 7*24*60*60 = 604800, the number of seconds in one week.
		/// </summary>
		const int listTtl = 7*24*60*60;

		readonly SecuritiesRequest request;
		DateTime dateFilter;
		int receivedRows, progress;

		/// <summary>
		/// Maps the server's type code to the category name passed on; symbols of any other type
		/// are counted but not forwarded.
		/// </summary>
		readonly Dictionary<string, string> typeFilter = new Dictionary<string, string>
		{
			{ "TQBR", "Т+ Акции и ДР"      },
			{ "TQTF", "Т+ ETF"             },
			{ "TQTC", "T+ ETC"             },
			{ "EQTC", "T0 ETC"             },
			{ "CETS", "Валюта"             },
			{ "FUT",  "Фьючерсы"           },
			{ "ST",   "ST-Акции"           },
			{ "WEST", "Зарубежные рынки"   },
			{ "IDX",  "Индексы"            },
			{ "IDXIQ","Индексы IQ"         }
		};

		public Securities(SecuritiesRequest request)
		{
			this.request = request;
		}

		protected override void AddHandler()
		{
			Server.AddSymbol += AddSymbol;
		}

		protected override void RmvHandler()
		{
			Server.AddSymbol -= AddSymbol;
		}

		protected override void RequestData()
		{
			dateFilter = DateTime.UtcNow.AddDays(-2.0); // Сегодня и вчера
			receivedRows = progress = 0;
			Server.GetSymbols();
		}

		void AddSymbol(
			int row,
			int nrows,
			string symbol,
			string short_name,
			string long_name,
			string type,
			int decimals,
			int lot_size,
			double punkt,
			double step,
			string sec_ext_id,
			string sec_exch_name,
			DateTime expiry_date,
			double days_before_expiry,
			double strike
		)
		{
			if(receivedRows == 0)
			{
				request.Initialize(nrows);
				request.SetDataTtl(listTtl);
			}
			receivedRows++;
			// Keeps instruments without expiry (days_before_expiry of -1) and those expiring no
			// earlier than two days before the request.
			if(days_before_expiry == -1 || expiry_date >= dateFilter)
			{
				// Outside RTS_FUT the step comes from decimals: 2 gives 1/10^2 = 0.01. RTS_FUT
				// keeps the server's step, with lot size 0.
				if(sec_exch_name != "RTS_FUT")
					step = 1D/Math.Pow(10D, decimals);
				else
					lot_size = 0;
				string t;
				if(typeFilter.TryGetValue(type, out t))
					request.PutInfo(new SecurityInfo(t, short_name, symbol, sec_exch_name,
						lot_size, step));
			}
			// Integer percent, e.g. row 37 of 200 gives 18; it is reported only when it changes.
			int p = receivedRows*100/nrows;
			if(progress != p)
			{
				progress = p;
				request.PutProgress(p);
			}
			if(receivedRows >= nrows || request.IsCanceled)
				Done.Set();
		}
	}
}
