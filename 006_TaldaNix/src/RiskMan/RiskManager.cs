/*
 * Process-wide risk limiter created by Activate and torn down by Deactivate. Trade results passed
 * to ProcessResult build up counters, result sums and running peaks under pLock; a timer runs
 * Check every two seconds, which resets the statistics once the reset time passes, compares each
 * enabled limit with its current value and, on a breach, has every registered TradeManager cancel
 * and close its position in steps, then sets TraderProvider.RiskManLock. State is kept as a
 * fixed-size binary registry value carrying a sequence byte: Check writes it after a change,
 * otherwise rereads it and applies it when the stored sequence differs from the in-memory one.
 */
using System;
using System.Windows;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using TaldaNix.Data;
using TaldaNix.Shared;
using TaldaNix.Trading;
using TaldaNix.Trading.Trader;

namespace TaldaNix.RiskMan
{
	internal sealed class RiskManager
	{
		private const string rmDescr = "RiskMan";
		private const int checkInterval = 2000;
		private const int bufSize = 96;
		
		/// <summary>
		/// Replaced as a whole on each register or unregister, so Check loops over whichever array
		/// it read.
		/// </summary>
		static TradeManager[] tmgrList = new TradeManager[0];
		static Action activatingHandlers;
		/// <summary>
		/// Lock-free add: the swap is retried until no other thread has replaced activatingHandlers
		/// between the read and the CompareExchange.
		/// </summary>
		public static event Action OnActivating {
			add {
				Action c;
				Action comparand;
				do {
					comparand = activatingHandlers;
					Action n = (Action)Delegate.Combine(comparand, value);
					c = Interlocked.CompareExchange(ref activatingHandlers, n, comparand);
				} while (c != comparand);
			}
			remove {
				Action c;
				Action comparand;
				do {
					comparand = activatingHandlers;
					Action n = (Action)Delegate.Remove(comparand, value);
					c = Interlocked.CompareExchange(ref activatingHandlers, n, comparand);
				} while (c != comparand);
			}
		}
		public static RiskManager Instance { get; private set; }

		public static void Activate()
		{
			if (Instance == null) {
				// Handlers run only on the first activation, before the instance exists.
				if (activatingHandlers != null)
					activatingHandlers();
				Instance = new RiskManager();
			}
		}

		public static void Deactivate()
		{
			if (Instance != null) {
				Instance.Dispose();
				Instance = null;
				// Lifts the trading block, which would otherwise outlive the manager that set it.
				TraderProvider.RiskManLock = false;
			}
		}

		public static void RegisterTradeManager(TradeManager tm)
		{
			ArrayUtils.AddItem(ref tmgrList, tm);
		}

		public static void UnregisterTradeManager(TradeManager tm)
		{
			ArrayUtils.RemoveItem(ref tmgrList, tm);
		}

		readonly object pLock = new object();

		public bool TotalLossCheck { get; set; }
		public int TotalLoss { get; set; }
		public double TotalLossCurrent { get; private set; }

		public bool TotalLossPerLotCheck { get; set; }
		public int TotalLossPerLot { get; set; }
		public double TotalLossPerLotCurrent { get; private set; }

		public bool DrawdownCheck { get; set; }
		public int Drawdown { get; set; }
		public double DrawdownCurrent { get; private set; }

		public bool DrawdownPerLotCheck { get; set; }
		public int DrawdownPerLot { get; set; }
		public double DrawdownPerLotCurrent { get; private set; }

		public bool TradeCountCheck { get; set; }
		public int TradeCount { get; set; }
		public int TradeCountCurrent { get; private set; }

		public bool LossTradeCountCheck { get; set; }
		public int LossTradeCount { get; set; }
		public int LossTradeCountCurrent { get; private set; }

		public bool LossTradeBatchCheck { get; set; }
		public int LossTradeBatch { get; set; }
		public int LossTradeBatchCurrent { get; private set; }

