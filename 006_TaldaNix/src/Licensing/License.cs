using System;

namespace TaldaNix.Licensing
{
    /// <summary>
    /// Лицензия программы: ключ хранится текстом в рабочем окружении (Env.Workspace.License).
    /// Действующий ключ - тот, что разбирается и проходит проверку подписи (LicenseKey), чей срок
    /// включает текущее время (Start ≤ Now &lt; Expire) и чей UserId равен 0 или Env.UserId.
    /// Без действующего ключа реальные заявки не исполняются и котировки не записываются.
    /// </summary>
    internal static class License
    {
        private static LicenseKey key;
        private static bool isInitialized;

        /// <summary>
        /// Происходит после смены текста ключа. Обработчики проверяют ключ заново.
        /// </summary>
        public static event Action Updated;

        /// <summary>
        /// Ключ прочитан из рабочего окружения; до этого (окружение еще не загружено) ключа нет,
        /// а проверки откладываются до Updated.
        /// </summary>
        public static bool IsInitialized
        {
            get
            {
                Initialize();
                return isInitialized;
            }
        }

        /// <summary>
        /// Время, с которым сравниваются сроки ключа.
        /// </summary>
        public static DateTime Now { get { return DateTime.Now; } }

        /// <summary>
        /// Текст ключа, как его ввел пользователь. Смена текста разбирает ключ заново и вызывает
        /// Updated.
        /// </summary>
        public static string KeyText
        {
            get { return Env.Workspace == null ? null : Env.Workspace.License; }
            set
            {
                Env.Workspace.License = value;
                key = Parse(value);
                isInitialized = true;
                if (Updated != null)
                    Updated();
            }
        }

        public static bool IsValid
        {
            get
            {
                LicenseKey k = GetKey();
                if (k == null)
                    return false;
                DateTime now = Now;
                return k.StartDateTime <= now && now < k.ExpireDateTime &&
                    (k.UserId == 0 || k.UserId == Env.UserId);
            }
        }

        /// <summary>
        /// Разобранный ключ (и тогда, когда его срок еще не начался или истек) или null, если
        /// текст ключом не является.
        /// </summary>
        public static LicenseKey GetKey()
        {
            Initialize();
            return key;
        }

        /// <summary>
        /// Реальная торговля по счету: ключ действует и, если в нем перечислены счета, счет среди
        /// них.
        /// </summary>
        public static bool CanTrade(Account account)
        {
            if (!IsValid)
                return false;
            return key.Accounts == null || key.Accounts.Contains(account.ToString());
        }

        private static void Initialize()
        {
            if (!isInitialized && Env.Workspace != null)
            {
                key = Parse(Env.Workspace.License);
                isInitialized = true;
            }
        }

        private static LicenseKey Parse(string text)
        {
            if (String.IsNullOrWhiteSpace(text))
                return null;
            try
            {
                return new LicenseKey(text);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
