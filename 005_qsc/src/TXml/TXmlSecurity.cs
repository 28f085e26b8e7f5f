/*
 * Message classes that fill public fields from an XmlReader. Each class overrides ProcessElement,
 * which is called for a child element, and switches on the element name. A known name is read with
 * the ReadElementContentAs method for the field's type, which consumes the element. Any other name
 * is passed to Skip, so the reader still moves past the whole subtree. A field whose element never
 * appears keeps its default, null or zero. TXmlOwnOrder also overrides ProcessAttribute to take
 * its id from an attribute rather than an element.
 */
using System.Xml;

namespace TXml
{
#pragma warning disable 0649, 0169

    /// <summary>
    /// One instrument: code, board, short name, price step, type and allowed operations.
    /// </summary>
    internal sealed class TXmlSecurity : TXmlMessage
    {
        public string SecCode, Board;
        public string ShortName;
        public double MinStep;
        public string SecType;
        /// <summary>
        /// Created once and filled in place by Parse, which lets the field stay readonly. Parse has
        /// to leave the reader past the opmask element, as the other cases do.
        /// </summary>
        public readonly OpMask OpMask = new OpMask();

        protected override void ProcessElement(XmlReader xr)
        {
            switch (xr.Name)
            {
                case "seccode":
                    SecCode = xr.ReadElementContentAsString();
                    break;
                case "board":
                    Board = xr.ReadElementContentAsString();
                    break;
                case "shortname":
                    ShortName = xr.ReadElementContentAsString();
                    break;
                case "minstep":
                    // ReadElementContentAsDouble throws if the text is not a number, and the
                    // exception leaves this method. MinStep stays 0 if the element is absent.
                    MinStep = xr.ReadElementContentAsDouble();
                    break;
                case "sectype":
                    SecType = xr.ReadElementContentAsString();
                    break;
                case "opmask":
                    OpMask.Parse(xr);
                    break;
                default:
                    // Skip, rather than a plain read, keeps the children of an unknown element
                    // from being matched as fields of this message.
                    xr.Skip();
                    break;
            }
        }
    }

    /// <summary>
    /// Price limits of one security, identified by market number and code.
    /// </summary>
    internal sealed class TXmlSecInfo : TXmlMessage
    {
        public string SecCode;
        public int Market;
        public double MinPrice, MaxPrice;

        protected override void ProcessElement(XmlReader xr)
        {
            switch (xr.Name)
            {
                case "seccode": SecCode = xr.ReadElementContentAsString(); break;
                case "market": Market = xr.ReadElementContentAsInt(); break;
                case "minprice": MinPrice = xr.ReadElementContentAsDouble(); break;
                case "maxprice": MaxPrice = xr.ReadElementContentAsDouble(); break;
                default: xr.Skip(); break;
            }
        }
    }

    /// <summary>
    /// Reads the same four elements as TXmlSecInfo into the same kinds of fields; only the class
    /// differs.
    /// </summary>
    internal sealed class TXmlSecInfoUpd : TXmlMessage
    {
        public int Market;
        public string SecCode;
        public double MinPrice, MaxPrice;

        protected override void ProcessElement(XmlReader xr)
        {
            switch (xr.Name)
            {
                case "market": Market = xr.ReadElementContentAsInt(); break;
                case "seccode": SecCode = xr.ReadElementContentAsString(); break;
                case "minprice": MinPrice = xr.ReadElementContentAsDouble(); break;
                case "maxprice": MaxPrice = xr.ReadElementContentAsDouble(); break;
                default: xr.Skip(); break;
            }
        }
    }

    /// <summary>
    /// Board and code plus two integer depths, read from the biddeptht and offerdeptht elements.
    /// </summary>
    internal sealed class TXmlQuotation : TXmlMessage
    {
        public string Board, SecCode;
        public int BidDepthT, OfferDepthT;

