using System;

namespace TaldaNix.Licensing.Internals
{
    /// <summary>
    /// Первое слово ключа: версия в младших двух битах (они же выбирают модуль подписи), затем
    /// по биту на каждое необязательное поле в порядке их записи в ключе и признаки возможностей.
    /// </summary>
    [Flags]
    internal enum KeyFlags
    {
        /// <summary>Маска версии.</summary>
        Version = 3,
        Version2 = 2,

        Owner = 1 << 2,
        Contact = 1 << 3,
        UserId = 1 << 4,
        Accounts = 1 << 5,
        StartDateTime = 1 << 6,
        ExpireDateTime = 1 << 7,

        MultiAccounts = 1 << 8,
        RiskManager = 1 << 9
    }
}
