/*
 * Reads the futures instrument list from an info replication stream and reports each row to a
 * SecuritiesRequest with a market label, name, isin, numeric isin id and minimum step. OnOpen
 * signals Done and locates the fields; OnStreamData does the labelling.
 */
using TaldaNix.Data.Fixed;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;

namespace qsc.Plaza2
{
internal sealed class Securities : TnChannel
{
public Securities(Plaza2 plaza2, SecuritiesRequest request) :
	base(plaza2, "Securities", "FORTS_FUTINFO_REPL") { this.request = request; }


private const string msgName = "fut_instruments";
private const string fnName = "name";
private const string fnIsin = "isin";
private const string fnIsinId = "isin_id";
private const string fnMinStep = "min_step";
private const string fnSigns = "signs";

private static readonly object lockObject = new object();
protected override object LockObject { get { return lockObject; } }

private readonly SecuritiesRequest request;
int fName, fIsin, fIsinId, fMinStep, fSigns;

protected override bool OnOpen(SchemeDesc schemeDesc)
{
	// Signalled before the scheme is checked, so waiters are released even when false is returned.
	Done.Set();
	fName = -1; fIsin = -1; fIsinId = -1; fMinStep = -1; fSigns = -1;
	if(schemeDesc!=null)
		foreach(ru.micexrts.cgate.MessageDesc msg in schemeDesc.Messages)
			if(msg.Name==msgName)
				for(int i=0; i<msg.Fields.Length; i++)
					switch(msg.Fields[i].Name)
					{
					case fnName: fName = i; break;
					case fnIsin: fIsin = i; break;
					case fnIsinId: fIsinId = i; break;
					case fnMinStep: fMinStep = i; break;
					case fnSigns: fSigns = i; break;
					}
		else return false;
	return fName!=-1 && fIsin!=-1 && fIsinId!=-1
		 && fMinStep!=-1 && fSigns!=-1;
}


protected override void OnStreamData(StreamDataMessage msg)
{
	// Bits are tested in a fixed order and the first set bit wins: signs 0x104 has both 0x100 and
	// 0x4 set and gets the 0x100 label, and a row with none of the tested bits gets the last
	// label.
	int signs = msg.Fields[fSigns].asInt();
	string market;
	if((signs & 0x100)!=0) market = "РЕПО";
	else if((signs & 0x800)!=0) market = "RTS Money";
	else if((signs & 0x8)!=0) market = "Спот 2";
	else if((signs & 0x4)!=0) market = "Спот 1";
	else market = "FORTS";
	// No board is given here, unlike in the other securities list.
	request.PutInfo(new SecurityInfo(
		market,
		msg.Fields[fName].asString(),
		msg.Fields[fIsin].asString(),
		null,
		msg.Fields[fIsinId].asInt(),
		msg.Fields[fMinStep].asDouble()));
}
} // Securities
}
