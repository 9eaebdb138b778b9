/*
 * Computes a 64-bit CRC of a string the same way as CRC32, with reflected polynomial
 * 0xC96C5795D7870F42, all-ones start and final inversion.
 */
namespace CYTATOR
{
    class CRC64
    {
        public long Calc(string message)
        {
            unchecked
            {
                ulong crc = ulong.MaxValue;

                ulong poly = 0xc96c5795d7870f42;

                foreach (char c in message)
                {
                    crc = crc ^ c;

                    for (int i = 7; i >= 0; i--)
                    {
                        ulong mask = ((crc & 1) == 0) ? (ulong)0 : ulong.MaxValue;

                        crc = (crc >> 1) ^ (poly & mask);
                    }
                }

                crc = ~crc;
                // The unchecked cast keeps all 64 bits, so values with the top bit set return
                // negative.
                return (long)crc;
            }
        }
    }
}
