using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MifareDLL;
using Xunit;

// The reader tests share the one card reader stand-in
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MifareDLL.Tests
{
    public class PortTests
    {
        // The port that the card reader stand-in is linked at
        internal static readonly string Port = Environment.GetEnvironmentVariable("MIFARE_PORT");

        [Fact]
        public void ListsTheSerialPorts()
        {
            Assert.Equal(SerialPort.GetPortNames(), new MifareReader().readcomport());
        }

        [Fact]
        public void OpensAndCloses()
        {
            MifareReader reader = new MifareReader();
            // An empty port name or baud rate makes open fail and leaves the port closed.
            Assert.False(reader.open("", "115200"));
            Assert.False(reader.open(Port, ""));
            Assert.False(reader.serialPort1.IsOpen);
            Assert.True(reader.open(Port, "115200"));
            Assert.True(reader.portstatus);
            // Close gives false here even though the port closes; portstatus shows the port state.
            Assert.False(reader.close(Port));
            Assert.False(reader.portstatus);
        }
    }

    // Each test runs on a reader whose port is open
    public class CardTests : IDisposable
    {
        readonly MifareReader reader = new MifareReader();
        readonly byte[] key;

        public CardTests()
        {
            reader.open(PortTests.Port, "115200");
            // The reader's replies arrive through DataReceived, so this port must have the event
            // raised.
            MonoDataReceived.Start(reader.serialPort1);
            key = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        }

        public void Dispose()
        {
            reader.close(PortTests.Port);
        }

        [Fact]
        public void ReadsTheCardNumber()
        {
            Assert.Equal("A1B2C3D4", reader.ByteArrayToHexString(reader.ReadCardNumber()));

            // A reply whose checksum is spoiled on the line is dropped, and the next one is read
            reader.serialPort1.Write(new byte[] { 0xBA, 0x02, 0xEE, 0x56 }, 0, 4);
            Thread.Sleep(100);
            Assert.Equal("A1B2C3D4", reader.ByteArrayToHexString(reader.ReadCardNumber()));

            // A reader whose replies never reach it (no DataReceived is raised for this one) stops waiting
            MifareReader unanswered = new MifareReader();
            unanswered.open(PortTests.Port, "115200");
            Task read = Task.Run(() => unanswered.ReadCardNumber());
            // Wait wraps the TimeoutException in an AggregateException; the 5000 ms bound keeps
            // the test from hanging if no timeout comes.
            Assert.IsType<TimeoutException>(Assert.Throws<AggregateException>(() => read.Wait(5000)).InnerException);
            unanswered.close(PortTests.Port);
        }

        [Fact]
        public void WritesAndReadsADataBlock()
        {
            byte[] text = new byte[16];
            // "Written block 4" is 15 characters, so the 16th byte of the block stays zero.
            Encoding.ASCII.GetBytes("Written block 4").CopyTo(text, 0);
            Assert.Equal(text, reader.WriteBlock(4, 0xAA, "FF FF FF FF FF FF", "Written block 4"));
            // Other hex text turned to bytes between the calls leaves ReadBlock the key it is given
            reader.StrToByetArray("57 72 69 74".Split(' '), 4);
            int status;
            Assert.Equal(text, reader.ReadBlock(4, 0xAA, "FF FF FF FF FF FF", out status));
            Assert.Equal(0, status);
        }

        [Fact]
        public void InitialisesIncrementsDecrementsAndReadsAValueBlock()
        {
            Assert.Equal(100, BitConverter.ToInt32(reader.InitializeBlock(5, key, BitConverter.GetBytes(100), ""), 0));
            // The value in this reply starts 4 bytes in, unlike the other replies: 100 + 5 = 105,
            // then 105 - 20 = 85.
            Assert.Equal(105, BitConverter.ToInt32(reader.Incrementvalue(5, key, BitConverter.GetBytes(5)), 4));
            Assert.Equal(85, BitConverter.ToInt32(reader.Decrementvalue(5, key, BitConverter.GetBytes(20)), 0));
            Assert.Equal(85, BitConverter.ToInt32(reader.ReadValueBlock(5, key), 0));
        }

        [Fact]
        public void ReadingABlockThatHoldsNoValueGivesTheReplyWithItsStatus()
        {
            // Byte 3 of the reply carries the status.
            Assert.Equal(0x0E, reader.ReadValueBlock(6, key)[3]);
        }
    }
}
