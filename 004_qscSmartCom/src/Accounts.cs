/*
 * Collects the trading accounts for one AccountsRequest. RequestData resets the row counter and
 * asks the server for its portfolio list. On the first AddPortfolio callback the request is sized.
 * Portfolios whose exchange equals the security's AuxCode are forwarded, and Done is set after the
 * last reported row or on cancellation.
 */
using TaldaNix.Data.Fixed;

namespace qsc.SmartCom
{
	internal sealed class Accounts : TnChannel
	{
		readonly AccountsRequest request;
		int receivedRows;

		public Accounts(AccountsRequest request)
		{
			this.request = request;
		}

		protected override void AddHandler()
		{
			Server.AddPortfolio += AddPortfolio;
		}

		protected override void RmvHandler()
		{
			Server.AddPortfolio -= AddPortfolio;
		}

		protected override void RequestData()
		{
			receivedRows = 0;
			Server.GetPrortfolioList();
		}

		void AddPortfolio(
			int row,
			int nrows,
			string portfolioName,
			string portfolioExch,
			SmartCOM3Lib.StPortfolioStatus portfolioStatus
		)
		{
			if(receivedRows == 0)
				request.Initialize(nrows);
			receivedRows++;
			if(request.Security.AuxCode == portfolioExch)
				request.PutAccount(new TaldaNix.Account(
					portfolioName,
					portfolioStatus.ToString().Remove(0, 18)
				));
			if(receivedRows >= nrows || request.IsCanceled)
				Done.Set();
		}
	}
}
