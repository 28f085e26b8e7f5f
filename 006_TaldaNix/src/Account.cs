/*
 * Wraps an array of strings as one value: the first element is the short display name, and all the
 * elements together decide equality and hashing. A default instance has a null array and acts as
 * empty for counting and text output.
 */
using System;
using System.Text;
using TaldaNix.Shared;
using TaldaNix.Types.Serialization;

namespace TaldaNix
{
    [AccountNode]
    public struct Account
    {
        private readonly string[] data;

        public Account(params string[] data)
		{
            this.data = data;
        }

        public int DataCount
        {
            get
            {
                if (data == null) return 0;
                return data.Length;
            }
        }

        public string this[int i] { get { return data[i]; } }

        public override bool Equals(object obj)
        {
            if (!(obj is Account)) return false;
            return ArrayUtils.Equals(data, ((Account)obj).data);
        }

        public override int GetHashCode()
        {
            // The hash XORs the first element's hash with the bitwise complement of each later
            // one, so two elements give h0 ^ ~h1. A null or empty array hashes to 0.
            if (data == null || data.Length == 0) return 0;
            var r = data[0].GetHashCode();
            for (var i = 1; i < data.Length; i++)
                r ^= ~data[i].GetHashCode();
            return r;
        }

        public override string ToString()
        {
            if (data == null || data.Length == 0) return string.Empty;
            return data[0];
        }

        public string ToFullString()
        {
            if (data == null || data.Length == 0) return string.Empty;
            if (data.Length == 1) return data[0];
            var sb = new StringBuilder();
            sb.Append(data[0]);
            // Later elements are joined with " / ", and null or empty ones print as {empty}, so
            // ("A", "", "B") gives "A / {empty} / B". The first element is appended as it is.
            for (var i = 1; i < data.Length; i++)
            {
                sb.Append(" / ");
                var s = data[i];
                if (string.IsNullOrEmpty(s)) sb.Append("{empty}");
                else sb.Append(data[i]);
            }
            return sb.ToString();
        }

        public static bool operator ==(Account a1, Account a2)
        {
            return ArrayUtils.Equals(a1.data, a2.data);
        }

        public static bool operator !=(Account a1, Account a2)
        {
            return !ArrayUtils.Equals(a1.data, a2.data);
        }
    }
}
