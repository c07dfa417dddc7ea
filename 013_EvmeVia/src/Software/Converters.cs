/*
 * Static helpers that decode device bytes into numbers and compute a one-byte checksum.
 */
namespace EvmeVia.Software
{
    public static class Converters
    {
        public static int BytesArrayToInt(byte[] data)
        {
            int result = 0;
            for (int i = 0; i < data.Length; ++i)
            {
                // Little-endian: byte i is shifted left by 8*i, so {0x34, 0x12} gives 0x1234.
                result += (int)data[i] << (i * 8);
            }

            return result;
        }

        public static float BytesArrayToFloat(byte[] data)
        {
            return System.BitConverter.ToSingle(data, 0);
        }

        public static byte GetCrc8(byte[] data, int len)
        {
            // MSB-first CRC-8 with start value 0xFF and polynomial 0x31; only the first len bytes
            // are included.
            byte crc = 0xFF;
            for (int i = 0; i < len; ++i)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; ++j)
                {
                    if ((crc & 0x80) > 0) crc = (byte)((crc << 1) ^ 0x31);
                    else crc <<= 1;

                }
            }

            return crc;
        }
    }
}
