/*
 * Small conversions between byte buffers, char buffers and strings, each mapping one byte to the
 * char with the same numeric value, plus an all-zero check.
 */
using System;

namespace DalneVo.Utils
{
    internal static class ArrayHelper
    {
        /// <summary>
        /// endIndex is inclusive: start 2 and end 4 copy three bytes, and a range past the buffer
        /// end throws from AsSpan.
        /// </summary>
        public static byte[] GetSubArray(byte[] dataBuffer, int startIndex, int endIndex)
        {
            return dataBuffer.AsSpan(startIndex, endIndex - startIndex + 1).ToArray();
        }

        public static char[] ByteArrToCharArr(byte[] byteArr)
        {
            char[] retChars = new char[byteArr.Length];
            for (int i = 0; i < byteArr.Length; i++)
            {
                byte b = byteArr[i];
                retChars[i] = (char)b;
            }
            return retChars;
        }

        public static string CharArrayToString(char[] arr)
        {
            return new string(arr);
        }

        public static string ByteSpanToString(Span<byte> span)
        {
            Span<char> charSpan = stackalloc char[span.Length];
            for (int i = 0; i < span.Length; i++)
            {
                charSpan[i] = (char)span[i];
            }
            return charSpan.ToString();
        }

        /// <summary>
        /// Returns true for a zero-length array as well, because the loop never runs.
        /// </summary>
        public static bool ArrayIsEmpty(byte[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] != 0) return false;
            }
            return true;
        }
    }
}
