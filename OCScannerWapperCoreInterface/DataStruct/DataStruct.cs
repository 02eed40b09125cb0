using System.Runtime.InteropServices;

namespace OCScannerWapperCore.DataStruct
{
    /// <summary>
    /// 扫描器进度回调函数 - 进度为0到100
    /// </summary>
    public delegate void ProgressUpdateCallback(uint gpuIndex, int progress);

    /// <summary>
    /// 扫描器完成回调函数 - 之后可调用GetLastScanResult
    /// </summary>
    public delegate void CompletionCallback(uint gpuIndex, [MarshalAs(UnmanagedType.U1)] bool isSucceeded);

    /// <summary>
    /// 扫描器配置更新回调函数
    /// </summary>
    public delegate void ConfigUpdatesCallback(uint gpuIndex, OverClockingConfig config);

    /// <summary>
    /// 超频配置数据
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OverClockingConfig
    {
        public int GpuClockOffset;
        public int MemoryClockOffset;
    }

    /// <summary>
    /// 曲线上的一个点: 频率(kHz)与电压(uV)
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VFPointData
    {
        public uint Frequency;
        public uint Voltage;
    }
}
