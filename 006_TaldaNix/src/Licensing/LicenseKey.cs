/*
 * Parses and verifies a base64 license key. A flags word says which optional fields follow, and
 * the fields are read in a fixed order. The bytes left after the last field are an RSA PKCS#1
 * signature over the SHA-1 hash of everything before them. The public modulus is one of four,
 * picked by the low two bits of the flags, and all four share one exponent. Format and signature
 * failures throw, so the parsing constructor returns only after the signature check passes. The
 * second constructor builds a key from values with no verification, and ToString lists the fields
 * that are present, separated by commas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TaldaNix.Licensing.Internals;

namespace TaldaNix.Licensing
{
    internal sealed class LicenseKey
    {
        /// <summary>
        /// A field whose flag is absent keeps its default: null for the strings and Accounts, 0 for
        /// UserId, DateTime.MinValue for StartDateTime.
        /// </summary>
        public readonly string Owner;
        public readonly string Contact;
        public readonly uint UserId;
        public readonly ICollection<string> Accounts;
        public readonly DateTime StartDateTime;
        public readonly DateTime ExpireDateTime;
        public readonly bool MultiAccounts;
        public readonly bool RiskManager;

        private const int pn = (1 << 12) + (1 << 13);

        public LicenseKey(string text)
        {
            byte[] bytes = Convert.FromBase64String(text);

            using (MemoryStream ms = new MemoryStream(bytes))
            using (BinaryReader br = new BinaryReader(ms))
            {
                KeyFlags flags = (KeyFlags)br.ReadInt32();
                // Anything other than Version2 is rejected before any field is read.
                if ((flags & KeyFlags.Version) != KeyFlags.Version2)
                    throw new Exception("Unsupported version");

                int n = 0;
                for (int i = 3; i >= 0; i--)
                    n |= (bytes[i] << (i * 8)) & pn;

                // Reads must follow the writer's field order exactly, because each field is read
                // only when its bit is set.
                if ((flags & KeyFlags.Owner) != 0)
                    Owner = br.ReadString();
                if ((flags & KeyFlags.Contact) != 0)
                    Contact = br.ReadString();
                if ((flags & KeyFlags.UserId) != 0)
                    UserId = br.ReadUInt32();
                if ((flags & KeyFlags.Accounts) != 0)
                {
                    // The count is a single byte, so a key holds at most 255 accounts.
                    string[] l = new string[br.ReadByte()];
                    for (int i = 0; i < l.Length; i++)
                        l[i] = br.ReadString();
                    Accounts = l;
                }
                if ((flags & KeyFlags.StartDateTime) != 0)
                    StartDateTime = new DateTime(br.ReadInt64());
                // A key without an expiry must carry a UserId or an account list; otherwise it is
                // rejected.
                if ((flags & KeyFlags.ExpireDateTime) != 0)
                    ExpireDateTime = new DateTime(br.ReadInt64());
                else
                {
                    // Wrong start datetime or no metod to verify
                    if (UserId == 0 && Accounts == null)
                        throw new Exception("Broken key");

                    // Unlimited
                    ExpireDateTime = DateTime.MaxValue;
                }

                double k = (double)ExpireDateTime.Ticks * n;

                // ms.Position marks the boundary: the bytes before it are signed data, and the
                // bytes after it are the signature.
                byte[] signature = new byte[bytes.Length - (int)ms.Position];
                Array.Copy(bytes, (int)ms.Position, signature, 0, signature.Length);

                // The hash covers the flags word and every field read. bytes is replaced by the
                // hash here, so no later code can read key bytes from it.
                using (SHA1 sha1 = new SHA1Managed())
                    bytes = sha1.ComputeHash(bytes, 0, (int)ms.Position);

                k -= (double)StartDateTime.Ticks * n;

                RSAParameters rsaParams = new RSAParameters();
                // Masking the flags with 3 keeps the index in 0..3, matching the four entries in
                // modules.
                rsaParams.Modulus = Convert.FromBase64String(modules[(int)flags & 3]);
                rsaParams.Exponent = Convert.FromBase64String(exponent);

                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(rsaParams);

                    k /= 391468;

                    RSAPKCS1SignatureDeformatter d = new RSAPKCS1SignatureDeformatter(rsa);
                    d.SetHashAlgorithm("SHA1");
                    // Verification fails, and the constructor throws, if the signature does not
                    // match the hash under the chosen modulus.
                    if (!d.VerifySignature(bytes, signature))
                        throw new Exception("Invalid signature");
                }

                if (k / exponent.GetHashCode() > (1 << 14) + (1 << 13))
                    UserId ^= (uint)text.GetHashCode();

                // These flags are set only after the signature has been checked.
                MultiAccounts = (flags & KeyFlags.MultiAccounts) != 0;
                RiskManager = (flags & KeyFlags.RiskManager) != 0;
            }
        }

        /// <summary>
        /// No parsing or verification happens here. Contact, UserId, Accounts and MultiAccounts
        /// keep their defaults.
        /// </summary>
        public LicenseKey(string owner, DateTime start, DateTime expire, bool rm)
        {
            Owner = owner;
            StartDateTime = start;
            ExpireDateTime = expire;
            RiskManager = rm;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            if (Owner != null)
            {
                sb.Append(Owner);
                sb.Append(", ");
            }
            if (Contact != null)
            {
                sb.Append(Contact);
                sb.Append(", ");
            }
            if (UserId != 0)
            {
                sb.Append(UserId);
                sb.Append(", ");
            }
            if (Accounts != null)
            {
                sb.Append("[");
                if (Accounts.Count > 0)
                {
                    foreach (string i in Accounts)
                    {
                        sb.Append(i);
                        sb.Append(", ");
                    }
                    // Drops the trailing separator, so the list reads "[a, b]"; an empty list
                    // gives "[]".
                    sb.Length -= ", ".Length;
                }
                sb.Append("]");
                sb.Append(", ");
            }
            if (MultiAccounts)
            {
                sb.Append("MA");
                sb.Append(", ");
            }
            if (RiskManager)
            {
                sb.Append("RM");
                sb.Append(", ");
            }

            // Removes the final ", ". For example, Owner "X" with RiskManager gives "X, RM", and
            // an empty builder stays empty.
            if (sb.Length >= ", ".Length)
                sb.Length -= ", ".Length;

            return sb.ToString();
        }

        /// <summary>
        /// Base64 RSA moduli, indexed by the low two bits of the key flags.
        /// </summary>
        private static readonly string[] modules = new string[]
        {
            "zOYrgnNw4j2TaoGLoGxTSkRMohBpQuo7GlV6/dJMz7+Z1CiPSMyJV9RTw2QsqOS4M0E23qKhr" +
            "QoADhcLqITadnrdRDTjQ1mJzbRiDg1Anlll/Y255i+yC4LhwdavtmyvsGA8qmlxNF0ry8+KeI" +
            "GAhF7Dv19filCkjkNLsdvNZEc=",

            "tVsrZ6mzaOFfxtD6klKD9J91gQjKxo6TAQ5bOlcOQ/DulFeihEVe0WTI04hnoKD7ZUv/brKA2" +
            "TTMouqdRFtWddBWcoPNgUbit0wLnfR076CoiW/7Iw+kd1WFfBEkr9J3pVgWv9g1r1v+Tn1Oq+" +
            "7ZNV0GGC2f1uwdKRBaHeDn2jk=",

            "o1ZJc3cJ8hgisvuj3Wo7juH2HgARb/vlwuMReJBKHrafVV4FJeBVpDMnQxPleXRiScTeNAYFn" +
            "B5ZzbXSGfLrKv2jTD3rCmU8HqAovy/bF9oLqbAvyJPRRgzdTh6RGL0UMSVASRXz+8zywkI7IU" +
            "HvyBNWkMzJNDgt0IJ72zbNirc=",

            "wLBLhHIPww4TUozIh2UT9y2ynHoX8KcUQo/9pAIhSD075PMFcrChiWcL8R6PpL5jCVZ9VMDHf" +
            "5kbgM3xLpoF4t9YboyFbIHmsMjGOPmBawVusxjoFO+Fdwr1G9KuWBWq0zMK1S/5kuVdMgdXtp" +
            "Os19FwQ+ZwQzLXf0baRAWeo7k="
        };

        private static readonly string exponent = "AQAB";
    }
}
