/*
 * Holds one GPU tuning profile as public fields: clock offsets, voltage, power and temperature
 * targets, fan settings and scan results.
 */
using ManagedNvApi;
using MyNetLibrary.Extension;
using System;

namespace Library.Model
{
    public class GpuProfile : ICloneable
    {
        public int GpuClockOffset;
        public VfPointsStatus AutoScanResult;
        public String Score;
        public bool IsPass;
        public bool IsFail;


        public int MemoryClockOffset;
        public uint GpuVoltageControlPercent;

        public float PowerTarget;
        public float GpuTempTarget;
        public bool IsPrioritize;

        public bool GpuFan0SpeedAuto;
        public uint GpuFan0Speed;
        public bool GpuFan1SpeedAuto;
        public uint GpuFan1Speed;

        public Object Clone()
        {
            // MemberwiseClone copies every field, then Score gets its own string instance, with
            // null kept as null.
            GpuProfile gpuProfile = (GpuProfile)MemberwiseClone();
            gpuProfile.Score = Score == null ? null : string.Copy(Score);
            return gpuProfile;
        }
    }
}