        protected override void ProcessElement(XmlReader xr)
        {
            switch (xr.Name)
            {
                case "board": Board = xr.ReadElementContentAsString(); break;
                case "seccode": SecCode = xr.ReadElementContentAsString(); break;
                // ReadElementContentAsInt throws on fractional or out-of-range text.
                case "biddeptht": BidDepthT = xr.ReadElementContentAsInt(); break;
                case "offerdeptht": OfferDepthT = xr.ReadElementContentAsInt(); break;
                default: xr.Skip(); break;
            }
        }
    }

    /// <summary>
    /// One anonymous market trade. DealsProvider turns it into a Deal, converting Price to ticks
    /// and parsing Time with TXmlMessage.ParseDateTime.
    /// </summary>
    internal sealed class TXmlTrade : TXmlMessage
    {
        public long TradeNo;
        /// <summary>
        /// Left as text here; it becomes a DateTime only in the consumer.
        /// </summary>
        public string Time;
        public double Price;
        public int Quantity;
        /// <summary>
        /// Kept as raw text. DealsProvider maps only "B" and "S"; any other value becomes
        /// DealType.Unknown.
        /// </summary>
        public string BuySell;
        /// <summary>
        /// Stays 0 when the trade has no openinterest element.
        /// </summary>
        public int OpenInterest;
        public string Board, SecCode;

        protected override void ProcessElement(XmlReader xr)
        {
            switch (xr.Name)
            {
                case "tradeno":
                    TradeNo = xr.ReadElementContentAsLong();
                    break;
                case "time":
                    Time = xr.ReadElementContentAsString();
                    break;
                case "price":
                    Price = xr.ReadElementContentAsDouble();
                    break;
                case "quantity":
                    Quantity = xr.ReadElementContentAsInt();
                    break;
                case "buysell":
                    BuySell = xr.ReadElementContentAsString();
                    break;
                case "openinterest":
                    OpenInterest = xr.ReadElementContentAsInt();
                    break;
                case "board":
                    Board = xr.ReadElementContentAsString();
                    break;
                case "seccode":
                    SecCode = xr.ReadElementContentAsString();
                    break;
                default:
                    xr.Skip();
                    break;
            }
        }
    }

    /// <summary>
    /// One price level of the order book. QuotesProvider reads a positive Buy as bid volume,
    /// otherwise a positive Sell as offer volume, and removes the level when neither is positive.
    /// </summary>
    internal sealed class TXmlQuote : TXmlMessage
    {
        public string Board, SecCode;
        public double Price;
        /// <summary>
        /// Both stay 0 when absent, which QuotesProvider treats as removing the level.
        /// </summary>
        public int Buy, Sell;

        protected override void ProcessElement(XmlReader xr)
        {
            switch (xr.Name)
            {
                case "board": Board = xr.ReadElementContentAsString(); break;
                case "seccode": SecCode = xr.ReadElementContentAsString(); break;
                case "price": Price = xr.ReadElementContentAsDouble(); break;
                case "buy": Buy = xr.ReadElementContentAsInt(); break;
                case "sell": Sell = xr.ReadElementContentAsInt(); break;
                default: xr.Skip(); break;
            }
        }
    }

    /// <summary>
    /// Same fields as TXmlTrade, except the time comes from a tradetime element and goes into
    /// TradeTime. Tick subscriptions are made by TXmlCommander.SubscribeTicks.
    /// </summary>
    internal sealed class TXmlTick : TXmlMessage
    {
        public long TradeNo;
        public string TradeTime;
        public double Price;
        public int Quantity;
        public string BuySell;
        public int OpenInterest;
        public string Board, SecCode;

