using System;
using System.IO;
using TaldaNix.Licensing;
using Xunit;

namespace Tests.TaldaNix
{
    public class LicenseTests
    {
        // The first word of a key: version 2 in the low two bits, then one bit per field present.
        const int version2 = 2, owner = 1 << 2, userId = 1 << 4, start = 1 << 6, expire = 1 << 7;

        static string Key(int flags, Action<BinaryWriter> fields, byte[] signature)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(flags);
                fields(w);
                w.Write(signature);
            }
            return Convert.ToBase64String(ms.ToArray());
        }

        static string Error(string key)
        {
            return Assert.ThrowsAny<Exception>(() => new LicenseKey(key)).Message;
        }

        [Fact]
        public void LicenseKeyRejectsKeysThatDoNotVerify()
        {
            // A well-formed key whose signature is not the maker's: 128 bytes, below every modulus.
            var signature = new byte[128];
            new Random(7).NextBytes(signature);
            signature[0] = 1;
            Action<BinaryWriter> dated = w => {
                w.Write("Owner");
                w.Write(new DateTime(2020, 1, 1).Ticks);
                w.Write(new DateTime(2030, 1, 1).Ticks);
            };
            Assert.Equal("Invalid signature", Error(Key(version2 | owner | start | expire, dated, signature)));
            // Changing a field of the signed part does not make it pass either.
            Assert.Equal("Invalid signature", Error(Key(version2 | userId, w => w.Write(12345u), signature)));

            // Other versions, and an unlimited key bound to neither a user nor accounts, are
            // refused before the signature is looked at.
            Assert.Equal("Unsupported version", Error(Key(1 | owner | start | expire, dated, signature)));
            Assert.Equal("Broken key", Error(Key(version2 | owner, w => w.Write("Owner"), signature)));
        }
    }
}
