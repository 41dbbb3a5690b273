/*
 * Drives a card reader on the serial port named by the first argument: opens it at 115200 baud,
 * reads the card number, writes and reads back text in block 4, then sets block 5 to 100, adds 5,
 * subtracts 20 and reads back 85.
 */
using System;
using MifareDLL;

namespace MifareExample
{
    class Program
    {
        // Usage: MifareExample.exe PORTNAME
        static void Main(string[] args)
        {
            string portName = args[0];
            MifareReader reader = new MifareReader();
            Console.WriteLine("Ports: " + string.Join(", ", reader.readcomport()));
            Console.WriteLine("Open: " + reader.open(portName, "115200"));
            // Must follow open, since the event thread ends once it sees the port closed; without
            // the events, reader calls time out.
            MonoDataReceived.Start(reader.serialPort1);
            Console.WriteLine("Card number: " + reader.ByteArrayToHexString(reader.ReadCardNumber()));

            // The sector's key, as text for ReadBlock and WriteBlock and as bytes for the value blocks
            string keyText = "FF FF FF FF FF FF";
            byte[] key = reader.StrToByetArray(keyText.Split(' '), 6);
            reader.WriteBlock(4, 0xAA, keyText, "Hello, Mifare!");
            int status;
            byte[] block = reader.ReadBlock(4, 0xAA, keyText, out status);
            // Written text is zero-padded to 16 bytes, so the trailing nulls are trimmed.
            Console.WriteLine("Block 4: " + reader.HexString2Ascii(reader.ByteArrayToHexString(block)).TrimEnd('\0'));

            byte[] value = reader.InitializeBlock(5, key, BitConverter.GetBytes(100), "");
            Console.WriteLine("Initialised: " + BitConverter.ToInt32(value, 0));
            byte[] reply = reader.Incrementvalue(5, key, BitConverter.GetBytes(5));
            // The increment reply holds the new value, 105, from offset 4 rather than 0.
            Console.WriteLine("Incremented by 5: " + BitConverter.ToInt32(reply, 4));
            value = reader.Decrementvalue(5, key, BitConverter.GetBytes(20));
            Console.WriteLine("Decremented by 20: " + BitConverter.ToInt32(value, 0));
            value = reader.ReadValueBlock(5, key);
            Console.WriteLine("Value: " + BitConverter.ToInt32(value, 0));
            Console.WriteLine("Open after close: " + reader.close(portName));
        }
    }
}
