/*
 * Reads and writes single bytes on an I2C device attached to a GPU through the NvApi wrapper, and
 * retries failed transfers. The write-enable helpers unlock the device by writing two values in
 * turn to the protect register, and lock it again with one value. The two helpers use different
 * sets of values. ApplyToFlash writes one command byte, in a single attempt, to each of two
 * flash-action registers. All instances share one lock, so transfers from any GPU or device never
 * overlap.
 */
using Library.Interface;
using ManagedNvApi;
using System.Threading;

namespace Library.Model
{
    public class I2cGpu : II2cDevice
    {
        /// <summary>
        /// ApplyToFWFlash has the same value as JALNOVEX_EnableWriteStep1; only the register it is
        /// written to tells them apart.
        /// </summary>
        enum Data : byte
        {
            JALNOVEX_EnableWriteStep1   = 0xe5,
            JALNOVEX_EnableWriteStep2   = 0xe9,
            JALNOVEX_DisableWrite       = 0xe0,
            NV_EnableWriteStep1     = 0xf5,
            NV_EnableWriteStep2     = 0xf9,
            NV_DisableWrite         = 0xf0,

            ApplyToFWFlash = 0xe5,
            FWFlashReloadToDefault = 0xe7,

        }
        enum Reg : byte
        {
            ProtectBit = 14,
            FlashAction = 31,
            FlashActionNV = 35,
        }

        private uint              gpuIndex;
        private uint              gpuCount;
        private int               portId;
        private static object     locker = new object();
        /// <summary>
        /// This is the number of attempts per transfer. A read or write that fails every time
        /// pauses 50 ms after each of the five attempts, about 250 ms in all.
        /// </summary>
        private const int         _tryCount = 5;
        private ManagedNvApi.NvApi _nvapi = ManagedNvApi.NvApi.Instance;
        public I2cGpu(uint gpuIndex, byte slaveAddr ,int portId)
        {
            this.gpuIndex = gpuIndex;
            // The GPU count is read once here. NormalRead and NormalWrite refuse an index at or
            // above it without touching the bus.
            this.gpuCount = _nvapi.GpuCount;
            this.SlaveAddr = slaveAddr;
            this.portId = portId;
        }


        public byte SlaveAddr
        {
            get;
            set;
        }
        /// <summary>
        /// On success, data receives the byte that was read. On failure, including an out-of-range
        /// index, data keeps the caller's value.
        /// </summary>
        public bool NormalRead(byte reg, ref byte data)
        {
            bool bRet = false;

            if (gpuIndex >= gpuCount)
            {
                return bRet;
            }

            for (int i = 0; i < _tryCount; i++)
            {
                byte[] arrData = new byte[1];

                lock (locker)
                    bRet = _nvapi.getNormalRead(gpuIndex, this.SlaveAddr, reg, arrData, portId);

                if (bRet == true)
                {
                    data = arrData[0];
                    break;
                }
                Thread.Sleep(50);
            }

            return bRet;
        }

        public bool NormalWrite(byte reg, byte data, bool bRetry = true)
        {
            bool bRet = false;

            if (gpuIndex >= gpuCount)
            {
                return bRet;
            }

            // With bRetry false, only one attempt is made; ApplyToFlash writes this way.
            int count = bRetry ? _tryCount : 1;

            for (int i = 0; i < count; i++)
            {
                byte[] arrData = new byte[] { data };

                lock (locker)
                    bRet = _nvapi.setNormalWrite(gpuIndex, this.SlaveAddr, reg, arrData, portId);
                
                
                if (bRet == true)
                    break;
                Thread.Sleep(50);
            }

            return bRet;
        }
        public bool EnableWrite(bool enable)
        {
            bool bRet = true;
            if (enable == true)
            {
                // The non-short-circuit &= still writes step two when step one fails, and the
                // result is true only if both writes succeed.
                bRet &= NormalWrite((byte)Reg.ProtectBit, (byte)Data.JALNOVEX_EnableWriteStep1);
                bRet &= NormalWrite((byte)Reg.ProtectBit, (byte)Data.JALNOVEX_EnableWriteStep2);
            }
            else
            {
                bRet &= NormalWrite((byte)Reg.ProtectBit, (byte)Data.JALNOVEX_DisableWrite);
            }
            return bRet;
        }
        public bool EnableWriteNV(bool enable)
        {
            bool bRet = true;
            if (enable == true)
            {
                bRet &= NormalWrite((byte)Reg.ProtectBit, (byte)Data.NV_EnableWriteStep1);
                bRet &= NormalWrite((byte)Reg.ProtectBit, (byte)Data.NV_EnableWriteStep2);
            }
            else
            {
                bRet &= NormalWrite((byte)Reg.ProtectBit, (byte)Data.NV_DisableWrite);
            }
            return bRet;
        }

        /// <summary>
        /// True writes the apply command and false writes the reload-to-default command, each to
        /// both flash-action registers.
        /// </summary>
        public bool ApplyToFlash(bool enable)
        {
            bool bRet = true;
            if (enable == true)
            {
                bRet &= NormalWrite((byte)Reg.FlashAction, (byte)Data.ApplyToFWFlash, false);
                bRet &= NormalWrite((byte)Reg.FlashActionNV, (byte)Data.ApplyToFWFlash, false);
            }
            else
            {
                bRet &= NormalWrite((byte)Reg.FlashAction, (byte)Data.FWFlashReloadToDefault, false);
                bRet &= NormalWrite((byte)Reg.FlashActionNV, (byte)Data.FWFlashReloadToDefault, false);
            }
            return bRet;
        }

    }
}
