/*
 * Checks what GraphicCard and I2cGpu report for the GPUs that TestCard.NvApi supplies, and the
 * BAR1 sizes that ManagedNvml returns. The card under test has SSID 14487, and the support rules
 * are asked about it against an unlisted SSID, 0x1234. Two cases set process-wide environment
 * variables that the code under test reads: PX1X64_MEMORY, and the NVML_BAR1 pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Library.Model;
using Library.Model.ResizableBar;
using Xunit;

namespace Library.Tests
{
    public class CardTests
    {
        private readonly GraphicCard card = new GraphicCard(TestCard.NvApi);

        [Fact]
        public void ListedCardWithBiosAtItsMinimumIsReady()
        {
            Assert.Equal("GeForce RTX 3070", card.ModelName);
            Assert.Equal("94.02.42.80.31", card.BIOSVersion);
            // SVID is written in hex and SSID in decimal; 14487 is 0x3897.
            Assert.Equal(0x3842, card.SVID);
            Assert.Equal(14487, card.SSID);
            Assert.True(card.IsJALNOVEX);
            Assert.True(card.IsModelSupport);
            Assert.False(card.IsCSM);
            Assert.True(card.IsReady);
            Assert.Equal(BIOS_CATEGORY.Normal, card.Category);
            Assert.Equal(new List<BIOS_CATEGORY> { BIOS_CATEGORY.Normal, BIOS_CATEGORY.OC }, card.Categorys);
        }

        [Fact]
        public void OptionRomSignatureMeansLegacyBootAndNotReady()
        {
            // A new temp file is empty, so seeking to 0xC0000 and writing extends it with zeros;
            // only the two bytes there are non-zero.
            string memory = Path.GetTempFileName();
            using (var file = File.OpenWrite(memory))
            {
                file.Seek(0xC0000, SeekOrigin.Begin);
                file.Write(new byte[] { 0x55, 0xAA }, 0, 2);
            }
            // The card field was built before this line, so a second GraphicCard is needed to see
            // the file; because the variable is process-wide, finally clears it.
            Environment.SetEnvironmentVariable("PX1X64_MEMORY", memory);
            try
            {
                var legacy = new GraphicCard(TestCard.NvApi);
                Assert.True(legacy.IsCSM);
                Assert.False(legacy.IsReady);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PX1X64_MEMORY", null);
                File.Delete(memory);
            }
        }

        [Fact]
        public void SupportRules()
        {
            // 0x1234 is an SSID that the rules do not list, so it gets no support and no
            // categories.
            Assert.False(card.CheckModelSupport(0x1234));
            Assert.Empty(card.GetCategory(0x1234));
            Assert.False(card.CheckEVGA(0x1043));
            // Support is decided per category: 14487 has OC but not LN2.
            Assert.True(card.CheckModelSupport(14487, BIOS_CATEGORY.OC));
            Assert.False(card.CheckModelSupport(14487, BIOS_CATEGORY.LN2));
            // For 14487 the BIOS cut-off lies between 94.02.42.80.15, which is refused, and
            // 94.02.42.80.16, which is accepted; an unlisted SSID is refused at any version.
            Assert.False(card.CheckBIOSSupport(14487, "94.02.42.80.15"));
            Assert.True(card.CheckBIOSSupport(14487, "94.02.42.80.16"));
            Assert.False(card.CheckBIOSSupport(0x1234, "94.02.42.80.16"));
        }

        [Fact]
        public void CategoryOfListedAndUnlistedVersions()
        {
            // A listed version gives its own category and an unlisted one falls back to Normal.
            // The same version on 14489 gives Normal, so the lookup is per SSID.
            Assert.Equal(BIOS_CATEGORY.OC, card.CheckCategory(14487, "94.02.26.80.9C"));
            Assert.Equal(BIOS_CATEGORY.OC_beta, card.CheckCategory(14487, "94.02.26.48.88"));
            Assert.Equal(BIOS_CATEGORY.Normal, card.CheckCategory(14487, "94.02.26.48.99"));
            Assert.Equal(BIOS_CATEGORY.Normal, card.CheckCategory(14489, "94.02.26.80.9C"));
        }

        [Fact]
        public void I2cRegisterWrittenIsReadBack()
        {
            var device = new I2cGpu(0, 0x2D, 2);
            byte data = 0;

            Assert.True(device.NormalWrite(0x40, 0x7E));
            Assert.True(device.NormalRead(0x40, ref data));
            Assert.Equal(0x7E, data);
        }

        [Fact]
        public void WriteProtectionAndFlashGoToTheirRegisters()
        {
            var device = new I2cGpu(0, 0x2D, 2);
            byte data = 0;

            // Register 14 holds 0xE9 after EnableWrite(true) and 0xF0 after EnableWriteNV(false),
            // so both calls write to the same register; ApplyToFlash(false) writes 0xE7 to both 31
            // and 35.
            Assert.True(device.EnableWrite(true));
            Assert.True(device.NormalRead(14, ref data));
            Assert.Equal(0xE9, data);
            Assert.True(device.EnableWriteNV(false));
            Assert.True(device.NormalRead(14, ref data));
            Assert.Equal(0xF0, data);
            Assert.True(device.ApplyToFlash(false));
            Assert.True(device.NormalRead(31, ref data));
            Assert.Equal(0xE7, data);
            Assert.True(device.NormalRead(35, ref data));
            Assert.Equal(0xE7, data);
        }

        [Fact]
        public void I2cFailsPastTheGpuCountAndOnAnAbsentAddress()
        {
            byte data = 0;
            // Index 2 is past the GPU count, port 1 does not answer for 0x2D, and 0x50 does not
            // answer on port 2.
            Assert.False(new I2cGpu(2, 0x2D, 2).NormalWrite(0x40, 1));
            Assert.False(new I2cGpu(0, 0x2D, 1).NormalRead(0x40, ref data));
            Assert.False(new I2cGpu(0, 0x50, 2).NormalWrite(0x40, 1, false));
        }

        [Fact]
        public void Bar1MemoryOfTheFirstGpu()
        {
            Environment.SetEnvironmentVariable("NVML_BAR1_TOTAL", "268435456");
            Environment.SetEnvironmentVariable("NVML_BAR1_USED", "2097152");
            var bar1 = new nvmlBAR1Memory();

            // Before nvmlInit, a handle request gives NVML_ERROR_UNINITIALIZED; after it, index 1
            // is an invalid argument.
            Assert.Equal(nvmlReturn.NVML_ERROR_UNINITIALIZED, ManagedNvml.nvmlDeviceGetHandleByIndex(0, out IntPtr device));
            Assert.Equal(nvmlReturn.NVML_SUCCESS, ManagedNvml.nvmlInit());
            try
            {
                Assert.Equal(nvmlReturn.NVML_ERROR_INVALID_ARGUMENT, ManagedNvml.nvmlDeviceGetHandleByIndex(1, out _));
                Assert.Equal(nvmlReturn.NVML_SUCCESS, ManagedNvml.nvmlDeviceGetHandleByIndex(0, out device));
                Assert.Equal(nvmlReturn.NVML_SUCCESS, ManagedNvml.nvmlDeviceGetBAR1MemoryInfo(device, ref bar1));
            }
            finally
            {
                // Calling shutdown in finally keeps NVML from staying initialised for later tests
                // when an assert inside fails.
                Assert.Equal(nvmlReturn.NVML_SUCCESS, ManagedNvml.nvmlShutdown());
            }
            Assert.Equal(268435456ul, bar1.bar1Total);
            // Free is total minus used: 268435456 − 2097152 = 266338304, that is 256 MiB less 2
            // MiB.
            Assert.Equal(266338304ul, bar1.bar1Free);
            Assert.Equal(2097152ul, bar1.bar1Used);
        }
    }
}
