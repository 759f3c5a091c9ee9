using System;
using System.Threading;
using CyviLix;
using Xunit;

/* CyviLixReader keeps its port in static fields: one device at a time */
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyviLix.Tests
{
    /* Each public call of CyviLixReader against the device stand-in, started in this process on COM5 (type 4), COM6 (type 33),
     * COM7 (type 68) and COM8 (type 4, sending only the first 4 bytes of each reply) */
    public class CyviLixReaderTests
    {
        static CyviLixReaderTests()
        {
            StartDevice(5, 4);
            StartDevice(6, 33);
            StartDevice(7, 68);
            // Port 8 sends only the first 4 bytes of each reply, so the reader receives a header
            // without status, data or checksum.
            StartDevice(8, 4, 4);
        }

        private static void StartDevice(int nPortNo, byte nDevType, int nReplyMax = int.MaxValue)
        {
            CyviLixDevice.CyviLixDevice tDevice = new CyviLixDevice.CyviLixDevice(nPortNo, nDevType);
            // This is set before the thread starts, so Run already applies the limit to its first
            // reply.
            tDevice.m_nReplyMax = nReplyMax;
            // Background threads let the test process end even though Run never returns.
            new Thread(tDevice.Run) { IsBackground = true }.Start();
        }

        private static CyviLixReader Connected(int nPortNo)
        {
            CyviLixReader tReader = new CyviLixReader();
            Assert.True(tReader.ConnectWithSerialDevice(nPortNo, 9600));
            return tReader;
        }

        [Fact]
        public void ConnectStatusClose()
        {
            CyviLixReader tReader = Connected(5);
            Assert.Equal(1, tReader.StatusSerialConnection());
            tReader.CloseSerialConnection();
            Assert.Equal(0, tReader.StatusSerialConnection());
        }

        [Fact]
        public void ReadDeviceIdentifierDecodesBlock0()
        {
            CyviLixReader tReader = Connected(5);
            // Here and in DeviceTypeDecidesNameAndFamily, the last byte is one above the
            // device-type index: 4 gives 5, 33 gives 34 and 68 gives 69.
            Assert.Equal(new byte[] { 240, 0, 0xF0, 5 }, tReader.ReadDeviceIdentifier(0));
            Assert.Equal("9182 / 20-51-11", tReader.DeviceName());
            Assert.Equal("A-02-15B", tReader.Revision());
            Assert.Equal("102.15", tReader.FwVersion());
            Assert.Equal("CYX-00004711", tReader.SerialNum());
            Assert.Equal(1, tReader.ChnCount());
        }

        [Fact]
        public void ReadBlockCopiesTheData()
        {
            bool fail = true;
            byte[] aData = Connected(5).ReadBlock(0, 22, ref fail);
            Assert.False(fail);
            Assert.Equal(4, aData[0]);
            // Block 0 is 22 bytes: the type index at 0, features at 1, the 8-character revision at
            // 2 and the 12-character serial number at 10.
            Assert.Equal("CYX-00004711", System.Text.Encoding.ASCII.GetString(aData, 10, 12));
        }

        [Fact]
        public void WriteBlockIsReadBack()
        {
            bool fail = true;
            // The tag carries LF, CR and the frame bytes 0x02 and 0x80, which must pass through
            // unchanged as plain data.
            byte[] aTag = { 0x54, 0x0A, 0x0D, 0x02, 0x80, 0xFF };
            CyviLixReader tReader = Connected(5);
            Assert.Equal(0, tReader.WriteBlock(3, (Int16)aTag.Length, aTag));
            Assert.Equal(aTag, tReader.ReadBlock(3, (UInt16)aTag.Length, ref fail));
            Assert.False(fail);
        }

        [Fact]
        public void ResetLimitValLockoutSucceeds()
        {
            Assert.Equal(0, Connected(5).ResetLimitValLockout(1));
        }

        [Fact]
        public void TwoWireCalibrationGivesTheOffset()
        {
            CyviLixReader tReader = Connected(5);
            Assert.Equal(1.5, tReader.TwoWireCalibration(1), 5);
            Assert.Equal(2.25, tReader.TwoWireCalibration(2), 5);
        }

        [Fact]
        public void ActivateStartupDelaySucceeds()
        {
            Assert.Equal(0, Connected(5).ActivateStartupDelay(2));
        }

        /* Error paths */
        [Fact]
        public void ConnectFailsOutOfRangeOrWithoutDevice()
        {
            CyviLixReader tReader = new CyviLixReader();
            Assert.False(tReader.ConnectWithSerialDevice(0, 9600));
            Assert.False(tReader.ConnectWithSerialDevice(257, 9600));
            Assert.False(tReader.ConnectWithSerialDevice(200, 9600));
            Assert.Equal(0, tReader.StatusSerialConnection());
        }

        [Fact]
        public void RefusedRequestsGiveMinusOne()
        {
            CyviLixReader tReader = Connected(5);
            Assert.Equal(-1, tReader.WriteBlock(0, 1, new byte[] { 1 }));
            Assert.Equal(-1, tReader.ResetLimitValLockout(3));
            Assert.Equal(-1, tReader.TwoWireCalibration(3));
            Assert.Equal(-1, tReader.ActivateStartupDelay(3));
        }

        [Fact]
        public void MissingReplyFailsOnTimeout()
        {
            bool fail = false;
            Connected(5).ReadBlock(40, 16, ref fail);
            Assert.True(fail);
            /* A reply cut short before the timeout */
            Assert.Equal(-1, Connected(8).TwoWireCalibration(1));
        }

        /* The 9182 family (type 4) is decoded in ReadDeviceIdentifierDecodesBlock0 */
        [Theory]
        [InlineData(6, "9146 / 20-11-11", 0xF2, 34)]
        [InlineData(7, "9162 / 13-11-14 Rev. C and higher", 0xF1, 69)]
        public void DeviceTypeDecidesNameAndFamily(int nPortNo, string sName, byte nFamily, byte nDeviceId)
        {
            CyviLixReader tReader = Connected(nPortNo);
            Assert.Equal(new byte[] { 240, 0, nFamily, nDeviceId }, tReader.ReadDeviceIdentifier(0));
            Assert.Equal(sName, tReader.DeviceName());
        }
    }
}
