using System;

namespace DalneVo.Utils
{
    internal static class KeyProofParser
    {
        private const int St35KeyProofMinLength = 43;
        private const int St37KeyProofMinLength = 91;

        /// <summary>
        /// Only the first two bytes are read, and fewer than two throws. First byte 0x2a with
        /// second byte 1, 2 or 3 selects St30, St35 or St37; any other pair throws.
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

        private static Func<int, IntPtr> allocator = new Func<int, IntPtr>((size) =>
        {
            return System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
        });
    }
}