		DateTime unlockDateTime;
		public DateTime UnlockDateTime {
			get { return unlockDateTime; }
			set { unlockDateTime = value; SetResetDateTime(); }
		}
		readonly RegistryKey reg;
		readonly Timer timer;
		/// <summary>
		/// Size matches the record exactly: 1 byte sequence, 3 ints (12), 4 doubles (32), 7 ints
		/// (28), 7 bools (7) and 2 longs (16) make 96.
		/// </summary>
		readonly byte[] writeBuffer = new byte[bufSize];
		readonly MemoryStream writeMemory;
		readonly BinaryWriter bw;

		private DateTime resetDateTime;
		private double totalResult, totalResultPerLot;
		private double maxProfit, maxProfitPerLot;
		private bool initialized;

		/// <summary>
		/// Incremented on every save and wraps from 255 to 0; ReadValues compares it with the
		/// stored first byte.
		/// </summary>
		private byte sn;
		private bool updated;

		private RiskManager()
		{
			writeMemory = new MemoryStream(writeBuffer);
			bw = new BinaryWriter(writeMemory);

			TotalLoss = 500;
			TotalLossPerLot = 100;
			Drawdown = 500;
			DrawdownPerLot = 100;
			TradeCount = 300;
			LossTradeCount = 100;
			LossTradeBatch = 10;

			// Only the time of day is used; the setter derives the next reset moment from it.
			UnlockDateTime = new DateTime(1, 1, 1, 20, 55, 0, DateTimeKind.Utc);

			try {
				// On failure reg stays null and a message is shown, yet the timer is still started
				// below.
				reg = Registry.CurrentUser.CreateSubKey("Software\\SyranexReport");
				ReadValues();
			}
			catch (Exception e) {
				Program.Log.Put("RM error: " + e.Message);
				Program.ShowMessage(
					"Ошибка инициализации риск-менеджера:\n" + e.Message,
					MessageBoxImage.Exclamation);
			}
			timer = new Timer(Check);
			// Due time 0 runs the first Check immediately.
			timer.Change(0, checkInterval);
		}

		public void Dispose()
		{
			timer.Dispose();
			if (reg != null)
				reg.Dispose();
			bw.Dispose();
		}

		private void CalcCurrentValues()
		{
			// Loss is the negative part of the total; drawdown is the distance below the running
			// peak, which starts at 0. Results +300 then -500 give total -200, peak 300, loss 200
			// and drawdown 500.
			TotalLossCurrent = totalResult < 0 ? -totalResult : 0;
			TotalLossPerLotCurrent = totalResultPerLot < 0 ? -totalResultPerLot : 0;
			if (totalResult > maxProfit) {
				maxProfit = totalResult;
				DrawdownCurrent = 0;
			}
			else
				DrawdownCurrent = maxProfit - totalResult;
			if (totalResultPerLot > maxProfitPerLot) {
				maxProfitPerLot = totalResultPerLot;
				DrawdownPerLotCurrent = 0;
			}
			else
				DrawdownPerLotCurrent = maxProfitPerLot - totalResultPerLot;
		}

		public void ProcessResult(double result, int turnover)
		{
			lock (pLock) {
				TradeCountCurrent++;
				// A result of exactly 0 counts as a losing trade and extends the batch.
				if (result > 0)
					LossTradeBatchCurrent = 0;
				else {
					LossTradeCountCurrent++;
					LossTradeBatchCurrent++;
				}
				totalResult += result;
				// Example: result -50 with turnover 4 adds -25 to the per-lot total.
				totalResultPerLot += result * 2 / turnover;
				CalcCurrentValues();
			}
			Update();
		}

		public void Update()
		{
			updated = true;
			// Rescheduling with due time 0 makes Check save the new state right away.
			timer.Change(0, checkInterval);
		}

