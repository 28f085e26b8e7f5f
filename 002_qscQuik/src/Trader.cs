/*
 * Places and cancels orders and stop orders for one account and security, and reports replies
 * about them. The agent's reply to registration gives the names of a second shared memory and an
 * event pair, read in ReadReplyData. ProcessLoop opens them, waits for the agent to confirm setup,
 * and then runs the base loop. While that loop runs, the send methods write a command into outMem,
 * signal it, and read the reply from offset 0. Notifications come as fixed-size ring items, which
 * ReadItem decodes and raises through TraderReplyHandler. outMem is null outside ProcessLoop, so
 * sending then fails with noConnectionText.
 */
using System;
using TaldaNix;
using TaldaNix.Connector;
using TaldaNix.Data;

namespace qsc.Quik
{
  internal sealed class Trader : RingChannel, ITrader, IDisposable, IStopOrderTrader
  {

    /// <summary>
    /// Every ring item takes 252 bytes. ReadItem moves to the start of the item plus this size, so
    /// fields it skips never shift the next item.
    /// </summary>
    private const int itemSize = 252;
    /// <summary>
    /// These are the fixed widths passed to ReadString for the string fields in a ring item.
    /// IsOwnReply reads 28+28+20 bytes.
    /// </summary>
    private const int TICKER_CODE_MAX_LEN = 28;
    private const int ERROR_TEXT_MAX_LEN = 240;
    private const int REASON_TEXT_MAX_LEN = 136;
    private const int ACCOUNT_MAX_LEN = 20;

    /// <summary>
    /// The first Int32 of each command written to outMem chooses the operation. The first Int32 of
    /// the reply is one of the three result codes below.
    /// </summary>
    private const int TRADER_SENDORDER = 0x10;
    private const int TRADER_KILLORDER = 0x20;
    private const int TRADER_SENDSTOPORDER = 0x30;
    private const int TRADER_KILLSTOPORDER = 0x40;
    private const int TRADER_ERROR = 0x10000;
    private const int TRADER_OK = 0x10100;
    private const int TRADER_TID = 0x10110;

    private const string noConnectionText = "Нет соединения с агентом";
    private const string replyTimeoutText = "Превышено время ответа трейдера агента";
    private const string unknownReplyText = "Неизвестный ответ трейдера агента";

    public event TraderReplyHandler TraderReplyHandler;

    private readonly ITraderContext context;
    private string account, clientCode;
    private Security security;

    private string outMemName, outRqstName, outRplyName;
    private ShMemory outMem;
    private DlgEvents outDlg;

    /// <summary>
    /// These hold the highest own-trade id reported for each side. A trade whose id is not greater
    /// than this is dropped as a repeat.
    /// </summary>
    private long lastBuyId;
    private long lastSellId;

    public Trader(AgentManager amgr, ITraderContext context) :
      base(amgr, REQUEST_TRADER, itemSize)
    {
      this.context = context;

      // The account must hold exactly two values: [0] is the trading account and [1] is the raw
      // client code. Zero values raise EmptyAccountException, and any other count raises
      // InvalidAccountException.
      if (context.Account.DataCount == 0)
        throw new EmptyAccountException();
      if (context.Account.DataCount != 2)
        throw new InvalidAccountException(context.Account);

      account = context.Account[0];
      clientCode = ClientCodeHelper.CreateFullCode(
        context.Account[1], amgr.Context
      );
      security = context.Security;

      // Attach comes after every field is set, since ReadItem and the send methods use account,
      // clientCode and security.
      Attach();
    }

    public void Dispose()
    {
      Detach();
    }

    protected override void PutError(string text)
    {
      context.PutStatus(StatusType.Error, text);
    }

    protected override void ReadReplyData(ShMemory cmd)
    {
      base.ReadReplyData(cmd);
      // Read after the base reply data, in the order the agent writes them. ProcessLoop uses them
      // to open the command memory and events.
      outMemName = cmd.ReadString();
      outRqstName = cmd.ReadString();
      outRplyName = cmd.ReadString();
    }

