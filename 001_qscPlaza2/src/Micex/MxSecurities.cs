/*
 * Reads the security list from an info replication stream and passes matching entries to a
 * SecuritiesRequest. OnOpen signals Done and resolves field positions. OnStreamData keeps only
 * rows whose type code is 1 or 2 and whose board is in the filter table, and reports them with a
 * market label built from the board's display name and code.
 */
using System.Collections.Generic;
using TaldaNix.Data.Fixed;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;

namespace qsc.Plaza2.Micex
{
internal sealed class MxSecurities : TnChannel
{
/// <summary>
/// Keys are board codes and values are display names; boards not listed here are skipped.
/// </summary>
private readonly Dictionary<string, string> boardsFilter =
	new Dictionary<string, string> {
		{ "TQBR", "Т+ Акции и ДР" },
		{ "TQDE", "Т+ Акции Д" },
		{ "TQIF", "Т+ Паи" },
		{ "TQTF", "Т+ ETF" },
		{ "TQTC", "T+ ETC" },
		{ "EQTC", "T0 ETC" }
	};

private readonly SecuritiesRequest request;

public MxSecurities(Plaza2 plaza2, SecuritiesRequest request) :
	base(plaza2, "MxSecurities", "MCXSPOT_INFO_REPL")
{ this.request = request; }


private const string msgName = "SECURITIES";
private const string fnSecBoard = "SECBOARD";
private const string fnSecCode = "SECCODE";
private const string fnSecName = "SECNAME";
private const string fnMinStep = "MINSTEP";
private const string fnSecType = "SECTYPE";

/// <summary>
/// Static, so every instance of this channel shares one lock object.
/// </summary>
private static readonly object lockObject = new object();
protected override object LockObject { get { return lockObject; } }

private int fSecBoard, fSecCode, fSecName, fMinStep, fSecType;

protected override bool OnOpen(SchemeDesc schemeDesc)
{
	// Done is set first, so it is signalled even when the scheme turns out unusable and false is
	// returned.
	Done.Set();
	// поиск индексов полей
	fSecBoard = -1; fSecCode = -1; fSecName = -1; fMinStep = -1; fSecType = -1;
	if(schemeDesc!=null)
		foreach(ru.micexrts.cgate.MessageDesc msg in schemeDesc.Messages)
			if(msg.Name==msgName)
				for(int i=0; i<msg.Fields.Length; i++)
					switch(msg.Fields[i].Name)
					{
					case fnSecBoard: fSecBoard = i; break;
					case fnSecCode: fSecCode = i; break;
					case fnSecName: fSecName = i; break;
					case fnMinStep: fMinStep = i; break;
					case fnSecType: fSecType = i; break;
					}
		else return false;
	return fSecBoard!=-1 && fSecCode!=-1 && fSecName!=-1
		&& fMinStep!=-1 && fSecType!=-1;
}


protected override void OnStreamData(StreamDataMessage msg)
{
	string board = msg.Fields[fSecBoard].asString();
	string secType = msg.Fields[fSecType].asString();
	if(secType=="1" || secType=="2")
	{
		string boardName;
		// A row on board TQBR gets its display name followed by (TQBR) as the market text; the
		// code is trimmed only at its end, and 0 is passed as the numeric id.
		if(boardsFilter.TryGetValue(board, out boardName))
			request.PutInfo(new SecurityInfo(
				boardName+" ("+board+")",
				msg.Fields[fSecName].asString(),
				msg.Fields[fSecCode].asString().TrimEnd(),
				board,
				0,
				msg.Fields[fMinStep].asDouble()));
	}
}
} // class MxSecurities
} // qsc.Plaza2.Micex
