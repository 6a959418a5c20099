using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace EvbeBex.Tests
{
    public class CogBootloaderTests
    {
        private readonly List<string> log = new List<string>();
        private readonly List<int> progress = new List<int>();

        private bool Flash(int devID, params string[] lines)
        {
            string fname = Path.GetTempFileName();
            File.WriteAllLines(fname, lines);
            var cbl = new CogBootloader(log.Add);
            cbl.SearchForDongles();
            bool success = cbl.FlashHex(devID, fname, progress.Add);
            File.Delete(fname);
            return success;
        }

        [Fact]
        public void FlashHexWritesEveryRecord()
        {
            // The data holds SOH, EOT and DLE bytes, so they are escaped on the way out, and the
            // version reply's 0x01 bytes on the way back.
            Assert.True(Flash(0, ":020000041D00DD", ":0400000001041020C7", ":00000001FF"));

            Assert.Equal(new[] { "Flashing Block 1 of 3", "Flashing Block 2 of 3", "Flashing Block 3 of 3" },
                         log.Where(line => line.StartsWith("Flashing Block")));
            Assert.Equal("Programming Complete, Rebooting Headset", log.Last());
            Assert.Equal(100, progress.Last());
        }

        [Fact]
        public void FlashHexFailsOnBadRecordOrUnknownAdapter()
        {
            Assert.False(Flash(0, ":020000041D00DD", ":040004001010040200"));
            Assert.Equal("Write Failed!", log.Last());

            Assert.False(Flash(1, ":00000001FF"));
            Assert.Equal("Failed to Connect to Dongle", log.Last());
        }

        [Fact]
        public void CalcCrc()
        {
            var cbl = new CogBootloader(log.Add);
            Assert.Equal(0x31C3, cbl.calcCRC(Encoding.ASCII.GetBytes("123456789")));
            Assert.Equal(0, cbl.calcCRC(new byte[0]));
        }
    }
}
