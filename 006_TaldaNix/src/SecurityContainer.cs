/*
 * Mutable holder for a Security; Clone makes a shallow copy that shares the same Security
 * reference.
 */
using System;
using TaldaNix.Context;

namespace TaldaNix
{
    internal class SecurityContainer : ICloneable
    {
        public Security Security { get; set; }
        public object Clone() { return MemberwiseClone(); }
    }
}
