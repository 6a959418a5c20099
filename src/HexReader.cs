/*
 * Parses an Intel HEX file into raw record bytes and can rebuild the application flash image from
 * them. The constructor turns each text line into one byte array held in static fields, so every
 * new instance replaces the records of any earlier one. simulateFlash places type 0 data into a
 * buffer filled with 0xFF, using the extended address records. getHexStartAddr and getHexLength
 * return 0 until simulateFlash has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EvbeBex
{
    class HexReader
    {
        private static string[] hexFileASCII;
        private static byte[][] hexFileBin;
        private byte[] flashMemory;

        private const int flashMemoryMaxSize = 0x500000;
        private const long BOOT_SECTOR_BEGIN = 0x9FC00000L;
        private const long APPLICATION_START = 0x9D000000L;

        private int flashStartAddr;
        private int flashEndAddr;
        private int flashSize;

        public HexReader(string fname)
        {
            hexFileASCII = File.ReadAllLines(fname);
            hexFileBin = new byte[hexFileASCII.Length][];
            for (int lineIdx = 0; lineIdx < hexFileASCII.Length; lineIdx++)
            {
                var record = new List<byte>();
                string line = hexFileASCII[lineIdx];
                //Skip the leading ':' and convert each pair of hex digits to a byte
                for (int pos = 1; pos < line.Length; pos += 2)
                {
                    // A bad digit throws FormatException, and a leftover single character makes
                    // Substring throw.
                    record.Add(Convert.ToByte(line.Substring(pos, 2), 16));
                }
                hexFileBin[lineIdx] = record.ToArray();
            }
        }

        public byte[][] GetHexRecords()
        {
            return hexFileBin;
        }

        public int getHexStartAddr()
        {
            return flashStartAddr;
        }

        public int getHexLength()
        {
            return flashSize;
        }

        private long PA_TO_VFA(long addr)
        {
            return addr - APPLICATION_START;
        }

        private long PA_TO_KVA0(long addr)
        {
            return addr | 0x80000000L;
        }

        public byte[] simulateFlash()
        {
            flashMemory = Enumerable.Repeat((byte)0xFF, flashMemoryMaxSize).ToArray();
            long address;
            long linearBase = 0;
            long segmentBase = 0;
            long maxAddr = 0;
            long minAddr = 0xFFFFFFFFL;

            foreach (byte[] record in hexFileBin)
            {
                // A blank line gives an empty record, which holds nothing to place.
                if (record.Length == 0)
                {
                    continue;
                }
                int byteCount = record[0];
                int recordType = record[3];
                switch (recordType)
                {
                    case 0:
                        // With a type 4 record holding 1D 00 and an offset of 0x0100, the address
                        // is 0x1D000100. After KVA0 it becomes 0x9D000100, which lands at offset
                        // 0x100 in the buffer.
                        address = ((record[1] << 8) & 0xFF00 | record[2] & 0xFF) & 0xFFFF;
                        address = address + linearBase + segmentBase;
                        long virtAddr = PA_TO_KVA0(address);
                        // Data at or above the boot sector start is left out of both the image and
                        // the address range.
                        if (virtAddr >= BOOT_SECTOR_BEGIN)
                        {
                            break;
                        }
                        if (maxAddr < virtAddr + byteCount)
                        {
                            maxAddr = virtAddr + byteCount;
                        }
                        if (minAddr > virtAddr)
                        {
                            minAddr = virtAddr;
                        }
                        Array.Copy(record, 4, flashMemory, PA_TO_VFA(virtAddr), byteCount);
                        break;
                    case 2:
                        // A type 2 record gives a segment base equal to its two data bytes times
                        // 16, and it clears the linear base.
                        segmentBase = ((record[4] << 12) & 0xFF000) | ((record[5] << 4) & 0xFF0);
                        linearBase = 0;
                        break;
                    case 4:
                        // A type 4 record supplies the upper 16 address bits.
                        linearBase = ((record[4] << 24) & 0xFF000000L) | ((record[5] << 16) & 0xFF0000);
                        segmentBase = 0;
                        break;
                    default:
                        // Any other record type, end of file included, clears both bases.
                        linearBase = 0;
                        segmentBase = 0;
                        break;
                }
            }

            // The range is widened to whole 4-byte words, so 0x9D000102 becomes 0x9D000100 and a
            // maximum of 0x9D000205 becomes 0x9D000208.
            minAddr -= minAddr % 4;
            if (maxAddr % 4 != 0)
            {
                maxAddr += 4 - maxAddr % 4;
            }

            flashStartAddr = (int)minAddr;
            flashEndAddr = (int)maxAddr;
            flashSize = flashEndAddr - flashStartAddr;

            // The (int) casts keep the low 32 bits, so the start is stored as a negative number.
            // Casting back through uint restores it before the buffer offset is taken.
            return new List<byte>(flashMemory).GetRange((int)PA_TO_VFA((uint)flashStartAddr), flashSize).ToArray();
        }
    }
}