		private void SetResetDateTime()
		{
			DateTime now = DateTime.UtcNow;
			TimeSpan todayUnlock = unlockDateTime.TimeOfDay;
			// Picks the next occurrence of the unlock time in UTC: with unlock 20:55, at 10:00 it
			// is today 20:55, at 21:00 tomorrow 20:55.
			if (now.TimeOfDay >= todayUnlock)
				now = now.AddDays(1);
			resetDateTime = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0, DateTimeKind.Utc)
				+ todayUnlock;
		}

		private void Check(object state)
		{
			DateTime now = DateTime.UtcNow;
			lock (pLock) {
				if (now >= resetDateTime) {
					TotalLossCurrent = 0;
					TotalLossPerLotCurrent = 0;
					DrawdownCurrent = 0;
					DrawdownPerLotCurrent = 0;
					TradeCountCurrent = 0;
					LossTradeCountCurrent = 0;
					LossTradeBatchCurrent = 0;
					totalResult = 0;
					totalResultPerLot = 0;
					maxProfit = 0;
					maxProfitPerLot = 0;
					SetResetDateTime();
					updated = true;
					Program.Log.Put("Статистика риск-менеджера сброшена.");
				}
				// A limit counts only when its check flag is on, and reaching the limit already
				// counts as a breach.
				if ((TotalLossCheck && TotalLoss <= TotalLossCurrent)
					|| (TotalLossPerLotCheck && TotalLossPerLot <= TotalLossPerLotCurrent)
					|| (DrawdownCheck && Drawdown <= DrawdownCurrent)
					|| (DrawdownPerLotCheck && DrawdownPerLot <= DrawdownPerLotCurrent)
					|| (TradeCountCheck && TradeCount <= TradeCountCurrent)
					|| (LossTradeCountCheck && LossTradeCount <= LossTradeCountCurrent)
					|| (LossTradeBatchCheck && LossTradeBatch <= LossTradeBatchCurrent)
				) {
					// Риски превышены
					if (!TraderProvider.RiskManLock) {
						foreach (TradeManager tm in tmgrList) {
							tm.ExecAction(rmDescr,
								new OwnAction(ActionType.Cancel), 0);
							tm.ExecAction(rmDescr,
								new OwnAction(ActionType.Wait), 0);
							var auxInfo = tm.Context.DataProvider.LastAuxInfo;

							// The first close uses BaseQuote.CounterLimit when the last AuxInfo
							// has both limits nonzero, otherwise Counter with 50; later closes,
							// separated by Wait actions, use Counter with 20 and then 5.
							if (auxInfo.HiLimit != 0 && auxInfo.LoLimit != 0)
							{
								tm.ExecAction(rmDescr,
								new OwnAction(ActionType.Close, 0, BaseQuote.CounterLimit, 0, QtyType.Position, 100),
									0);
							}
							else
							{
								tm.ExecAction(rmDescr,
									new OwnAction(ActionType.Close, 0, BaseQuote.Counter, 50, QtyType.Position, 100),
									0);
							}
							tm.ExecAction(rmDescr,
								new OwnAction(ActionType.Wait), 0);
							tm.ExecAction(rmDescr,
								new OwnAction(ActionType.Close, 0, BaseQuote.Counter, 20, QtyType.Position, 100),
								0);
							tm.ExecAction(rmDescr,
								new OwnAction(ActionType.Wait), 0);
							tm.ExecAction(rmDescr,
								new OwnAction(ActionType.Close, 0, BaseQuote.Counter, 5, QtyType.Position, 100),
								0);
							tm.Context.DataProvider.PutMessage(MessageType.Warning,
								"Внимание!\n\nДостигнуто ограничение по риску. Возможность совершения торговых операций блокирована.");
						}
						TraderProvider.RiskManLock = true;
					}
				}
				else							// риски не превышены
					TraderProvider.RiskManLock = false;
			}
			// A pending change is written; otherwise the stored record is reread to pick up
			// changes made elsewhere.
			if (updated) {
				try {
					updated = false;
					// Checks can overlap (Update moves the timer while one runs), so the record is
					// built and saved under the lock.
					lock (pLock) {
						sn++;
						// Rewinding overwrites the same buffer, so every save stores a full
						// 96-byte record.
						writeMemory.Position = 0;
						bw.Write(sn);
						bw.Write(TradeCountCurrent);
						bw.Write(LossTradeCountCurrent);
						bw.Write(LossTradeBatchCurrent);
						bw.Write(totalResult);
						bw.Write(totalResultPerLot);
						bw.Write(maxProfit);
						bw.Write(maxProfitPerLot);
						bw.Write(TotalLoss);
						bw.Write(TotalLossPerLot);
						bw.Write(Drawdown);
						bw.Write(DrawdownPerLot);
						bw.Write(TradeCount);
						bw.Write(LossTradeCount);
						bw.Write(LossTradeBatch);
						bw.Write(TotalLossCheck);
						bw.Write(TotalLossPerLotCheck);
						bw.Write(DrawdownCheck);
						bw.Write(DrawdownPerLotCheck);
						bw.Write(TradeCountCheck);
						bw.Write(LossTradeCountCheck);
						bw.Write(LossTradeBatchCheck);
						bw.Write(unlockDateTime.Ticks);
						bw.Write(resetDateTime.Ticks);
						// Stored as the key's default value.
						reg.SetValue(null, writeBuffer, RegistryValueKind.Binary);
					}
				}
				catch (Exception e) {
					Program.Log.Put("Ошибка сохранения состояния риск-менеджера: "
						+ e.Message);
				}
			}
			else
				ReadValues();
		}

