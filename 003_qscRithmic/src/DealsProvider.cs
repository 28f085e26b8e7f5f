/*
 * Streams live trade prints for subscribed instruments. Subscribing and unsubscribing pass each
 * request's ticker and AuxCode to Rithmic. Each incoming print becomes a deal for the request
 * found under its symbol/exchange key.
 */
using com.omnesys.rapi;

namespace qsc.Rithmic
{
	sealed class DealsProvider : StmChannel
	{
		protected override void AddHandler()
		{
			Rithmic.TradePrint += Rithmic_TradePrint;
		}

		protected override void RmvHandler()
		{
			Rithmic.TradePrint -= Rithmic_TradePrint;
		}

		protected override void Subscribe(RequestBundle rb)
		{
			Rithmic.SubscribePrints
			(
				rb.Request.Security.Ticker, rb.Request.Security.AuxCode
			);
		}

		protected override void Unsubscribe(RequestBundle rb)
		{
			Rithmic.UnsubscribePrints
			(
				rb.Request.Security.Ticker, rb.Request.Security.AuxCode
			);
		}

		// Обработчики событий

		void Rithmic_TradePrint(TradeInfo obj)
		{
			// Replayed last trades are skipped here, because History collects those.
			if (obj.CallbackType != CallbackType.LastTradeReplay)
			{
				RequestBundle rb;
				if (Requests.TryGetValue(Utils.GetKey(obj.Symbol, obj.Exchange), out rb))
				{
					Utils.GetDeal(rb.Request, obj).CheckAndPut();
				}
			}
		}
	}
}
