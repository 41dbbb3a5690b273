/*
 * Talks to a device over a serial port using framed requests and replies, with operations named
 * for card select, sector login, block read and write, and value changes. An outgoing frame is
 * 0xBA, a length byte, a command byte, the payload and then the XOR of every earlier byte. A reply
 * starts with 0xBD and carries a status byte at index 3 and data from index 4. The card operations
 * first reset ucStatuFlag and send a select. All of them except ReadCardNumber then log in to the
 * block's sector and send one or two block commands. After each write they spin in WaitingForReply
 * until port_DataReceived, running on the port's event thread, has put a checksum-valid reply into
 * the shared buffer and raised ucStatuFlag by one. open must have succeeded first, because it is
 * the only place that attaches port_DataReceived; the remaining methods convert between hex text,
 * bytes and strings.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Windows.Forms;


namespace MifareDLL
{
    public class MifareReader
    {

        /// <summary>
        /// Shared receive buffer. port_DataReceived writes reply bytes into it from offset
        /// ibytesread, and the card operations read the length at index 1, the status at index 3
        /// and data from index 4. Its 50-byte size caps a reply frame. HexStringToByteArray
        /// replaces it with a new array, which changes that cap.
        /// </summary>
        public byte[] buffer = new byte[50];
        /// <summary>
        /// Write offset into buffer for the reply being received; it goes back to 0 after each
        /// complete frame, so the next reply lands at index 0.
        /// </summary>
        int ibytesread = 0;
        /// <summary>
        /// Frame arrays reused across calls. Only their leading bytes are set, and the whole array
        /// is written to the port, so zero bytes trail each frame.
        /// </summary>
        byte[] SelectMfCard = new byte[20];
        byte[] SelectMfCard1 = new byte[20];
        byte[] LoginSector = new byte[15];
        byte[] LoginSector1 = new byte[15];
        /// <summary>
        /// Holds the byte values of up to the first 16 characters passed to StrToHex.
        /// </summary>
        byte[] str = new byte[16];
        /// <summary>
        /// Position reached in the reply frame being parsed. It is kept across DataReceived events
        /// because a frame can arrive in several pieces.
        /// </summary>
        int index;

        /// <summary>
        /// Parse state: 0 waits for the 0xBD start byte, 1 takes the length byte, and 2 counts
        /// bytes up to the checksum.
        /// </summary>
        int ucStart;

        /// <summary>
        /// Length byte of the current reply; the reply's checksum sits at index ucLength + 1.
        /// </summary>
        int ucLength;

        int bytes = 0;
        public byte[] iReadBlkuffer = new byte[16];
        public byte[] iReadValbuffer = new byte[4];
        /// <summary>
        /// Count of checksum-valid reply frames since the current operation reset it to 0; each
        /// step of an operation waits for it to move past that step's number. It is volatile
        /// because port_DataReceived, which SerialPort raises on a secondary thread, increments it
        /// while the caller's thread polls it.
        /// </summary>
        public volatile int ucStatuFlag = 0;
        /// <summary>
        /// Number of data bytes taken from the last reply, derived from that reply's length byte.
        /// </summary>
        public int iReadBuffLen;
        /// <summary>
        /// XOR accumulator used both to build outgoing frames and, in port_DataReceived, to check
        /// incoming ones.
        /// </summary>
        byte ChkSum;
        byte[] retBytes;
        // How long a command waits for the reader's reply, in milliseconds
        const int ReplyTimeout = 1000;
        /// <summary>
        /// Times how long WaitingForReply has been polling for the same step; it is reset whenever
        /// that step's reply arrives.
        /// </summary>
        System.Diagnostics.Stopwatch replyWait = new System.Diagnostics.Stopwatch();

        public SerialPort serialPort1 = new SerialPort();
        private string[] comPortNames;
        public string[] ArrayComPortsNames
        {
            get { return comPortNames; }
            set { comPortNames = value; }
        }
        /// <summary>
        /// Mirrors whether open succeeded; open and close set it, rather than it being read live
        /// from serialPort1.
        /// </summary>
        public bool portstatus
        {
            get { return isPortOpen; }
            set { isPortOpen = value; }
        }

        private bool isPortOpen;
        /// <summary>
        /// Configures and opens serialPort1 only when the port is closed and both strings are
        /// non-empty, then attaches port_DataReceived, the handler that parses every reply.
        /// Baudrate must parse as an integer, e.g. "9600", or Convert.ToInt32 throws. If the port
        /// is already open, nothing changes and the stored portstatus is returned.
        /// </summary>
        public bool open(string portName, string Baudrate)
        {
            if (serialPort1.IsOpen == false)
            {
                if ((portName != "") && (Baudrate != ""))
                {
                    serialPort1.PortName = portName;
                    serialPort1.BaudRate = System.Convert.ToInt32(Baudrate);
                    serialPort1.Open();
                    portstatus = serialPort1.IsOpen;
                    this.serialPort1.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
                }
            }
            return portstatus;
        }

        /// <summary>
        /// portName is not used. The method closes whatever port serialPort1 holds and reports
        /// false, or returns the stored portstatus when the port was not open.
        /// </summary>
        public bool close(string portName)
        {
            if (serialPort1.IsOpen == true)
            {
                serialPort1.Close();
                portstatus = false;
            }
            return portstatus;
        }

        /// <summary>
        /// Queries the system's serial port names, stores them in ArrayComPortsNames and returns
        /// that same array; the loop and the sort run only when exactly one name is found.
        /// </summary>
        public string[] readcomport()
        {
            int j = -1;
            string temp = null;
            ArrayComPortsNames = SerialPort.GetPortNames();
            if (ArrayComPortsNames.Length == 1)
            {
                do
                {
                    j++;
                }
                while (ArrayComPortsNames[j] != temp && j != ArrayComPortsNames.GetUpperBound(0));
                System.Array.Sort(ArrayComPortsNames);
            }
            return ArrayComPortsNames;
        }
        /// <summary>
        /// Parses the first nLen entries of hexValues as base-16 bytes, e.g. {"0A","1B","2C"} with
        /// nLen 3 gives 0x0A, 0x1B, 0x2C. Fewer than nLen entries throws IndexOutOfRangeException,
        /// and a non-hex entry throws FormatException. The result is also kept in retBytes.
        /// </summary>
        public byte[] StrToByetArray(string[] hexValues, int nLen)
        {
            retBytes = new byte[nLen];

            for (int i = 0; i < retBytes.Length; i++)
            {
                retBytes[i] = Convert.ToByte(hexValues[i], 16);
            }
            return retBytes;
        }

        #region "String manipulations"
        /// <summary>
        /// Strips spaces and turns each pair of hex digits into a byte, e.g. "12 AB" becomes {0x12,
        /// 0xAB}. The result is assigned to the shared buffer field, so port_DataReceived then
        /// receives into this array, with its length. An odd digit count leaves a single last
        /// digit, on which Substring throws.
        /// </summary>
        private byte[] HexStringToByteArray(string s)
        {
            s = s.Replace(" ", "");
            buffer = new byte[s.Length / 2];
            for (int i = 0; i < s.Length; i += 2)
                buffer[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
            return buffer;
        }

        /// <summary>
        /// Appends each character's code in lowercase hex without padding, so "A" followed by a
        /// newline gives "41" plus "a", that is "41a"; codes below 0x10 come out as one digit. The
        /// byte values of the first 16 characters are also stored in str, where a code above 0xFF
        /// makes Convert.ToByte throw OverflowException.
        /// </summary>
        public string StrToHex(string plainText)
        {
            char[] p = plainText.ToCharArray();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int c = 0;
            for (int b = 0; b < p.Length; b++)
            {
                c = Convert.ToInt32(p[b]);
                string sp = c.ToString("x");
                if (b < str.Length)
                {
                    str[b] = Convert.ToByte(sp, 16);
                }
                sb.Append(sp);
            }
            return sb.ToString();

        }

        /// <summary>
        /// Encodes input with the given encoding and writes each byte as two uppercase hex digits,
        /// e.g. "Hi" in ASCII gives "4869".
        /// </summary>
        public string ConvertStringToHex(string input, System.Text.Encoding encoding)
        {
            // Convert Encoding To Hex
            Byte[] stringBytes = encoding.GetBytes(input);
            StringBuilder sbBytes = new StringBuilder(stringBytes.Length * 2);
            foreach (byte b in stringBytes)
            {
                sbBytes.AppendFormat("{0:X2}", b);
            }
            return sbBytes.ToString();
        }
        #endregion

        #region "ReadBlock"
        /// <summary>
        /// Reads a data block in three request/reply steps: select the card, log in to the block's
        /// sector with the key, then read the block. On success status is 0 and a new 16-byte array
        /// of block data is returned. On a failed step, or a closed port, status is 1 and the
        /// shared buffer is returned instead. Keypwd must hold six space-separated hex bytes.
        /// </summary>
        public byte[] ReadBlock(Int32 BlockAdr, Int32 Keytype, string Keypwd, out int status)
        {
            // This local shadows the 4-byte field of the same name, so the method returns its own
            // 16-byte array and leaves the field unchanged.
            byte[] iReadValbuffer = new byte[16];
            // Resetting the reply counter lets WaitingForReply(0), (1) and (2) track the three
            // replies of this call.
            ucStatuFlag = 0;
            if (serialPort1.IsOpen == true)
            {
                byte[] ValueArray = new byte[20];
                byte[] KeyBytes = StrToByetArray(Keypwd.Split(' '), 6);

                // Select frame: the length byte 0x02 counts the bytes after it up to and including
                // the checksum, and 0xB9 is 0xBA ^ 0x02 ^ 0x01 worked out ahead of time.
                SelectMfCard[0] = 0xBA; //Card Start Ident;  
                SelectMfCard[1] = 0x02; // Length
                SelectMfCard[2] = 0x01; //Algarithm
                SelectMfCard[3] = 0xB9; //Checksum
                SelectMfCard[4] = 0x00; //LRC
                serialPort1.Write(SelectMfCard, 0, SelectMfCard.Length);
                // Spins until port_DataReceived has counted the select reply, or until 1000 ms
                // pass, when WaitingForReply throws TimeoutException.
                do
                {
                }
                while (WaitingForReply(0));
                // A non-zero status at index 3 ends the call, returning the raw reply frame.
                if ((buffer[3] != 0))
                {
                    status = 1;
                    return buffer;
                }
                // Clearing removes the previous reply, so a shorter next reply does not leave
                // stale bytes past its end.
                System.Array.Clear(buffer, 0, buffer.Length);
                ChkSum = 0;
                // Login frame: 0x0A counts the command, sector, key type, six key bytes and
                // checksum. Each byte is XORed into ChkSum as it is set, so ChkSum ends as the XOR
                // of indexes 0 to 10.
                LoginSector[0] = 0xBA; //Card Start Ident; 
                ChkSum ^= LoginSector[0];
                LoginSector[1] = 0x0A; // Length
                ChkSum ^= LoginSector[1];
                LoginSector[2] = 0x02;// Algarithm
                ChkSum ^= LoginSector[2];
                // Integer division by 4, e.g. block 9 gives 2.
                LoginSector[3] = (byte)(BlockAdr / 4);// To get sector Value
                ChkSum ^= LoginSector[3];
                LoginSector[4] = (byte)Keytype; // LoginSector Index
                ChkSum ^= LoginSector[4];
                // A 6-byte key fills indexes 5 through 10, just ahead of the checksum at 11.
                int con = 5;
                foreach (byte SingleByte in KeyBytes)
                {
                    LoginSector[con] = SingleByte;
                    ChkSum ^= LoginSector[con];
                    con += 1;
                }
                LoginSector[11] = ChkSum;
                LoginSector[12] = 0;
                serialPort1.Write(LoginSector, 0, LoginSector.Length);
                do
                {
                }
                while (WaitingForReply(1));
                // The login step is judged by status 0x2, while the select and read steps expect
                // 0.
                if ((buffer[3] != 0x2))
                {
                    MessageBox.Show("Login Failed");
                    status = 1;
                    return buffer;
                }
                ChkSum = 0;
                System.Array.Clear(buffer, 0, buffer.Length);
                // Block read frame: 0x03 counts the command, block address and checksum, which
                // lands at index 4.
                ValueArray[0] = 0xBA; //Card Start Ident;  
                ChkSum ^= ValueArray[0];
                ValueArray[1] = 0x03;// Length
                ChkSum ^= ValueArray[1];
                ValueArray[2] = 0x03; // Read value
                ChkSum ^= ValueArray[2];
                ValueArray[3] = (byte)BlockAdr; // Block Address
                ChkSum ^= ValueArray[3];
                ValueArray[4] = ChkSum;
                ValueArray[5] = 0;
                serialPort1.Write(ValueArray, 0, ValueArray.Length);
                do
                {
                }
                while (WaitingForReply(2));
                if ((buffer[3] != 0))
                {
                    status = 1;
                    return buffer;
                }
                // Data runs from index 4 up to index buffer[1], so its count is buffer[1] - 3; a
                // length of 0x13 (19) gives 16 bytes at indexes 4 to 19. The loop also stops at
                // the end of either array.
                iReadBuffLen = buffer[1] - 3;
                for (int i = 0; i < iReadBuffLen && i < iReadValbuffer.Length && 4 + i < buffer.Length; i++)
                {
                    iReadValbuffer[i] = buffer[4 + i];
                }
            }
            else
            {
                status = 1;
                MessageBox.Show(serialPort1.PortName + " Is Not Opened");
                return buffer;
            }
            status = 0;
            return iReadValbuffer;
        }

        #endregion
        //Write Block
        public byte[] WriteBlock(Int32 BlockAdr, Int32 Keytype, string Keypwd, string Data)
        {
            // Writes Data as ASCII to a block in three steps: select the card, log in to the
            // sector with Keytype and Keypwd, then send the write command. A failed step returns
            // the shared buffer with the raw reply. Success, or a closed port, returns the field
            // iReadBlkuffer, which is filled here with the data bytes of the write reply.
            ucStatuFlag = 0;
            System.Array.Clear(buffer, 0, buffer.Length);
            // The key is parsed before the port check, so a malformed key throws even when the
            // port is closed.
            byte[] KeyBytes = StrToByetArray(Keypwd.Split(' '), 6);
            if (serialPort1.IsOpen == true)
            {
                // 22 bytes: header at 0 to 3, data at 4 to 19, checksum at 20 and a trailing zero.
                byte[] ValueArray = new byte[22];
                byte[] SegBytes = System.Text.Encoding.ASCII.GetBytes(Data);

                SelectMfCard1[0] = 0xBA; //Card Start Ident;  
                SelectMfCard1[1] = 0x02; // Length
                SelectMfCard1[2] = 0x01; //Algarithm
                SelectMfCard1[3] = 0xB9; //Checksum
                SelectMfCard1[4] = 0x00; //LRC
                serialPort1.Write(SelectMfCard1, 0, SelectMfCard1.Length);
                do
                {
                }
                while (WaitingForReply(0));
                if ((buffer[3] != 0))
                {
                    return buffer;
                }
                ChkSum = 0;
                System.Array.Clear(buffer, 0, buffer.Length);
                LoginSector1[0] = 0xBA; //Card Start Ident;  
                ChkSum ^= LoginSector1[0];
                LoginSector1[1] = 0x0A; // Length
                ChkSum ^= LoginSector1[1];
                LoginSector1[2] = 0x02;// Algarithm
                ChkSum ^= LoginSector1[2];
                LoginSector1[3] = (byte)(BlockAdr / 4);// To get sector Value
                ChkSum ^= LoginSector1[3];
                LoginSector1[4] = (byte)Keytype; // LoginSector1 Index
                ChkSum ^= LoginSector1[4];
                int con = 5;
                foreach (byte SingleByte in KeyBytes)
                {
                    LoginSector1[con] = SingleByte;
                    ChkSum ^= LoginSector1[con];
                    con += 1;
                }
                LoginSector1[11] = ChkSum;
                LoginSector1[12] = 0;
                serialPort1.Write(LoginSector1, 0, LoginSector1.Length);
                do
                {
                }
                while (WaitingForReply(1));
                if ((buffer[3] != 0x2))
                {
                    MessageBox.Show("Login Failed");
                    return buffer;
                }
                //Data Block Write
                ChkSum = 0;
                System.Array.Clear(buffer, 0, buffer.Length);
                // Write frame: 0x13 (19) counts the command, block address, 16 data bytes and
                // checksum.
                ValueArray[0] = 0xBA; //Card Start Ident;  
                ChkSum ^= ValueArray[0];
                ValueArray[1] = 0x13; // Length
                ChkSum ^= ValueArray[1];
                ValueArray[2] = 0x04; // Write to card
                ChkSum ^= ValueArray[2];
                ValueArray[3] = (byte)BlockAdr; // Block Address
                ChkSum ^= ValueArray[3];
                int con1 = 4;
                // Data shorter than 16 characters leaves zeros in its place, and zeros do not
                // change the XOR, so the checksum at 20 still matches the frame.
                foreach (byte SingleByte in SegBytes)
                {
                    ValueArray[con1] = SingleByte;
                    ChkSum ^= ValueArray[con1];
                    con1 += 1;
                }
                ValueArray[20] = ChkSum;
                serialPort1.Write(ValueArray, 0, ValueArray.Length);
                do
                {
                }
                while (WaitingForReply(2));
                if ((buffer[3] != 0))
                {
                    return buffer;
                }

                // Same extraction as in ReadBlock: buffer[1] - 3 bytes starting at index 4.
                iReadBuffLen = buffer[1] - 3;
                for (int i = 0; i < iReadBuffLen && i < iReadBlkuffer.Length && 4 + i < buffer.Length; i++)
                {
                    iReadBlkuffer[i] = buffer[4 + i];
                }
            }
            return iReadBlkuffer;
        }
        // Read Card number
        public byte[] ReadCardNumber()
        {
            // Sends only the select command and returns up to 4 bytes of the select reply from
            // index 4. The count is the length byte minus 4, e.g. a length of 8 gives 4 bytes. A
            // non-zero status returns the shared buffer instead.
            byte[] iReadValbuffer = new byte[4];
            System.Array.Clear(SelectMfCard, 0, SelectMfCard.Length);
            System.Array.Clear(buffer, 0, buffer.Length);
            ucStatuFlag = 0;
            //Card Number reading
            SelectMfCard[0] = 0xBA; //Card Start Ident;  
            SelectMfCard[1] = 0x02; // Length
            SelectMfCard[2] = 0x01; //Algarithm
            SelectMfCard[3] = 0xB9; //Checksum
            SelectMfCard[4] = 0x00; //LRC
            serialPort1.Write(SelectMfCard, 0, SelectMfCard.Length);
            do
            {
            }
            while (WaitingForReply(0));
            if ((buffer[3] != 0))
            {
                return buffer;
            }
            iReadBuffLen = buffer[1] - 4;
            for (int i = 0; i < iReadBuffLen && i < iReadValbuffer.Length && 4 + i < buffer.Length; i++)
            {
                iReadValbuffer[i] = buffer[4 + i];
            }
            return iReadValbuffer;

        }

        // Initialise the card block
        public byte[] InitializeBlock(int BlockAdr, byte[] key, byte[] val, string value)
        {
            // Writes the 4 bytes in val into block BlockAdr with command 0x06, after selecting the
            // card and logging in to its sector with key. A failed step returns the shared buffer
            // with the raw reply. Otherwise up to 4 data bytes of the last reply are copied into
            // the field iReadValbuffer, and that field is returned.
            ucStatuFlag = 0;
            if (serialPort1.IsOpen == true)
            {
                byte[] InitArray = new byte[20];
                byte[] KeyBytes = System.Text.Encoding.ASCII.GetBytes(value);
                //Select MF card
                SelectMfCard1[0] = 0xBA; //Card Start Ident;  
                SelectMfCard1[1] = 0x02; // Length
                SelectMfCard1[2] = 0x01; //Algarithm
                SelectMfCard1[3] = 0xB9; //Checksum
                SelectMfCard1[4] = 0x00; //LRC
                serialPort1.Write(SelectMfCard1, 0, SelectMfCard1.Length);
                do
                {
                }
                while (WaitingForReply(0));
                if ((buffer[3] != 0))
                {
                    return buffer;
                }
                System.Array.Clear(buffer, 0, buffer.Length);
                //Authenticate the sector with the given key
                ChkSum = 0;
                LoginSector1[0] = 0xBA; //Card Start Ident;  
                ChkSum ^= LoginSector1[0];
                LoginSector1[1] = 0x0A; // Length
                ChkSum ^= LoginSector1[1];
                LoginSector1[2] = 0x02;// Algarithm
                ChkSum ^= LoginSector1[2];
                LoginSector1[3] = ((byte)(BlockAdr / 4));// To get sector Value
                ChkSum ^= LoginSector1[3];
                // A fixed key type byte 0xAA is used here, where ReadBlock and WriteBlock take the
                // key type from the caller.
                LoginSector1[4] = 0xAA; // LoginSector1 Index
                ChkSum ^= LoginSector1[4];
                int con = 5;
                foreach (byte SingleByte in key)
                {
                    LoginSector1[con] = SingleByte;
                    ChkSum ^= LoginSector1[con];
                    con += 1;
                }
                LoginSector1[11] = ChkSum;
                LoginSector1[12] = 0;
                serialPort1.Write(LoginSector1, 0, LoginSector1.Length);
                do
                {
                }
                while (WaitingForReply(1));
                if ((buffer[3] != 0x2))
                {
                    MessageBox.Show("Login Failed");
                    return buffer;
                }
                //Write Initial Value in Data Block
                ChkSum = 0;
                System.Array.Clear(buffer, 0, buffer.Length);
                // Init frame: 0x07 counts the command, block address, 4 value bytes and checksum.
                // A 4-byte val fills indexes 4 to 7 and the checksum goes at 8.
                InitArray[0] = 0xBA; //Card Start Ident;  
                ChkSum ^= InitArray[0];
                InitArray[1] = 0x07;// Length
                ChkSum ^= InitArray[1];

                InitArray[2] = 0x06; // Initialize value
                ChkSum ^= InitArray[2];
                InitArray[3] = ((byte)BlockAdr); // Block Address
                ChkSum ^= InitArray[3];
                int conn = 4;
                foreach (byte SingleByte1 in val)
                {
                    InitArray[conn] = SingleByte1;
                    ChkSum ^= InitArray[conn];
                    conn += 1;
                }
                InitArray[8] = ChkSum;
                serialPort1.Write(InitArray, 0, InitArray.Length);
                do
                {
                }
                while (WaitingForReply(2));
                if ((buffer[3] != 0))
                {
                    MessageBox.Show("Initialization Failed");
                    return buffer;
                }
            }
            iReadBuffLen = buffer[1] - 3;
            for (int i = 0; i < iReadBuffLen && i < iReadValbuffer.Length && 4 + i < buffer.Length; i++)
            {
                iReadValbuffer[i] = buffer[4 + i];
            }
            return iReadValbuffer;
        }
        //Increment the value
        public byte[] Incrementvalue(int BlockAdr, byte[] Key, byte[] Value)
        {
            // Selects the card, logs in with key type 0xAA and reads the value block with command
            // 0x05 into the field iReadValbuffer. It then sends the increment command 0x08 with
            // the 4 bytes of Value. Only a failed select ends the call early; the later steps show
            // a message on a bad status and go on. The shared buffer, holding the last reply
            // frame, is returned.
            System.Array.Clear(SelectMfCard, 0, SelectMfCard.Length);
            System.Array.Clear(LoginSector, 0, LoginSector.Length);
            System.Array.Clear(buffer, 0, buffer.Length);
            ucStatuFlag = 0;
            byte[] ValueArray = new byte[20];
            //Select MF card
            SelectMfCard[0] = 0xBA; //Card Start Ident;  
            SelectMfCard[1] = 0x02; // Length
            SelectMfCard[2] = 0x01; //Algarithm
            SelectMfCard[3] = 0xB9; //Checksum
            SelectMfCard[4] = 0x00; //LRC
            serialPort1.Write(SelectMfCard, 0, SelectMfCard.Length);
            do
            {
            }
            while (WaitingForReply(0));
            if ((buffer[3] != 0))
            {
                return buffer;
            }
            // Login the sector
            ChkSum = 0;
            LoginSector[0] = 0xBA; //Card Start Ident;
            ChkSum ^= LoginSector[0];
            LoginSector[1] = 0x0A; // Length
            ChkSum ^= LoginSector[1];
            LoginSector[2] = 0x02;// Algarithm
            ChkSum ^= LoginSector[2];
            LoginSector[3] = (byte)(BlockAdr / 4);// To get sector Value
            ChkSum ^= LoginSector[3];
            LoginSector[4] = 0xAA; // LoginSector Index
            ChkSum ^= LoginSector[4];
            int con = 5;
            foreach (byte SingleByte in Key)
            {
                LoginSector[con] = SingleByte;
                ChkSum ^= LoginSector[con];
                con += 1;
            }
            LoginSector[11] = ChkSum;
            LoginSector[12] = 0;
            serialPort1.Write(LoginSector, 0, LoginSector.Length);
            do
            {
            }
            while (WaitingForReply(1));
            if ((buffer[3] != 0x2))
            {
                MessageBox.Show("Login Failed");
            }
            //Read Value from Data Block
            ChkSum = 0;
            System.Array.Clear(buffer, 0, buffer.Length);
            ValueArray[0] = 0xBA; //Card Start Ident;  
            ChkSum ^= ValueArray[0];
            ValueArray[1] = 0x03;// Length
            ChkSum ^= ValueArray[1];

            // The value read uses command 0x05, where ReadBlock's block read uses 0x03.
            ValueArray[2] = 0x05; // Read value
            ChkSum ^= ValueArray[2];
            ValueArray[3] = ((byte)BlockAdr); // Block Address
            ChkSum ^= ValueArray[3];
            ValueArray[4] = ChkSum;
            ValueArray[5] = 0;
            serialPort1.Write(ValueArray, 0, ValueArray.Length);
            do
            {
            }
            while (WaitingForReply(2));
            if ((buffer[3] != 0x0))
            {
                MessageBox.Show("Read Value Failed");
            }
            iReadBuffLen = buffer[1] - 3;
            for (int i = 0; i < iReadBuffLen && i < iReadValbuffer.Length && 4 + i < buffer.Length; i++)
            {
                iReadValbuffer[i] = buffer[4 + i];
            }

            ChkSum = 0;
            System.Array.Clear(buffer, 0, buffer.Length);
            //Increment Value in Data Block
            byte[] InfoArray = new byte[10];
            // Increment frame: the same layout as the init frame, with a 4-byte Value at 4 to 7
            // and the checksum at 8, inside a 10-byte array.
            InfoArray[0] = 0xBA; //Card Start Ident;  
            ChkSum ^= InfoArray[0];
            InfoArray[1] = 0x07;// Length
            ChkSum ^= InfoArray[1];

            InfoArray[2] = 0x08; // Increment value
            ChkSum ^= InfoArray[2];
            InfoArray[3] = ((byte)BlockAdr); // Block Address
            ChkSum ^= InfoArray[3];
            int conn = 4;
            foreach (byte SingleByte in Value)
            {
                InfoArray[conn] = SingleByte;
                ChkSum ^= InfoArray[conn];
                conn += 1;
            }
            InfoArray[8] = ChkSum;
            serialPort1.Write(InfoArray, 0, InfoArray.Length);
            // Waits on count 3: the select, login and read replies have raised the counter to 3,
            // so this waits for the fourth reply.
            do
            {
            }
            while (WaitingForReply(3));

            if ((buffer[3] != 0x0))
            {
                MessageBox.Show("Increment Failed");
            }

            return buffer;
        }

        // Decrement the balance
        public byte[] Decrementvalue(int BlockAdr, byte[] Key, byte[] Value)
        {
            // Runs the same four steps as Incrementvalue, but with the decrement command 0x09, and
            // each failed step returns the shared buffer at once. The value read reply is not
            // copied out. On success, up to 4 data bytes of the decrement reply go into the field
            // iReadValbuffer, which is returned.
            System.Array.Clear(SelectMfCard, 0, SelectMfCard.Length);
            System.Array.Clear(buffer, 0, buffer.Length);
            ucStatuFlag = 0;
            byte[] ValueArray = new byte[20];
            //Select MF card
            SelectMfCard[0] = 0xBA; //Card Start Ident;  
            SelectMfCard[1] = 0x02; // Length
            SelectMfCard[2] = 0x01; //Algarithm
            SelectMfCard[3] = 0xB9; //Checksum
            SelectMfCard[4] = 0x00; //LRC
            serialPort1.Write(SelectMfCard, 0, SelectMfCard.Length);
            do
            {
            }
            while (WaitingForReply(0));
            if ((buffer[3] != 0))
            {
                return buffer;
            }
            // Login the sector
            ChkSum = 0;
            LoginSector[0] = 0xBA; //Card Start Ident;  
            ChkSum ^= LoginSector[0];
            LoginSector[1] = 0x0A; // Length
            ChkSum ^= LoginSector[1];
            LoginSector[2] = 0x02;// Algarithm
            ChkSum ^= LoginSector[2];
            LoginSector[3] = (byte)(BlockAdr / 4);// To get sector Value
            ChkSum ^= LoginSector[3];
            LoginSector[4] = 0xAA; // LoginSector Index
            ChkSum ^= LoginSector[4];
            int con = 5;
            foreach (byte SingleByte in Key)
            {
                LoginSector[con] = SingleByte;
                ChkSum ^= LoginSector[con];
                con += 1;
            }
            LoginSector[11] = ChkSum;
            LoginSector[12] = 0;
            serialPort1.Write(LoginSector, 0, LoginSector.Length);
            do
            {

            }
            while (WaitingForReply(1));
            if ((buffer[3] != 0x2))
            {
                MessageBox.Show("Login Failed");
                return buffer;
            }
            //Read Value from Data Block

            ChkSum = 0;
            System.Array.Clear(buffer, 0, buffer.Length);
            ValueArray[0] = 0xBA; //Card Start Ident;  
            ChkSum ^= ValueArray[0];
            ValueArray[1] = 0x03;// Length
            ChkSum ^= ValueArray[1];

            ValueArray[2] = 0x05; // Read value
            ChkSum ^= ValueArray[2];
            ValueArray[3] = ((byte)BlockAdr); // Block Address
            ChkSum ^= ValueArray[3];
            ValueArray[4] = ChkSum;
            ValueArray[5] = 0;
            serialPort1.Write(ValueArray, 0, ValueArray.Length);
            do
            {
            }
            while (WaitingForReply(2));
            if ((buffer[3] != 0))
            {
                return buffer;
            }
            ChkSum = 0;
            System.Array.Clear(buffer, 0, buffer.Length);
            //Decrement Value in Data Block
            byte[] InfoArray = new byte[10];
            InfoArray[0] = 0xBA; //Card Start Ident;  
            ChkSum ^= InfoArray[0];
            InfoArray[1] = 0x07;// Length
            ChkSum ^= InfoArray[1];

            InfoArray[2] = 0x09; // Decrement value
            ChkSum ^= InfoArray[2];
            InfoArray[3] = ((byte)BlockAdr); // Block Address
            ChkSum ^= InfoArray[3];
            int conn = 4;
            foreach (byte SingleByte in Value)
            {
                InfoArray[conn] = SingleByte;
                ChkSum ^= InfoArray[conn];
                conn += 1;
            }
            InfoArray[8] = ChkSum;
            serialPort1.Write(InfoArray, 0, InfoArray.Length);
            // Fourth reply of the call; the counter stands at 3 after the select, login and read.
            do
            {
            }
            while (WaitingForReply(3));
            if ((buffer[3] != 0))
            {
                return buffer;
            }
            iReadBuffLen = buffer[1] - 3;
            for (int i = 0; i < iReadBuffLen && i < iReadValbuffer.Length && 4 + i < buffer.Length; i++)
            {
                iReadValbuffer[i] = buffer[4 + i];
            }
            return iReadValbuffer;
        }

        // Read Value Block
        public byte[] ReadValueBlock(int BlockAdr, byte[] Key)
        {
            // Selects the card, logs in with key type 0xAA and reads block BlockAdr with command
            // 0x05, returning up to 4 data bytes in the field iReadValbuffer. Because that field
            // is shared, a later call overwrites the array an earlier caller received.
            System.Array.Clear(SelectMfCard, 0, SelectMfCard.Length);
            System.Array.Clear(buffer, 0, buffer.Length);
            ucStatuFlag = 0;
            byte[] ValueArray = new byte[20];
            //Select MF card
            SelectMfCard[0] = 0xBA; //Card Start Ident;  
            SelectMfCard[1] = 0x02; // Length
            SelectMfCard[2] = 0x01; //Algarithm
            SelectMfCard[3] = 0xB9; //Checksum
            SelectMfCard[4] = 0x00; //LRC
            serialPort1.Write(SelectMfCard, 0, SelectMfCard.Length);
            do
            {
            }
            while (WaitingForReply(0));
            if ((buffer[3] != 0))
            {
                return buffer;
            }
            // Login the sector
            ChkSum = 0;
            LoginSector[0] = 0xBA; //Card Start Ident;  
            ChkSum ^= LoginSector[0];
            LoginSector[1] = 0x0A; // Length
            ChkSum ^= LoginSector[1];
            LoginSector[2] = 0x02;// Algarithm
            ChkSum ^= LoginSector[2];
            LoginSector[3] = (byte)(BlockAdr / 4);// To get sector Value
            ChkSum ^= LoginSector[3];
            LoginSector[4] = 0xAA; // LoginSector Index
            ChkSum ^= LoginSector[4];
            int con = 5;
            foreach (byte SingleByte in Key)
            {
                LoginSector[con] = SingleByte;
                ChkSum ^= LoginSector[con];
                con += 1;
            }
            LoginSector[11] = ChkSum;
            LoginSector[12] = 0;
            serialPort1.Write(LoginSector, 0, LoginSector.Length);
            do
            {

            }
            while (WaitingForReply(1));
            if ((buffer[3] != 0x2))
            {
                MessageBox.Show("Login Failed");
                return buffer;
            }
            //Read the value
            ChkSum = 0;
            System.Array.Clear(buffer, 0, buffer.Length);
            ValueArray[0] = 0xBA; //Card Start Ident;  
            ChkSum ^= ValueArray[0];
            ValueArray[1] = 0x03; // Length
            ChkSum ^= ValueArray[1];

            ValueArray[2] = 0x05; // Read value
            ChkSum ^= ValueArray[2];
            ValueArray[3] = ((byte)BlockAdr); // Block Address
            ChkSum ^= ValueArray[3];
            ValueArray[4] = ChkSum;
            ValueArray[5] = 0;
            serialPort1.Write(ValueArray, 0, ValueArray.Length);
            do
            {
            }
            while (WaitingForReply(2));
            if ((buffer[3] != 0))
            {
                return buffer;
            }
            iReadBuffLen = buffer[1] - 3;
            for (int i = 0; i < iReadBuffLen && i < iReadValbuffer.Length && 4 + i < buffer.Length; i++)
            {
                iReadValbuffer[i] = buffer[4 + i];
            }
            return iReadValbuffer;
        }

        //port DataReceived Event
        public void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // Assembles reply frames across DataReceived events. It appends the available bytes to
            // buffer at ibytesread, then advances the ucStart/index state machine once per new
            // byte. When index reaches ucLength + 1, it XORs buffer[0] through buffer[index - 1]
            // and compares the result with buffer[index]. A match increments ucStatuFlag, and
            // either way the parser resets so the next frame is received at index 0. An
            // out-of-range offset restarts the frame first.
            if (ibytesread < 0 || ibytesread >= buffer.Length)
            {
                ibytesread = 0;
                index = 0;
                ucStart = 0;
            }
            // Reads no more than the space left in buffer; any further bytes stay in the port for
            // a later event.
            bytes = Math.Min(serialPort1.BytesToRead, buffer.Length - ibytesread);
            serialPort1.Read(buffer, ibytesread, bytes);
            ibytesread = ibytesread + bytes;
            // The start byte and length are read from buffer[0] and buffer[1] by fixed index,
            // where a frame lands because ibytesread is 0 at its start.
            for (int i = 0; i < bytes; i++)
            {
                ChkSum = 0;
                if (index < 1)
                {
                    ucStart = 0;
                    index = 0;
                }
                if ((ucStart == 0) && (buffer[0] == 0xBD))
                {
                    ucStart = 1;
                    index++;
                }
                else if (ucStart == 1)
                {
                    ucLength = buffer[1];
                    index++;
                    ucStart = 2;
                }
                else if (ucStart == 2)
                {
                    // Worked case: the reply BD 02 xx cs has ucLength 2. The check runs once index
                    // reaches 3, comparing BD ^ 02 ^ xx with cs at buffer[3].
                    if (ucLength + 1 == index && index < buffer.Length)
                    {
                        for (int l = 0; l < index; l++)
                        {
                            ChkSum ^= buffer[l];
                        }
                        if (ChkSum == buffer[index])
                        {
                            ucStatuFlag += 1;
                        }
                        // a frame with a wrong checksum is dropped
                        index = 0;
                        ucStart = 0;
                        ibytesread = 0;
                        return;
                    }
                    else
                    {
                        index++;
                    }
                }
                else
                {
                    // Reached when ucStart is 0 and buffer[0] is not 0xBD; the bytes read so far
                    // are discarded.
                    ucStart = 0;
                    index = 0;
                    ibytesread = 0;
                }

            }
        }

        // True while ucStatuFlag is still flag, that is while the reply to the command sent last has
        // not come; a reader that has not answered in ReplyTimeout milliseconds is a TimeoutException
        bool WaitingForReply(int flag)
        {
            // Callers poll this in a tight loop after each write. The stopwatch starts on the
            // first poll for a step and is reset as soon as the count moves on, so each step gets
            // its own full wait.
            if (ucStatuFlag != flag)
            {
                replyWait.Reset();
                return false;
            }
            if (!replyWait.IsRunning)
            {
                replyWait.Start();
            }
            else if (replyWait.ElapsedMilliseconds > ReplyTimeout)
            {
                replyWait.Reset();
                throw new TimeoutException("The reader did not answer");
            }
            return true;
        }

        //Byte array to Hex string conversion
        public string ByteArrayToHexString(byte[] data)
        {
            // Writes each byte as two hex digits, padding single digits with a zero, then
            // uppercases the result, e.g. {0x0A, 0xFF} gives "0AFF"; null gives an empty string.
            StringBuilder sb = new StringBuilder();
            if (data != null)
            {
                sb = new StringBuilder(data.Length * 3);
                foreach (byte b in data)
                    sb.Append(Convert.ToString(b, 16).PadLeft(2, '0'));
            }
            return sb.ToString().ToUpper();
        }

        #region "Log Functions"
        /// <summary>
        /// Message categories taken by Log.
        /// </summary>
        public enum LogMsgType
        {
            Incoming,
            Outgoing,
            Normal,
            Warning,
            Error
        };


        private void Log(LogMsgType msgtype, string msg)
        {

        }

        #endregion
        //Convert Hexvalues into ASCII
        public string HexString2Ascii(string hexString)
        {
            // Strips spaces and turns each pair of hex digits into the character with that code,
            // e.g. "41 42" gives "AB". A trailing unpaired digit is ignored, because the loop
            // stops two characters before the end.
            string retAsciiString = "";
            string rethexString = hexString.Replace(" ", "");
            StringBuilder sbd = new StringBuilder();
            for (int i = 0; i <= rethexString.Length - 2; i += 2)
            {
                if (rethexString.Length >= (i + 2))
                {
                    retAsciiString += (Convert.ToChar(Convert.ToUInt32(rethexString.Substring(i, 2), 16))).ToString();
                }
            }
            return retAsciiString;
        }
    }
}
