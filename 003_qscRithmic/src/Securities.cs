using System;
using System.Collections.Generic;
using System.Threading;
using TaldaNix.Data.Fixed;
using com.omnesys.rapi;

namespace qsc.Rithmic
{
	/// <summary>
	/// Builds the instrument list in stages: underlyings, their exchanges, then description and
	/// price step for each pair.
	/// </summary>
	sealed class Securities : TnChannel
	{
		/// <summary>
		/// extList is presized to 10% of the underlyings; progress 0–30 covers stage 2, 30–100 the
		/// final stage.
		/// </summary>
		const int
			extraPercent	= 10,
			stage2Progress	= 30;

		readonly SecuritiesRequest request;

		List<SecurityInfo> list;
		List<SecurityInfo> extList;
		int counter, counter2;

		public Securities(SecuritiesRequest request)
		{
			this.request = request;
		}

		protected override void AddHandler()
		{
			Rithmic.InstrumentByUnderlying	+= Rithmic_InstrumentByUnderlying;
			Rithmic.RefData					+= Rithmic_RefData;
			Rithmic.PriceIncrUpdate			+= Rithmic_PriceIncrUpdate;
		}

		protected override void RmvHandler()
		{
			Rithmic.InstrumentByUnderlying	-= Rithmic_InstrumentByUnderlying;
			Rithmic.RefData					-= Rithmic_RefData;
			Rithmic.PriceIncrUpdate			-= Rithmic_PriceIncrUpdate;
		}

		protected override void RequestData()
		{
			Rithmic.GetInstrumentByUnderlying(null, null);
		}

		#region Обработчики событий
		/// <summary>
		/// A reply with no context and no exchanges answers the initial null query and lists underlyings; replies
		/// with a SecurityInfo context answer stage 2.
		/// </summary>
		void Rithmic_InstrumentByUnderlying(InstrumentByUnderlyingInfo obj)
		{
			// 1-я стадия
			if (obj.Context == null && obj.Exchanges.Count == 0)
			{
				extList = new List<SecurityInfo>(obj.Underlyings.Count * extraPercent / 100);
				list = new List<SecurityInfo>(obj.Underlyings.Count + extList.Capacity);
				foreach (string u in obj.Underlyings)
				{
					list.Add
					(
						new SecurityInfo
						(
							"?", "?", u, "?", 0, 0
						)
					);
				}
				// Stage 2 runs on the pool so the callback thread returns before the follow-up
				// requests are sent.
				ThreadPool.QueueUserWorkItem(Stage2);
				return;
			}
			
			// 3.1-я стадия
			SecurityInfo si = obj.Context as SecurityInfo;
			if (si != null)
			{
				// Т.к. может быть несколько бирж, записываем первую,
				// а остальные добавляем в список и обрабатываем на 3-й стадии
				if (obj.Exchanges.Count > 0)
					si.Group = si.AuxCode = obj.Exchanges[0];
				if (obj.Exchanges.Count > 1)
				{
					for (int i = 1; i < obj.Exchanges.Count; i++)
					{
						// Здесь не нужен IndexOf, потому что обработчик вызывается только из задачи 2-й стадии
						extList.Add
						(
							new SecurityInfo
							(
								obj.Exchanges[i], "?", si.Ticker, obj.Exchanges[i], 0, 0
							)
						);
					}
				}
				request.PutProgress(counter * stage2Progress / list.Count);
				if (++counter >= list.Count)
				{
					// Starts only after every underlying has answered, since stage 3 needs extList
					// complete.
					ThreadPool.QueueUserWorkItem(Stage3);
				}
			}
		}

		void Stage2(object state)
		{
			// 2-я стадия
			try
			{
				counter = 0;	// Количество примитивов, обработанных на 2-й стадии
				foreach (SecurityInfo si in list)
				{
					Rithmic.GetInstrumentByUnderlying(si.Ticker, si);
				}
			}
			catch (Exception ex)
			{
				Error = ex.Message;
				Done.Set();
			}
		}

		/// <summary>
		/// Each instrument gets two requests; counter and counter2 track the two kinds of replies
		/// separately.
		/// </summary>
		void Stage3(object state)
		{
			// 3-я стадия
			list.AddRange(extList);
			try
			{
				counter = counter2 = 0;
				foreach (SecurityInfo si in list)
				{
					Rithmic.GetRefData(si.Ticker, si.AuxCode, si);
					Rithmic.GetPriceIncrInfo(si.Ticker, si.AuxCode, si);
				}
			}
			catch (Exception ex)
			{
				Error = ex.Message;
				Done.Set();
			}
		}
		
		void Rithmic_RefData(RefDataInfo obj)
		{
			// 4.1-я стадия
			SecurityInfo si = obj.Context as SecurityInfo;
			if (si != null)
			{
				si.Description = obj.Description;
				counter++;
				TryFinish();
			}
		}

		void Rithmic_PriceIncrUpdate(PriceIncrInfo obj)
		{
			// 4.2-я стадия
			SecurityInfo si = obj.Context as SecurityInfo;
			if (si != null)
			{
				// Если разные шаги цены, записываем нулевой и ставим пометку
				if (obj.Rows.Count > 0)
				{
					if (obj.Rows.Count > 1)
					{
						si.Group = si.AuxCode + " (переменный шаг цены)";
					}
					si.Step = obj.Rows[0].PriceIncr;
				}
				counter2++;
				TryFinish();
			}
		}

		/// <summary>
		/// Finishes only when both reference data and price step have arrived for every instrument.
		/// E.g. 50 of 100 done gives progress 30 + 35 = 65.
		/// </summary>
		void TryFinish()
		{
			int counterMin = counter < counter2 ? counter : counter2;
			request.PutProgress(stage2Progress + (counterMin * 70 / list.Count));
			if (counterMin >= list.Count)
			{
				// Удаляем инструменты без минимального шага цены
				list = list.FindAll(s => s.Step != 0);
				request.SetDataTtl(604800);	// 7 дней
				request.Initialize(list.Count);
				foreach (SecurityInfo si in list)
				{
					request.PutInfo(si);
				}
				Done.Set();
			}
		}
		#endregion
	}
}
