/*
 * Holds login and feed options, defaulting to an empty user and password and the system Rithmic01.
 * Clone returns a memberwise copy of these properties without deep-copying any of them.
 */
using System;
using TaldaNix.Shared;

namespace qsc.Rithmic
{
    public sealed class Settings : ICloneable
    {
        public string User { get; set; }
        public Password Password { get; set; }
        public string System { get; set; }
        public bool AggrQuotes { get; set; }
        public bool EnableLog { get; set; }
        
        public Settings()
        {
            User = string.Empty;
            Password = string.Empty;
            System = "Rithmic01";
        }
        
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
