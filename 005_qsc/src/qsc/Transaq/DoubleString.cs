/*
 * Immutable pair of strings with value equality, used as a hash-set key. Equals compares both
 * parts, and GetHashCode combines both hashes so that equal pairs hash alike.
 */
namespace qsc.Transaq
{
    internal sealed class DoubleString
    {
        public readonly string String1, String2;

        public DoubleString(string s1, string s2)
        {
            String1 = s1;
            String2 = s2;
        }

        public override bool Equals(object obj)
        {
            var tmp = obj as DoubleString;
            return tmp != null && String1.Equals(tmp.String1) && String2.Equals(tmp.String2);
        }

        public override int GetHashCode()
        {
            return String1.GetHashCode() ^ ~String2.GetHashCode();
        }
    }
}
