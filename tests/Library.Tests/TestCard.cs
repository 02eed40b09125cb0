using System;
using System.IO;

namespace Library.Tests
{
    /// <summary>
    /// Describes the tests' own cards to the NvApi stand-in, before its first use: GPU 0 of the
    /// checked board vendor (SSID 0x3897, listed) with a controller at 0x5A on port 1 and a device
    /// at 0x2D on port 2; GPU 1 of another vendor.
    /// </summary>
    static class TestCard
    {
        static TestCard()
        {
            string file = Path.Combine(Path.GetTempPath(), "library-tests-gpus.json");
            File.WriteAllText(file, @"[
  { ""FullName"": ""NVIDIA GeForce RTX 3070"", ""VbiosVersion"": ""94.02.42.80.31"", ""SubSystemId"": ""0x38973842"",
    ""I2c"": { ""1"": [ ""0x5A"" ], ""2"": [ ""0x2D"" ] } },
  { ""FullName"": ""NVIDIA GeForce RTX 3060"", ""VbiosVersion"": ""94.06.14.40.45"", ""SubSystemId"": ""0x38971043"",
    ""I2c"": { ""1"": [ ""0x5A"" ] } }
]");
            Environment.SetEnvironmentVariable("NVAPI_GPUS_FILE", file);
        }

        public static ManagedNvApi.NvApi NvApi => ManagedNvApi.NvApi.Instance;
    }
}
