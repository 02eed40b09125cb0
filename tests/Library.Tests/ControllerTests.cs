/*
 * Tests the iCX3Ctrl protocol structures and controller calls on GPUs 0 and 1 of TestCard.NvApi.
 * Structure tests pack or unpack bytes with StructToByteArrayConverter and check their sizes and
 * checksums. SpiStatusReply plants the bytes that GPU 0's controller next reads as its SPI status.
 * GPU 0's controller initialises; GPU 1's does not.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using EDispNetLib.Converters;
using Library.Hardware.RTX30;
using Xunit;
using static Library.Hardware.RTX30.iCX3Ctrl;

namespace Library.Tests
{
    public class ControllerTests
    {
        /// <summary>
        /// xUnit constructs the class for each test, so every test fails here first if the shared
        /// NvApi cannot be had.
        /// </summary>
        public ControllerTests()
        {
            Assert.NotNull(TestCard.NvApi);
        }

        [Fact]
        public void ProtocolLengthsCountTheBytesAfterTheLengthByte()
        {
            // Each size is taken less its one length byte; StaticOnProtocol, for example, marshals
            // to 5 bytes.
            Assert.Equal(4, Marshal.SizeOf(typeof(StaticOnProtocol)) - 1);
            Assert.Equal(6, Marshal.SizeOf(typeof(WaveProtocol)) - 1);
            Assert.Equal(30, Marshal.SizeOf(typeof(PulseProtocol)) - 1);
            Assert.Equal(9, Marshal.SizeOf(typeof(BreathingProtocol)) - 1);
            Assert.Equal(7, Marshal.SizeOf(typeof(FanControlProtocol)) - 1);
        }

        [Fact]
        public void FanControlChecksumMustBringTheByteSumToZero()
        {
            // FanMode 1, RpmOffset 0x0102, Duty 0x10, DutyStatus 0x20, RpmStatus 0x0304: sum 0x3B.
            var bytes = new byte[] { 9, 1, 0x02, 0x01, 0x10, 0x20, 0x04, 0x03, 0xC5 };
            var reply = StructToByteArrayConverter.Deserialize<FanControlProtocolChecksum>(bytes);
            Assert.Equal((ushort)0x0102, reply.RpmOffset);
            Assert.True(reply.IsVerified);

            // The fields sum to 0x3B, and 0x3B + 0xC5 = 0x100, which is zero in a byte, with the
            // leading 9 not counted; raising the checksum to 0xC6 leaves 1, so the reply is
            // rejected.
            bytes[8]++;
            Assert.False(StructToByteArrayConverter.Deserialize<FanControlProtocolChecksum>(bytes).IsVerified);
        }

        [Fact]
        public void ThermistorChecksumAddsBothBytesOfEachValue()
        {
            var bytes = new byte[20];
            bytes[1] = 0x23; bytes[2] = 0x01;
            bytes[19] = 0xDC;
            var reply = StructToByteArrayConverter.Deserialize<AllThermistorOffsetTemperatureChecksumProtocol>(bytes);
            // The bytes 0x23, 0x01 read little-endian give 0x0123, and 0x23 + 0x01 + 0xDC = 0x100
            // wraps to zero.
            Assert.Equal((ushort)0x0123, reply.Data[0]);
            Assert.True(reply.IsVerified);

            // 0x24, the plain sum rather than its negation, fails the check.
            bytes[19] = 0x24;
            Assert.False(StructToByteArrayConverter.Deserialize<AllThermistorOffsetTemperatureChecksumProtocol>(bytes).IsVerified);
        }

        [Fact]
        public void SpiWritesCarryTheirChecksums()
        {
            var erase = StructToByteArrayConverter.Serialize(new SpiEraseSectorProtocol(SpiSize.Block_32K, 0x00001000));
            // Block_32K goes out as 1 and address 0x1000 as 00 10 00 00 little-endian; the last
            // byte, -0x11 (0xEF), is minus the sum 1 + 0x10.
            Assert.Equal(new byte[] { 6, 1, 0x00, 0x10, 0x00, 0x00, unchecked((byte)-0x11) }, erase);

            var write = StructToByteArrayConverter.Serialize(new SpiSetFlashAddressDataProtocol(0x01020304, new byte[] { 0x80, 0x90 }));
            Assert.Equal(7 + WriteDataSize, write.Length);
            Assert.Equal(0xFF, write[0]);
            // -10 is minus the sum of the address bytes, 4 + 3 + 2 + 1. The third data byte shows
            // the data is zero-padded up to WriteDataSize.
            Assert.Equal(unchecked((byte)-10), write[1]);
            Assert.Equal(new byte[] { 4, 3, 2, 1 }, new ArraySegment<byte>(write, 2, 4));
            Assert.Equal(0x10, write[6]);
            Assert.Equal(new byte[] { 0x80, 0x90, 0 }, new ArraySegment<byte>(write, 7, 3));
        }

        [Fact]
        public void NullArrayFieldsSerializeAsZeros()
        {
            // LoopBackProtocol's arrays are left null, and Serialize's zeroed buffer turns them
            // into 33 zero bytes.
            Assert.Equal(new byte[33], StructToByteArrayConverter.Serialize(new LoopBackProtocol()));
        }

        [Fact]
        public void SpeedRangeIsGivenForEffectsOnly()
        {
            var controller = new iCX3Ctrl(0);
            Assert.True(controller.IsInitialized);

            // 0xC5 and 0xD5 each have a min, max and default; 0xC0 gives false, with all three set
            // to zero.
            Assert.True(controller.GetSpeedRange(0xC5, out int min, out int max, out int def));
            Assert.Equal(new[] { 1000, 20000, 5000 }, new[] { min, max, def });
            Assert.True(controller.GetSpeedRange(0xD5, out min, out max, out def));
            Assert.Equal(new[] { 10, 500, 40 }, new[] { min, max, def });

            Assert.False(controller.GetSpeedRange(0xC0, out min, out max, out def));
            Assert.Equal(new[] { 0, 0, 0 }, new[] { min, max, def });
        }

        [Fact]
        public void FanAndVoltageReadsFailWithoutAnAcceptedInformationReply()
        {
            // GPU 0's controller answers zeros, so its information reply is rejected.
            foreach (var controller in new[] { new iCX3Ctrl(0), new iCX3Ctrl(1) })
            {
                byte speed = 0;
                ushort tachometer = 0;
                var fanMode = FanModeFW.RpmSetting;
                ushort[] voltages = null;

                // GPU 1 fails for another reason: its controller does not initialise, as the last
                // test shows.
                Assert.False(controller.GetFanSpeed(2, ref speed));
                Assert.False(controller.GetFanTachometerFactoryMode(0, ref tachometer));
                Assert.False(controller.GetAuto(3, ref fanMode));
                Assert.False(controller.ReadVmonVoltageOffset(ref voltages));
            }
        }

        /// <summary>
        /// Writes straight to GPU 0, address 0x5A, port 1, so the controller's next status read
        /// sees these bytes.
        /// </summary>
        private static void SpiStatusReply(params byte[] reply)
        {
            // 0x47 is the controller's SPI status register.
            Assert.True(TestCard.NvApi.setNormalWrite(0, 0x5A, 0x47, reply, 1));
        }

        private static async Task<bool> WriteSectorWithin10s(iCX3Ctrl controller)
        {
            // WriteSector runs on a pool thread, so a wait that never ends fails the test after 10
            // s instead of hanging it; WhenAny returns whichever task finishes first.
            var write = Task.Run(() => controller.WriteSector(0x1000, new byte[300]));
            Assert.Same(write, await Task.WhenAny(write, Task.Delay(TimeSpan.FromSeconds(10))));
            return await write;
        }

        [Fact]
        public async Task FlashWritingEndsOnTheStatusTheControllerReports()
        {
            var controller = new iCX3Ctrl(0);

            SpiStatusReply(1, (byte)SpiStatus.CommandSuccess);
            Assert.True(await WriteSectorWithin10s(controller));
            SpiStatusReply(1, (byte)SpiStatus.CommandFail);
            Assert.False(await WriteSectorWithin10s(controller));
            // A status that is neither success nor failure, and a reply starting with 0, must also
            // end in false within the limit.
            SpiStatusReply(1, 0x02);
            Assert.False(await WriteSectorWithin10s(controller));
            SpiStatusReply(0, 0);
            Assert.False(await WriteSectorWithin10s(controller));
        }

        [Fact]
        public void AnotherVendorsCardStaysUninitialised()
        {
            // Every call below fails on the uninitialised controller, even a plain NormalRead.
            var controller = new iCX3Ctrl(1);
            byte data = 0;

            Assert.False(controller.IsInitialized);
            Assert.False(controller.GetSpeedRange(0xC5, out _, out _, out _));
            Assert.False(controller.NormalRead(0xB1, ref data));
            Assert.False(controller.SetFanControl(0, FanModeFW.RpmSetting, 50));
            Assert.False(controller.ReadInformation(out _, out _, out _, out _));
        }
    }
}
