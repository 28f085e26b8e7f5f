/*
 * Holds descriptive data for a trading instrument and defines value equality on it. The string
 * setters turn null into an empty string, and the constructor assigns through them, so Ticker and
 * AuxCode are never null when Equals or GetHashCode reads them. Two instances are equal when
 * Ticker, AuxCode and Id match; Group, Description and Step are ignored.
 */
namespace TaldaNix.Data.Fixed
{
    /// <summary>
    /// Описание инструмента
    /// </summary>
    public sealed class SecurityInfo
    {
        private string group;
        private string description;
        private string ticker;
        private string auxcode;

        public string Group
        {
            get { return group; }
            set { group = value == null ? string.Empty : value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value == null ? string.Empty : value; }
        }

        public string Ticker
        {
            get { return ticker; }
            set { ticker = value == null ? string.Empty : value; }
        }

        public string AuxCode
        {
            get { return auxcode; }
            set { auxcode = value == null ? string.Empty : value; }
        }

        public int Id { get; set; }

        public double Step { get; set; }

        public SecurityInfo(string group, string description, string ticker, string auxcode, int id, double step)
        {
            Group = group;
            Description = description;
            Ticker = ticker;
            AuxCode = auxcode;
            Id = id;
            Step = step;
        }

        public override bool Equals(object obj)
        {
            SecurityInfo other = obj as SecurityInfo;

            return other != null
                && Ticker == other.Ticker
                && AuxCode == other.AuxCode
                && Id == other.Id;
        }

        public override int GetHashCode()
        {
            // Uses exactly the members that Equals compares, so equal instances always get equal
            // hashes.
            return Ticker.GetHashCode() ^ ~AuxCode.GetHashCode() ^ Id;
        }
    }
}
