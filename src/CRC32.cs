/*
 * Computes a bitwise reflected CRC-32 of a string: polynomial 0xEDB88320, all-ones start, final
 * inversion, each UTF-16 char XORed in whole before eight shifts.
 */
namespace CYTATOR
{
    class CRC32
    {
        public int Calc(string message)
        {
            unchecked
            {
                uint crc = uint.MaxValue;

                uint poly = 0xedb88320;

                foreach (char c in message)
                {
                    crc = crc ^ c;

                    for (int i = 7; i >= 0; i--)
                    {
                        uint mask = ((crc & 1) == 0) ? (uint)0 : uint.MaxValue;

                        crc = (crc >> 1) ^ (poly & mask);
                    }
                }

                crc = ~crc;
                // The unchecked cast keeps the bits, so large CRCs come out negative.
                return (int)crc;
            }
        }
    }
}