		private void ReadValues()
		{
			try {
				byte[] v = reg.GetValue(null) as byte[];
				// A missing or wrongly sized record marks the state as changed so the next Check
				// writes a fresh one.
				if (v == null || v.Length != bufSize)
					updated = true;
				else if (!initialized || v[0] != sn) {
					try {
						initialized = true;
						lock (pLock) {
							MemoryStream ms = new MemoryStream(v);
							BinaryReader br = new BinaryReader(ms);
							sn = br.ReadByte();
							TradeCountCurrent = br.ReadInt32();
							LossTradeCountCurrent = br.ReadInt32();
							LossTradeBatchCurrent = br.ReadInt32();
							totalResult = br.ReadDouble();
							totalResultPerLot = br.ReadDouble();
							maxProfit = br.ReadDouble();
							maxProfitPerLot = br.ReadDouble();
							// Derived values come from the restored sums and peaks before the
							// limit settings are read.
							CalcCurrentValues();
							TotalLoss = br.ReadInt32();
							TotalLossPerLot = br.ReadInt32();
							Drawdown = br.ReadInt32();
							DrawdownPerLot = br.ReadInt32();
							TradeCount = br.ReadInt32();
							LossTradeCount = br.ReadInt32();
							LossTradeBatch = br.ReadInt32();
							TotalLossCheck = br.ReadBoolean();
							TotalLossPerLotCheck = br.ReadBoolean();
							DrawdownCheck = br.ReadBoolean();
							DrawdownPerLotCheck = br.ReadBoolean();
							TradeCountCheck = br.ReadBoolean();
							LossTradeCountCheck = br.ReadBoolean();
							LossTradeBatchCheck = br.ReadBoolean();
							// Assigned to the fields, not through UnlockDateTime, so the stored
							// reset moment is kept rather than recomputed.
							unlockDateTime = new DateTime(br.ReadInt64(), DateTimeKind.Utc);
							resetDateTime = new DateTime(br.ReadInt64(), DateTimeKind.Utc);
						}
					}
					catch {
						// Any parse failure marks the state as changed, so the in-memory values
						// overwrite the bad record.
						updated = true;
					}
				}
			}
			catch (Exception e) {
				Program.Log.Put("Ошибка восстановления состояния риск-менеджера: "
					+ e.Message);
			}
		}
	}
}
