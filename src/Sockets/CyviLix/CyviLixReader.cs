/*
 * Talks to a device over a serial port using byte frames whose last byte is the XOR of all the
 * bytes before it, and turns the identification block into readable device data.
 * ConnectWithSerialDevice opens the port as COMn with 8 data bits, even parity and one stop bit.
 * Each request then goes through DoTXRX, which clears the reply state, writes a frame and spins
 * until DataReceivedHandler has collected a complete reply or a 2000 ms timer flags an error. The
 * port, timer, reply buffer and flags are static, so all instances share one port and one reply at
 * a time; the connection flag and device data belong to each instance. DeviceName, Revision,
 * FwVersion, SerialNum and ChnCount only return filled values after a successful
 * ReadDeviceIdentifier.
 */
using System;

namespace CyviLix
{
    public class CyviLixReader
    {
        /* internal declaration */
        private Types.TDeviceInfo tDevConf = new Types.TDeviceInfo();      
        
        /* declaration für serielle Verbindung */
        /* bei GH6 hier wird mit 8E1 gearbeitet */
        private static System.IO.Ports.SerialPort SynedorPort;
        private static System.Timers.Timer aTimer;
        /// <summary>
        /// Volatile because the serial and timer event threads set these flags while DoTXRX spins
        /// on them, so the loop must see each write. m_bDataRcv marks a complete reply and
        /// m_bComError marks a timeout or a failed write.
        /// </summary>
        static private volatile bool m_bDataRcv = false;
        static private volatile bool m_bComError = false;

        /* status byte Response */
        static private UInt16 m_wPayLoadLen = 255;
        /// <summary>
        /// These parse fields are written by DataReceivedHandler and reset by DoTXRX before each
        /// request.
        /// </summary>
        static private byte m_wChecksumCalc = 0;
        static private byte m_wChecksumRcv = 0;
        static private byte m_wReponseCode0 = 0;
        static private byte m_wReponseCode1 = 0;
        /// <summary>
        /// Counts bytes received for the current request, so it matches m_sRcvMsg.Length; the
        /// completion test and the checksum loop both index by it.
        /// </summary>
        static private UInt16 m_wCntChar = 0;
        static private byte[] m_sRcvMsg = null;

        /// <summary>
        /// Set only by ConnectWithSerialDevice and CloseSerialConnection, not by the port's own
        /// state, so it can disagree with the port if the port fails later.
        /// </summary>
        private bool m_bConnected;

        /* Functions. */
        private bool ISConnected
        {
            get { return m_bConnected; }
            set { m_bConnected = value; }
        }

