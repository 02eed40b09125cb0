/*
 * Passes settings and suspend or resume calls from one GPU on to each of its fan controllers.
 * Setting FanMode, UpdatePeriod or TemperatureHysteresis stores the value and copies it to every
 * controller that is in FanCtrls at that moment.
 */
using System.Collections.Generic;
using Library.Enumeration;
using Library.Interface;

namespace Library.Model
{
    public class  TotalFanCtrlBase : ITotalFanCtrl
    {
        private readonly uint gpuIndex;
        private FanMode fanMode;
        private uint updatePeriod;
        private int temperatureHysteresis;
        private List<IFanCtrl> fanCtrls;

        public TotalFanCtrlBase(uint gpuIndex)
        {
            this.gpuIndex = gpuIndex;
            this.FanCtrls = new List<IFanCtrl>();
        }

        public FanMode FanMode
        {
            get
            {
                return fanMode;
            }
            // The value is pushed to every controller even when it is unchanged, unlike
            // UpdatePeriod and TemperatureHysteresis.
            set
            {
                fanMode = value;
                foreach (var item in this.FanCtrls)
                {
                    item.FanMode = value;
                }
            }
        }

        public uint UpdatePeriod
        {
            get
            {
                return updatePeriod;
            }
            set
            {
                // Only a changed value is pushed, so a controller added later keeps its own period
                // until the value changes again.
                if (updatePeriod != value)
                {
                    updatePeriod = value;
                    foreach (var item in FanCtrls)
                    {
                        item.UpdatePeriod = value;
                    }
                }

            }
        }
        public int TemperatureHysteresis
        {
            get
            {
                return temperatureHysteresis;
            }
            set
            {
                if (temperatureHysteresis != value)
                {
                    temperatureHysteresis = value;
                    foreach (var item in FanCtrls)
                    {
                        item.TemperatureHysteresis = value;
                    }
                }
            }
        }

        public List<IFanCtrl> FanCtrls 
        {
            get
            {
                return fanCtrls;
            }
            // Stores a copy of the given list, so later changes to the caller's list are not seen.
            // The getter returns the stored list itself, so adding through the getter does take
            // effect. A null value throws from the List constructor.
            set
            {
                fanCtrls = new List<IFanCtrl>(value);
            }
        }

        public bool IsGpuFanLink { get; set; }

        /// <summary>
        /// Returns true without checking the controllers.
        /// </summary>
        public bool Suspend()
        {
            foreach (var item in FanCtrls)
            {
                item.Suspend();
            }
            return true;
        }

        public bool Resume()
        {
            foreach (var item in FanCtrls)
            {
                item.Resume();
            }
            return true;
        }
    }
}