    protected override void ProcessLoop(LckMemory mem)
    {
      try {
        // The fields are assigned inside the using statements so that the send methods can reach
        // them while the loop runs. finally clears them afterwards, so later sends throw
        // noConnectionText.
        using (outDlg = new DlgEvents(outRqstName, outRplyName))
        using (outMem = new ShMemory(outMemName, true)) {
          // The first reply signal marks the end of the agent's setup. Its status must be
          // TRADER_OK before any order may be sent.
          if (!outDlg.WaitReply())
            throw new ConnectorException(
              "Превышено время инициализации трейдера агента"
            );
          if (outMem.ReadInt32() != TRADER_OK)
            throw new ConnectorException(
              "Ошибка инициализации трейдера агента"
            );
          context.PutStatus(StatusType.Connected,
            "Исполнение заявок активировано"
          );
          // The Disconnected status is posted only when the loop returns normally. An exception
          // propagates after the fields are cleared.
          base.ProcessLoop(mem);
          context.PutStatus(StatusType.Disconnected,
            "Исполнение заявок остановлено"
          );
        }
      } finally {
        outMem = null;
        outDlg = null;
      }
    }

    /// <summary>
    /// The non-short-circuit &amp; makes all three strings always be read. This keeps the offset at
    /// the fields that follow, even when the ticker does not match.
    /// </summary>
    private bool IsOwnReply(ShMemory mem)
    {
      return
        mem.ReadString(TICKER_CODE_MAX_LEN) == security.Ticker
        & mem.ReadString(TICKER_CODE_MAX_LEN) == security.AuxCode
        & mem.ReadString(ACCOUNT_MAX_LEN) == account;
    }

    protected override void ReadItem(ShMemory mem)
    {
      int offs = mem.Offset;

      int code = mem.ReadInt32();
      if (TraderReplyHandler != null)
        switch ((TraderReplyType)code) {

          case TraderReplyType.OrderAccepted:
            TraderReplyHandler(
              new AcceptanceReply(
                mem.ReadInt32(),
                mem.ReadInt64()));
            break;

          case TraderReplyType.OrderRejected:
            TraderReplyHandler(
              new RejectionReply(
                mem.ReadInt32(),
                mem.ReadString(ERROR_TEXT_MAX_LEN)));
            break;

          case TraderReplyType.OrderUpdate:
            if (IsOwnReply(mem)) {
              int id = mem.ReadInt32();
              long oid = mem.ReadInt64();
              int qtyrem = mem.ReadInt32();
              int qtyfill = mem.ReadInt32();
              string text = mem.ReadString(REASON_TEXT_MAX_LEN);
              // For example, qtyrem 0 with a non-empty reason other than the cancellation text
              // becomes a RejectionReply. qtyrem 0 with an empty reason, or any remaining
              // quantity, gives an OrderUpdateReply.
              if (qtyrem == 0 && !String.IsNullOrWhiteSpace(text) && text != "Снята")
                TraderReplyHandler(new RejectionReply(id, text));
              else
                TraderReplyHandler(
                  new OrderUpdateReply(id, oid, qtyrem, qtyfill, false));
            }
            break;

          case TraderReplyType.OwnTrade:
            if (IsOwnReply(mem)) {
              long id = mem.ReadInt64();
              long oid = mem.ReadInt64();
              DateTime ts = new DateTime(
                mem.ReadInt32(), mem.ReadInt32(), mem.ReadInt32(),
                mem.ReadInt32(), mem.ReadInt32(), mem.ReadInt32(), mem.ReadInt32());
              double price = mem.ReadDouble();
              int qty = mem.ReadInt32();
              // A positive quantity counts as the buy side and any other as the sell side. For
              // example, with lastBuyId 100, a buy trade with id 100 is dropped, while id 101 is
              // reported and becomes lastBuyId. The break leaves the switch, and the offset is
              // still advanced below.
              if (qty > 0) {
                if (lastBuyId >= id)
                  break;
                lastBuyId = id;
              } else {
                if (lastSellId >= id)
                  break;
                lastSellId = id;
              }
              TraderReplyHandler(
                new OwnTradeReply(
                  OwnTradeSource.Quote,
                  ts, id, oid, security.GetTicks(price), qty));
            }
            break;

          case TraderReplyType.StopOrderUpdate:
            if (IsOwnReply(mem))
              TraderReplyHandler(
                new StopOrderReply(
                  mem.ReadInt32(), mem.ReadInt64(), mem.ReadInt32(), mem.ReadInt64()
                ));
            break;

          default:
            // Unknown codes are reported without stopping the loop, and the item is skipped.
            PutError("Получено неизвестное уведомление: 0x" + code.ToString("x2"));
            break;
        }
      // Offsets are counted from the saved start, so each item uses exactly itemSize bytes however
      // much of it was read.
      mem.Offset = offs + itemSize;
    }

