using System;

namespace SelvelorToolsLibrary
{
    public static class ByteArrayTools
    {
        /// <summary>
        /// Two upper-case hex digits a byte, with ':' between bytes when separator is true; e.g.
        /// {0x11, 0x4D} gives "114D", or "11:4D" with the separator.
        /// </summary>
        public static string ToHexString(this byte[] ba, bool separator = false)
        {
            return BitConverter.ToString(ba).Replace("-", separator ? ":" : string.Empty);
        }
    }
}
