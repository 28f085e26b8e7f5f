using System;


namespace TaldaNix.Connector
{
    /// <summary>
    /// Характеристика коннектора.
    /// </summary>
    /// <remarks>
    /// Класс должен содержать конструктор без параметров.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class ConnectorAttribute: Attribute
    {
        #region Свойства
        /// <summary>
        /// Имя коннектора.
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// Возможность иметь несколько экземпляров.
        /// </summary>
        public bool AllowMultiple { get; set; }
        /// <summary>
        /// Провайдер котировок.
        /// </summary>
        public bool QuotesProvider { get; set; }
        /// <summary>
        /// Провайдер сделок.
        /// </summary>
        public bool DealsProvider { get; set; }
        /// <summary>
        /// Провайдер паспорта инструмента.
        /// </summary>
        public bool AuxInfoProvider { get; set; }
        /// <summary>
        /// Предоставление истории сделок.
        /// </summary>
        public bool DealsHistoryProvider { get; set; }
        /// <summary>
        /// Биржевой трейдер.
        /// </summary>
        public bool TraderProvider { get; set; }
        /// <summary>
        /// Сервер наблюдения за рыночными заявками.
        /// </summary>
        public bool StopOrderTrader { get; set; }
        /// <summary>
        /// Текстовое лого коннектора.
        /// </summary>
        public string TextLogo { get; set; }
        #endregion // Свойства


        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="name">Имя коннектора.</param>
        public ConnectorAttribute(string name)
        {
            // Name is set only here because its setter is private, so every use of the attribute
            // must pass it as the positional argument, while the capability flags and TextLogo are
            // given as optional named arguments. The value is stored as given, with no check for
            // null or empty. Flags left unset stay false, so a connector claims only the
            // capabilities it names.
            Name = name;
        }
    } // class ConnectorAttribute
} // namespace TaldaNix.Connector