    /// <summary>
    /// The command is written from offset 0: code, account, client code, ticker, aux code, side,
    /// price text, quantity. After the signal, the agent has 25 s to answer in the same memory. An
    /// error reply throws its text, and TRADER_TID returns the int id that the agent reports.
    /// </summary>
    private int SendOrder(string op, int price, int quantity)
    {
      if (outMem == null)
        throw new ConnectorException(noConnectionText);

      outMem.Offset = 0;
      outMem.Write(TRADER_SENDORDER);
      outMem.Write(account);
      outMem.Write(clientCode);
      outMem.Write(security.Ticker);
      outMem.Write(security.AuxCode);
      outMem.Write(op);
      // The price is held in ticks and sent as text formatted by the security.
      outMem.Write(security.GetString(price, "F"));
      outMem.Write(quantity);

      outDlg.SetRequest();
      if (!outDlg.WaitReply())
        throw new ConnectorException(replyTimeoutText);

      // The reply overwrites the command from the start of outMem.
      outMem.Offset = 0;
      switch (outMem.ReadInt32()) {
        case TRADER_ERROR:
          throw new ConnectorException(outMem.ReadString());
        case TRADER_TID:
          return outMem.ReadInt32();
        default:
          throw new ConnectorException(unknownReplyText);
      }
    }

    /// <summary>
    /// Uses the same protocol as SendOrder, with the stop price placed before the limit price.
    /// </summary>
    private int SendStopOrder(string op, int stopPrice, int price, int quantity)
    {
      if (outMem == null)
        throw new ConnectorException(noConnectionText);

      outMem.Offset = 0;
      outMem.Write(TRADER_SENDSTOPORDER);
      outMem.Write(account);
      outMem.Write(clientCode);
      outMem.Write(security.Ticker);
      outMem.Write(security.AuxCode);
      outMem.Write(op);
      outMem.Write(security.GetString(stopPrice, "F"));
      outMem.Write(security.GetString(price, "F"));
      outMem.Write(quantity);

      outDlg.SetRequest();
      if (!outDlg.WaitReply())
        throw new ConnectorException(replyTimeoutText);

      outMem.Offset = 0;
      switch (outMem.ReadInt32()) {
        case TRADER_ERROR:
          throw new ConnectorException(outMem.ReadString());
        case TRADER_TID:
          return outMem.ReadInt32();
        default:
          throw new ConnectorException(unknownReplyText);
      }
    }

    /// <summary>
    /// No account or client code is sent here, only the security and the order id. cmd tells a
    /// plain order from a stop order, and a TRADER_OK reply carries no data.
    /// </summary>
    private void KillOrder(int cmd, long oid)
    {
      if (outMem == null)
        throw new ConnectorException(noConnectionText);

      outMem.Offset = 0;
      outMem.Write(cmd);
      outMem.Write(security.Ticker);
      outMem.Write(security.AuxCode);
      outMem.Write(oid);

      outDlg.SetRequest();
      if (!outDlg.WaitReply())
        throw new ConnectorException(replyTimeoutText);

      outMem.Offset = 0;
      switch (outMem.ReadInt32()) {
        case TRADER_ERROR:
          throw new ConnectorException(outMem.ReadString());
        case TRADER_OK:
          break;
        default:
          throw new ConnectorException(unknownReplyText);
      }
    }

    public int SendBuyOrder(int price, int quantity)
    {
      // The side is passed to the agent as the text "B" or "S".
      return SendOrder("B", price, quantity);
    }

    public int SendSellOrder(int price, int quantity)
    {
      return SendOrder("S", price, quantity);
    }

    public void KillOrder(long oid)
    {
      KillOrder(TRADER_KILLORDER, oid);
    }

    public int SendBuyStopOrder(int stopPrice, int price, int quantity)
    {
      return SendStopOrder("B", stopPrice, price, quantity);
    }

    public int SendSellStopOrder(int stopPrice, int price, int quantity)
    {
      return SendStopOrder("S", stopPrice, price, quantity);
    }

    public void KillStopOrder(long oid)
    {
      KillOrder(TRADER_KILLSTOPORDER, oid);
    }
  }

}
