/*
 * Checks that Crc32, given the model check's parameters, gives the well-known CRC-32 check value
 * for ASCII "123456789".
 */
using Xunit;

namespace BLDCMaster.Tests
{
    public class Crc32Tests
    {
        [Fact]
        public void ModelCrcParametersGiveTheCrc32CheckValue()
        {
            Crc32 crc = new Crc32();

            // The parameters and the formatting of EditModelForm.ProcessCRC.
            crc.API_SetParameter(32, 0x4C11DB7, 1, 0xFFFFFFFF, 0xFFFFFFFF, 1, 1);
            // X8 formats eight zero-padded upper-case hex digits, so an exact string match works.
            string value = crc.API_GetCRC(System.Text.Encoding.ASCII.GetBytes("123456789")).ToString("X8");

            Assert.Equal("CBF43926", value);
        }
    }
}