        /// <summary>
        /// Returns true once the port is configured and opened, and false for a port number outside
        /// 1..256 or when configuring or opening throws. ISConnected is cleared first, so a failed
        /// call leaves this instance marked as disconnected.
        /// </summary>
        public bool ConnectWithSerialDevice(int nPortNo, int lBaud)
        {
            ISConnected = false;
            string sPortName = GetCOMPortString(nPortNo);

            /* Connect to Port */
            try
            {
                // A fresh SerialPort is created on every call; when one already exists it is
                // closed and replaced, so a reconnect never reuses the old object or its event
                // hookups.
                if (SynedorPort == null)
                {
                    SynedorPort = new System.IO.Ports.SerialPort();

                    // The empty name from GetCOMPortString means the number was out of range; the
                    // new port is left unconfigured and unopened.
                    if (sPortName == "")
                        return false;
                    else
                    { 
                        // Waits 100 ms before configuring and opening the port.
                        System.Threading.Thread.Sleep(100);
                        ConnectCyviLix(sPortName, SynedorPort, lBaud);
                        ISConnected = true;
                    }
                }
                else
                {
                    // Closing first releases the COM port so that the replacement object can open
                    // the same name.
                    if (SynedorPort.IsOpen == true)
                        SynedorPort.Close();

                    SynedorPort = null;
                    SynedorPort = new System.IO.Ports.SerialPort();
                    if (sPortName == "")
                        return false;
                    else
                    {
                        System.Threading.Thread.Sleep(100);
                        ConnectCyviLix(sPortName, SynedorPort, lBaud);
                        ISConnected = true;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                // Reached when configuring or opening throws, for example on a busy or missing
                // port; the partly set-up port is closed before reporting failure.
                SynedorPort.Close();
                return false;
            }
        }

        /// <summary>
        /// ISConnected is cleared only when an open port is actually closed; with no port, or a
        /// port that is already closed, the flag keeps its value.
        /// </summary>
        public void CloseSerialConnection()
        {  
            if (SynedorPort != null)
            {
                if (SynedorPort.IsOpen == true)
                {
                    SynedorPort.Close();
                    ISConnected = false;
                }
            }
        }

        /*******************************************************
        * Returns the status of the serial connection
        * 
        * Return-Value-Meaning:
        * 0 - No serial Connection is open
        * 1 - Serial-Connection is open
        ********************************************************/
        public UInt16 StatusSerialConnection()
        {
            // Reflects this instance's flag only, so another instance sharing the static port can
            // report a different status.
            if (ISConnected == false)
                return 0;
            else
                return 1;
        }
        
        /// <summary>
        /// Maps 1..256 to a Windows port name, e.g. 3 gives "COM3"; 0 or 257 give "".
        /// </summary>
        private string GetCOMPortString(int PortNr)
        {
            if ((PortNr < 1) || (PortNr > 256))
                return "";
            else
                return "COM" + PortNr.ToString();
        }

        /// <summary>
        /// The parameter shadows the static field of the same name, so every setting here applies
        /// to the object passed in. Settings must be applied before Open, which only runs when the
        /// port is not already open.
        /// </summary>
        private void ConnectCyviLix(string PortName, System.IO.Ports.SerialPort SynedorPort, int lBaudrate)
        {
            SynedorPort.PortName = PortName;
            SynedorPort.BaudRate = lBaudrate;
            SynedorPort.DataBits = 8;
            SynedorPort.StopBits = System.IO.Ports.StopBits.One;
            // Even parity together with 8 data bits and one stop bit gives the 8E1 framing named
            // in the field's comment.
            SynedorPort.Parity = System.IO.Ports.Parity.Even;
            SynedorPort.RtsEnable = true; /* Ready to Send */
            SynedorPort.DtrEnable = false; /* Data Terminal Ready */
            // Both timeouts are 2000 ms, matching the interval DoTXRX gives its own reply timer.
            SynedorPort.ReadTimeout = 2000;
            SynedorPort.WriteTimeout = 2000;
            SynedorPort.Disposed += delegate { SynedorPort = null; };
            // Replies are collected by the static handler, which reads from the static port field
            // rather than from the sender.
            SynedorPort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(DataReceivedHandler);

            if (!SynedorPort.IsOpen)
                SynedorPort.Open();
        }

        /// <summary>
        /// Runs on a serial event thread and may fire several times per reply, each time appending
        /// whatever bytes are waiting. Byte 3 of the reply is its payload length and bytes 4 and 5
        /// are response codes. The reply counts as complete once payload length + 5 bytes have
        /// arrived; e.g. a length byte of 10 completes the frame at 15 bytes.
        /// </summary>
        static private void DataReceivedHandler(
                            object sender,
                            System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            int cntBytes = 0;

            /* Read the byte(s) waiting in the buffer. */
            cntBytes = SynedorPort.BytesToRead;
            // Each byte grows the array by one through AddByteToArray, and the counter is kept in
            // step so that it equals the array length.
            for(int i=0;i<cntBytes;i++)
            {
                m_wCntChar++;
                m_sRcvMsg = AddByteToArray(m_sRcvMsg,(byte)SynedorPort.ReadByte());
            }
            if (m_sRcvMsg == null)
                return; /* nothing received yet */
            /* save (Check status and payload-length and data) */
            
            if(m_sRcvMsg.Length >= 4)
            { 
                // Until the fourth byte arrives, the length stays at the 255 that DoTXRX set, so
                // completion would need 260 bytes; in practice the frame cannot finish early.
                m_wPayLoadLen = m_sRcvMsg[3];
            }
            if (m_sRcvMsg.Length >= 5)
            {
                m_wReponseCode0 = m_sRcvMsg[4];
            }
            if(m_sRcvMsg.Length>=6)
            {
                m_wReponseCode1 = m_sRcvMsg[5];
            }
            
            // A length byte of 0 never marks the reply complete, so DoTXRX then ends only through
            // the timer. Completion needs at least 6 bytes, so rec[4] always exists in a returned
            // reply.
            if((m_wPayLoadLen>0)&&(m_wCntChar >= m_wPayLoadLen + 5))
            {
                m_wChecksumCalc=0;
                // XORs every byte except the last one and keeps the last one as the received
                // checksum.
                for (int i = 0; i < (m_wCntChar-1); i++)
                {
                    m_wChecksumCalc = (byte)(m_wChecksumCalc ^ m_sRcvMsg[i]);
                }
                m_wChecksumRcv = m_sRcvMsg[m_wCntChar-1];
                m_bDataRcv = true;
            }
        }
        
        /// <summary>
        /// Sends one frame and returns the whole reply, including the header and checksum, or null
        /// after a timeout or a write error. The shared state is reset before writing so that the
        /// handler starts counting from zero for this reply.
        /// </summary>
        private byte[] DoTXRX(byte[] CMD)
        {
            /* Data Receive Stuff */
            m_bDataRcv = false;
            // Also clears m_bComError; if the timer elapses after 2000 ms it sets that flag, which
            // ends the wait below.
            SetTimer(2000);
            // 255 acts as a placeholder length until byte 3 of the reply overwrites it.
            m_wPayLoadLen=255;
            m_wChecksumCalc=0;
            m_wChecksumRcv = 0;
            m_wReponseCode0 = 0;
            m_wReponseCode1 = 0;
            m_bComError=false;
            m_wCntChar = 0;
            m_sRcvMsg = null;

            /* Data Transmit Stuff */
            /* Clear Rx */
            SynedorPort.DiscardInBuffer();
            // A failed write sets the error flag, so the wait loop that follows exits at once
            // instead of waiting for the timeout.
            try
            {
                SynedorPort.Write(CMD, 0, CMD.Length);
            }
            catch
            {
                m_bComError = true;
            }
            while ((m_bDataRcv == false) && (m_bComError == false)) ;

            // Stops the timer so that a late tick cannot set the error flag during the next
            // request.
            ResetTimer();

            /* No complete reply before the timeout or a write error */
            if (m_bDataRcv == false)
                return null;
            // The reply has not been checksum-checked at this point; callers use CompareCheckSum
            // when they need it.
            return m_sRcvMsg;
        }

        /****************************************************
        *  Byte 1 ... 21: Identifications
        * 
        *  Byte 22 ... 30: Device Identifier
        * 
        ****************************************************/
        public byte[] ReadDeviceIdentifier(byte Address)
        {
            // Returns vendor, group, family and device ID as four bytes, or null when the
            // identification block could not be read.
            bool fail = false;
            byte[] Identification = new byte[4];

            // Refreshes tDevConf as a side effect, which also fills the strings returned by
            // DeviceName, Revision, FwVersion and SerialNum.
            fail = ReadDeviceIdent();

            if (fail == false)
            {
                Identification[0] = (byte)tDevConf.nVendorID; /* 240 */
                Identification[1] = (byte)tDevConf.nGroupID; /* 0 */
                Identification[2] = (byte)tDevConf.nFamilyID;
                Identification[3] = (byte)tDevConf.nDeviceID;
            }
            else
                Identification = null;

            return Identification;
        }

        
        /// <summary>
        /// Reads block 0 (22 data bytes) and decodes it into tDevConf; returns true on failure, in
        /// which case tDevConf is left untouched.
        /// </summary>
        private bool ReadDeviceIdent()
        {
            bool fail = false;
            byte[] Data;
            string strRev = "";

            /* read block from 0... length = 22 */
            Data = ReadBlock(0, 22, ref fail);

            // Vendor and group IDs are fixed here; the device ID set here is replaced further down
            // by Data[0] + 1.
            if (fail == false)
            {
                /* set id */
                tDevConf.nVendorID = 0xF0;  /* 240 */
                tDevConf.nGroupID = 0x00;   /* 0 */
                tDevConf.nDeviceID = 0x01;

                // Data[0] selects the type string and family ID: 0..20 give family 0xF0, 32..34
                // give 0xF2 and 64..69 give 0xF1. Any other value leaves the type string empty and
                // the family ID at its previous value.
                switch (Data[0])
                {
                    case 0:
                        strRev = "9182 / 10-50-12";
                        tDevConf.nFamilyID = 0xF0; /* 240 */
                        break;
                    case 1:
                        strRev = "9182 / 20-50-12";
                        tDevConf.nFamilyID = 0xF0;
                        break;
                    case 2:
                        strRev = "9182 / 10-51-11";
                        tDevConf.nFamilyID = 0xF0;
                        break;
                    case 3:
                        strRev = "9182 / 10-51-12";
                        tDevConf.nFamilyID = 0xF0;
                        break;
                    case 4:
                        strRev = "9182 / 20-51-11";
                        tDevConf.nFamilyID = 0xF0;
                        break;
                    case 5:
                        strRev = "9182 / 10-53-11";
                        tDevConf.nFamilyID = 0xF0;
                        break;
                    case 6:
                        strRev = "9182 / 10-53-12";
                        tDevConf.nFamilyID = 0xF0;
                        break;
                    case 7:
                        strRev = "9182 / 20-53-11";
                        tDevConf.nFamilyID = 0xF0;
                        break;
                    case 8:
                        strRev = "9182 / 10-59-11";
                        tDevConf.nFamilyID = 0xF0;
                        break;
                    case 9:
                        strRev = "9182 / 10-51-61";
                        tDevConf.nFamilyID = 0xF0;
                        break;
                    case 10:
                        strRev = "9182 / 20-51-61";
                        tDevConf.nFamilyID = 0xF0;
                        break;
                    case 11:
                        strRev = "9182 / 10-51-62";
                        tDevConf.nFamilyID = 0xF0;
                        break;
                    case 12:
                        strRev = "9182 / 10-51-13";
                        tDevConf.nFamilyID = 0xF0;
                        break;
                    case 13:
                        strRev = "9182 / 10-51-63";
                        tDevConf.nFamilyID = 0xF0;
                        break;
                    case 14:
                        strRev = "9182 / 10-51-14";
                        tDevConf.nFamilyID = 0xF0;
                        break;
                    case 15:
                        strRev = "9182 / 10-51-64";
                        tDevConf.nFamilyID = 0xF0;
                        break;
                    case 16:
                        strRev = "9182 / 10-59-13";
                        tDevConf.nFamilyID = 0xF0;
                        break;
                    case 17:
                        strRev = "9182 / 10-59-63";
                        tDevConf.nFamilyID = 0xF0;
                        break;
                    case 18:
                        strRev = "9182 / 20-51-13";
                        tDevConf.nFamilyID = 0xF0;
                        break;
                    case 19:
                        strRev = "9182 / 20-50-14";
                        tDevConf.nFamilyID = 0xF0;
                        break;
                    case 20:
                        strRev = "9182 / 10-50-62";
                        tDevConf.nFamilyID = 0xF0;
                        break;
                    // Codes 32..34 use family 0xF2.
                    case 32:
                        strRev = "9146 / 10-11-12";
                        tDevConf.nFamilyID = 0xF2; 
                        break;
                    case 33:
                        strRev = "9146 / 20-11-11";
                        tDevConf.nFamilyID = 0xF2;
                        break;
                    case 34:
                        strRev = "9146 / 10-11-62";
                        tDevConf.nFamilyID = 0xF2;
                        break;
                    // Codes 64..69 use family 0xF1.
                    case 64:
                        strRev = "9162 / 13-11-12";
                        tDevConf.nFamilyID = 0xF1;
                        break;
                    case 65:
                        strRev = "9162 / 13-11-62";
                        tDevConf.nFamilyID = 0xF1;
                        break;
                    case 66:
                        strRev = "9162 / 13-11-14";
                        tDevConf.nFamilyID = 0xF1;
                        break;
                    case 67:
                        strRev = "9162 / 13-11-64";
                        tDevConf.nFamilyID = 0xF1;
                        break;
                    case 68:
                        strRev = "9162 / 13-11-14 Rev. C and higher";
                        tDevConf.nFamilyID = 0xF1;
                        break;
                    case 69:
                        strRev = "9162 / 13-11-64 Rev. C and higher";
                        tDevConf.nFamilyID = 0xF1;
                        break;
                }

                // Assigned even when no case matched, so an unknown code clears any earlier type
                // string.
                tDevConf.sDeviceType = strRev;

                /* Get Device Info */
                tDevConf.nDeviceID = Data[0];
                // Device ID is the type code plus one, e.g. Data[0] = 33 gives 34.
                tDevConf.nDeviceID += 1;
                // Data[1] is a bit field: bit 7 is the configuration mode, bit 4 the TC mode, bits
                // 3..2 the output unit (0..3), bit 1 the limit mode and bit 0 the channel-count
                // flag. For example, 0x9D gives 1, 1, 3, 0 and 1.
                tDevConf.nConfMode = Data[1];
                tDevConf.nConfMode >>= 7;
                tDevConf.nConfMode &= 1;
                
                tDevConf.nTCMode = Data[1];
                tDevConf.nTCMode >>= 4;
                tDevConf.nTCMode &= 1;
                
                tDevConf.nOutUnit = Data[1];
                tDevConf.nOutUnit >>= 2;
                tDevConf.nOutUnit &= 3;
                
                tDevConf.nLimitMode = Data[1];
                tDevConf.nLimitMode >>= 1;
                tDevConf.nLimitMode &= 1;
                
                // Only bit 0 is kept, so ChnCount returns 0 or 1 rather than an actual count.
                tDevConf.nChnCount = Data[1];
                tDevConf.nChnCount >>= 0;
                tDevConf.nChnCount &= 1;

                string strTemp = "";
                // Bytes 2..9 become the 8-character revision string, one char per byte.
                for (int i = 2; i < 10; i++)
                    strTemp += ((char)Data[i]).ToString();
                tDevConf.sRevision = strTemp;

                tDevConf.sFwVersion = "";
                // The firmware version is built from bytes 2, 4, 5, 7 and 8, with a dot after the
                // third char, and byte 2 lowered by 0x10 first. E.g. 'A','0','2','1','5' give
                // "102.15".
                string fwv = ((char)(Data[2] - 0x10)).ToString();
                tDevConf.sFwVersion = fwv;
                fwv = ((char)Data[4]).ToString();
                tDevConf.sFwVersion += fwv;
                fwv = ((char)Data[5]).ToString();
                tDevConf.sFwVersion += fwv + ".";
                fwv = ((char)Data[7]).ToString();
                tDevConf.sFwVersion += fwv;
                fwv = ((char)Data[8]).ToString();
                tDevConf.sFwVersion += fwv;

                strTemp = "";
                // Bytes 10..21 become the 12-character serial number.
                for (int i = 10; i < 22; i++)
                    strTemp += ((char)Data[i]).ToString();
                tDevConf.sSerialNum = strTemp;
            }
            return fail;
        }
        
        /// <summary>
        /// Returns null until ReadDeviceIdent has succeeded at least once on this instance.
        /// </summary>
        public string DeviceName()
        {
            return tDevConf.sDeviceType;
        }

        public string Revision()
        {
            return tDevConf.sRevision;
        }

        public string FwVersion()
        {
            return tDevConf.sFwVersion;
        }

        public string SerialNum()
        {
            return tDevConf.sSerialNum;
        }

        public UInt16 ChnCount()
        {
            return tDevConf.nChnCount;
        }

        /// <summary>
        /// Reads QuantReg data bytes of a block; fail reports the outcome. With no reply it returns
        /// a zero-filled array and fail = true, and on a checksum mismatch it returns null, so
        /// callers must test fail rather than the array.
        /// </summary>
        public byte[] ReadBlock(int BlockNo, UInt16 QuantReg, ref bool fail)
        {
            byte[] rec;
            byte[] temp = new byte[QuantReg];
            // Read requests carry 0x80 + BlockNo; e.g. block 3 gives 0x83.
            int Block = 0x80;
            Block += BlockNo;
            // The checksum is the XOR of the frame bytes; the trailing 0x00 does not change it.
            // For block 0 the frame is 02 80 80 00 02.
            byte chk = (byte)(0x80 ^ 0x02 ^ Block);
            byte[] CMD = { 0x02, 0x80 , (byte)Block, 0x00 };

            /* Add CMD Checksum */
            CMD = AddByteToArray(CMD, chk);
            
            /* Do TX+RX */
            rec = DoTXRX(CMD);

            /* Copy received data */
            if(rec!=null)
            {
                // Unlike the write path, this check is made before any data is used, so a bad
                // checksum stops the copy.
                if(CompareCheckSum(rec)==false)
                {
                    fail = true;
                    return null;
                }

                // Data starts at reply index 6, so the reply must hold at least QuantReg + 6
                // bytes; only indices 6..QuantReg+5 are copied.
                for(int i=0;i<QuantReg+6;i++)
                {
                    /* Reply has Address, DataLen, Data, Chk */
                    if(i>5 && i<QuantReg+6)
                    {
                        temp[i-6] = rec[i];
                    }
                }
                fail = false;
            }else
            {
                fail = true;
            }
            return temp;
        }

        /* Write Register <Block> */
        public int WriteBlock(byte BlockNo, Int16 QuantReg, byte[] Data)
        {
            // Returns 0 on success and -1 if the reply is missing, has a bad checksum, echoes the
            // wrong block or has a nonzero status. When not connected it returns 0 without sending
            // anything.
            int erg=0;
            byte[] rec;
            int Block = 0xC0;

            Block += BlockNo;
            byte[] CMD = { 0x02, 0x80, (byte)Block, (byte)QuantReg };
            // Data must hold at least QuantReg bytes. E.g. block 1 with data 10 20 gives the frame
            // 02 80 C1 02 10 20 71.
            byte chk = (byte)(0x02 ^ 0x80 ^ Block ^ QuantReg);
            for (int i = 0; i < QuantReg; i++)
            {
                /* Add Block to CMD */
                CMD = AddByteToArray(CMD, Data[i]);
                /* Build Checksum of Block */
                chk ^= Data[i];
            }

            /* Send CMD */
            /* Add CMD chksum */
            CMD = AddByteToArray(CMD, chk);

            if (ISConnected == true)
            {
                rec = DoTXRX(CMD);
                /* analyse reply */
                if (rec != null)
                {
                    /* 
                        * Reply Message:
                        * 1 - Address
                        * 2 - Data-Len
                        * 3 - Block
                        * 4 - Checksum
                        * Response Message
                        *  
                        * 1 - Address
                        * 2 - Data-Len
                        * 3 - StatusMSB
                        * 4 - StatusLSB
                        * 5 - Check Sum
                    */
                    if (CompareCheckSum(rec) == false)
                        erg = -1;
                    /* Block MSB, Block LSB */
                    byte rbblock = rec[2]; rbblock -= 0xC0;
                    // The reply's byte 2 minus 0xC0 must equal the block that was written; the
                    // byte arithmetic wraps, so any other value fails.
                    if (rbblock != BlockNo)
                        erg = -1;
                    /* Status MSB, Status LSB */
                    byte rbstatus = rec[4];
                    // Each check only sets -1 and processing continues, so a reply with several
                    // faults still gives -1.
                    if (rbstatus != 0)
                        erg = -1;
                }
                else
                    erg = -1;
            }
            return erg;
        }

        /// <summary>
        /// Sends the 0xE1 command with the channel number; returns -1 on no reply, a bad checksum
        /// or a nonzero status, and 0 otherwise, including when not connected.
        /// </summary>
        public int ResetLimitValLockout(byte ChnNo)
        {
            int erg = 0;
            byte[] CMD;
            byte[] rec;
            byte chk;
            
            /* Send CMD */
            byte[] temp = { 0x02, 0x80, 0xE1, 0x01, 0x00 };
            temp[4] = ChnNo;
            CMD = temp;
            // E.g. channel 1 gives the frame 02 80 E1 01 01 63.
            chk = (byte)(0x02 ^ 0x80 ^ 0xE1 ^ 0x01 ^ ChnNo);
            CMD = AddByteToArray(CMD, chk);
            
            if(ISConnected == true)
            {
                rec = DoTXRX(CMD);
                if (rec == null)
                    return -1;
                /* analyse reply */
                if (CompareCheckSum(rec) == false)
                    erg = -1;
                /* Status MSB, Status LSB */
                byte rbstatus = rec[4];
                // rec[4] always exists, because DoTXRX only returns replies of at least 6 bytes.
                if (rbstatus != 0)
                    erg = -1;
            }
            return erg;
        }

        /// <summary>
        /// Returns the offset as a double, -1 on no reply or a nonzero status, and 0.0 without
        /// sending when not connected. No checksum check is made on this reply.
        /// </summary>
        public double TwoWireCalibration(byte ChnNo)
        {
            int erg = 0;
            double val = 0.0;
            byte[] CMD;
            byte[] rec;
            byte chk;
            
            /* Send CMD */
            byte[] temp = { 0x02, 0x80, 0xE0, 0x01, 0x00 };
            temp[4] = ChnNo;
            CMD = temp;
            chk = (byte)(0x02 ^ 0x80 ^ 0xE0 ^ 0x01 ^ ChnNo);
            CMD = AddByteToArray(CMD, chk);

            if (ISConnected == true)
            { 
                // A reply with status 0 must hold at least 9 bytes, because the offset is read
                // from indices 7 and 8.
                rec = DoTXRX(CMD);
                if (rec == null)
                    return -1;

                byte rbstatus = rec[4];
                if (rbstatus != 0)
                    val = -1;
                else
                {
                    // The offset is big-endian: high byte at 7, low byte at 8.
                    rbstatus = rec[8];    /* Offset OLo */
                    erg = rbstatus;
                    rbstatus = rec[7];    /* Offset OHi */
                    erg |= rbstatus << 8; /* Offset Total */
                    // Scales by the float 0.01 widened to double, so e.g. 01 2C (300) gives about
                    // 3.0 with a tiny float rounding error.
                    val = erg * (double)0.01f;
                }
            }
            return val;
        }

        /****************************************
         * Activates the startup delay function for
         * the selected channel
         ****************************************/
        public int ActivateStartupDelay(byte ChnNo)
        {
            // Builds the 0xE0 frame with the channel number and judges the reply by the status
            // byte rec[4] alone. Returns 0 without sending when not connected.
            int erg=0;
            byte[] CMD;
            byte[] rec;
            byte chk;

            /* Send CMD */
            byte[] temp = { 0x02, 0x80, 0xE0, 0x01, 0x00 };
            temp[4] = ChnNo;
            CMD = temp;
            chk = (byte)(0x02 ^ 0x80 ^ 0xE0 ^ 0x01 ^ ChnNo);
            CMD = AddByteToArray(CMD, chk);

            if (ISConnected == true)
            {
                rec = DoTXRX(CMD);
                if (rec == null)
                    return -1;
                
                byte rbstatus = rec[4];
                if (rbstatus != 0)
                    erg = -1;    /* Return -1 therefore error */
                else
                {
                    /* Return 0 therefore success */
                    erg = 0;
                }
            }
            return erg;
        }

        /*****************************************************
         *   Calculate the Checksum for a given array
         * 
         *   1) XOR bytes together
         *   2) Compare with given Value.
        /****************************************************/
        private bool CompareCheckSum(byte[] Source)
        {
            // Needs a non-empty array, since Source[0] is read first. E.g. 02 80 80 00 02 passes
            // because 02 ^ 80 ^ 80 ^ 00 = 02.
            bool erg=false;
            byte chk = Source[0];

            // Stops before the last byte, which is the checksum being compared.
            for (int i = 1; i < Source.Length-1; i++)
            {
                chk = (byte)(chk ^ Source[i]);
            }

            if (chk != Source[Source.Length - 1])
                erg = false;
            else
                erg = true;

            return erg;
        }

        /// <summary>
        /// A null source yields a one-byte array; otherwise the bytes are copied into a new array
        /// one longer, so each call allocates and copies the whole array.
        /// </summary>
        private static byte[] AddByteToArray(byte[] Source, byte Add)
        {
            if (Source == null)
            {
                Source = new byte[1];
                Source[0] = Add;
                return Source;
            }
            else
            {
                byte[] Result = new byte[Source.Length + 1];
                for (int i = 0; i < Source.Length; i++)
                    Result[i] = Source[i];
                Result[Source.Length] = Add;
                return Result;
            }
        }

        /// <summary>
        /// A new timer is created for each request and the old one is only disabled by ResetTimer.
        /// AutoReset is true, but OnTimedEvent disables the timer on its first tick.
        /// </summary>
        private static void SetTimer(double TimerVal)
        {
            m_bComError = false;

            // Create a timer with the given interval.
            aTimer = new System.Timers.Timer(TimerVal);

            // Hook up the Elapsed event for the timer. 
            aTimer.Elapsed += OnTimedEvent;

            // Have the timer fire repeated events (true is the default)
            aTimer.AutoReset = true;
            // Start the timer
            aTimer.Enabled = true;
        }

        /// <summary>
        /// Disables the current timer only; the error and data flags are left for DoTXRX to read.
        /// </summary>
        private static void ResetTimer()
        {
            aTimer.Enabled = false;
        }

        /// <summary>
        /// Runs on a timer thread; setting m_bComError here ends the wait loop in DoTXRX, which
        /// then returns null.
        /// </summary>
        private static void OnTimedEvent(Object source,
                            System.Timers.ElapsedEventArgs e)
        {
            aTimer.Enabled = false;
            m_bComError = true;
        }
    }
}
