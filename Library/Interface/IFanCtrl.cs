/*
 * Contract for a single fan. Mode and target speed are settable, while minimum, maximum, status
 * and tachometer are read-only. It also holds a list of points and a step flag, and Suspend and
 * Resume report success as a bool.
 */
using System.Collections.Generic;
using System.Windows;
using Library.Enumeration;


namespace Library.Interface
{
    public interface IFanCtrl
    {
        FanMode FanMode { get; set; }
        uint FanSpeed { get; set; }
        uint FanSpeedMax { get; }
        uint FanSpeedMin { get; }
        uint FanSpeedStatus { get; }
        uint FanTachometer { get; }
        uint UpdatePeriod { get; set; }
        int TemperatureHysteresis { get; set; }
        List<Point> Points { get; set; }
        bool StepMode { get; set; }

        bool Suspend();
        bool Resume();
    }
}
