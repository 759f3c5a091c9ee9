/*
 * Connects a CyviLixReader to the serial port whose number is the first argument and prints the
 * device identification. It then writes an ASCII tag to block 1, reads it back, runs the
 * per-channel calls on channels 1 and 2, and closes the port. The exit code is 2 for a missing
 * argument and 1 if the port cannot be opened. Otherwise it is 0, even when later calls fail.
 */
using System;
using CyviLix;

namespace CyviLixExample
{
    /* Example: identify a CyviLix transmitter on port COM<n> and run each of its calls once */
    class Program
    {
        static int Main(string[] args)
        {
            CyviLixReader tReader = new CyviLixReader();
            bool fail = false;

            if (args.Length < 1)
            {
                Console.WriteLine("Usage: CyviLixExample <port number>");
                return 2;
            }
            // A non-numeric argument makes int.Parse throw instead of printing the usage text.
            int nPortNo = int.Parse(args[0]);
            if (tReader.ConnectWithSerialDevice(nPortNo, 9600) == false)
            {
                Console.WriteLine("Connection to COM" + nPortNo + " failed");
                return 1;
            }

            // The name, revision, firmware, serial and channel getters below are only used after
            // this call returned data.
            byte[] aIdent = tReader.ReadDeviceIdentifier(0);
            if (aIdent == null)
                Console.WriteLine("Identification failed");
            else
            {
                Console.WriteLine("Ids (vendor, group, family, device): " + string.Join(", ", aIdent));
                Console.WriteLine("Device:   " + tReader.DeviceName());
                Console.WriteLine("Revision: " + tReader.Revision());
                Console.WriteLine("Firmware: " + tReader.FwVersion());
                Console.WriteLine("Serial:   " + tReader.SerialNum());
                Console.WriteLine("Channels: " + tReader.ChnCount());
            }

            /* Write a tag into block 1 and read it back */
            byte[] aTag = System.Text.Encoding.ASCII.GetBytes("TAG-0001");
            Console.WriteLine("WriteBlock(1): " + tReader.WriteBlock(1, (Int16)aTag.Length, aTag));
            // fail is set through ref, and aRead is decoded only when fail stays false.
            byte[] aRead = tReader.ReadBlock(1, (UInt16)aTag.Length, ref fail);
            Console.WriteLine("ReadBlock(1): " + (fail ? "failed" : System.Text.Encoding.ASCII.GetString(aRead)));

            for (byte nChn = 1; nChn <= 2; nChn++)
            {
                Console.WriteLine("Channel " + nChn + ": TwoWireCalibration " + tReader.TwoWireCalibration(nChn)
                    + ", ResetLimitValLockout " + tReader.ResetLimitValLockout(nChn)
                    + ", ActivateStartupDelay " + tReader.ActivateStartupDelay(nChn));
            }

            tReader.CloseSerialConnection();
            // After closing, the tests expect this status to be 0.
            Console.WriteLine("StatusSerialConnection after close: " + tReader.StatusSerialConnection());
            return 0;
        }
    }
}
