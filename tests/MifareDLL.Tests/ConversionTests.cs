/*
 * Checks the reader's text conversions without a port: hex text to bytes and back to uppercase
 * hex, and ASCII text to hex and back.
 */
using System.Text;
using MifareDLL;
using Xunit;

namespace MifareDLL.Tests
{
    public class ConversionTests
    {
        [Fact]
        public void HexTextToBytesAndBack()
        {
            MifareReader reader = new MifareReader();
            // Mixed-case pairs parse alike.
            byte[] bytes = reader.StrToByetArray("0a FF 7b 00".Split(' '), 4);
            Assert.Equal(new byte[] { 0x0A, 0xFF, 0x7B, 0x00 }, bytes);
            Assert.Equal("0AFF7B00", reader.ByteArrayToHexString(bytes));
        }

        [Fact]
        public void TextToHexAndBack()
        {
            MifareReader reader = new MifareReader();
            // ConvertStringToHex gives uppercase digits, while StrToHex gives lowercase.
            Assert.Equal("48454C4C4F", reader.ConvertStringToHex("HELLO", Encoding.ASCII));
            // Text longer than a 16-byte block
            Assert.Equal("48454c4c4f2c204d696661726520726561646572", reader.StrToHex("HELLO, Mifare reader"));
            // HexString2Ascii accepts space-separated pairs.
            Assert.Equal("HELLO", reader.HexString2Ascii("48 45 4C 4C 4F"));
        }
    }
}
