/*
 * Computes a reflected CCITT CRC-16 (polynomial 0x8408, start 0xFFFF, final complement) and
 * returns it byte-swapped.
 */
using LoggerLibrary;

namespace ZenleMex
{
    static class SelvelorDongleTools
    {
        public static ushort CCITT_CRC16(byte[] bytes)
        {
            ushort crc = 0xFFFF;

            for (int i = 0; i < bytes.Length; i++)
            {
                crc ^= bytes[i];

                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 1) == 1)
                        crc = (ushort)((crc >> 1) ^ 0x8408);
                    else
                        crc = (ushort)(crc >> 1);
                }
            }

            crc = (ushort)~crc;
            // A complemented value of 0x1234 becomes 0x3412, because the cast to ushort drops the
            // bits shifted above 16.
            crc = (ushort)((crc << 8) ^ ((crc >> 8) & 0xFF));

            return crc;
        }
    }
}
