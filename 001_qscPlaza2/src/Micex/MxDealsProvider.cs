/*
 * Turns rows of an all-trades replication stream into Deal objects for subscribed securities.
 * Start opens the stream, and OnOpen finds the field positions in the scheme. OnStreamData looks
 * up each row's security by a key built the same way GetKey builds it for requests, then builds
 * and publishes a deal.
 */
using System;
using TaldaNix;
using TaldaNix.Data;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;

namespace qsc.Plaza2.Micex
{
internal sealed class MxDealsProvider : StmProvider
{
public MxDealsProvider(Plaza2 plaza2) : base(plaza2) {}


private const string msgName = "ALL_TRADES";
private const string fnTradeNo = "TRADENO";
private const string fnSecBoard = "SECBOARD";
private const string fnSecCode = "SECCODE";
private const string fnPrice = "PRICE";
private const string fnQuantity = "QUANTITY";
private const string fnTradeTime = "TRADETIME";
private const string fnBuySell = "BUYSELL";

protected override void Start()
{
	Start(Plaza2, "MxDeals", "MCXSPOT_MDTRADE_REPL", true);
}


/// <summary>
/// Pairs the ticker with the aux code; OnStreamData builds the matching key by pairing the trimmed
/// security code with the board.
/// </summary>
protected override int GetKey(Security security)
{
	return SecKey.GetKey(security.Ticker, security.AuxCode);
}


private int fTradeNo, fSecBoard, fSecCode, fPrice,
	fQuantity, fTradeTime, fBuySell;

/// <summary>
/// Stores the position of each needed field in the named message, and returns false when there is
/// no scheme or when any field is absent, so OnStreamData can index fields without checks.
/// </summary>
protected override bool OnOpen(SchemeDesc schemeDesc)
{
	// поиск индексов полей
	fTradeNo = -1; fSecBoard = -1; fSecCode = -1; fPrice = -1;
	fQuantity = -1; fTradeTime = -1; fBuySell = -1;
	if(schemeDesc!=null)
		foreach(ru.micexrts.cgate.MessageDesc msg in schemeDesc.Messages)
			if(msg.Name==msgName)
				for(int i=0; i<msg.Fields.Length; i++)
					switch(msg.Fields[i].Name)
					{
					case fnTradeNo: fTradeNo = i; break;
					case fnSecBoard: fSecBoard = i; break;
					case fnSecCode: fSecCode = i; break;
					case fnPrice: fPrice = i; break;
					case fnQuantity: fQuantity = i; break;
					case fnTradeTime: fTradeTime = i; break;
					case fnBuySell: fBuySell = i; break;
					}
		else return false;
	return fTradeNo!=-1 && fSecBoard!=-1 && fSecCode!=-1 && fPrice!=-1
		&& fQuantity!=-1 && fTradeTime!=-1 && fBuySell!=-1;
}


protected override void OnStreamData(StreamDataMessage msg)
{
	int key = SecKey.GetKey(
		msg.Fields[fSecCode].asString().Trim(),
		msg.Fields[fSecBoard].asString());
	RequestBundle rb;
	if(Requests.TryGetValue(key, out rb))
	{
		DealType type;
		// Side text B maps to Buy and S maps to Sell; anything else maps to Unknown.
		switch(msg.Fields[fBuySell].asString())
		{
		case "B": type = DealType.Buy; break;
		case "S": type = DealType.Sell; break;
		default: type = DealType.Unknown; break;
		}
		// Receive time comes from the current UTC clock and trade time from the row, and the price
		// is converted to ticks of the request's security.
		Deal deal = new Deal(rb.Request, DateTime.UtcNow,
			msg.Fields[fTradeTime].asDateTime(),
			msg.Fields[fTradeNo].asLong(),
			rb.Request.Security.GetTicks(msg.Fields[fPrice].asDouble()),
			msg.Fields[fQuantity].asInt(), type, 0);
		deal.CheckAndPut();
	}
}
} // class MxDealsProvider
} // qsc.Plaza2.Micex
