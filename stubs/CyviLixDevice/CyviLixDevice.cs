/* Stand-in for a CyviLix temperature transmitter, not the device: it answers the frames of
 * CyviLixReader on a pseudo-terminal that it links as COM<port number> in the working directory.
 * Usage: CyviLixDevice <port number> [device-type index] */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CyviLixDevice
{
    public class CyviLixDevice
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int nFlags);
        [DllImport("libc")]
        private static extern int grantpt(int nFd);
        [DllImport("libc")]
        private static extern int unlockpt(int nFd);
        [DllImport("libc")]
        private static extern IntPtr ptsname(int nFd);

        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;

        /* Lead resistance of channel 1 and 2 in 1/100 ohm, replied by the two-wire calibration */
        private static readonly int[] m_aLeadRes = { 0, 150, 225 };

        private FileStream m_tMaster;
        private SafeFileHandle m_tSlave;
        private byte[][] m_aBlocks = new byte[32][];

        public string m_sLink;
        public string m_sPtsPath;
        /* Bytes of each reply that are sent: fewer for a device that stops in the middle of its reply */
        public int m_nReplyMax = int.MaxValue;

        public CyviLixDevice(int nPortNo, byte nDevType)
        {
            /* Block 0: device-type index, features (two channels), revision, serial number */
            m_aBlocks[0] = new byte[22];
            m_aBlocks[0][0] = nDevType;
            m_aBlocks[0][1] = 0x01;
            System.Text.Encoding.ASCII.GetBytes("A-02-15B" + "CYX-00004711").CopyTo(m_aBlocks[0], 2);
            for (int i = 1; i < m_aBlocks.Length; i++)
                m_aBlocks[i] = new byte[16];

            int nFd = posix_openpt(O_RDWR | O_NOCTTY);
            if ((nFd < 0) || (grantpt(nFd) != 0) || (unlockpt(nFd) != 0))
                throw new IOException("no pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            m_tMaster = new FileStream(new SafeFileHandle((IntPtr)nFd, true), FileAccess.ReadWrite, 1);
            m_sPtsPath = Marshal.PtrToStringAnsi(ptsname(nFd));

            /* Keep the slave end open, so the master does not fail when the reader closes its port */
            m_tSlave = File.OpenHandle(m_sPtsPath, FileMode.Open, FileAccess.ReadWrite);

            m_sLink = Path.Combine(Environment.CurrentDirectory, "COM" + nPortNo);
            File.Delete(m_sLink);
            File.CreateSymbolicLink(m_sLink, m_sPtsPath);
        }

        /* Answer requests until the process ends */
        public void Run()
        {
            while (true)
            {
                byte[] aHead = ReadBytes(4);
                byte[] aReq = new byte[aHead[3] + 5];
                aHead.CopyTo(aReq, 0);
                ReadBytes(aHead[3] + 1).CopyTo(aReq, 4);
                Answer(aReq);
            }
        }

        private void Answer(byte[] aReq)
        {
            byte nCmd = aReq[2];
            int nLen = aReq[3];

            if (Checksum(aReq) != aReq[aReq.Length - 1])
                Reply(nCmd, 1, new byte[0]);
            else if ((nCmd >= 0xA0) && (nCmd < 0xC0))
                return; /* Read of a block the device does not have: no answer */
            else if ((nCmd >= 0x80) && (nCmd < 0xA0))
                Reply(nCmd, 0, m_aBlocks[nCmd - 0x80]);
            else if ((nCmd > 0xC0) && (nCmd < 0xE0) && (nLen <= 16))
            {
                Array.Copy(aReq, 4, m_aBlocks[nCmd - 0xC0], 0, nLen);
                Reply(nCmd, 0, new byte[0]);
            }
            else if (((nCmd == 0xE0) || (nCmd == 0xE1)) && (nLen == 1) && ((aReq[4] == 1) || (aReq[4] == 2)))
            {
                byte nChn = aReq[4];
                if (nCmd == 0xE0)
                    Reply(nCmd, 0, new byte[] { nChn, (byte)(m_aLeadRes[nChn] >> 8), (byte)m_aLeadRes[nChn] });
                else
                    Reply(nCmd, 0, new byte[0]);
            }
            else
                Reply(nCmd, 1, new byte[0]);
        }

        /* Reply: 02 80 CMD LEN StatusHi StatusLo DATA... CHK, LEN counting status and data */
        private void Reply(byte nCmd, byte nStatus, byte[] aData)
        {
            byte[] aMsg = new byte[aData.Length + 7];
            aMsg[0] = 0x02;
            aMsg[1] = 0x80;
            aMsg[2] = nCmd;
            aMsg[3] = (byte)(aData.Length + 2);
            aMsg[4] = nStatus;
            aData.CopyTo(aMsg, 6);
            aMsg[aMsg.Length - 1] = Checksum(aMsg);
            m_tMaster.Write(aMsg, 0, Math.Min(aMsg.Length, m_nReplyMax));
        }

        /* CHK: XOR of every byte of the frame before it */
        private static byte Checksum(byte[] aFrame)
        {
            byte nChk = 0;
            for (int i = 0; i < aFrame.Length - 1; i++)
                nChk ^= aFrame[i];
            return nChk;
        }

        private byte[] ReadBytes(int nCount)
        {
            byte[] aBuf = new byte[nCount];
            m_tMaster.ReadExactly(aBuf, 0, nCount);
            return aBuf;
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: CyviLixDevice <port number> [device-type index]");
                Environment.Exit(2);
            }
            byte nDevType = (args.Length > 1) ? byte.Parse(args[1]) : (byte)4;
            CyviLixDevice tDevice = new CyviLixDevice(int.Parse(args[0]), nDevType);
            Console.WriteLine(tDevice.m_sLink + " -> " + tDevice.m_sPtsPath + ", device-type index " + nDevType);
            tDevice.Run();
        }
    }
}
