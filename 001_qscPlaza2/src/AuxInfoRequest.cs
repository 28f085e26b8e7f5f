using TaldaNix.Data;

namespace qsc.Plaza2
{
/// <summary>
/// Merges two underlying streams for one source request, passing on Connected only when both are open
/// and Disconnected only when the first of them closes.
/// </summary>
internal sealed class AuxInfoRequest : StreamDataRequest
{
public readonly StreamDataRequest SrcRequest;
public int AskTotal, BidTotal, HiLimit, LoLimit;

private int connected;

public AuxInfoRequest(StreamDataRequest srcRequest) :
	base(StreamDataRequestType.AuxInfo, srcRequest.Security)
{
	SrcRequest = srcRequest;
}

public override void PutStatus(StatusType type, string text)
{
	switch(type)
	{
	case StatusType.Connected:
		// Counter goes 1 then 2 as the two streams open; only the second Connected is forwarded.
		if((++connected)%2==0) SrcRequest.PutStatus(StatusType.Connected, text);
		break;
	case StatusType.Disconnected:
		// Disconnected is forwarded only while the count is even, that is when both were open.
		if((connected--)%2==0) SrcRequest.PutStatus(StatusType.Disconnected, text);
		break;
	default: SrcRequest.PutStatus(type, text); break;
	}
}
} // class AuxInfoRequest
} // qsc.Plaza2
