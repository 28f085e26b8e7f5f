/*
 * Reads the own-orders stream of a history file and turns each record into an OwnOrder for every
 * subscribed request. The constructor reads the security string first, so it has to run at the
 * stream's header position. Each Read then consumes one flag byte and, unless that byte has
 * DropAll set, three LEB128 numbers for id, price and amount.
 */
using System;
using TaldaNix.Data;
using TaldaNix.Data.Requests;
using TaldaNix.Shared;

namespace TaldaNix.History.Reader.V4 {
  sealed class OwnOrdersStream : QshReaderStream {

    StreamDataRequest[] requests;


    public OwnOrdersStream(DataReader dr) : base(QshStreamType.OwnOrders, dr) {
      Security = new Security(dr.ReadString());
      requests = EmptyRequests;
    }


    /// <summary>
    /// Only LocalDataRequest objects asking for own orders are added; any other request is ignored
    /// without error.
    /// </summary>
    public override void Subscribe(StreamDataRequest request) {
      LocalDataRequest ldr = request as LocalDataRequest;
      if (ldr != null  &&  ldr.LocalDataType == LocalDataType.OwnOrder)
        ArrayUtils.AddItem(ref requests, request);
    }
    public override void Unsubscribe(StreamDataRequest request) {
      ArrayUtils.RemoveItem(ref requests, request);
      // The removed request gets a Cleaner record with zero fields, the same record Read emits for
      // a DropAll flag.
      request.PutData(new OwnOrder(request, OwnOrderType.Cleaner,
          0L, 0, 0, null));
    }

    public override void Read(bool push, DateTime received) {
      History.Internals.OrderFlags flags =
          (History.Internals.OrderFlags)dr.ReadByte();
      OwnOrderType type;
      long id;
      int price, amount;
      if ((flags & History.Internals.OrderFlags.DropAll) != 0) {
        type = OwnOrderType.Cleaner;
        id = 0L; price = 0; amount = 0;
      } else {
        if ((flags & History.Internals.OrderFlags.Active) != 0) {
          if ((flags & History.Internals.OrderFlags.Stop) != 0)
            type = OwnOrderType.Stop;
          else
            type = OwnOrderType.Regular;
        } else
          // An order no longer active: the writer records a deleted order so, and the order
          // list removes it on Delete.
          type = OwnOrderType.Delete;
        id = dr.ReadLeb128();
        price = (int)dr.ReadLeb128();
        amount = (int)dr.ReadLeb128();
      }
      foreach (StreamDataRequest request in requests)
        request.PutData(new OwnOrder(request, type, id, price, amount, null));
    }

  }
}
