namespace Library.Hardware.RTX30
{
    public enum FanModeFW : byte
    {
        /// <summary>
        /// The order sets the byte values sent to the firmware, so members must keep their
        /// position.
        /// </summary>
        Default, // MCU Controllable Speed Setting by Ambient software
        GpuControl,// Cooler GPU and MCU Linking Control
        RpmSetting,// Internal RPM Speed Setting
        GpuRpmOffset,// Internal RPM Speed Setting with Offset
        McuCurve,//Cooler MCU Curve,
        Mode3,//Modern Cooler Curve
    }
}
