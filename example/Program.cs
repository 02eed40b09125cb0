/*
 * Walks once through the library for the card that NvApi.Instance reports and prints each result:
 * identity and Resizable BAR state, NVML's BAR1 sizes, an I2C write read back, a profile saved to
 * example.profile and reloaded, power meter brand lists, then BIOS versions for the card's SSID
 * and category. Return codes are printed or ignored, not checked.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Library.Model;
using Library.Model.ResizableBar;
using ManagedNvApi;

/// <summary>
/// Uses the library as a program would: the card's Resizable BAR readiness, its BAR1 memory, an I2C
/// register, a saved profile, the power meter's lists and the card's BIOS versions.
/// </summary>
static class Program
{
    static async Task Main()
    {
        var card = new GraphicCard(NvApi.Instance);
        Console.WriteLine($"Card: {card.ModelName}, BIOS {card.BIOSVersion}, SSID {card.SSID:X4}");
        Console.WriteLine($"Resizable BAR: supported {card.IsModelSupport}, ready {card.IsReady}, BIOS category {card.Category}");

        var bar1 = new nvmlBAR1Memory();
        // NVML must be initialised before a handle is asked for, and it is shut down once BAR1 is
        // read; the return codes are ignored, so a failure leaves bar1 as it was created.
        ManagedNvml.nvmlInit();
        ManagedNvml.nvmlDeviceGetHandleByIndex(0, out IntPtr device);
        ManagedNvml.nvmlDeviceGetBAR1MemoryInfo(device, ref bar1);
        ManagedNvml.nvmlShutdown();
        // Shifting right by 20 divides bytes by 1 MiB; for example, 268435456 bytes print as 256
        // MiB.
        Console.WriteLine($"BAR1: total {bar1.bar1Total >> 20} MiB, free {bar1.bar1Free >> 20} MiB, used {bar1.bar1Used >> 20} MiB");

        // The arguments are GPU index, I2C address and port, in the order the tests vary them.
        var i2c = new I2cGpu(0, 0x2D, 2);
        byte value = 0;
        bool written = i2c.NormalWrite(0x10, 0x5A);
        bool read = i2c.NormalRead(0x10, ref value);
        Console.WriteLine($"I2C address 0x2D, register 0x10: wrote 0x5A ({written}), read 0x{value:X2} ({read})");

        var profiles = new GpuProfiles
        {
            Items = new List<GpuProfile> { new GpuProfile { GpuClockOffset = 150, MemoryClockOffset = 500, PowerTarget = 110, Score = "9120" } },
        };
        PersistProfile.Save("example.profile", profiles);
        // Load's result is ignored, so Items[0] relies on the file holding the one profile just
        // saved.
        PersistProfile.Load("example.profile", out GpuProfiles loaded);
        var profile = loaded.Items[0];
        Console.WriteLine($"Profile loaded: GPU clock +{profile.GpuClockOffset} MHz, memory clock +{profile.MemoryClockOffset} MHz, power target {profile.PowerTarget}%, score {profile.Score}");

        var query = JsonQuery.Instance;
        await query.InitializeInfosAsync();
        foreach (var brand in query.GpuBrands)
            Console.WriteLine($"Power meter GPU brand {brand}: {query.GpuDatas[brand].Count} models");
        foreach (var brand in query.CpuBrands)
            Console.WriteLine($"Power meter CPU brand {brand}: {query.CpuDatas[brand].Count} models");

        var versions = await new ApplicationVersion().GetVersion(card.SSID, card.Category.ToString(), false);
        // A null answer or null Data prints no versions instead of throwing.
        foreach (var version in versions?.Data ?? new List<BIOSVersion>())
            Console.WriteLine($"BIOS version for SSID {version.PartNumber} ({version.OS}): {version.Version}, {version.FileName}");
    }
}
