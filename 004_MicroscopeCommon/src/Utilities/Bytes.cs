using System;

namespace MicroscopeCommon.Utilities
{
    public static class Bytes
    {
        /// <summary>
        /// Each access builds a new array, so a caller may change the result without affecting
        /// later uses.
        /// </summary>
        public static byte[] CRLF => new byte[] { 0x0d, 0x0a };
        public static byte[] CR => new byte[] { 0x0d };
        public static byte[] LF => new byte[] { 0x0a };



        /// <summary>
        /// Combine two array of bytes.
        /// </summary>
        /// <param name="array1">The first array.</param>
        /// <param name="array2">The second array.</param>
        /// <returns>The combined array.</returns>
        public static byte[] Combine(byte[] array1, byte[] array2)
        {
            // Always returns a new array, even when one input is empty. A null input throws when
            // its Length is read.
            byte[] combined = new byte[array1.Length + array2.Length];

            Buffer.BlockCopy(array1, 0, combined, 0, array1.Length);
            Buffer.BlockCopy(array2, 0, combined, array1.Length, array2.Length);

            return combined;
        }

    }
}
