/*
 * Identifies the card generation from the first two bytes of a raw key proof and wraps the proof
 * as a DER OCTET STRING. The St35/St37 encoder first checks a minimum length for the given
 * version. Callers are expected to pass it the version from GetCardVersion, and any version that
 * is not St37 is measured against the St35 minimum.
 */
using System;
using System.Collections.Generic;
using DalneVo.Exceptions;

namespace DalneVo.Utils
{
    internal static class KeyProofParser
    {
        private const int St35KeyProofMinLength = 43;
        private const int St37KeyProofMinLength = 91;

        /// <summary>
        /// The first byte must be 0x2a and the second selects 1, 2 or 3; any other pair throws, and
        /// a proof shorter than two bytes throws IndexOutOfRangeException before the checks.
        /// </summary>
        internal static CardVersion GetCardVersion(byte[] keyProofRaw)
        {
            byte b0 = keyProofRaw[0];
            byte b1 = keyProofRaw[1];
            if (b0 == 0x2a && b1 == 0x1)
            {
                return CardVersion.St30;
            }
            if (b0 == 0x2a && b1 == 0x2)
            {
                return CardVersion.St35;
            }
            if (b0 == 0x2a && b1 == 0x3)
            {
                return CardVersion.St37;
            }
            throw new ArgumentOutOfRangeException("Unsupported card version");
        }

        /// <summary>
        /// DER of a St35 or St37 key-origin proof; a proof shorter than the version's minimum
        /// length throws KeyProofBadFormatException.
        /// </summary>
        internal static byte[] EncodeStarcos35or37Proof(byte[] keyProofRaw, CardVersion cardVersion)
        {
            var minLength = cardVersion == CardVersion.St37 ? St37KeyProofMinLength : St35KeyProofMinLength;
            if (keyProofRaw.Length < minLength)
            {
                throw new KeyProofBadFormatException($"Key proof of {cardVersion} has {keyProofRaw.Length} bytes, at least {minLength} expected");
            }
            return EncodeOctetString(keyProofRaw);
        }

        /// <summary>
        /// DER of a St30 key-origin proof.
        /// </summary>
        internal static byte[] EncodeStarcos30Proof(byte[] keyProofRaw)
        {
            return EncodeOctetString(keyProofRaw);
        }

        /// <summary>
        /// An ASN.1 OCTET STRING holding the bytes: tag 0x04, the DER length, then the bytes.
        /// </summary>
        private static byte[] EncodeOctetString(byte[] content)
        {
            // Lengths under 0x80 use one short-form byte, so 43 becomes 0x2B.
            var length = content.Length;
            var lengthBytes = new List<byte>();
            if (length < 0x80)
            {
                lengthBytes.Add((byte)length);
            }
            else
            {
                // Long form: big-endian length bytes are built by prepending the low byte and
                // shifting right, then a 0x80|count lead byte goes in front; 300 gives 0x82 0x01
                // 0x2C.
                for (var rest = length; rest > 0; rest >>= 8)
                {
                    lengthBytes.Insert(0, (byte)rest);
                }
                lengthBytes.Insert(0, (byte)(0x80 | lengthBytes.Count));
            }
            var der = new List<byte> { 0x04 };
            der.AddRange(lengthBytes);
            der.AddRange(content);
            return der.ToArray();
        }

        private static Func<int, IntPtr> allocator = new Func<int, IntPtr>((size) =>
        {
            return System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
        });
    }
}
