/*
 * Computes a 16-bit checksum of a byte array: CalcCRC resets the register m_CRC to 0xFFFF and
 * feeds each byte to UpdateCRC, which swaps the register's two bytes and mixes in shifted XOR
 * terms.
 */
namespace ManikinUpdateClient
{
    public class CalculateCRC
    {
        private const ushort CRC_INIT = 0xFFFF;

        private ushort m_CRC;

        private void UpdateCRC(byte val)
        {
            m_CRC = (ushort)(((m_CRC >> 8) & 0xFF) | (m_CRC << 8));
            m_CRC ^= (ushort)val;
            m_CRC ^= (ushort)((m_CRC & 0xFF) >> 4);
            m_CRC ^= (ushort)(m_CRC << 8 << 4);
            m_CRC ^= (ushort)((m_CRC & 0xFF) << 4 << 1);
        }

        public ushort CalcCRC(byte[] data)
        {
            m_CRC = CRC_INIT;
            for(int i = 0; i < data.Length; i++)
            {
                UpdateCRC(data[i]);
            }
            return m_CRC;
        }
    }
}
