using System;

namespace Slave
{
    /// <summary>
    /// This class does the dirty CRC 32 checksum
    /// </summary>
    public class CRC32
    {
        /// <summary>
        /// Polynomial used in calculation
        /// </summary>
        private const UInt32 CRC_POLYNOMIAL = 0x04C11DB7;

        /// <summary>
        /// Table of 256 reflected CRC values, one per byte value, built on first use.
        /// </summary>
        private static UInt32[] m_Lookup;
        /// <summary>
        /// If lookup table must be calculated (first pass)
        /// </summary>
        private static bool m_LookupCalculated;

        private static Byte[] lastBuffer;
        private static int lastbufferlen;


        /// <summary>
        /// Inits the CRC lookup table
        /// </summary>
        private static void InitLookup()
        {
            if (m_LookupCalculated)
                return;

            // On the first pass two threads may both build a table; each builds its own and only
            // a finished one is published, so no reader sees a table still being filled.
            UInt32[] lookup = new UInt32[256];

            for (UInt32 a = 0; a < 0x100; a++)
                lookup[a] = 0;

            for (UInt32 i = 0; i <= 0xFF; i++)
            {
                // Each entry is built MSB-first, then mirrored to give the reflected, LSB-first
                // table that GetChecksum expects.
                lookup[i] = Reflect(i, 8) << 24;
                for (int j = 0; j < 8; j++)
                    lookup[i] = (lookup[i] << 1) ^ ((lookup[i] & (1ul << 31)) != 0 ? CRC_POLYNOMIAL : 0);
                lookup[i] = Reflect(lookup[i], 32);
            }

            m_Lookup = lookup;
            m_LookupCalculated = true;
        }

        /// <summary>
        /// Is helping in reflecting the tables values
        /// </summary>
        /// <param name="value">The value to mirror</param>
        /// <param name="bits">number of bits to mirror</param>
        /// <returns>mirrored value</returns>
        private static UInt32 Reflect(UInt32 value, int bits)
        {
            UInt32 result = 0;

            for (int i = 0; i < bits; i++)
            {
                if ((value & (1 << i)) != 0)
                    result |= (UInt32)(1 << (bits - i - 1));
            }
            return result;
        }

        /// <summary>
        /// Does the actual CRC Magic :)
        /// </summary>
        /// <param name="buffer">The buffer to flip</param>
        /// <returns>The CRC for this buffer</returns>
        public static UInt32 GetChecksum(byte[] buffer)
        {
            if (buffer == null)
                return 0;

            return GetChecksum(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Covers bytes offs through offs+length-1; the range must lie inside the buffer or
        /// indexing throws.
        /// </summary>
        public static uint GetChecksum(byte[] buffer, int offs, int length)
        {
            if (buffer == null)
                return 0;

            if (!m_LookupCalculated)
                InitLookup();

            // Starts at all ones and inverts at the end, so an empty range returns 0, the same as
            // a null buffer.
            UInt32 crc = 0xffffffff;
            for (int i = offs; i < (offs+length); i++)
                crc = (crc >> 8) ^ m_Lookup[(crc & 0xff) ^ buffer[i]];

            return crc ^ 0xffffffff;
        }
    }



}