        protected override void ProcessElement(XmlReader xr)
        {
            switch (xr.Name)
            {
                case "tradeno":
                    TradeNo = xr.ReadElementContentAsLong();
                    break;
                case "tradetime":
                    TradeTime = xr.ReadElementContentAsString();
                    break;
                case "price":
                    Price = xr.ReadElementContentAsDouble();
                    break;
                case "quantity":
                    Quantity = xr.ReadElementContentAsInt();
                    break;
                case "buysell":
                    BuySell = xr.ReadElementContentAsString();
                    break;
                case "openinterest":
                    OpenInterest = xr.ReadElementContentAsInt();
                    break;
                case "board":
                    Board = xr.ReadElementContentAsString();
                    break;
                case "seccode":
                    SecCode = xr.ReadElementContentAsString();
                    break;
                default:
                    xr.Skip();
                    break;
            }
        }
    }

    internal sealed class TXmlOwnOrder : TXmlMessage
    {
        /// <summary>
        /// Taken from the transactionid attribute in ProcessAttribute. GetTId reads an attribute of
        /// the same name from command results.
        /// </summary>
        public int TransactionId;
        public long OrderNo;
        public string Board, SecCode, Client;
        public string Status, BuySell, Time;
        public int Balance, Quantity;
        public string Condition;
        /// <summary>
        /// Stays 0 for an order without a conditionvalue element.
        /// </summary>
        public double ConditionValue;
        public string Result;

        /// <summary>
        /// Only transactionid is read. Every other attribute is ignored, and a non-integer value
        /// makes ReadContentAsInt throw.
        /// </summary>
        protected override void ProcessAttribute(XmlReader xr)
        {
            if (xr.Name == "transactionid")
                TransactionId = xr.ReadContentAsInt();
        }

        protected override void ProcessElement(XmlReader xr)
        {
            switch (xr.Name)
            {
                case "orderno":
                    OrderNo = xr.ReadElementContentAsLong();
                    break;
                case "board":
                    Board = xr.ReadElementContentAsString();
                    break;
                case "seccode":
                    SecCode = xr.ReadElementContentAsString();
                    break;
                case "client":
                    Client = xr.ReadElementContentAsString();
                    break;
                case "status":
                    Status = xr.ReadElementContentAsString();
                    break;
                case "buysell":
                    BuySell = xr.ReadElementContentAsString();
                    break;
                case "time":
                    Time = xr.ReadElementContentAsString();
                    break;
                case "balance":
                    Balance = xr.ReadElementContentAsInt();
                    break;
                case "quantity":
                    Quantity = xr.ReadElementContentAsInt();
                    break;
                case "condition":
                    Condition = xr.ReadElementContentAsString();
                    break;
                case "conditionvalue":
                    ConditionValue = xr.ReadElementContentAsDouble();
                    break;
                case "result":
                    Result = xr.ReadElementContentAsString();
                    break;
                default:
                    xr.Skip();
                    break;
            }
        }
    }

    /// <summary>
    /// One of the account's own trades. OrderNo links it to the order that produced it.
    /// </summary>
    internal sealed class TXmlOwnTrade : TXmlMessage
    {
        public long TradeNo, OrderNo;
        public string Board, SecCode, Client;
        public string BuySell, Time;
        public double Price;
        public int Quantity;

        protected override void ProcessElement(XmlReader xr)
        {
            switch (xr.Name)
            {
                case "tradeno":
                    TradeNo = xr.ReadElementContentAsLong();
                    break;
                case "orderno":
                    OrderNo = xr.ReadElementContentAsLong();
                    break;
                case "board":
                    Board = xr.ReadElementContentAsString();
                    break;
                case "seccode":
                    SecCode = xr.ReadElementContentAsString();
                    break;
                case "client":
                    Client = xr.ReadElementContentAsString();
                    break;
                case "buysell":
                    BuySell = xr.ReadElementContentAsString();
                    break;
                case "time":
                    Time = xr.ReadElementContentAsString();
                    break;
                case "price":
                    Price = xr.ReadElementContentAsDouble();
                    break;
                case "quantity":
                    Quantity = xr.ReadElementContentAsInt();
                    break;
                default:
                    xr.Skip();
                    break;
            }
        }
    }

#pragma warning restore 0649, 0169
}
