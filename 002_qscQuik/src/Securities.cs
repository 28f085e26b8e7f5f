/*
 * Turns each record of the securities list into a SecurityInfo made of five fields. When the price
 * is zero or less, the step text gets a prefix saying that the price step is unknown.
 */
using TaldaNix.Data.Fixed;

namespace qsc.Quik
{

  internal sealed class Securities : TnChannel
  {

    private readonly SecuritiesRequest request;

    public Securities(AgentManager amgr, SecuritiesRequest request)
      : base(amgr, REQUEST_SECURITIES, request)
    {
      this.request = request;
    }

    protected override void ReadData(ShMemory mem)
    {
      string scale = mem.ReadString();
      string name = mem.ReadString();
      string ticker = mem.ReadString();
      string step = mem.ReadString();
      double price = mem.ReadDouble();

      request.PutInfo(new SecurityInfo(
        price > 0 ? step : "{ неизвестный шаг цены } – " + step,
        name,
        scale, ticker,
        0, price
        ));
    }
  }

}
