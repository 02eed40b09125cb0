// Stand-in for ManagedNvApi, the managed wrapper of the NVIDIA driver interface (a device, not rebuilt).
// The GPUs it reports come from a data file: gpus.json beside this assembly, or the file that the
// environment variable NVAPI_GPUS_FILE names. Its I2C bus is a register file: a write stores the bytes
// per GPU, port, address and register and a read returns them; an address the file does not list fails.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ManagedNvApi
{
    public enum VfPointsStatus
    {
        Unknown,
        Pass,
        Fail,
    }

    public class NvApi
    {
        private class Gpu
        {
            public string FullName = "";
            public string VbiosVersion = "";
            public string DeviceId = "0";
            public string SubSystemId = "0";
            public string RevisionId = "0";
            public string ExtDeviceId = "0";
            /// <summary>The I2C addresses that answer, by port number.</summary>
            public Dictionary<int, List<string>> I2c = new Dictionary<int, List<string>>();
        }

        private static readonly Lazy<NvApi> _instance = new Lazy<NvApi>(() => new NvApi());
        public static NvApi Instance => _instance.Value;

        private readonly List<Gpu> _gpus = new List<Gpu>();
        private readonly Dictionary<string, byte[]> _registers = new Dictionary<string, byte[]>();

        private NvApi()
        {
            var file = Environment.GetEnvironmentVariable("NVAPI_GPUS_FILE");
            if (string.IsNullOrEmpty(file))
                file = Path.Combine(Path.GetDirectoryName(typeof(NvApi).Assembly.Location), "gpus.json");
            if (File.Exists(file))
            {
                _gpus = JsonConvert.DeserializeObject<List<Gpu>>(File.ReadAllText(file));
                IsInitialized = true;
            }
        }

        public bool IsInitialized { get; }
        public uint GpuCount => (uint)_gpus.Count;

        public string get_GpuGetFullName(uint gpuIndex)
        {
            return gpuIndex < GpuCount ? _gpus[(int)gpuIndex].FullName : "";
        }

        public bool getGpuVbiosVersionString(uint gpuIndex, ref string version)
        {
            if (gpuIndex >= GpuCount) return false;
            version = _gpus[(int)gpuIndex].VbiosVersion;
            return true;
        }

        public bool getPCIIdentifiers(uint gpuIndex, ref uint deviceId, ref uint subSystemId, ref uint revisionId, ref uint extDeviceId)
        {
            if (gpuIndex >= GpuCount) return false;
            var gpu = _gpus[(int)gpuIndex];
            deviceId = Convert.ToUInt32(gpu.DeviceId, 16);
            subSystemId = Convert.ToUInt32(gpu.SubSystemId, 16);
            revisionId = Convert.ToUInt32(gpu.RevisionId, 16);
            extDeviceId = Convert.ToUInt32(gpu.ExtDeviceId, 16);
            return true;
        }

        public bool getNormalRead(uint gpuIndex, byte slaveAddr, byte reg, byte[] data, int portId)
        {
            if (!answers(gpuIndex, slaveAddr, portId)) return false;
            lock (_registers)
            {
                Array.Clear(data, 0, data.Length);
                if (_registers.TryGetValue(key(gpuIndex, slaveAddr, reg, portId), out var stored))
                    Array.Copy(stored, data, Math.Min(stored.Length, data.Length));
            }
            return true;
        }

        public bool setNormalWrite(uint gpuIndex, byte slaveAddr, byte reg, byte[] data, int portId)
        {
            if (!answers(gpuIndex, slaveAddr, portId)) return false;
            lock (_registers)
                _registers[key(gpuIndex, slaveAddr, reg, portId)] = (byte[])data.Clone();
            return true;
        }

        private bool answers(uint gpuIndex, byte slaveAddr, int portId)
        {
            return gpuIndex < GpuCount
                && _gpus[(int)gpuIndex].I2c.TryGetValue(portId, out var addresses)
                && addresses.Exists(a => Convert.ToByte(a, 16) == slaveAddr);
        }

        private static string key(uint gpuIndex, byte slaveAddr, byte reg, int portId)
        {
            return gpuIndex + "/" + portId + "/" + slaveAddr + "/" + reg;
        }
    }
}
