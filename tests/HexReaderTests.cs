using System.IO;
using System.Linq;
using Xunit;

namespace EvbeBex.Tests
{
    public class HexReaderTests
    {
        [Fact]
        public void SimulateFlashBuildsApplicationImage()
        {
            string fname = Path.GetTempFileName();
            File.WriteAllLines(fname, new[]
            {
                ":020000041D00DD",      // base 0x1D000000
                ":04000200AABBCCDDEC",  // 0x9D000002..0x9D000005
                ":020010001122BB",      // 0x9D000010..0x9D000011, after a gap
                ":020000041FC01B",      // base 0x1FC00000, the boot sector
                ":0400000001020304F2",  // left out
                ":00000001FF",
                ""                      // a blank line at the end
            });
            var hexFile = new HexReader(fname);

            byte[] image = hexFile.simulateFlash();

            var expected = new byte[] { 0xFF, 0xFF, 0xAA, 0xBB, 0xCC, 0xDD }
                .Concat(Enumerable.Repeat((byte)0xFF, 10))
                .Concat(new byte[] { 0x11, 0x22, 0xFF, 0xFF });
            Assert.Equal(expected, image);
            Assert.Equal(0x9D000000u, (uint)hexFile.getHexStartAddr());
            Assert.Equal(image.Length, hexFile.getHexLength());
            File.Delete(fname);
        }
    }
}
