/*
 * Binds a mouse button to a quote type and an integer id.
 */
using System.Windows.Input;
using TaldaNix.Data;

namespace TaldaNix
{
    internal struct MouseBinding
    {
        public MouseButton Button;

        public QuoteType Quote;

        public int Id;

        /// <summary>
        /// Counted once by reflection over the MouseButton enum, so it matches the number of values
        /// that enum defines.
        /// </summary>
        public static readonly int MouseButtonsCount = typeof(MouseButton).GetEnumValues().Length;

        public MouseBinding(MouseButton button, QuoteType quote, int id)
        {
            Button = button;
            Quote = quote;
            Id = id;
        }
    }
}
