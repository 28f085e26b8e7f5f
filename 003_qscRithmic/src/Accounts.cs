/*
 * Fetches the account list and the trade-route list, then pairs them into accounts for the
 * request's security. The two replies come as separate events in either order. Each reply stores
 * its payload and calls TryDone, which acts only once both are present. TryDone puts one account
 * per matching pair, clears both fields and sets Done to end the base channel's wait.
 */
using TaldaNix;
using TaldaNix.Data.Fixed;
using com.omnesys.rapi;

namespace qsc.Rithmic
{
	sealed class Accounts : TnChannel
	{
		readonly AccountsRequest request;

		AccountListInfo alInfo;
		TradeRouteListInfo trlInfo;

		public Accounts(AccountsRequest request)
		{
			this.request = request;
		}

		protected override void AddHandler()
		{
			Rithmic.AccountList	+= Rithmic_AccountList;
			Rithmic.TradeRouteList	+= Rithmic_TradeRouteList;
		}

		protected override void RmvHandler()
		{
			Rithmic.AccountList -= Rithmic_AccountList;
			Rithmic.TradeRouteList -= Rithmic_TradeRouteList;
		}

		protected override void RequestData()
		{
			Rithmic.GetAccountsAndRoutes();
		}

		#region Обработчики событий
		void Rithmic_AccountList(AccountListInfo obj)
		{
			alInfo = obj;
			TryDone();
		}

		void Rithmic_TradeRouteList(TradeRouteListInfo obj)
		{
			trlInfo = obj;
			TryDone();
		}

		void TryDone()
		{
			if (alInfo != null && trlInfo != null)
			{
				// Capacity is the full cross product (3 accounts × 4 routes gives 12). Only pairs
				// whose route exchange equals the security's AuxCode and whose FcmId and IbId
				// match are put.
				request.Initialize(alInfo.Accounts.Count * trlInfo.TradeRoutes.Count);
				foreach (AccountInfo ai in alInfo.Accounts)
				{
					foreach (TradeRouteInfo tri in trlInfo.TradeRoutes)
					{
						if
						(
							tri.Exchange == request.Security.AuxCode &&
							tri.FcmId == ai.FcmId && tri.IbId == ai.IbId
						)
						{
							request.PutAccount
							(
								new Account(new string[] {ai.AccountId, ai.FcmId, ai.IbId, tri.TradeRoute})
							);
						}
					}
				}
				// After clearing, a lone later list event finds the other field null and does
				// nothing.
				trlInfo = null;
				alInfo = null;
				Done.Set();
			}
		}
		#endregion
	}
}
