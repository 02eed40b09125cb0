using System.Runtime.InteropServices;
using OCScannerWapperCore.DataStruct;

namespace OCScannerWapperCore.Interface
{
    /// <summary>
    /// OC扫描器接口 - 需要OC软件继承此接口实现对应的功能
    /// </summary>
    public interface IOverClockScanner
    {
        /// <summary>
        /// OC扫描器是否是初始化成功
        /// </summary>
        bool IsInitialized { [return: MarshalAs(UnmanagedType.U1)] get; }

        /// <summary>
        /// 获取到的显卡的数目
        /// </summary>
        uint GpuCount { get; }

        /// <summary>
        /// 扫描器是否支持ProgressUpdateCallback
        /// </summary>
        bool IsProgressUpdateEventSupported { [return: MarshalAs(UnmanagedType.U1)] get; }

        /// <summary>
        /// 扫描器是否支持CompletionCallback
        /// </summary>
        bool IsCompletionEventSupported { [return: MarshalAs(UnmanagedType.U1)] get; }

        /// <summary>
        /// 扫描器是否支持ConfigUpdatesCallback
        /// </summary>
        bool IsConfigUpdatesEventSupported { [return: MarshalAs(UnmanagedType.U1)] get; }

        /// <summary>
        /// 扫描器的通用错误码
        /// </summary>
        int LastErrorCode { get; }

        /// <summary>
        /// 扫描器进度回调函数
        /// </summary>
        event ProgressUpdateCallback ProgressUpdate;

        /// <summary>
        /// 扫描器完成回调函数
        /// </summary>
        event CompletionCallback Completion;

        /// <summary>
        /// 扫描器配置更新回调函数
        /// </summary>
        event ConfigUpdatesCallback ConfigUpdates;
        
        /// <summary>
        /// 初始化扫描器函数 - 获取扫描器的所有可用的显卡 - 初始化成功后会触发IsInitialized变为true
        /// </summary>
        /// <returns>初始化是否成功</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        bool Initialize();
        
        /// <summary>
        /// 显卡开始扫描函数 - 相当于点击扫描按钮 - 使用ProgressUpdateCallback获取扫描进度
        /// </summary>
        /// <param name="gpuIndex">显卡的默认GPU索引</param>
        /// <returns>开始扫描是否成功</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        bool StartScan(uint gpuIndex);
        
        /// <summary>
        /// 中断当前扫描函数
        /// </summary>
        /// <param name="gpuIndex">显卡的默认GPU索引</param>
        /// <returns>停止扫描是否成功</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        bool StopScan(uint gpuIndex);
        
        /// <summary>
        /// 如果扫描完成 - 可调用此函数获取扫描器的扫描结果 - 获取的扫描结果必须是在CompletionCallback之后
        /// </summary>
        /// <param name="gpuIndex">显卡的默认GPU索引</param>
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetLastScanResult(uint gpuIndex);

        /// <summary>
        /// 还原OC的显卡的超频频率
        /// </summary>
        /// <param name="gpuIndex">显卡的默认GPU索引</param>
        /// <returns>还原是否成功</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        bool RevertAllOverClocking(uint gpuIndex);

        /// <summary>
        /// 获取超频配置数据
        /// </summary>
        /// <param name="gpuIndex">显卡的默认GPU索引</param>
        /// <returns>超频配置数据</returns>
        OverClockingConfig GetOverClockingConfig(uint gpuIndex);

        /// <summary>
        /// 获取显卡的曲线数据
        /// </summary>
        /// <param name="gpuIndex">显卡的默认GPU索引</param>
        /// <param name="gpuVFPointData">显卡的GPU曲线数据</param>
        /// <param name="memoryVFPointData">显卡的显存曲线数据</param>
        /// <returns>曲线数据获取是否成功</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetVFPointData(uint gpuIndex, out VFPointData[] gpuVFPointData, out VFPointData[] memoryVFPointData);

        /// <summary>
        /// 释放函数 - 需要调用此函数释放总内存
        /// </summary>
        void Release();
    }
}
