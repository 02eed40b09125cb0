/*
 * Groups several IFanCtrl fans under one mode, update period and hysteresis, with a GPU-link
 * switch and bool Suspend and Resume.
 */
using System.Collections.Generic;
using Library.Enumeration;


namespace Library.Interface
{
    public interface ITotalFanCtrl
    {
        FanMode FanMode { get; set; }
        uint UpdatePeriod { get; set; }
        int TemperatureHysteresis { get; set; }
        List<IFanCtrl> FanCtrls { get; set; }
        bool IsGpuFanLink { get; set; }

        bool Suspend();
        bool Resume();
    }
}
