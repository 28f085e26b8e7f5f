/*
 * An immutable set of parameters for one action: its type, plus an optional id, base quote, value,
 * quantity type, quantity, stop type, slippage, and trailing start and offset.
 */
namespace TaldaNix
{
    internal sealed class OwnAction
    {
        public readonly ActionType Type;

        public readonly int Id;

        public readonly BaseQuote Quote;

        public readonly int Value;

        public readonly QtyType QtyType;

        public readonly int Quantity;

        public readonly StopType StopType;

        public readonly int Slippage;

        public readonly int TrailStart;

        public readonly int TrailOffset;

        /// <summary>
        /// Only the action type is required. Every other parameter defaults to zero or to the None
        /// member of its enum, so callers pass only the ones the action uses.
        /// </summary>
        public OwnAction(
            ActionType type,
            int id = 0,
            BaseQuote quote = BaseQuote.None,
            int value = 0,
            QtyType qtyType = QtyType.None,
            int quantity = 0,
            StopType stopType = StopType.None,
            int slippage = 0,
            int trailStart = 0,
            int trailOffset = 0
            )
        {
            Type = type;
            Id = id;
            Quote = quote;
            Value = value;
            QtyType = qtyType;
            Quantity = quantity;
            StopType = stopType;
            Slippage = slippage;
            TrailStart = trailStart;
            TrailOffset = trailOffset;
        }
    }
}
