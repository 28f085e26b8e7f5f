using TaldaNix.Data;

namespace qsc.Plaza2
{
/// <summary>
/// Merges two underlying streams for one source request, passing on Open only when both are open
/// and Close only when the first of them closes.
/// </summary>
internal sealed class AuxInfoRequest : StreamDataRequest
{
public readonly StreamDataRequest SrcRequest;
public int AskTotal, BidTotal, HiLimit, LoLimit;

private int connected;

public AuxInfoRequest(StreamDataRequest srcRequest) :
	base(StreamDataRequestType.Both, srcRequest.Security)
{
	SrcRequest = srcRequest;
}

public override void PutStatus(StatusType type, string text)
{
	switch(type)
	{
	case StatusType.Open:
		// Counter goes 1 then 2 as the two streams open; only the second Open is forwarded.
		if((++connected)%2==0) SrcRequest.PutStatus(StatusType.Open, text);
		break;
	case StatusType.Close:
		// Close is forwarded only while the count is even, that is when both were open.
		if((connected--)%2==0) SrcRequest.PutStatus(StatusType.Close, text);
		break;
	default: SrcRequest.PutStatus(type, text); break;
	}
}
} // class AuxInfoRequest
} // qsc.Plaza2
