namespace qsc.Plaza2.Micex
{
    // Общий класс для расчета ключа словаря (дабы не пересекались индексы и акции):
    // Ключ словаря для акций формируется иначе, не как для деривативов.
    internal static class SecKey
    {
        /// <summary>
        /// Inverting the board hash makes stock keys differ from a plain hash of the code, keeping
        /// stock keys apart from index name keys.
        /// </summary>
        public static int GetKey(string secCode, string secBoard)
        { 
            return secCode.GetHashCode() ^ ~secBoard.GetHashCode(); 
        }
    }
}
