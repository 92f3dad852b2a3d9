/*
 * Computes a 16-bit CRC over a byte array, one bit at a time. Init must run first: with a zero
 * polynomial and start value, every result is 0.
 */
namespace fi.zenleren.EMVLumoUtil
{
    /// <summary>
    /// CRC-16/CCITT: polynomial 0x1021, start value 0xFFFF, most significant bit first, no final XOR.
    /// </summary>
    public class CRCTool
    {
        public enum CRCCode { CRC_CCITT }

        private ushort m_Polynomial;
        private ushort m_Start;

        /// <summary>
        /// The code argument is not read, so these two values are always set.
        /// </summary>
        public void Init(CRCCode code)
        {
            m_Polynomial = 0x1021;
            m_Start = 0xFFFF;
        }

        public ushort CalcCRCITT(byte[] data)
        {
            ushort crc = m_Start;
            foreach (byte b in data)
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                {
                    // Each bit shifts the CRC left, and 0x1021 is XORed in when the bit shifted
                    // out was 1. An empty array returns the start value 0xFFFF.
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ m_Polynomial) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}
