/*
 * P/Invoke bindings to NVIDIA's NVML library for reading a GPU's BAR1 memory. The call order is
 * nvmlInit, then a device handle by index, then the BAR1 query, then nvmlShutdown. Each call
 * returns an nvmlReturn, which must be NVML_SUCCESS before its outputs are used.
 */
using System;
using System.Runtime.InteropServices;

namespace Library.Model.ResizableBar
{
    public enum nvmlReturn
    {
        NVML_SUCCESS = 0,
        NVML_ERROR_UNINITIALIZED = 1,
        NVML_ERROR_INVALID_ARGUMENT = 2,
        NVML_ERROR_NOT_SUPPORTED = 3,
        NVML_ERROR_NO_PERMISSION = 4,
        NVML_ERROR_ALREADY_INITIALIZED = 5,
        NVML_ERROR_NOT_FOUND = 6,
        NVML_ERROR_INSUFFICIENT_SIZE = 7,
        NVML_ERROR_INSUFFICIENT_POWER = 8,
        NVML_ERROR_DRIVER_NOT_LOADED = 9,
        NVML_ERROR_TIMEOUT = 10,
        NVML_ERROR_IRQ_ISSUE = 11,
        NVML_ERROR_LIBRARY_NOT_FOUND = 12,
        NVML_ERROR_FUNCTION_NOT_FOUND = 13,
        NVML_ERROR_CORRUPTED_INFOROM = 14,
        NVML_ERROR_GPU_IS_LOST = 15,
        NVML_ERROR_UNKNOWN = 999,
    }
    
    /// <summary>
    /// Sequential layout keeps the three ulong fields in native order, so NVML fills total, free
    /// and used directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct nvmlBAR1Memory
    {
        public ulong bar1Total;
        public ulong bar1Free;
        public ulong bar1Used;
    }

    public static class ManagedNvml
    {
        public const string NVML_DLL = "nvml.dll";

        [DllImport(NVML_DLL, EntryPoint = "nvmlInit_v2")]
        public static extern nvmlReturn nvmlInit();

        [DllImport(NVML_DLL)]
        public static extern nvmlReturn nvmlShutdown();

        /// <summary>
        /// Maps to the _v2 export; the index is zero-based and the handle comes back through out.
        /// </summary>
        [DllImport(NVML_DLL, EntryPoint = "nvmlDeviceGetHandleByIndex_v2")]
        public static extern nvmlReturn nvmlDeviceGetHandleByIndex(uint index, out IntPtr device);

        [DllImport(NVML_DLL)]
        public static extern nvmlReturn nvmlDeviceGetBAR1MemoryInfo(IntPtr device, ref nvmlBAR1Memory bar1Memory);
    }
}
