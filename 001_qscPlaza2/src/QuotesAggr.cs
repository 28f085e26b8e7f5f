/*
 * Builds aggregated order-book quotes from a replicated stream of price-level rows, for securities
 * keyed by Id. Each row has a replication id, and replIds remembers which bundle and tick price
 * that row last fed, so an update or a delete can take the old level out. OnStreamData edits the
 * per-request RawQuotes and marks bundles Updated, and OnTnCommit publishes the quotes of updated
 * bundles once per transaction. OnReplLifeNum, also run on open, drops all of this state.
 */
using System;
using System.Collections.Generic;
using TaldaNix;
using TaldaNix.Data;
using TaldaNix.Shared;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;

namespace qsc.Plaza2
{
internal sealed class QuotesAggr : StmProvider
{
public QuotesAggr(Plaza2 plaza2) : base(plaza2)
{
}


private const string msgName = "orders_aggr";
private const string fnReplId = "replID";
private const string fnReplAct = "replAct";
private const string fnIsinId = "isin_id";
private const string fnPrice = "price";
private const string fnVolume = "volume";
private const string fnDir = "dir";


protected override void Start()
{
	// The stream is opened only when the order-log setting is off.
	if(!Plaza2.Settings.UseOrdLog)
		Start(Plaza2, "Quotes", "FORTS_FUTAGGR50_REPL", false);
}


protected override int GetKey(Security security)
{
	return security.Id;
}


/// <summary>
/// Detaches from Plaza2 and attaches again only while there are requests; each request gets its own
/// bundle holding its quotes.
/// </summary>
protected override RequestBundle GetRequestBundle(StreamDataRequest request)
{
	Plaza2.Detach(this);
	if(Requests.Count>0)
		Plaza2.Attach(this);
	return new QuotesBundle(request);
}


private sealed class QuotesBundle : RequestBundle
{
	public readonly RawQuotes RawQuotes;
	public bool Updated;

	public QuotesBundle(StreamDataRequest request)
		: base(request) { RawQuotes = new RawQuotes(); }
} // QuotesBundle

private struct Repl
{
	public int Price;
	public QuotesBundle QuotesBundle;
	public Repl(int price, QuotesBundle qb)
	{
		Price = price;
		QuotesBundle = qb;
	}
}

private Dictionary<long, Repl> replIds;
private bool quotesUpdated;

protected override void OnReplLifeNum()
{
	replIds = new Dictionary<long, Repl>();
	quotesUpdated = false;
	foreach(QuotesBundle qb in Requests.Values) qb.RawQuotes.Clear();
}


private int fReplId, fReplAct, fIsinId, fPrice, fVolume, fDir;

protected override bool OnOpen(SchemeDesc schemeDesc)
{
	OnReplLifeNum();
	// поиск индексов полей
	fReplId = -1; fReplAct = -1; fIsinId = -1; fPrice = -1; fVolume = -1; fDir = -1;
	if(schemeDesc!=null)
		foreach(ru.micexrts.cgate.MessageDesc msg in schemeDesc.Messages)
			if(msg.Name==msgName)
				for(int i=0; i<msg.Fields.Length; i++)
					switch(msg.Fields[i].Name)
					{
					case fnReplId: fReplId = i; break;
					case fnReplAct: fReplAct = i; break;
					case fnIsinId: fIsinId = i; break;
					case fnPrice: fPrice = i; break;
					case fnVolume: fVolume = i; break;
					case fnDir: fDir = i; break;
					}
		else return false;
	return fReplId!=-1 && fReplAct!=-1 && fIsinId!=-1
		&& fPrice!=-1 && fVolume!=-1 && fDir!=-1;
}


/// <summary>
/// Direction 1 gives negative volume and the Sell direction gives positive volume; any other
/// direction gives 0, which callers treat as an empty level.
/// </summary>
private int GetVolume(StreamDataMessage msg)
{
	switch(msg.Fields[fDir].asSByte())
	{
	case 1: return -msg.Fields[fVolume].asInt();
	case Enums.Dir.Sell: return msg.Fields[fVolume].asInt();
	default: return 0;
	}
}

protected override void OnStreamData(StreamDataMessage msg)
{
	long replId = msg.Fields[fReplId].asLong();
	int isinId = msg.Fields[fIsinId].asInt();
	//-----------------------------------------------------
	Repl repl;
	QuotesBundle qb;
	RequestBundle rb;
	if(replIds.TryGetValue(replId, out repl))
	{
		qb = repl.QuotesBundle;
		// A nonzero replAct is a delete: the remembered level is removed and the row is forgotten.
		if(msg.Fields[fReplAct].asLong()!=0)
		{
			// удаление
			replIds.Remove(replId);
			qb.RawQuotes.Remove(repl.Price);
		}
		else if(isinId==qb.Request.Security.Id)
		{
			// обновление для того же инструмента
			int price = qb.Request.Security.GetTicks(msg.Fields[fPrice].asDouble());
			int vol = GetVolume(msg);
			// A zero price in ticks or a zero volume counts as an empty row, and the level is
			// removed instead.
			if(price!=0 && vol!=0)
			{
				// For example, a row stored at 100 ticks arrives with 102: the map now points at
				// 102, level 100 is removed, and level 102 gets the new volume.
				if(price!=repl.Price)
				{
					// была замена
					replIds[replId] = new Repl(price, qb);
					qb.RawQuotes.Remove(repl.Price);
				}
				qb.RawQuotes[price] = vol;
			}
			else
			{
				// пустые значения
				replIds.Remove(replId);
				qb.RawQuotes.Remove(repl.Price);
			}
		}
		else
		{
			// был переход в другой инструмент
			qb.RawQuotes.Remove(repl.Price);
			double pr_ = msg.Fields[fPrice].asDouble();
			int vol_ = GetVolume(msg);
			if(pr_!=0 && vol_!=0 && Requests.TryGetValue(isinId, out rb))
			{
				// для нового инструмента есть котировки
				QuotesBundle qb_ = (QuotesBundle)rb;
				int price_ = qb_.Request.Security.GetTicks(pr_);
				replIds[replId] = new Repl(price_, qb_);
				qb_.RawQuotes[price_] = vol_;
				qb_.Updated = true;
			}
			else // нет
				replIds.Remove(replId);
		}
		// Set after every branch above, since the old bundle changed in each of them.
		qb.Updated = true;
		quotesUpdated = true;
	}
	else if(Requests.TryGetValue(isinId, out rb) && msg.Fields[fReplAct].asLong()==0)
	{ // добавление
		qb = (QuotesBundle)rb;
		int price = qb.Request.Security.GetTicks(msg.Fields[fPrice].asDouble());
		int vol = GetVolume(msg);
		if(price!=0 && vol!=0)
		{
			replIds.Add(replId, new Repl(price, qb));
			qb.RawQuotes[price] = vol;
			qb.Updated = true;
			quotesUpdated = true;
		}
	}
}

/// <summary>
/// Publishing waits for the transaction commit, so a batch of rows yields one quote snapshot per
/// changed request, stamped with the current UTC time.
/// </summary>
protected override void OnTnCommit()
{
	if(quotesUpdated)
	{
		quotesUpdated = false;
		foreach(QuotesBundle qb in Requests.Values)
		{
			if(qb.Updated)
			{
				qb.Updated = false;
				qb.Request.PutData(qb.RawQuotes.GetQuotes(qb.Request, DateTime.UtcNow));
			}
		}
	}
}
} // class QuotesAggr
} // qsc.Plaza2
