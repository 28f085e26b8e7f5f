/*
 * Picks the name to show for a font from a language-keyed WPF dictionary. An exact match on the
 * current UI culture's tag wins. Otherwise the entry whose language scores highest in
 * GetRelatedness (2, 1 or 0) is used, and an empty dictionary yields an empty string.
 */
using System.Globalization;
using System.Windows.Markup;
using System.Windows.Media;

namespace TaldaNix.Windows.Config.FontPicker
{
    internal static class NameDictionaryHelper
    {
        public static string GetDisplayName(LanguageSpecificStringDictionary nameDictionary)
        {
            XmlLanguage userLang =
                XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag);
            string displayName;
            if (nameDictionary.TryGetValue(userLang, out displayName))
                return displayName;

            // Если точного соответствия нет, то перебираем все имеющиеся значения.
            int maxRelatedness = -1;
            string bestMatch = string.Empty;
            foreach (var kv in nameDictionary)
            {
                int relatedness = GetRelatedness(kv.Key, userLang);
                // The comparison is strict and starts from -1, so even a score of 0 is accepted,
                // and among equal scores the first entry enumerated wins.
                if (relatedness > maxRelatedness)
                {
                    maxRelatedness = relatedness;
                    bestMatch = kv.Value;
                }
            }
            return bestMatch;
        }

        // Основано на той же технологии, что ResourceDictionary.GetRelatedness
        private static int GetRelatedness(XmlLanguage keyLang, XmlLanguage userLang)
        {
            try
            {
                CultureInfo _keyLang = CultureInfo.GetCultureInfoByIetfLanguageTag(keyLang.IetfLanguageTag);
                CultureInfo _userLang = CultureInfo.GetCultureInfoByIetfLanguageTag(userLang.IetfLanguageTag);
                // A specific user culture is replaced by its neutral parent, for example ru-RU
                // becomes ru.
                if (!_userLang.IsNeutralCulture)
                    _userLang = _userLang.Parent;

                // Scores 2 when the key tag is a prefix of the user tag (key en, user en-US) or
                // when the key is the user's neutral culture.
                if (IsPrefixOf(keyLang.IetfLanguageTag, userLang.IetfLanguageTag) || _userLang.Equals(_keyLang))
                    return 2;

                // Scores 1 for a sibling or parent match: TrimSuffix turns en-US into en, which is
                // a prefix of a key en-GB; the other test matches when the key's parent equals the
                // user's neutral culture.
                if (IsPrefixOf(TrimSuffix(userLang.IetfLanguageTag), keyLang.IetfLanguageTag) ||
                    _userLang.Equals(_keyLang.Parent))
                {
                    return 1;
                }
            }
            catch (System.ArgumentException) { }
            return 0;
        }

        private static string TrimSuffix(string tag)
        {
            int idx = tag.LastIndexOf('-');
            // With no hyphen, or with a hyphen only at the start, the tag is returned unchanged.
            return idx <= 0 ? tag : tag.Substring(0, idx);
        }

        // Используется гораздо более простая реализация, т.к. дополнительных требований нет
        private static bool IsPrefixOf(string prefix, string tag)
        {
            // A hyphen must follow the prefix directly, so en is a prefix of en-US but not of eng,
            // and identical tags do not count; the comparison is ordinal and case-sensitive.
            return prefix.Length < tag.Length &&
                tag[prefix.Length] == '-' &&
                string.CompareOrdinal(prefix, 0, tag, 0, prefix.Length) == 0;
        }
    }
}
