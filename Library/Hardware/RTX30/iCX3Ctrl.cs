/*
 * Talks to a controller at an I2C slave address on an NVIDIA GPU through NvApi. Each feature pairs
 * a register number from Command with a packed request class, whose bytes NormalWrite sends or
 * NormalRead fills. Every call is gated on IsInitialized, which the constructor sets only after a
 * PCI subsystem match and a successful ReadInformation; that read also runs Patch, which binds the
 * public delegate fields to plain or checksum-verified readers by product id and firmware version.
 * LED setters write parameters to each selected zone's register and then switch the zone mode,
 * converting 0–100 speeds to device cycle times. Firmware update and external SPI flash writing
 * are multi-step sequences of erase, address, data and checksum or busy checks; all bus traffic
 * shares one static lock and retries with sleeps.
 */
using Library.GeForceRTX30;
using Library.Interface;
using ManagedNvApi;
using Library;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using EDispNetLib.Converters;

namespace Library.Hardware.RTX30
{
    /// <summary>
    /// Implements both I2C device interfaces on top of NvApi's normal read and write calls, so
    /// every register access in the class goes through the four NormalRead/NormalWrite overloads at
    /// the end.
    /// </summary>
    public class iCX3Ctrl : II2cDevice2, II2cDevice
    {
        /// <summary>
        /// Register numbers sent as the I2C register byte. Several act as bases with an index
        /// added: LED effect registers add the zone bit index (StaticOn 0xC1 to 0xC4, Breathing
        /// 0xC5 to 0xC8), FanControl adds the fan index (0x50 to 0x53), and SingleControl adds 0 to
        /// 3 for top, front-side, back and external. That is why effect bases are spaced four apart
        /// and the next value starts after the last indexed one.
        /// </summary>
        private enum Command
        {
            RgbOledMode = 0x31,
            IDMode = 0x32,
            IDValue = 0x33,
            MessageUpdated = 0x34,
            PictureMode = 0x35,
            AnimationMode = 0x36,
            PictureUsed = 0x37,
            AdrSizeAnimation = 0x38,
            AdrSizePicture = 0x39,
            AdrSizeData = 0x3A,
            AnimationUsed = 0x3C,
            AdrSizeMessage = 0x3D,
            DisplayReverse = 0x3E,

            /// <summary>
            /// The ...Checksum registers return the same data with a trailing checksum byte; Patch
            /// decides per product and firmware version which of the pair the delegate fields read.
            /// </summary>
            ReadTemp = 0x61,
            ReadTempChecksum = 0x67,
            ReadVoltages = 0x82,
            ReadVoltagesChecksum = 0x87,
            
            SpiEraseSector = 0x40,
            SpiSetFlashAddressData = 0x41,
            SpiSetFlashAddress = 0x42,
            SpiGetFlashData = 0x43,

            SpiReadStatus = 0x47,

            INA3221_1Step = 0x20,
            INA3221_2Step = 0x21,

            INA3221_1VoltageChecksum = 0x27,
            INA3221_2VoltageChecksum = 0x28,

            INA3221_1WattChecksum = 0x29,
            INA3221_2WattChecksum = 0x2A,

            PowerWattChecksum = 0x2B,

            FanControl = 0x50,
            FanControlChecksumGet = 0x54,


            AllThermistorOffsetTemperature = 0x65,
            AllThermistorOffsetTemperatureChecksum = 0x66,

            Power12VStatus = 0x60,
            TestPower12VAlertLED = 0x68,

            AllMUX4State = 0x86,

            SaveNowProfile = 0x90,
            SaveDefaultProfiletoFlash = 0x91,
            LoadDefaultProfile = 0x93,
            LoadProfileFromFlash = 0x92,
            SaveDefaultLEDProfileToFlash = 0x94,
            SaveDefaultOLEDProfileToFlash = 0x95,

            LoopBack = 0xB0,
            ReadInformation = 0xB1,
            EnableWrite = 0xB2,
            EraseAP = 0xB3,
            EraseSector = 0xB4,
            EraseChecksum = 0xB5,
            FlashAddress = 0xB6,
            FlashData = 0xB7,
            FlashAPComplete = 0xB9,
            ReadConfiguration = 0xBA,
            ResetSystem = 0xBB,
            FirmwareUpdateProgress = 0xBC,

            FlashAPBreak = 0xA9,

            LEDLightEffectMode = 0xC0,
            StaticOn = 0xC1,
            Breathing = 0xC5,
            Rainbow = 0xC9,
            Pulse = 0xCD,
            RainbowWave = 0xD1,
            Wave = 0xD5,
            Star = 0xD9,
            ColorStack = 0xDD,

            ColorStackDirection = 0xEB,

            PulseColorNumber = 0xE5,
            StackColorNumber = 0xE6,
            SingleControl = 0xE7,

            SpiFlashCommand = 0x2E,

            SpiFlashData = 0x2D,
        }

        /// <summary>
        /// Size of the external zone: it sets the GroupColor array length in
        /// SingleControlExternalProtocol and is the length GetLedLength(LedZone) returns for
        /// External.
        /// </summary>
        private const int LIGHTBAR_LED_MAX = 60;

        /// <summary>
        /// Exposes the external zone's LED count so callers can size a colour list for
        /// SetSingleControl on LedZone.External.
        /// </summary>
        public int LightbarLedMax
        {
            get { return LIGHTBAR_LED_MAX; }
        }

        #region Flash Address and Size
        /// <summary>
        /// Number of LED zones; zone i corresponds to bit (1 &lt;&lt; i) of LedZone and to register
        /// offset i from each effect base.
        /// </summary>
        private const int MAX_LED_ZONE = 4;
        private const int MAX_FAN = 4;
        /// <summary>
        /// Array sizes for SetAnimationModes, SetPictureModes and SetDisplayIDs, which pad or trim
        /// caller lists to exactly these counts.
        /// </summary>
        private const int MAX_ANIMATION = 9;
        private const int MAX_PICTURE = 16;
        private const int MAX_DISPLAY_ID = 16;

        /// <summary>
        /// Application flash is handled in 32 KB sectors; UpdateFirmware rounds the file length up
        /// to whole sectors.
        /// </summary>
        private const int SECTOR_SIZE = 0x8000;
        /// <summary>
        /// Bytes sent per SetFlashData call; 1024 blocks of 32 bytes make exactly one 0x8000-byte
        /// sector.
        /// </summary>
        private const int BLOCK_SIZE = 0x20;
        public const int BLOCK_COUNT = 1024;
        /// <summary>
        /// Six sectors of 0x8000 bytes are 196608 bytes, the same as MAX_APCODE_SIZE;
        /// UpdateFirmware rejects files needing more than six sectors.
        /// </summary>
        private const int MAX_SECTOR_COUNT = 6;
        private const int MAX_APCODE_SIZE = 196608;
        /// <summary>
        /// Attempts allowed for EnableWrite and for setting and reading back the flash address
        /// during UpdateFirmware.
        /// </summary>
        private const int RETRY_COUNT = 10;

        /// <summary>
        /// Flash address of the first application sector; sector i starts at AP_BASE + i *
        /// SECTOR_SIZE, so sector 1 begins at 0x10000.
        /// </summary>
        private const uint AP_BASE = 0x8000;
        #endregion

        /// <summary>
        /// Write attempts per NormalWrite (with 50 ms between tries) and per data block in
        /// UpdateFirmware; a write that keeps failing blocks for about 5 s.
        /// </summary>
        private const int _tryCount = 100;
        /// <summary>
        /// Read attempts per NormalRead&lt;T&gt;, 5 ms apart, so a failing structured read gives up
        /// after roughly 25 ms.
        /// </summary>
        private const int _tryCountRead = 5;

        /// <summary>
        /// GPU count captured from NvApi at construction; the PCI check only runs when GpuIndex is
        /// below it.
        /// </summary>
        private uint _gpuCount;
        /// <summary>
        /// Port number passed through to every NvApi read and write.
        /// </summary>
        private int _portId;
        private NvApi _nvapi;

        /// <summary>
        /// Cycle-time bounds per effect, filled in the constructor. getSpeed and getCycleTime map
        /// them to a 0–100 speed with the default at 50, and initialSpeedRange copies them into
        /// _speedRanges for GetSpeedRange.
        /// </summary>
        private int BreathingMin;
        private int BreathingMax;
        private int BreathingDef;
        private int RainbowMin;
        private int RainbowMax;
        private int RainbowDef;
        private int PulseMin;
        private int PulseMax;
        private int PulseDef;
        private int RainbowWaveMin;
        private int RainbowWaveMax;
        private int RainbowWaveDef;
        private int WaveMin;
        private int WaveMax;
        private int WaveDef;
        private int StarMin;
        private int StarMax;
        private int StarDef;
        private int ColorStackMin;
        private int ColorStackMax;
        private int ColorStackDef;

        /// <summary>
        /// Version-dependent entry points. They stay null until ReadInformation succeeds and Patch
        /// assigns them, so callers inside the class invoke them with ?. and treat null as failure.
        /// </summary>
        public GetAllThermistorOffsetTemperatureFunc GetAllThermistorOffsetTemperature;
        public SetStaticOnAreaFunc SetStaticOnArea;
        public GetColorStackDirectionFunc GetColorStackDirection;
        public SetColorStackDirectionFunc SetColorStackDirection;
        public GetFanControlFunc GetFanControl;
        public ReadVoltagesFunc ReadVoltages;
        public ReadOLEDTempFunc ReadOLEDTemp;

        /// <summary>
        /// Last voltage reading and the 100 ms timer that decides whether ReadVoltages returns it
        /// instead of reading the bus again.
        /// </summary>
        private List<ushort> _voltages;
        private System.Timers.Timer _timerReadVoltages;

        /// <summary>
        /// GPU index passed to every NvApi call; fixed at construction.
        /// </summary>
        public uint GpuIndex { get; private set; }

        /// <summary>
        /// Gate for every public operation. It becomes true only when NvApi is initialized, the
        /// index is in range, the subsystem id matches and the first ReadInformation succeeds.
        /// </summary>
        public bool IsInitialized { get; private set; }

        #region Read Protocol and Write Protocol

        #region Command 0x00 - 0x7F

        /// <summary>
        /// Every protocol class follows one pattern: a leading Length byte followed by packed
        /// payload fields, where a sent request sets Length to Marshal.SizeOf minus one and a read
        /// reply is accepted only when the returned Length matches. Here that is 1 + 32 bytes, so
        /// Length is 32.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class LoopBackProtocol
        {
            public byte Length = 0x00;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] Data = null;

            public LoopBackProtocol() { }
            /// <summary>
            /// Copies data into a zeroed 32-byte array; shorter input is padded with zeros and
            /// input longer than 32 bytes is not copied at all, leaving all 32 bytes zero.
            /// </summary>
            public LoopBackProtocol(byte[] data)
            {
                Length = (byte)(Marshal.SizeOf(typeof(LoopBackProtocol)) - 1);
                Data = new byte[Length];
                if (data.Length <= Data.Length)
                {
                    for (int i = 0; i < data.Length; i++) Data[i] = data[i];
                }
            }
        }
        /// <summary>
        /// Reads 32 bytes from the loop-back register. The caller's list is replaced only when the
        /// reply's Length equals 32.
        /// </summary>
        public bool ReadLoopBack(List<byte> buffers)
        {
            bool ret = false;
            var command = Command.LoopBack;
            if (!IsInitialized) return ret;            
            var request = new LoopBackProtocol();
            ret = NormalRead((byte)command, ref request);
            
            if (ret && request.Length == (byte)(Marshal.SizeOf(typeof(LoopBackProtocol))-1))
            {
                buffers.Clear();
                buffers.AddRange(request.Data);
                ret = true;
            }
            return ret;
        }
        /// <summary>
        /// Sends up to 32 bytes to the loop-back register, padded with zeros as LoopBackProtocol
        /// does.
        /// </summary>
        public bool WriteLoopBack(List<byte> buffers)
        {
            bool ret = false;
            var command = Command.LoopBack;
            if (!IsInitialized) return ret;
            var request = new LoopBackProtocol(buffers.ToArray());
            ret = NormalWrite((byte)command, request);
            return ret;
        }
        #endregion

        #region Command 0xB0 - 0xBF

        /// <summary>
        /// One data byte, Length 1; used for firmware progress, OLED mode, display reverse,
        /// external flash version and message-updated flags. The parameterless constructor builds
        /// the read template.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class OneCommandProtocol
        {
            public byte Length = 0x00;
            public byte Data = 0x00;

            public OneCommandProtocol() { }
            public OneCommandProtocol(byte data)
            {
                Length = (byte)(Marshal.SizeOf(typeof(OneCommandProtocol)) - 1);
                Data = data;
            }
        }

        /// <summary>
        /// Fixed three-byte payload (Length 3); GetAnimationUsed sends 0xFF three times and then
        /// reads the three used flags back with it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ThreeCommandProtocol
        {
            public byte Length = 0x00;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public byte[] Data = null;

            public ThreeCommandProtocol() { }
            /// <summary>
            /// Clones the caller's array so later changes to it do not alter the request.
            /// </summary>
            public ThreeCommandProtocol(byte[] data)
            {
                Length = (byte)(Marshal.SizeOf(typeof(ThreeCommandProtocol)) - 1);
                Data = (byte[])data.Clone();
            }
        }

        /// <summary>
        /// Four-byte payload (Length 4) used for flash address, erase and mode-switch commands; the
        /// same object is reused to receive the reply in EraseAP and EraseSector.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class FourCommandProtocol
        {
            public byte Length = 0x00;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] Data = null;

            public FourCommandProtocol() { }
            public FourCommandProtocol(byte[] data)
            {
                Length = (byte)(Marshal.SizeOf(typeof(FourCommandProtocol)) - 1);
                Data = (byte[])data.Clone();
            }
        }

        /// <summary>
        /// Five-byte payload (Length 5): ResetChecksum sends a leading byte plus the four checksum
        /// bytes, and ReadChecksum expects 0xFC followed by the checksum.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class FiveCommandProtocol
        {
            public byte Length = 0x00;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public byte[] Data = null;

            public FiveCommandProtocol() { }
            public FiveCommandProtocol(byte[] data)
            {
                Length = (byte)(Marshal.SizeOf(typeof(FiveCommandProtocol)) - 1);
                Data = (byte[])data.Clone();
            }
        }

        /// <summary>
        /// Eight-byte payload (Length 8) used by GetPictureUsed for its eight flag bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class EightCommandProtocol
        {
            public byte Length = 0x00;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] Data = null;

            public EightCommandProtocol() { }
            public EightCommandProtocol(byte[] data)
            {
                Length = (byte)(Marshal.SizeOf(typeof(EightCommandProtocol)) - 1);
                Data = (byte[])data.Clone();
            }
        }

        /// <summary>
        /// Request for the profile commands 0x90 to 0x95. The command code itself is repeated as
        /// the last data byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ProfileFlashProtocol
        {
            public byte Length = 0x00;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] Data = null;

            public ProfileFlashProtocol() { }
            public ProfileFlashProtocol(byte command)
            {
                // Fixed at 4, the size of the data array.
                Length = 4;
                // Only the six listed profile commands fill Data; any other command value leaves
                // Data null.
                switch ((Command)command)
                {
                    case Command.SaveNowProfile:
                    case Command.LoadProfileFromFlash:
                    case Command.LoadDefaultProfile:
                    case Command.SaveDefaultLEDProfileToFlash:
                    case Command.SaveDefaultOLEDProfileToFlash:
                    case Command.SaveDefaultProfiletoFlash:
                        Data = new byte[] { 0x9E, 0xEB, 0x00, command };
                        break;
                }
            }
        }

        /// <summary>
        /// Carries one of two fixed four-byte sequences, chosen by enable. EnableWrite writes it,
        /// then reads the same register and expects 0xFC (enable) or 0xFE (disable) in the first
        /// byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class EnableWriteProtocol
        {
            public byte Length = 0x00;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] Data = null;

            public EnableWriteProtocol() { }
            public EnableWriteProtocol(bool enable)
            {
                Length = 4;
                if (enable)
                {
                    Data = new byte[] { 0xC6, 0xEB, 0xEA, 0x15 };
                }
                else
                {
                    Data = new byte[] { 0x90, 0xEB, 0xCB, 0x34 };
                }
            }
        }
        #endregion

        #region Command 0xB2 - 0xBF
        /// <summary>
        /// Reply of ReadConfiguration: 1 + 1 + 4 × 2 bytes, so a valid reply has Length 9.
        /// ReadConfiguration accepts it only when Reserved equals 0xBA, the same value as
        /// Command.ReadConfiguration.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ConfigurationProtocol
        {
            public byte Length = 0x00;
            public byte Reserved = 0x00; // 0xBA
            public ushort SizeIAP = 0;
            public ushort SizeAP = 0;
            public ushort SizeSector = 0;
            public ushort SizePage = 0;
        }

        /// <summary>
        /// Reply of ReadInformation. It is accepted only when Reserved is 0xFC; ProductID and the
        /// two version bytes then drive Patch.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class InformationProtocol
        {
            public byte Length = 0x00;
            public byte Reserved = 0x00; // 0xFC
            //Byte 0
            public byte SlaveAddress = 0x00;
            //Byte 1
            public ProductID ProductID;
            //Byte 2
            public byte MajorVersion = 0x00;
            //Byte 3
            public byte MinorVersion = 0x00;
        }
        #endregion

        #region Command 0xB0 - 0xBF
        /// <summary>
        /// Nine 16-bit readings, so a valid reply has Length 18.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class AllThermistorOffsetTemperatureProtocol
        {
            public byte Length = 0x00;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)] public ushort[] Data;
        }

        /// <summary>
        /// Signature shared by the plain and checksum thermistor readers so Patch can swap them.
        /// </summary>
        public delegate bool GetAllThermistorOffsetTemperatureFunc(out float[] temps);

        /// <summary>
        /// Fills a nine-element array even on failure, so callers always get an array. Raw values
        /// are divided by 10, so a raw 253 becomes 25.3.
        /// </summary>
        private bool GetAllThermistorOffsetTemperatureOriginal(out float[] thermistorTemperatures)
        {
            bool ret = false;
            var command = Command.AllThermistorOffsetTemperature;                        
            thermistorTemperatures = new float[9];
            if (!IsInitialized) return ret;
            var request = new AllThermistorOffsetTemperatureProtocol();
            ret = NormalRead((byte)command, ref request);

            // Values are converted only when Length is 18; otherwise the array stays all zeros
            // while the NormalRead result is returned.
            if (ret && request.Length == Marshal.SizeOf(typeof(AllThermistorOffsetTemperatureProtocol)) - 1)
            {
                for (int i = 0; i < thermistorTemperatures.Length; i++) thermistorTemperatures[i] = (float)(request.Data[i] / 10.0);
            }
            return ret;
        }

        /// <summary>
        /// Same nine values plus a checksum byte, so Length is 19.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class AllThermistorOffsetTemperatureChecksumProtocol
        {
            public byte Length = 0x00;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)] public ushort[] Data;
            public Byte Checksum;

            /// <summary>
            /// Adds the high and low byte of every value and the checksum as a byte that wraps. The
            /// reply is valid when the total wraps to zero: data bytes summing to 0x24 need
            /// checksum 0xDC, since 0x24 + 0xDC = 0x100.
            /// </summary>
            public bool IsVerified
            {
                get
                {
                    var bytesum = (byte)0x00;

                    for (int i = 0; i < Data.Length; i++)
                    {
                        bytesum += (byte)(Data[i] / 0x100);
                        bytesum += (byte)(Data[i] % 0x100);
                    }

                    bytesum += Checksum;

                    return bytesum == 0x00;
                }
            }
        }

        /// <summary>
        /// Same conversion as the plain reader. The values are copied only when the length and
        /// checksum checks pass.
        /// </summary>
        private bool GetAllThermistorOffsetTemperatureChecksum(out float[] thermistorTemperatures)
        {
            bool ret = false;
            var command = Command.AllThermistorOffsetTemperatureChecksum;
            thermistorTemperatures = new float[9];
            if (!IsInitialized) return ret;
            var request = new AllThermistorOffsetTemperatureChecksumProtocol();
            ret = NormalRead((byte)command, ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(AllThermistorOffsetTemperatureChecksumProtocol)) - 1 && request.IsVerified)
            {
                for (int i = 0; i < thermistorTemperatures.Length; i++) thermistorTemperatures[i] = (float)(request.Data[i] / 10.0);
            }
            return ret;
        }
        #endregion

        #region Command 0x80 - 0x9F

        /// <summary>
        /// Per-fan request and reply. The constructor hard-codes Length 7, while reads compare
        /// against Marshal.SizeOf minus one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class FanControlProtocol
        {
            public byte Length = 0x00;
            public FanModeFW FanMode;
            public ushort RpmOffset;
            public byte Duty;

            public FanControlProtocol() { }
            public FanControlProtocol(FanModeFW fanMode, ushort rpmOffset, byte duty)
            {
                Length = 7;
                FanMode = fanMode;
                RpmOffset = rpmOffset;
                Duty = duty;
            }

            /// <summary>
            /// Sequential layout follows declaration order, so DutyStatus and RpmStatus come after
            /// Duty on the wire even though they are declared below the constructors; a write sends
            /// them as zero.
            /// </summary>
            public byte DutyStatus;
            public ushort RpmStatus;
        }

        /// <summary>
        /// Same fields as FanControlProtocol plus a trailing checksum; FanMode is added to the sum
        /// as a single byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class FanControlProtocolChecksum
        {
            public byte Length = 0x00;
            public FanModeFW FanMode;
            public ushort RpmOffset;
            public byte Duty;
            public byte DutyStatus;
            public ushort RpmStatus;
            public Byte Checksum;
            /// <summary>
            /// Sums FanMode, both bytes of each ushort, Duty and DutyStatus, plus the checksum, in
            /// a wrapping byte; the reply is accepted only when the sum is zero.
            /// </summary>
            public bool IsVerified
            {
                get
                {
                    byte bytesum = 0x00;
                    bytesum += (byte)FanMode;
                    bytesum += (byte)(RpmOffset / 0x100);
                    bytesum += (byte)(RpmOffset % 0x100);
                    bytesum += Duty;
                    bytesum += DutyStatus;
                    bytesum += (byte)(RpmStatus / 0x100);
                    bytesum += (byte)(RpmStatus % 0x100);                    
                    bytesum += Checksum;
                    return bytesum == 0x00;
                }
            }
        }

        /// <summary>
        /// Shared signature of the plain and checksum fan readers, selected by Patch.
        /// </summary>
        public delegate bool GetFanControlFunc(int fanIndex, out FanModeFW fanMode, out byte dutyStatus, out ushort rpmStatus);

        /// <summary>
        /// Reads register 0x50 plus fanIndex (fan 2 is 0x52). Outputs keep their defaults unless
        /// the reply Length matches, while the bus result is still returned.
        /// </summary>
        private bool GetFanControlOriginal(int fanIndex, out FanModeFW fanMode, out byte dutyStatus, out ushort rpmStatus)
        {
            bool ret = false;
            var command = Command.FanControl;            

            fanMode = FanModeFW.Default;
            dutyStatus = 0x00;
            rpmStatus = 0x00;

            if (!IsInitialized) return ret;
            if (fanIndex >= MAX_FAN) return ret;

            var request = new FanControlProtocol();
            ret = NormalRead((byte)(command + fanIndex), ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(FanControlProtocol)) - 1)
            {
                fanMode = request.FanMode;
                dutyStatus = request.DutyStatus;
                rpmStatus = request.RpmStatus;
            }
            return ret;
        }

        /// <summary>
        /// Reads from register 0x54 plus the index, after mapping index 3 to 2. Fans 2 and 3 both
        /// read 0x56, and index 0 reads 0x54.
        /// </summary>
        private bool GetFanControlChecksum(int fanIndex, out FanModeFW fanMode, out byte dutyStatus, out ushort rpmStatus)
        {
            bool ret = false;
            var command = Command.FanControlChecksumGet;

            fanMode = FanModeFW.Default;
            dutyStatus = 0x00;
            rpmStatus = 0x00;

            if (!IsInitialized) return ret;
            if (fanIndex >= MAX_FAN) return ret;
            // Index 3 is read through the same register as index 2.
            if (fanIndex == 3) fanIndex--;
            var request = new FanControlProtocolChecksum();
            ret = NormalRead((byte)(command + fanIndex), ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(FanControlProtocolChecksum)) - 1 && request.IsVerified)
            {
                fanMode = request.FanMode;
                dutyStatus = request.DutyStatus;
                rpmStatus = request.RpmStatus;
            }
            return ret;
        }

        /// <summary>
        /// Writes the mode, duty and RPM offset to register 0x50 plus fanIndex. Indexes of MAX_FAN
        /// (4) or more are rejected before any write.
        /// </summary>
        public bool SetFanControl(int fanIndex, FanModeFW fanMode, byte duty = 0x00, ushort rpmOffset = 0x00)
        {
            bool ret = false;
            var command = Command.FanControl;

            if (!IsInitialized) return ret;
            if (fanIndex >= MAX_FAN) return ret;

            var request = new FanControlProtocol(fanMode, rpmOffset, duty);
            ret = NormalWrite((byte)(command + fanIndex), request);
            return ret;
        }

        #endregion

        #region Command 0xC0 - 0xCF
        /// <summary>
        /// One mode and one length per zone plus a sync flag. The private Sync field is still
        /// marshalled, since sequential layout includes every instance field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class LedLightEffectModeProtocol
        {
            public byte Length = 0x00;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public LEDLightEffectMode[] Modes;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] ModeLengths;
            byte Sync;

            public LedLightEffectModeProtocol() { }
            public LedLightEffectModeProtocol(LEDLightEffectMode[] modes, byte[] modeLengths, bool sync = false)
            {
                // Length covers both four-entry arrays and the sync byte.
                Length = (byte)(Marshal.SizeOf(typeof(LedLightEffectModeProtocol)) - 1);
                Modes = (LEDLightEffectMode[])modes.Clone();
                ModeLengths = (byte[])modeLengths.Clone();
                Sync = (byte)(sync ? 0x01 : 0x00);
            }
        }

        /// <summary>
        /// Per-zone static colour; the colour's alpha is sent in the slot GetStaticOn reads back as
        /// Brightness.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class StaticOnProtocol
        {
            public byte Length = 0x00;
            public ARGB Color;

            public StaticOnProtocol() { }
            public StaticOnProtocol(Color color)
            {
                // Fixed at 4; GetStaticOn accepts a reply only with this Length.
                Length = 4;
                Color = new ARGB(color.A, color.R, color.G, color.B);
            }
        }

        /// <summary>
        /// Brightness, two colours and a signed cycle time. GetBreathing accepts replies only with
        /// Length 9.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class BreathingProtocol
        {
            public byte Length = 0x00;
            public byte Brightness;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public RGB[] GroupColor;
            public short CycleTime;

            public BreathingProtocol() { }
            public BreathingProtocol(byte brightness, Color[] groupColor, short cycleTime)
            {
                Length = 9;
                Brightness = brightness;
                GroupColor = new RGB[2];
                // Colours are copied only when exactly two are given; otherwise both entries keep
                // their default values.
                if (GroupColor.Length == groupColor.Length)
                {
                    for (int i = 0; i < GroupColor.Length; i++)
                    {
                        GroupColor[i].Red = groupColor[i].R;
                        GroupColor[i].Green = groupColor[i].G;
                        GroupColor[i].Blue = groupColor[i].B;
                    }
                }
                CycleTime = cycleTime;
            }
        }

        /// <summary>
        /// Brightness plus cycle time, Length 3. The same layout is reused for RainbowWave and
        /// Star.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class RainbowProtocol
        {
            public byte Length = 0x00;
            public byte Brightness;
            public Int16 CycleTime;

            public RainbowProtocol() { }
            public RainbowProtocol(byte brightness, Int16 cycleTime)
            {
                Length = 3;
                Brightness = brightness;
                CycleTime = cycleTime;
            }
        }

        /// <summary>
        /// Pulse and ColorStack carry exactly seven colours.
        /// </summary>
        private const int PulseColorMax = 7;
        /// <summary>
        /// Seven brightness-and-colour entries plus a cycle time, Length 30; also reused for
        /// ColorStack.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class PulseProtocol
        {
            public byte Length = 0x00;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
            public ARGB[] GroupColor;
            public short CycleTime;

            public PulseProtocol() { }
            public PulseProtocol(byte brightness, Color[] groupColor, short cycleTime)
            {
                Length = 30;
                GroupColor = new ARGB[PulseColorMax];
                // Only an array of exactly seven colours is copied, and every entry gets the same
                // brightness. GetPulse and GetColorStack later report the first entry's
                // brightness.
                if (GroupColor.Length == groupColor.Length)
                {
                    for (int i = 0; i < GroupColor.Length; i++)
                    {
                        GroupColor[i].Brightness = brightness;
                        GroupColor[i].Red = groupColor[i].R;
                        GroupColor[i].Green = groupColor[i].G;
                        GroupColor[i].Blue = groupColor[i].B;
                    }
                }
                CycleTime = cycleTime;
            }
        }

        /// <summary>
        /// One colour with brightness plus a cycle time, Length 6. SetWave puts the brightness into
        /// the colour's alpha before building it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class WaveProtocol
        {
            public byte Length = 0x00;
            public ARGB Color;
            public short CycleTime;

            public WaveProtocol() { }
            public WaveProtocol(Color color, short cycleTime)
            {
                Length = 6;
                Color = new ARGB(color.A, color.R, color.G, color.B);
                CycleTime = cycleTime;
            }
        }

        /// <summary>
        /// One colour count per zone, Length 4; SetColorNumber sends 255 for zones it is not
        /// changing.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ColorsLengthProtocol
        {
            public byte Length = 0x00;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] ColorsLength;


            public ColorsLengthProtocol() { }
            public ColorsLengthProtocol(byte[] colorsLength)
            {
                Length = (byte)(Marshal.SizeOf(typeof(ColorsLengthProtocol)) - 1);
                ColorsLength = (byte[])colorsLength.Clone();
            }
        }

        /// <summary>
        /// SetColorStack refuses fewer than seven colours.
        /// </summary>
        private const int ColorStackColorMax = 7;

        /// <summary>
        /// LED count of the top zone; sets the array size in SingleControlTopProtocol and the
        /// expansion length in SetStaticOnAreaSupport.
        /// </summary>
        private const int TOP_LED_MAX = 28;
        /// <summary>
        /// Per-LED colours for the top zone. ColorLength gives how many entries are used, and
        /// Checksum makes the byte sum of ColorLength, Brightness and every used colour's
        /// CheckSum() value wrap to zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SingleControlTopProtocol
        {
            public byte Length = 0x00;
            public byte ColorLength = 0x00;
            public byte Checksum = 0x00;
            public byte Brightness = 0x00;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = TOP_LED_MAX)]
            public RGB[] GroupColor;

            public SingleControlTopProtocol() { }
            public SingleControlTopProtocol(byte brightness, Color[] groupColor) 
            {
                // More than 28 colours returns early, leaving Length 0 and GroupColor null;
                // SetSingleControl checks the count first, so it never sends such an object.
                if (groupColor.Length > TOP_LED_MAX) return;

                Length = (byte)(Marshal.SizeOf(typeof(SingleControlTopProtocol)) - 1);
                ColorLength = (byte)groupColor.Length;
                Brightness = brightness;

                GroupColor = new RGB[TOP_LED_MAX];
                byte checksum = ColorLength;
                checksum += Brightness;
                for (int i = 0; i < groupColor.Length; i++)
                {
                    GroupColor[i].Red = groupColor[i].R;
                    GroupColor[i].Green = groupColor[i].G;
                    GroupColor[i].Blue = groupColor[i].B;
                    checksum += GroupColor[i].CheckSum();
                }
                // Negating the running byte sum makes the sum and Checksum add to zero: a sum of
                // 0x30 gives 0xD0.
                Checksum = (byte)(-checksum);
            }
        }

        /// <summary>
        /// Front-side zone LED count, used like TOP_LED_MAX.
        /// </summary>
        private const int FRONTSIDE_LED_MAX = 19;
        /// <summary>
        /// Same layout and checksum rule as the top-zone request, sized for 19 LEDs;
        /// SetSingleControl sends it to SingleControl + 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SingleControlFrontSideProtocol
        {
            public byte Length = 0x00;
            public byte ColorLength = 0x00;
            public byte Checksum = 0x00;
            public byte Brightness = 0x00;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = FRONTSIDE_LED_MAX)]
            public RGB[] GroupColor;

            public SingleControlFrontSideProtocol() { }
            public SingleControlFrontSideProtocol(byte brightness, Color[] groupColor) 
            {
                if (groupColor.Length > FRONTSIDE_LED_MAX) return;

                Length = (byte)(Marshal.SizeOf(typeof(SingleControlFrontSideProtocol)) - 1);
                ColorLength = (byte)groupColor.Length;
                Brightness = brightness;

                GroupColor = new RGB[FRONTSIDE_LED_MAX];
                byte checksum = ColorLength;
                checksum += Brightness;
                for (int i = 0; i < groupColor.Length; i++)
                {
                    GroupColor[i].Red = groupColor[i].R;
                    GroupColor[i].Green = groupColor[i].G;
                    GroupColor[i].Blue = groupColor[i].B;
                    checksum += GroupColor[i].CheckSum();
                }
                Checksum = (byte)(-checksum);
            }
        }

        /// <summary>
        /// Back zone LED count. At 5 it is below 10, so ExpandColors always fills it with the first
        /// colour.
        /// </summary>
        private const int BACK_LED_MAX = 5;
        /// <summary>
        /// Same layout and checksum rule, sized for five LEDs and sent to SingleControl + 2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SingleControlBackProtocol
        {
            public byte Length = 0x00;
            public byte ColorLength = 0x00;
            public byte Checksum = 0x00;
            public byte Brightness = 0x00;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = BACK_LED_MAX)]
            public RGB[] GroupColor;

            public SingleControlBackProtocol() { }
            public SingleControlBackProtocol(byte brightness, Color[] groupColor) 
            {
                if (groupColor.Length > BACK_LED_MAX) return;

                Length = (byte)(Marshal.SizeOf(typeof(SingleControlBackProtocol)) - 1);
                ColorLength = (byte)groupColor.Length;
                Brightness = brightness;

                GroupColor = new RGB[BACK_LED_MAX];
                byte checksum = ColorLength;
                checksum += Brightness;
                for (int i = 0; i < groupColor.Length; i++)
                {
                    GroupColor[i].Red = groupColor[i].R;
                    GroupColor[i].Green = groupColor[i].G;
                    GroupColor[i].Blue = groupColor[i].B;
                    checksum += GroupColor[i].CheckSum();
                }
                Checksum = (byte)(-checksum);
            }
        }

        /// <summary>
        /// Same layout and checksum rule, sized for the 60-LED external zone and sent to
        /// SingleControl + 3.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SingleControlExternalProtocol
        {
            public byte Length = 0x00;
            public byte ColorLength = 0x00;
            public byte Checksum = 0x00;
            public byte Brightness = 0x00;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = LIGHTBAR_LED_MAX)]
            public RGB[] GroupColor;

            public SingleControlExternalProtocol() { }
            public SingleControlExternalProtocol(byte brightness, Color[] groupColor) 
            {
                if (groupColor.Length > LIGHTBAR_LED_MAX) return;

                Length = (byte)(Marshal.SizeOf(typeof(SingleControlExternalProtocol)) - 1);
                ColorLength = (byte)groupColor.Length;
                Brightness = brightness;

                GroupColor = new RGB[LIGHTBAR_LED_MAX];
                byte checksum = ColorLength;
                checksum += Brightness;
                for (int i = 0; i < groupColor.Length; i++)
                {
                    GroupColor[i].Red = groupColor[i].R;
                    GroupColor[i].Green = groupColor[i].G;
                    GroupColor[i].Blue = groupColor[i].B;
                    checksum += GroupColor[i].CheckSum();
                }
                Checksum = (byte)(-checksum);
            }
        }

        /// <summary>
        /// One direction per zone, Length 4; SetColorStackDirectionSupport sends NOP for zones it
        /// does not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ColorStackDirectionProtocol
        {
            public byte Length = 0x00;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public Direction[] Directions;

            public ColorStackDirectionProtocol() { }
            public ColorStackDirectionProtocol(Direction[] directions)
            {
                Length = (byte)(Marshal.SizeOf(typeof(ColorStackDirectionProtocol)) - 1);
                Directions = (Direction[])directions.Clone();
            }
        }

        #endregion

        #region Command 0xE0 - 0xEF

        /// <summary>
        /// Size code, 32-bit address and a checksum that makes the size byte plus the four address
        /// bytes (host byte order from BitConverter) sum to zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SpiEraseSectorProtocol
        {
            public byte Length = 0x00;
            public SpiSize SpiSize;
            public uint Address;
            public byte Checksum;

            public SpiEraseSectorProtocol() { }
            public SpiEraseSectorProtocol(SpiSize spiSize, uint address)
            {
                Length = (byte)(Marshal.SizeOf(typeof(SpiEraseSectorProtocol)) - 1);
                SpiSize = spiSize;
                Address = address;
                byte tempbyte = (byte)SpiSize;
                // The address is split into its four bytes. For 0x00001000 they are 00 10 00 00,
                // which add 0x10 to the size byte.
                byte[] tempArray = BitConverter.GetBytes(address);
                for (int i = 0; i < tempArray.Length; i++)
                {
                    tempbyte += tempArray[i];
                }
                Checksum = (byte)(-tempbyte);
            }
        }

        /// <summary>
        /// One SPI page: SpiSetFlashAddressData and SpiGetFlashData move exactly 256 bytes, and
        /// addresses must be multiples of it.
        /// </summary>
        public const int WriteDataSize = 0x100;

        /// <summary>
        /// Address plus 256 data bytes. Two checksums are used: AddressChecksum is the negated byte
        /// sum of the address, while Checksum is the plain, non-negated byte sum of the data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SpiSetFlashAddressDataProtocol
        {
            public byte Length = 0x00;
            public byte AddressChecksum;
            public uint Address;            
            public byte Checksum;            
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = WriteDataSize)]
            public byte[] Data;

            public SpiSetFlashAddressDataProtocol() { }
            public SpiSetFlashAddressDataProtocol(uint address, byte[] data)
            {
                // The payload is larger than one byte can count, so Length is fixed at 0xFF.
                Length = 0xFF;
                Address = address;
                Data = new byte[WriteDataSize];
                Checksum = 0x00;
                // Input longer than 256 bytes would index past Data; SpiSetFlashAddressData only
                // passes lists of exactly 256.
                for (int i = 0; i < data.Length; i++)
                {
                    Data[i] = data[i];
                    Checksum += data[i];
                }
                byte tempbyte = 0x00;
                byte[] tempArray = BitConverter.GetBytes(address);
                for (int i = 0; i < tempArray.Length; i++)
                {
                    tempbyte += tempArray[i];
                }
                // For address 0x00000100 the address bytes sum to 1, giving AddressChecksum 0xFF.
                AddressChecksum = (byte)(-tempbyte);
            }
        }

        /// <summary>
        /// Sets the SPI read address for a following SpiGetFlashData; 1 + 1 + 4 bytes, so Length 5.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SpiSetFlashAddressProtocol
        {
            public byte Length = 0x00;
            public byte Reserved = 0x00;
            public uint Address;

            public SpiSetFlashAddressProtocol() { }
            public SpiSetFlashAddressProtocol(uint address)
            {
                Length = (byte)(Marshal.SizeOf(typeof(SpiSetFlashAddressProtocol)) - 1);
                Address = address;
            }
        }

        /// <summary>
        /// Reply of SpiGetFlashData: checksum byte and 256 data bytes; the checksum is compared
        /// with the plain byte sum of the data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SpiGetFlashDataProtocol
        {
            public byte Length = 0x00;
            public byte Checksum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = WriteDataSize)]
            public byte[] Data;
        }

        /// <summary>
        /// One status value that waitBusy polls until it reports success or failure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SpiReadStatusProtocol
        {
            public byte Length = 0x00;
            public SpiStatus SpiStatus;
        }

        #endregion

        #region Command 0x30 - 0x3F

        /// <summary>
        /// Nine animation slots and a restart flag. The caller's array is stored without copying.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class AnimationModeProtocol
        {
            public byte Length = 0x00;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)] public AnimationMode[] Modes;
            public byte Restart;

            public AnimationModeProtocol() { }
            public AnimationModeProtocol(AnimationMode[] modes, byte restart)
            {
                Length = (byte)(Marshal.SizeOf(typeof(AnimationModeProtocol)) - 1);
                Modes = modes;
                Restart = restart;
            }
        }

        /// <summary>
        /// Sixteen picture slots and a restart flag, stored without copying.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class PictureModeProtocol
        {
            public byte Length = 0x00;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public PictureMode[] Modes;
            public byte Restart;

            public PictureModeProtocol() { }
            public PictureModeProtocol(PictureMode[] modes, byte restart)
            {
                Length = (byte)(Marshal.SizeOf(typeof(PictureModeProtocol)) - 1);
                Modes = modes;
                Restart = restart;
            }
        }

        /// <summary>
        /// Sixteen display ids and a restart flag: 1 + 16 + 1 bytes, so Length 17. SetDisplayIDs
        /// pads unused ids with 0xFF.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class DisplayIDsProtocol
        {
            public byte Length = 0x00;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] IDs;
            public byte Restart;

            public DisplayIDsProtocol() { }
            public DisplayIDsProtocol(byte[] ids, byte restart)
            {
                Length = (byte)(Marshal.SizeOf(typeof(DisplayIDsProtocol)) - 1);
                IDs = ids;
                Restart = restart;
            }
        }

        /// <summary>
        /// One id and a 16-bit value, Length 3.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SetIDValueProtocol
        {
            public byte Length = 0x00;
            public byte ID = 0x00;
            public ushort Value = 0x0000;

            public SetIDValueProtocol() { }
            public SetIDValueProtocol(byte id, ushort value)
            {
                Length = (byte)(Marshal.SizeOf(typeof(SetIDValueProtocol)) - 1);
                ID = id;
                Value = value;
            }
        }

        #endregion

        #region Command 0x60 - 0x6F

        /// <summary>
        /// One status byte per 12 V input. GetPowerStatus turns each into true when it is not 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class Power12VStatus
        {
            public byte Length = 0x00;
            public byte PCIE12V = 0x00;
            public byte PIN6_12V = 0x00;
            public byte PIN81_12V = 0x00;
            public byte PIN82_12V = 0x00;
        }

        /// <summary>
        /// Test-mode flag plus one LED state per 12 V input; Length 5 matches the five payload
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class Test12vAlertLed
        {
            public byte Length = 0x00;
            public byte TestModeFlag;
            public byte PCIE12V;
            public byte PIN6_12V;
            public byte PIN81_12V;
            public byte PIN82_12V;

            public Test12vAlertLed() { }
            public Test12vAlertLed(byte testMode, byte pcie12V, byte pin6_12V, byte pin81_12V, byte pin82_12V)
            {
                Length = 5;
                TestModeFlag = testMode;
                PCIE12V = pcie12V;
                PIN6_12V = pin6_12V;
                PIN81_12V = pin81_12V;
                PIN82_12V = pin82_12V;
            }
        }

        /// <summary>
        /// Byte values for the 12 V test register. Several names share 0 or 1, so the names only
        /// select the value written or compared.
        /// </summary>
        private enum Test12Led : byte
        {
            LeaveTestMode = 0,
            EnterTestMode = 1,
            LEDON = 1,
            LEDOFF = 0,

            Get12VStatusGood = 1,
            Get12VStatusFail = 0,
        }

        #endregion

        #region Command 0x80 - 0x8F

        /// <summary>
        /// Eleven 16-bit voltages, so a valid reply has Length 22.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ReadVoltagesProtocol
        {
            public byte Length = 0x00;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
            public ushort[] Voltages;
        }

        /// <summary>
        /// Eleven voltages plus checksum, Length 23; verified like the thermistor reply.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ReadVoltagesChecksumProtocol
        {
            public byte Length = 0x00;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
            public ushort[] Voltages;
            public Byte Checksum;

            /// <summary>
            /// Adds high and low bytes of all eleven voltages and the checksum in a wrapping byte;
            /// zero means the reply is accepted.
            /// </summary>
            public bool IsVerified
            {
                get
                {
                    var bytesum = (byte)0x00;

                    for (int i = 0; i < Voltages.Length; i++)
                    {
                        bytesum += (byte)(Voltages[i] / 0x100);
                        bytesum += (byte)(Voltages[i] % 0x100);
                    }

                    bytesum += Checksum;

                    return bytesum == 0x00;
                }
            }
        }

        /// <summary>
        /// One 16-bit temperature, Length 2; ReadOLEDTempOriginal returns it unscaled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ReadTempProtocol
        {
            public byte Length = 0x00;
            public UInt16 Temp;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ReadTempChecksumProtocol
        {
            public byte Length = 0x00;
            public ushort Temp;
            public Byte Checksum;

            /// <summary>
            /// Temp 0x0123 contributes 0x01 + 0x23 = 0x24, so a valid checksum is 0xDC.
            /// </summary>
            public bool IsVerified
            {
                get
                {
                    var bytesum = (byte)0x00;

                    bytesum += (byte)(Temp / 0x100);
                    bytesum += (byte)(Temp % 0x100);

                    bytesum += Checksum;

                    return bytesum == 0x00;
                }
            }
        }

        #endregion

        #region Command 0x20 - 0x2F

        /// <summary>
        /// Start address, size of one item and total size, Length 12. The same layout serves
        /// animations, pictures and the message area; each caller uses only the fields it needs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class PictureAdrSizeProtocol
        {
            public byte Length = 0x00;
            public UInt32 StartAddress;
            public UInt32 OneSize;
            public UInt32 TotalSize;
        }

        /// <summary>
        /// Start address and total size, Length 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class DataAdrSizeProtocol
        {
            public byte Length = 0x00;
            public UInt32 StartAddress;
            public UInt32 TotalSize;
        }

        /// <summary>
        /// Three shunt and three bus readings; GetReadAN3221Step accepts any reply without checking
        /// Length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ReadINA3221Step
        {
            public byte Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public ushort[] ChannelShunt;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public ushort[] ChannelBus;
        }

        /// <summary>
        /// Same six readings plus a checksum over their high and low bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ReadINA3221Voltage
        {
            public byte Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public ushort[] ChannelShuntVoltage;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public ushort[] ChannelBusVoltage;

            public byte Checksum;

            public bool IsVerified
            {
                get
                {
                    var bytesum = (byte)0x00;
                    for (int i = 0; i < ChannelShuntVoltage.Length; i++)
                    {
                        bytesum += (byte)(ChannelShuntVoltage[i] / 0x100);
                        bytesum += (byte)(ChannelShuntVoltage[i] % 0x100);
                    }
                    for (int i = 0; i < ChannelBusVoltage.Length; i++)
                    {
                        bytesum += (byte)(ChannelBusVoltage[i] / 0x100);
                        bytesum += (byte)(ChannelBusVoltage[i] % 0x100);
                    }
                    bytesum += Checksum;

                    return bytesum == 0x00;
                }
            }
        }

        /// <summary>
        /// Three channel power values plus checksum; GetReadAN3221Watt divides each by 10.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ReadINA3221Watt
        {
            public byte Length;
            public ushort ch1Watt;
            public ushort ch2Watt;
            public ushort ch3Watt;

            public byte Checksum;

            public bool IsVerified
            {
                get
                {
                    var bytesum = (byte)0x00;

                    bytesum += (byte)(ch1Watt / 0x100);
                    bytesum += (byte)(ch1Watt % 0x100);

                    bytesum += (byte)(ch2Watt / 0x100);
                    bytesum += (byte)(ch2Watt % 0x100);

                    bytesum += (byte)(ch3Watt / 0x100);
                    bytesum += (byte)(ch3Watt % 0x100);

                    bytesum += Checksum;

                    return bytesum == 0x00;
                }
            }
        }

        /// <summary>
        /// Five power values plus checksum; the order of the fields is the order on the wire, and
        /// each is divided by 10 when read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ReadPowerWatt
        {
            public byte Length;
            public ushort EXT8pin_1Watt;
            public ushort EXT8pin_2Watt;
            public ushort F12V_FWatt;
            public ushort EXT8pin_3Watt;
            public ushort TotalWatt;

            public byte Checksum;

            public bool IsVerified
            {
                get
                {
                    var bytesum = (byte)0x00;

                    bytesum += (byte)(EXT8pin_1Watt / 0x100);
                    bytesum += (byte)(EXT8pin_1Watt % 0x100);

                    bytesum += (byte)(EXT8pin_2Watt / 0x100);
                    bytesum += (byte)(EXT8pin_2Watt % 0x100);

                    bytesum += (byte)(F12V_FWatt / 0x100);
                    bytesum += (byte)(F12V_FWatt % 0x100);

                    bytesum += (byte)(EXT8pin_3Watt / 0x100);
                    bytesum += (byte)(EXT8pin_3Watt % 0x100);

                    bytesum += (byte)(TotalWatt / 0x100);
                    bytesum += (byte)(TotalWatt % 0x100);

                    bytesum += Checksum;

                    return bytesum == 0x00;
                }
            }
        }

        /// <summary>
        /// Eight state bytes copied out field by field by ReadAll4MUXState.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class All4MUXState
        {
            public byte Length = 0x00;
            public byte OV_NV1;
            public byte OV_NV2;
            public byte OV_MS1;
            public byte OV_MS2;
            public byte OV_FB1;
            public byte OV_FB2;
            public byte LL_NV;
            public byte LL_MS;
        }
        #endregion
        #endregion

        /// <summary>
        /// Sets defaults and then runs four gates in order: NvApi ready and index in range,
        /// subsystem id, ReadInformation, then the speed table. If any gate fails, IsInitialized
        /// stays false, every public operation returns false, and the delegate fields stay null.
        /// </summary>
        public iCX3Ctrl(uint gpuIndex, byte slaveAddr = 0x5A, Int32 portId = 1)
        {
            _nvapi = NvApi.Instance;

            // Cycle-time bounds per effect as min, max and default; getSpeed maps the default to
            // speed 50.
            BreathingMin = 1000; BreathingMax = 20000; BreathingDef = 5000;
            RainbowMin = 1000; RainbowMax = 20000; RainbowDef = 5000;
            PulseMin = 1000; PulseMax = 20000; PulseDef = 5000;
            RainbowWaveMin = 504; RainbowWaveMax = 10000; RainbowWaveDef = 3000;
            WaveMin = 10; WaveMax = 500; WaveDef = 40;
            StarMin = 500; StarMax = 10000; StarDef = 2000;
            ColorStackMin = 10; ColorStackMax = 500; ColorStackDef = 40;

            _gpuCount = _nvapi.GpuCount;
            _portId = portId;

            GpuIndex = gpuIndex;

            // Only this branch can set IsInitialized; it requires NvApi to be initialized and
            // gpuIndex below the GPU count.
            if (_nvapi.IsInitialized && (gpuIndex < _gpuCount))
            {
                var pciDeviceId = 0U;
                var pciSubSystemId = 0U;
                var revisionId = 0U;
                var extDeviceId = 0U;
                _nvapi.getPCIIdentifiers(gpuIndex, ref pciDeviceId, ref pciSubSystemId, ref revisionId, ref extDeviceId);
                // Only the low 16 bits of the subsystem id are compared with 0x3842.
                IsInitialized = ((pciSubSystemId & 0xFFFF) == 0x3842);
            }

            // SlaveAddr has to be set before the first bus access, because NormalRead uses it.
            SlaveAddr = slaveAddr;
            if (IsInitialized)
            {
                // The PCI check set IsInitialized to true so this read can pass its own guard. The
                // read both confirms that the controller answers and runs Patch to bind the
                // delegate fields.
                IsInitialized = ReadInformation(out _, out _, out _, out _);

                if (IsInitialized) 
                {
                    // The result of EnableWrite is ignored; initialization depends only on
                    // ReadInformation.
                    EnableWrite();
                }
            }
            if (IsInitialized)
            {
                // Builds the speed table only for an initialized device, so GetSpeedRange returns
                // false otherwise.
                initialSpeedRange();
            }
        }

        /// <summary>
        /// Reads the EnableWrite register without writing first and reports true when the first
        /// data byte is 0xFC.
        /// </summary>
        public bool IsWriteEnabled
        {
            get
            {
                var ret = false;
                var command = Command.EnableWrite;

                if (!IsInitialized) return ret;

                var request = new EnableWriteProtocol();
                ret = NormalRead((byte)command, ref request);

                if (ret && request.Length == 4)
                {
                    ret = request.Data[0] == 0xFC;
                }
                return ret;
            }
        }

        /// <summary>
        /// Writes a fixed key to EraseAP, waits 120 ms, then reads the register back into the same
        /// object and succeeds only if the first reply byte is 0xFC.
        /// </summary>
        public bool EraseAP()
        {
            bool ret = false;
            var command = Command.EraseAP;
            if (!IsInitialized)
                return ret;
            FourCommandProtocol request = new FourCommandProtocol(new byte[] { 0x35, 0xEB, 0xEB, 0x55 });
            ret = NormalWrite((byte)command, request);
            if (ret)
            {

                Thread.Sleep(120);

                ret = NormalRead((byte)command, ref request);
                if (ret && request.Length == Marshal.SizeOf(typeof(FourCommandProtocol)) - 1)
                {
                    ret = request.Data[0] == 0xFC;
                }
            }
            return ret;
        }

        /// <summary>
        /// Erases one application sector numbered 1 to 6. Other numbers return false without bus
        /// traffic.
        /// </summary>
        public bool EraseSector(int index)
        {
            bool ret = false;
            var command = Command.EraseSector;
            if (!IsInitialized || index < 1 || index > 6)
                return ret;

            // The sector number travels as the second byte, and the reply must echo it after 0xFC.
            FourCommandProtocol request = new FourCommandProtocol(new byte[] { 0xBA, (byte)index, 0xEB, 0x55 }); // Sector 1-6
            ret = NormalWrite((byte)command, request);
            if (ret)
            {

                // Gives the erase 200 ms before the read-back.
                Thread.Sleep(200);

                ret = NormalRead((byte)command, ref request);
                if (ret && request.Length == (Marshal.SizeOf(typeof(FourCommandProtocol)) - 1))
                {
                    ret = request.Data[0] == 0xFC && request.Data[1] == index;
                }
            }

            return ret;
        }

        /// <summary>
        /// Reads the controller's running data checksum; UpdateFirmware compares it with its own
        /// sum after each block.
        /// </summary>
        public bool ReadChecksum(out uint checksum)
        {
            bool ret = false;
            var command = Command.EraseChecksum;

            checksum = 0;

            if (!IsInitialized)
                return ret;

            var request = new FiveCommandProtocol();

            ret = NormalRead((byte)command, ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(FiveCommandProtocol)) - 1 && request.Data[0] == 0xFC)
            {
                // Bytes 1 to 4 after the 0xFC status byte form the checksum, in BitConverter's
                // host byte order.
                checksum = BitConverter.ToUInt32(request.Data, 1);
            }
            else
            {
                // A wrong Length or status byte turns a successful bus read into failure, leaving
                // checksum at 0.
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Sets the controller's running checksum. UpdateFirmware passes 0 before each sector so
        /// the remote sum matches its locally reset one.
        /// </summary>
        public bool ResetChecksum(uint checksum)
        {
            bool ret = false;
            var command = Command.EraseChecksum;
            if (!IsInitialized)
                return ret;

            var buffer = BitConverter.GetBytes(checksum);
            if (buffer.Length != 4)
                return ret;

            var request = new FiveCommandProtocol(new byte[] { 0xBA, buffer[0], buffer[1], buffer[2], buffer[3] });
            ret = NormalWrite((byte)command, request);
            return ret;
        }

        /// <summary>
        /// Reads back the current flash address. UpdateFirmware compares it with the value it just
        /// set to confirm the write.
        /// </summary>
        public bool GetFlashAddress(out uint address)
        {
            bool ret = false;
            var command = Command.FlashAddress;

            address = 0;

            if (!IsInitialized)
                return ret;

            var request = new FourCommandProtocol();

            ret = NormalRead((byte)command, ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(FourCommandProtocol)) - 1)
            {
                address = BitConverter.ToUInt32(request.Data, 0);
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Sends the address as four bytes in BitConverter's host order.
        /// </summary>
        public bool SetFlashAddress(uint address)
        {
            bool ret = false;
            var command = Command.FlashAddress;

            if (!IsInitialized)
                return ret;

            var buffer = BitConverter.GetBytes(address);

            if (buffer.Length == 4)
            {
                var request = new FourCommandProtocol(buffer);
                ret = NormalWrite((byte)command, request);
            }
            return ret;
        }

        /// <summary>
        /// Reads one 32-byte data block. Unlike ReadLoopBack, Length is not checked.
        /// </summary>
        public bool GetFlashData(List<byte> buffers)
        {
            bool ret = false;
            var command = Command.FlashData;
            if (!IsInitialized)
                return ret;

            var request = new LoopBackProtocol();

            ret = NormalRead((byte)command, ref request);

            if (ret)
            {
                buffers.Clear();
                buffers.AddRange(request.Data);
            }
            return ret;
        }

        /// <summary>
        /// Sends one block of up to 32 bytes, zero-padded by LoopBackProtocol. Padding adds nothing
        /// to a byte sum, so a short final block still matches the local checksum. Each successful
        /// write is followed by 5 ms.
        /// </summary>
        public bool SetFlashData(List<byte> buffers)
        {
            bool ret = false;
            var command = Command.FlashData;
            if (!IsInitialized)
                return ret;


            var request = new LoopBackProtocol(buffers.ToArray());
            ret = NormalWrite((byte)command, request);

            if (ret)
            {
                Thread.Sleep(5);
            }
            return ret;
        }

        /// <summary>
        /// Writes a fixed key to FlashAPComplete and waits 500 ms. UpdateFirmware calls it last to
        /// leave the IAP product id after all sectors are written.
        /// </summary>
        public bool EnterAPMode()
        {
            bool ret = false;
            var command = Command.FlashAPComplete;

            if (!IsInitialized)
                return ret;

            var request = new FourCommandProtocol(new byte[] { 0xAA, 0xEB, 0x55, 0x66 });
            ret = NormalWrite((byte)command, request);

            if (ret)
            {
                Thread.Sleep(500);
            }
            return ret;
        }

        /// <summary>
        /// Sends the same key bytes to FlashAPBreak and waits 500 ms. UpdateFirmware then expects
        /// ReadInformation to report an IAP product id.
        /// </summary>
        public bool EnterIAPMode()
        {
            bool ret = false;
            var command = Command.FlashAPBreak;

            if (!IsInitialized)
                return ret;

            var request = new FourCommandProtocol(new byte[] { 0xAA, 0xEB, 0x55, 0x66 });
            ret = NormalWrite((byte)command, request);

            if (ret)
            {
                Thread.Sleep(500);
            }
            return ret;
        }

        /// <summary>
        /// The outputs are filled only when Length is 9 and the echo byte is 0xBA; otherwise they
        /// stay zero while the bus result is returned.
        /// </summary>
        public bool ReadConfiguration(out ushort iapSizeMax, out ushort apSizeMax, out ushort sectorSize, out ushort pageSize)
        {
            bool ret = false;
            var command = Command.ReadConfiguration;

            iapSizeMax = 0;
            apSizeMax = 0;
            sectorSize = 0;
            pageSize = 0;

            if (!IsInitialized)
                return ret;

            var request = new ConfigurationProtocol();

            ret = NormalRead((byte)command, ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(ConfigurationProtocol)) - 1 && request.Reserved == 0xBA)
            {
                iapSizeMax = request.SizeIAP;
                apSizeMax = request.SizeAP;
                sectorSize = request.SizeSector;
                pageSize = request.SizePage;
            }
            return ret;
        }

        /// <summary>
        /// Sends a fixed key to ResetSystem and waits 500 ms before returning.
        /// </summary>
        public bool ResetSystem()
        {
            bool ret = false;
            var command = Command.ResetSystem;

            if (!IsInitialized)
                return ret;

            var request = new FourCommandProtocol(new byte[] { 0xBB, 0xEB, 0x55, 0x66 });
            ret = NormalWrite((byte)command, request);

            if (ret)
            {
                Thread.Sleep(500);
            }
            return ret;
        }

        /// <summary>
        /// Reads address, product id and version. It calls Patch on every accepted reply, so the
        /// delegate fields are rebound each time, including the reads during UpdateFirmware.
        /// </summary>
        public bool ReadInformation(out byte slaveAddress, out ProductID productID, out byte majorVersion, out byte minorVersion)
        {
            var ret = false;
            var command = Command.ReadInformation;

            slaveAddress = 0x00;
            productID = ProductID.Unknown;
            majorVersion = 0x00;
            minorVersion = 0x00;

            if (!IsInitialized)
                return ret;

            var request = new InformationProtocol();

            ret = NormalRead((byte)command, ref request);

            // A reply counts only with the full Length and 0xFC in Reserved; otherwise outputs
            // keep their defaults.
            if (ret && request.Length == Marshal.SizeOf(typeof(InformationProtocol)) - 1 && request.Reserved == 0xFC)
            {
                slaveAddress = request.SlaveAddress;
                productID = request.ProductID;
                majorVersion = request.MajorVersion;
                minorVersion = request.MinorVersion;

                Patch(request);
            }
            return ret;
        }

        /// <summary>
        /// First binds every delegate to its default (plain readers, the single-colour static area,
        /// and no colour-stack direction), then lets the product-specific method upgrade some of
        /// them. Product ids without a case keep the defaults.
        /// </summary>
        private void Patch(InformationProtocol protocol)
        {
            // default
            GetFanControl = GetFanControlOriginal;
            // Defaults must be set before the switch, because the Patch... methods only assign the
            // delegates their version check enables.
            GetAllThermistorOffsetTemperature = GetAllThermistorOffsetTemperatureOriginal;
            ReadOLEDTemp = ReadOLEDTempOriginal;
            ReadVoltages = ReadVoltagesOriginal;
            SetStaticOnArea = SetStaticOnAreaNotSupport;
            GetColorStackDirection = GetColorStackDirectionNotSupport;
            SetColorStackDirection = SetColorStackDirectionNotSupport;

            switch (protocol.ProductID)
            {
                case ProductID.E230_FTW3:
                    PatchFTW3_E230(protocol);
                    break;
                case ProductID.E227_E228_FTW3_HYBRID:
                    PatchFTW3_HYBRID(protocol);
                    break;
                case ProductID.E227_E228_FTW3_HC:
                    PatchFTW3_HC(protocol);
                    break;
                case ProductID.E223_KINGPIN:
                    PatchKINGPIN(protocol);
                    break;
                case ProductID.E223_KINGPIN_HC:
                    PatchKINGPIN_HC(protocol);
                    break;
                case ProductID.E227_FTW3:
                    PatchFTW3(protocol);
                    break;
                case ProductID.E229_3Fans:
                    PatchXC3_E229(protocol);
                    break;
                case ProductID.E221_XC3:
                    PatchXC3(protocol);
                    break;
                case ProductID.E221_E222_XC3_HYBRID:
                    PatchXC3_HYBRID(protocol);
                    break;
                case ProductID.E221_E222_XC3_HC:
                    PatchXC3_HC(protocol);
                    break;
            }
        }

        /// <summary>
        /// Each of these methods compares MajorVersion and MinorVersion separately, each against a
        /// minimum, and upgrades delegates only when both pass. For KINGPIN_HC, version 1.1 or
        /// later switches to checksum readers and enables colour-stack direction.
        /// </summary>
        private void PatchKINGPIN_HC(InformationProtocol protocol)
        {
            if (protocol.MajorVersion >= 0x01 && protocol.MinorVersion >= 0x01)
            {
                GetFanControl = GetFanControlChecksum;
                GetAllThermistorOffsetTemperature = GetAllThermistorOffsetTemperatureChecksum;
                ReadOLEDTemp = ReadOLEDTempChecksum;
                ReadVoltages = ReadVoltagesChecksum;
                GetColorStackDirection = GetColorStackDirectionSupport;
                SetColorStackDirection = SetColorStackDirectionSupport;
            }
        }

        /// <summary>
        /// From minor version 6 with major 1 or more, this board gets the per-zone multi-colour
        /// static area and colour-stack direction.
        /// </summary>
        private void PatchFTW3_E230(InformationProtocol protocol)
        {
            if (protocol.MajorVersion >= 0x01 && protocol.MinorVersion >= 0x06)
            {
                SetStaticOnArea = SetStaticOnAreaSupport;
                GetColorStackDirection = GetColorStackDirectionSupport;
                SetColorStackDirection = SetColorStackDirectionSupport;
            }
        }

        /// <summary>
        /// Colour-stack direction support from minor version 4.
        /// </summary>
        private void PatchXC3_E229(InformationProtocol protocol)
        {
            if (protocol.MajorVersion >= 0x01 && protocol.MinorVersion >= 0x04)
            {
                GetColorStackDirection = GetColorStackDirectionSupport;
                SetColorStackDirection = SetColorStackDirectionSupport;
            }
        }

        /// <summary>
        /// Colour-stack direction support from minor version 7.
        /// </summary>
        private void PatchXC3_HC(InformationProtocol protocol)
        {
            if (protocol.MajorVersion >= 0x01 && protocol.MinorVersion >= 0x07)
            {
                GetColorStackDirection = GetColorStackDirectionSupport;
                SetColorStackDirection = SetColorStackDirectionSupport;
            }
        }

        /// <summary>
        /// Colour-stack direction support from minor version 4.
        /// </summary>
        private void PatchXC3_HYBRID(InformationProtocol protocol)
        {
            if (protocol.MajorVersion >= 0x01 && protocol.MinorVersion >= 0x04)
            {
                GetColorStackDirection = GetColorStackDirectionSupport;
                SetColorStackDirection = SetColorStackDirectionSupport;
            }
        }

        /// <summary>
        /// Colour-stack direction support from minor version 0x0E (14).
        /// </summary>
        private void PatchXC3(InformationProtocol protocol)
        {
            if (protocol.MajorVersion >= 0x01 && protocol.MinorVersion >= 0x0E)
            {
                GetColorStackDirection = GetColorStackDirectionSupport;
                SetColorStackDirection = SetColorStackDirectionSupport;
            }
        }

        /// <summary>
        /// Colour-stack direction support from minor version 5.
        /// </summary>
        private void PatchFTW3_HYBRID(InformationProtocol protocol)
        {
            if (protocol.MajorVersion >= 0x01 && protocol.MinorVersion >= 0x05)
            {
                GetColorStackDirection = GetColorStackDirectionSupport;
                SetColorStackDirection = SetColorStackDirectionSupport;
            }
        }

        /// <summary>
        /// Colour-stack direction support from minor version 6.
        /// </summary>
        private void PatchFTW3_HC(InformationProtocol protocol)
        {
            if (protocol.MajorVersion >= 0x01 && protocol.MinorVersion >= 0x06)
            {
                GetColorStackDirection = GetColorStackDirectionSupport;
                SetColorStackDirection = SetColorStackDirectionSupport;
            }
        }

        /// <summary>
        /// Two thresholds: minor 0x1A (26) switches to checksum readers and minor 0x1C (28) adds
        /// colour-stack direction, so firmware 1.27 gets the first upgrade only.
        /// </summary>
        private void PatchKINGPIN(InformationProtocol protocol)
        {
            if (protocol.MajorVersion >= 0x01 && protocol.MinorVersion >= 0x1A)
            {
                GetFanControl = GetFanControlChecksum;
                GetAllThermistorOffsetTemperature = GetAllThermistorOffsetTemperatureChecksum;
                ReadOLEDTemp = ReadOLEDTempChecksum;
                ReadVoltages = ReadVoltagesChecksum;
            }
            if (protocol.MajorVersion >= 0x01 && protocol.MinorVersion >= 0x1C)
            {
                GetColorStackDirection = GetColorStackDirectionSupport;
                SetColorStackDirection = SetColorStackDirectionSupport;
            }
        }

        /// <summary>
        /// From minor version 0x10 (16), enables the multi-colour static area and colour-stack
        /// direction.
        /// </summary>
        private void PatchFTW3(InformationProtocol protocol)
        {
            if (protocol.MajorVersion >= 0x01 && protocol.MinorVersion >= 0x10)
            {
                SetStaticOnArea = SetStaticOnAreaSupport;
                GetColorStackDirection = GetColorStackDirectionSupport;
                SetColorStackDirection = SetColorStackDirectionSupport;
            }
        }

        /// <summary>
        /// Raised during long writes: UpdateFirmware passes sector × 1024 + block index, and
        /// UpdateFlashData passes the 4 KB chunk count.
        /// </summary>
        public event EventHandler<int> FirmwareUpdating;
        /// <summary>
        /// Moves the controller into its IAP product id, writes the file one 32 KB sector at a time
        /// in 32-byte blocks, and checks the running checksum after every block. Any failure
        /// returns at once with a specific StatusCode, without restoring the previous mode. Only
        /// success ends with EnterAPMode.
        /// </summary>
        public StatusCode UpdateFirmware(string fullname)
        {
            bool ret = false;
            if (!IsInitialized)
            {
                return StatusCode.STATUS_INITIALIZE_FAILED;
            }

            byte slaveAddress;
            ProductID productID;
            byte majorVersion;
            byte minorVersion;
            if (!ReadInformation(out slaveAddress, out productID, out majorVersion, out minorVersion))
            {
                return StatusCode.STATUS_READ_INFORMATION_FAILED;
            }

            // A controller already reporting an IAP id skips enable-write and the mode switch, so
            // an interrupted update can be resumed.
            if ((productID != ProductID.IAP) && (productID != ProductID.IAP_KINGPIN))
            {
                for (int i = 0; i < RETRY_COUNT; i++)
                {
                    ret = EnableWrite();
                    if (ret) break;
                }

                if (!ret) return StatusCode.STATUS_ENABLE_WRITE_FAILED;

                ret = EnterIAPMode();
                if (!ret)
                {
                    return StatusCode.STATUS_ENTER_IAP_MODE_FAILED;
                }
            }


            // Reads the id again, because the mode switch is only trusted once the controller
            // reports it.
            if (!ReadInformation(out slaveAddress, out productID, out majorVersion, out minorVersion))
            {
                return StatusCode.STATUS_READ_INFORMATION_FAILED;
            }

            // E221_XC3 gets its own status code when it still reports its normal id; any other
            // non-IAP id is reported as an invalid id.
            switch (productID)
            {
                case ProductID.E221_XC3:
                    return StatusCode.STATUS_ENTER_IAP_MODE_FAILED_STILL_IN_E221_XC3;

                case ProductID.IAP:
                case ProductID.IAP_KINGPIN:
                    break;

                default:
                    return StatusCode.STATUS_ENTER_IAP_MODE_FAILED_INVALID_ID;
            }

            if (!File.Exists(fullname))
            {
                return StatusCode.STATUS_FILE_NOT_FOUND;
            }

            byte[] buffer = File.ReadAllBytes(fullname);

            // Rounds up to whole sectors: a 100000-byte file gives (100000 + 32767) / 32768 = 4
            // sectors, and anything over 196608 bytes needs 7 and is rejected.
            int sectorCount = (buffer.Length + SECTOR_SIZE - 1) / SECTOR_SIZE;
            if (sectorCount > MAX_SECTOR_COUNT)
            {
                return StatusCode.STATUS_INVALID_FILE;
            }

            // Write enable is requested again after the mode switch, with up to ten attempts.
            for (int i = 0; i < RETRY_COUNT; i++)
            {
                ret = EnableWrite();
                if (ret) break;
            }
            if (!ret) return StatusCode.STATUS_ENABLE_WRITE_FAILED;

            // Each sector is erased, addressed, checksum-reset and filled in that order; the
            // remote checksum covers only data sent since the last reset.
            for (int i = 0; i < sectorCount; i++)
            {
                if (!EraseSector(i + 1))
                {
                    return StatusCode.STATUS_ERASE_SECTOR_FAILED;
                }

                // Sector index 0 maps to 0x8000 and index 2 to 0x18000.
                UInt32 address = (UInt32)(AP_BASE + i * SECTOR_SIZE);
                {
                    bool isAddressGood = false;
                    // The address is accepted only when a read-back returns the same value, with
                    // up to ten attempts.
                    for (int j = 0; j < RETRY_COUNT; j++)
                    {
                        UInt32 tempAddress;
                        if (SetFlashAddress(address) && GetFlashAddress(out tempAddress) && address == tempAddress)
                        {
                            isAddressGood = true;
                            break;
                        }
                    }
                    if (!isAddressGood)
                    {
                        return StatusCode.STATUS_SET_FLASH_ADDRESS_FAILED;
                    }
                }

                if (!ResetChecksum(0))
                {
                    return StatusCode.STATUS_RESET_CHECKSUM_FAILED;
                }

                // The local sum restarts per sector, matching ResetChecksum(0). It is an unsigned
                // sum of the file's bytes, not a wrapping byte sum.
                var checkSumLocal = (uint)0;
                var buffers = new List<byte>();
                for (int j = 0; j < BLOCK_COUNT; j++)
                {
                    buffers.Clear();
                    // Block j of sector i starts at i × 32768 + j × 32. For a 100000-byte file the
                    // last block of sector 3 starts at 99968 and carries 32 bytes; the next start
                    // gives a count of zero and ends the loop.
                    int start = i * SECTOR_SIZE + j * BLOCK_SIZE;
                    int count = Math.Min(BLOCK_SIZE, (buffer.Length - start));
                    if (count <= 0) break;

                    for (int k = 0; k < count; k++)
                    {
                        buffers.Add(buffer[start + k]);
                        checkSumLocal += buffer[start + k];
                    }

                    // Only the data write itself is retried, up to 100 times. A checksum mismatch
                    // or failed checksum read aborts at once, because the block may already have
                    // been added to the remote sum.
                    bool trySetFlashData = false;
                    for (int retry = 0; retry < _tryCount; retry++)
                    {
                        if (SetFlashData(buffers))
                        {
                            UInt32 checkSumRemote;
                            if (ReadChecksum(out checkSumRemote))
                            {
                                if (checkSumLocal == checkSumRemote)
                                {
                                    // Progress is reported per block; the sector 1, block 5 call
                                    // reports 1029.
                                    FirmwareUpdating?.Invoke(this, ((i * BLOCK_COUNT) + j));
                                    trySetFlashData = true;
                                    break;
                                }
                                else
                                {
                                    return StatusCode.STATUS_CHECKSUM_ERROR;
                                }
                            }
                            else
                            {
                                return StatusCode.STATUS_READ_CHECKSUM_FAILED;
                            }
                        }
                    }
                    if (!trySetFlashData)
                    {
                        return StatusCode.STATUS_SET_FLASH_DATA_FAILED;
                    }
                }

                // A final checksum read confirms the whole sector before moving on.
                UInt32 chksum;
                if (ReadChecksum(out chksum))
                {
                    if (checkSumLocal != chksum)
                    {
                        return StatusCode.STATUS_CHECKSUM_ERROR;
                    }
                }
                else
                {
                    return StatusCode.STATUS_READ_CHECKSUM_FAILED;
                }
            }

            if (!EnterAPMode())
            {
                return StatusCode.STATUS_FLASH_AP_COMPLETE_FAILED;
            }
            return StatusCode.STATUS_SUCCESS;
        }

        /// <summary>
        /// 5 ms pause after LED writes, used by effect setters between zone writes and after mode
        /// changes.
        /// </summary>
        private void WaitCommand()
        {
            Thread.Sleep(5);
        }

        /// <summary>
        /// Sends SaveNowProfile and waits 120 ms. ApplyToFlash routes here.
        /// </summary>
        public bool SaveNowProfile()
        {
            var ret = false;
            var command = Command.SaveNowProfile;

            if (!IsInitialized)
                return ret;

            var request = new ProfileFlashProtocol((byte)command);
            ret = NormalWrite((byte)command, request);

            if (ret)
            {
                Thread.Sleep(120);
            }
            return ret;
        }

        /// <summary>
        /// Sends LoadDefaultProfile and waits 10 ms.
        /// </summary>
        public bool LoadDefaultProfile()
        {
            var ret = false;
            var command = Command.LoadDefaultProfile;

            if (!IsInitialized)
                return ret;

            var request = new ProfileFlashProtocol((byte)command);
            ret = NormalWrite((byte)command, request);

            if (ret)
            {
                Thread.Sleep(10);
            }
            return ret;
        }

        /// <summary>
        /// Passes SaveDefaultLEDProfileToFlash to loadDefaultProfile, which sends it and then
        /// LoadProfileFromFlash.
        /// </summary>
        public bool LoadLEDDefaultProfile()
        {
            return loadDefaultProfile(Command.SaveDefaultLEDProfileToFlash);
        }

        public bool LoadOLEDDefaultProfile()
        {
            return loadDefaultProfile(Command.SaveDefaultOLEDProfileToFlash);
        }

        /// <summary>
        /// Two steps: it sends the given profile command and waits 120 ms, then sends
        /// LoadProfileFromFlash and waits 10 ms. The second step runs only if the first write
        /// succeeded.
        /// </summary>
        private bool loadDefaultProfile(Command command)
        {
            var ret = false;

            if (!IsInitialized)
                return ret;

            var request = new ProfileFlashProtocol((byte)command);
            ret = NormalWrite((byte)command, request);

            if (ret)
            {
                Thread.Sleep(120);

                var command2 = Command.LoadProfileFromFlash;
                request = new ProfileFlashProtocol((byte)command2);
                ret = NormalWrite((byte)command2, request);

                if (ret)
                {
                    Thread.Sleep(10);
                }
            }

            return ret;
        }

        /// <summary>
        /// Sends SaveDefaultProfiletoFlash and waits 10 ms.
        /// </summary>
        public bool SaveDefaultProfiletoFlash()
        {
            var ret = false;
            var command = Command.SaveDefaultProfiletoFlash;

            if (!IsInitialized)
                return ret;

            var request = new ProfileFlashProtocol((byte)command);
            ret = NormalWrite((byte)command, request);

            if (ret)
            {
                Thread.Sleep(10);
            }
            return ret;
        }

        /// <summary>
        /// Reads the eight state bytes in one transfer.
        /// </summary>
        public bool ReadAll4MUXState(ref byte OV_NV1, ref byte OV_NV2, ref byte OV_MS1, ref byte OV_MS2, ref byte OV_FB1, ref byte OV_FB2, ref byte LL_NV, ref byte LL_MS)
        {
            var ret = false;
            var command = Command.AllMUX4State;

            if (!IsInitialized)
                return ret;

            var request = new All4MUXState();
            ret = NormalRead((byte)command, ref request);
            // The ref values are assigned even when the read failed; they then take the request's
            // initial values.
            LL_NV = request.LL_NV;
            LL_MS = request.LL_MS;
            OV_FB1 = request.OV_FB1;
            OV_FB2 = request.OV_FB2;
            OV_MS1 = request.OV_MS1;
            OV_MS2 = request.OV_MS2;
            OV_NV1 = request.OV_NV1;
            OV_NV2 = request.OV_NV2;
            return ret;
        }

        /// <summary>
        /// Maps each effect's command to {min, max, default} cycle time; empty until the
        /// constructor finishes a successful initialization.
        /// </summary>
        private readonly Dictionary<Command, int[]> _speedRanges = new Dictionary<Command, int[]>();

        /// <summary>
        /// Copies the per-effect fields into the table, so changes to those fields after
        /// construction are not seen by GetSpeedRange.
        /// </summary>
        private void initialSpeedRange()
        {
            _speedRanges[Command.Breathing] = new[] { BreathingMin, BreathingMax, BreathingDef };
            _speedRanges[Command.Rainbow] = new[] { RainbowMin, RainbowMax, RainbowDef };
            _speedRanges[Command.Pulse] = new[] { PulseMin, PulseMax, PulseDef };
            _speedRanges[Command.RainbowWave] = new[] { RainbowWaveMin, RainbowWaveMax, RainbowWaveDef };
            _speedRanges[Command.Wave] = new[] { WaveMin, WaveMax, WaveDef };
            _speedRanges[Command.Star] = new[] { StarMin, StarMax, StarDef };
            _speedRanges[Command.ColorStack] = new[] { ColorStackMin, ColorStackMax, ColorStackDef };
        }

        /// <summary>
        /// Gives the cycle-time range of the effect whose command byte is cmd, and false for any
        /// other byte or before the speed table is set up.
        /// </summary>
        public bool GetSpeedRange(byte cmd, out int min, out int max, out int def)
        {
            min = max = def = 0;
            // Any byte can be cast to Command; only the seven effect bases are keys, so other
            // bytes return false with zero outputs.
            if (!_speedRanges.TryGetValue((Command)cmd, out var range)) return false;
            min = range[0]; max = range[1]; def = range[2];
            return true;
        }

        /// <summary>
        /// Maps a device cycle time to a 0–100 speed, where shorter cycles are faster. For
        /// Breathing (1000, 20000, 5000): 5000 → 50, 3000 → (3000 − 10000 + 1000) × 50 / (1000 −
        /// 5000) = 75, 1000 → 100, 12500 → (20000 − 12500) × 50 / 15000 = 25, 20000 → 0.
        /// </summary>
        private int getSpeed(int cycle, int min, int max, int def)
        {
            int speed = 0;

            if (cycle == def)
            {
                speed = 50;
            }
            else if (cycle < def)
            {
                // The division here is integer division, so any fraction is dropped.
                speed = (cycle - 2 * def + min) * 50 / (min - def);
            }
            else
            {
                speed = (max - cycle) * 50 / (max - def);
            }

            // Cycle times outside min to max would give speeds below 0 or above 100; they are
            // clamped into that range.
            speed = speed < 0 ? 0 : speed;
            speed = speed > 100 ? 100 : speed;

            return speed;
        }

        /// <summary>
        /// Inverse of getSpeed using float arithmetic truncated to int. For Breathing: speed 25 →
        /// 20000 − 15000 × 0.5 = 12500, 75 → (1000 − 5000) × 1.5 + 10000 − 1000 = 3000, 100 → 1000,
        /// 0 → 20000. Speeds outside 0–100 are used as given. getSpeed truncates, so 3001 reads
        /// back as 74 rather than 75.
        /// </summary>
        private int getCycleTime(int speed, int min, int max, int def)
        {
            int cycle = 0;

            if (speed == 50)
            {
                cycle = def;
            }
            else if (speed < 50)
            {
                cycle = (int)((float)max - ((float)max - (float)def) * ((float)speed / 50.0f));
            }
            else
            {
                cycle = (int)(((float)min - (float)def) * (float)speed / 50.0f + 2 * def - min);
            }

            return cycle;
        }

        /// <summary>
        /// Reads all four zone modes at once and returns the mode of the lowest zone bit set in
        /// zone; with no bit 0–3 set, mode stays NOP.
        /// </summary>
        public bool GetLedMode(LedZone zone, out LEDLightEffectMode mode)
        {
            var ret = false;

            var command = Command.LEDLightEffectMode;
            mode = LEDLightEffectMode.NOP;

            if (!IsInitialized)
                return ret;

            var request = new LedLightEffectModeProtocol();
            ret = NormalRead((byte)command, ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(LedLightEffectModeProtocol)) - 1)
            {
                for (int i = 0; i < MAX_LED_ZONE; i++)
                {
                    // Bit i of LedZone selects zone i in the reply arrays, and zone i's effect
                    // registers sit at the effect base plus i.
                    var cz = (LedZone)(1 << i);
                    if ((zone & cz) == cz)
                    {
                        mode = request.Modes[i];
                        ret = true;
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Sets mode for the selected zones and sends NOP for the rest, so one write changes only
        /// the chosen zones.
        /// </summary>
        public bool SetLedMode(LedZone zones, LEDLightEffectMode mode, bool sync = false)
        {
            var ret = false;
            var command = Command.LEDLightEffectMode;

            if (!IsInitialized)
                return ret;

            var modes = new LEDLightEffectMode[MAX_LED_ZONE];
            var modeLengths = new byte[MAX_LED_ZONE];
            for (int i = 0; i < MAX_LED_ZONE; i++)
            {
                var cz = (LedZone)(1 << i);
                if ((zones & cz) == cz)
                {
                    modes[i] = mode;
                }
                else
                {
                    modes[i] = LEDLightEffectMode.NOP;
                }
                // Every length is sent as 255 in this request, leaving lengths unchanged.
                modeLengths[i] = 255;
            }

            // Passing LedZone.All forces the sync flag on even when sync is false.
            var synced = ((zones == LedZone.All) || sync);
            var request = new LedLightEffectModeProtocol(modes, modeLengths, synced);
            ret = NormalWrite((byte)command, request);
            if (ret)
            {
                WaitCommand();
            }
            return ret;
        }

        /// <summary>
        /// Like GetLedMode but returns the per-zone length byte of the lowest selected zone.
        /// </summary>
        public bool GetLedLength(LedZone zone, out byte length)
        {
            var ret = false;
            var command = Command.LEDLightEffectMode;
            length = 0;

            if (!IsInitialized)
                return ret;

            var request = new LedLightEffectModeProtocol();
            ret = NormalRead((byte)command, ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(LedLightEffectModeProtocol)) - 1)
            {
                for (int i = 0; i < MAX_LED_ZONE; i++)
                {
                    var cz = (LedZone)(1 << i);
                    if ((zone & cz) == cz)
                    {
                        length = request.ModeLengths[i];
                        ret = true;
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Sends the length for the selected zones with NOP modes and 255 lengths elsewhere, so
        /// modes are left untouched.
        /// </summary>
        public bool SetLedLength(LedZone zone, byte length, bool sync = false)
        {
            var ret = false;
            var command = Command.LEDLightEffectMode;

            if (!IsInitialized)
                return ret;

            var modes = new LEDLightEffectMode[MAX_LED_ZONE];
            var modeLengths = new byte[MAX_LED_ZONE];
            for (int i = 0; i < MAX_LED_ZONE; i++)
            {
                modes[i] = LEDLightEffectMode.NOP;
                var cz = (LedZone)(1 << i);
                if ((zone & cz) == cz)
                {
                    modeLengths[i] = length;
                }
                else
                {
                    modeLengths[i] = 255;
                }
            }

            var request = new LedLightEffectModeProtocol(modes, modeLengths, sync);
            ret = NormalWrite((byte)command, request);

            if (ret)
            {
                WaitCommand();
            }
            return ret;
        }

        /// <summary>
        /// Switches the selected zones to StaticOff without writing any colour.
        /// </summary>
        public bool SetStaticOff(LedZone zones, bool sync = false)
        {
            var ret = false;

            if (!IsInitialized)
                return ret;

            ret = SetLedMode(zones, LEDLightEffectMode.StaticOff, sync);

            return ret;
        }

        /// <summary>
        /// Reads the colour register of each selected zone from the lowest bit up and returns the
        /// first reply with Length 4. Alpha is reported as brightness, and the returned Color is
        /// built opaque from RGB.
        /// </summary>
        public bool GetStaticOn(LedZone zone, out byte brightness, out Color color)
        {
            var ret = false;
            var command = Command.StaticOn;

            brightness = 0;
            color = Colors.Black;

            if (!IsInitialized)
                return ret;

            for (int i = 0; i < MAX_LED_ZONE; i++)
            {
                var cz = (LedZone)(1 << i);
                if ((zone & cz) == cz)
                {
                    var request = new StaticOnProtocol();
                    ret = NormalRead((byte)(command + i), ref request);

                    if (ret && request.Length == 4)
                    {
                        brightness = request.Color.Brightness;
                        color = Color.FromRgb(request.Color.Red, request.Color.Green, request.Color.Blue);
                        ret = true;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Writes the same colour to every selected zone and then switches those zones to StaticOn.
        /// With no zone bit 0–3 set, nothing is written and false is returned.
        /// </summary>
        public bool SetStaticOn(LedZone zones, Color color, bool sync = false)
        {
            var ret = false;
            var command = Command.StaticOn;

            if (!IsInitialized)
                return ret;

            // The colour's alpha becomes the brightness the device stores, so a transparent colour
            // sets brightness 0.
            var request = new StaticOnProtocol(color);

            for (int i = 0; i < MAX_LED_ZONE; i++)
            {
                var cz = (LedZone)(1 << i);
                if ((zones & cz) == cz)
                {
                    ret = NormalWrite((byte)(command + i), request);
                    if (!ret) break;
                    WaitCommand();
                }
            }

            // The mode change is sent only if every colour write succeeded; a failure part-way
            // leaves earlier zones with new colours but their old mode.
            if (ret)
            {
                ret = SetLedMode(zones, LEDLightEffectMode.StaticOn, sync);
            }

            return ret;
        }

        /// <summary>
        /// Signature shared by the single-colour and per-LED area setters chosen in Patch.
        /// </summary>
        public delegate bool SetStaticOnAreaFunc(LedZone zones, List<Color> colors, bool sync = false);

        /// <summary>
        /// Fallback when the firmware lacks per-LED areas: only the first colour is applied,
        /// through SetStaticOn.
        /// </summary>
        private bool SetStaticOnAreaNotSupport(LedZone zones, List<Color> colors, bool sync = false)
        {
            if (colors.Count <= 0) return false;
            return (SetStaticOn(zones, colors[0], sync));
        }

        /// <summary>
        /// For each selected zone, expands the colour list to the zone's LED count and sends it
        /// through SetSingleControl, which also switches that zone to SingleControl mode. It stops
        /// at the first failing zone.
        /// </summary>
        private bool SetStaticOnAreaSupport(LedZone zones, List<Color> colors, bool sync = false)
        {
            var ret = false;

            if (!IsInitialized || colors.Count <= 0) return ret;
            for (int i = 0; i < MAX_LED_ZONE; i++)
            {
                var cz = (LedZone)(1 << i);                
                if ((zones & cz) == cz)
                {
                    // Uses the private overload returning the zone's fixed LED count (28, 19, 5 or
                    // 60), not the device-read length.
                    var len = GetLedLength(cz);
                    var areas = ExpandColors(colors, len);
                    // The first colour's alpha serves as brightness for the whole zone.
                    ret = SetSingleControl(cz, colors[0].A, areas, sync);
                    if (!ret) break;
                    WaitCommand();
                }
            }
            return ret;
        }

        /// <summary>
        /// Only a single zone flag matches; combined flags return 0.
        /// </summary>
        private int GetLedLength(LedZone zone)
        {
            switch (zone)
            {
                case LedZone.TopView: return TOP_LED_MAX;
                case LedZone.FrontSideView: return FRONTSIDE_LED_MAX;
                case LedZone.BackView: return BACK_LED_MAX;
                case LedZone.External: return LIGHTBAR_LED_MAX;
            }
            return 0;
        }

        /// <summary>
        /// Builds exactly len colours. With len under 10 or one colour, all get colours[0]. Two
        /// colours split at len/2 − 1 (28 → 13 then 15). Three split at len/3 and 2·len/3 (19 → 6,
        /// 6, 7). Four or more are placed one per LED and padded with black. For len under 10,
        /// colours[0] is read, so the list must not be empty.
        /// </summary>
        private List<Color> ExpandColors(List<Color> colors, int len)
        {
            List<Color> expands = new List<Color>();
            if (len < 10 || colors.Count == 1)
            {
                for (int i = 0; i < len; i++) expands.Add(colors[0]);
            }
            else if (colors.Count == 2)
            {
                for (int i = 0; i < len; i++)
                {
                    if (i < (len / 2 - 1)) expands.Add(colors[0]);
                    else expands.Add(colors[1]);
                }
            }
            else if (colors.Count == 3)
            {
                for (int i = 0; i < len; i++)
                {
                    if (i < (len / 3)) expands.Add(colors[0]);
                    else if (i < (len * 2 / 3)) expands.Add(colors[1]);
                    else expands.Add(colors[2]);
                }
            }
            else
            {
                for (int i = 0; i < len; i++)
                {
                    if (i < colors.Count) expands.Add(colors[i]);
                    else expands.Add(Colors.Black);
                }
            }
            return expands;
        }

        /// <summary>
        /// Reads the Breathing register of the lowest selected zone and converts its cycle time to
        /// a speed with the Breathing bounds.
        /// </summary>
        public bool GetBreathing(LedZone zone, out byte brightness, out Color color1, out Color color2, out int speed)
        {
            var ret = false;
            var command = Command.Breathing;

            brightness = 0;
            color1 = color2 = Colors.Black;
            speed = 0;

            if (!IsInitialized)
                return ret;

            for (int i = 0; i < MAX_LED_ZONE; i++)
            {
                var cz = (LedZone)(1 << i);
                if ((zone & cz) == cz)
                {
                    var request = new BreathingProtocol();
                    ret = NormalRead((byte)(command + i), ref request);

                    if (ret && request.Length == 9)
                    {
                        brightness = request.Brightness;
                        color1 = Color.FromRgb(request.GroupColor[0].Red, request.GroupColor[0].Green, request.GroupColor[0].Blue);
                        color2 = Color.FromRgb(request.GroupColor[1].Red, request.GroupColor[1].Green, request.GroupColor[1].Blue);
                        speed = getSpeed(request.CycleTime, BreathingMin, BreathingMax, BreathingDef);
                        ret = true;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Converts speed to a cycle time, writes both colours to each selected zone's Breathing
        /// register, then sets the Breathing mode. Speed 50 sends 5000.
        /// </summary>
        public bool SetBreathing(LedZone zones, byte brightness, Color color1, Color color2, int speed, bool sync = false)
        {
            var ret = false;
            var command = Command.Breathing;

            if (!IsInitialized)
                return ret;

            // The result is narrowed to short when the request is built; the Breathing range tops
            // out at 20000.
            var cycleTime = getCycleTime(speed, BreathingMin, BreathingMax, BreathingDef);

            Color[] colors = { color1, color2 };

            var request = new BreathingProtocol(brightness, colors, (short)cycleTime);

            for (int i = 0; i < MAX_LED_ZONE; i++)
            {
                var cz = (LedZone)(1 << i);
                if ((zones & cz) == cz)
                {
                    ret = NormalWrite((byte)(command + i), request);
                    if (!ret) break;
                    WaitCommand();
                }
            }

            if (ret)
            {
                ret = SetLedMode(zones, LEDLightEffectMode.Breathing, sync);
            }

            return ret;
        }

        /// <summary>
        /// Reads brightness and cycle time from the lowest selected zone's Rainbow register.
        /// </summary>
        public bool GetRainbow(LedZone zone, out byte brightness, out int speed)
        {
            var ret = false;
            var command = Command.Rainbow;

            brightness = 0;
            speed = 0;

            if (!IsInitialized)
                return ret;

            for (int i = 0; i < MAX_LED_ZONE; i++)
            {
                var cz = (LedZone)(1 << i);
                if ((zone & cz) == cz)
                {
                    var request = new RainbowProtocol();
                    ret = NormalRead((byte)(command + i), ref request);

                    if (ret && request.Length == 3)
                    {
                        brightness = request.Brightness;
                        speed = getSpeed(request.CycleTime, RainbowMin, RainbowMax, RainbowDef);
                        ret = true;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Writes brightness and cycle time to each selected Rainbow register, then switches the
        /// zones to Rainbow. Speed 100 sends 1000.
        /// </summary>
        public bool SetRainbow(LedZone zones, byte brightness, int speed, bool sync = false)
        {
            var ret = false;
            var command = Command.Rainbow;

            if (!IsInitialized)
                return ret;

            var cycleTime = getCycleTime(speed, RainbowMin, RainbowMax, RainbowDef);

            var request = new RainbowProtocol(brightness, (short)cycleTime);

            for (int i = 0; i < MAX_LED_ZONE; i++)
            {
                var cz = (LedZone)(1 << i);
                if ((zones & cz) == cz)
                {
                    ret = NormalWrite((byte)(command + i), request);
                    if (!ret) break;
                    WaitCommand();
                }
            }

            if (ret)
            {
                ret = SetLedMode(zones, LEDLightEffectMode.Rainbow, sync);
            }

            return ret;
        }

        /// <summary>
        /// Returns all seven colours from the lowest selected zone's Pulse register, with the first
        /// entry's brightness standing for all.
        /// </summary>
        public bool GetPulse(LedZone zone, out byte brightness, out List<Color> colors, out int speed)
        {
            var ret = false;
            var command = Command.Pulse;

            brightness = 0;
            colors = new List<Color>();
            speed = 0;

            if (!IsInitialized)
                return ret;

            for (int i = 0; i < MAX_LED_ZONE; i++)
            {
                var cz = (LedZone)(1 << i);
                if ((zone & cz) == cz)
                {
                    var request = new PulseProtocol();
                    ret = NormalRead((byte)(command + i), ref request);

                    if (ret && request.Length == 30)
                    {
                        brightness = request.GroupColor[0].Brightness;

                        for (int j = 0; j < request.GroupColor.Length; j++)
                        {
                            colors.Add(Color.FromRgb(request.GroupColor[j].Red, request.GroupColor[j].Green, request.GroupColor[j].Blue));
                        }

                        speed = getSpeed(request.CycleTime, PulseMin, PulseMax, PulseDef);
                        ret = true;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Requires at least seven colours; PulseProtocol copies them only when exactly seven are
        /// given, otherwise all seven are sent with default values.
        /// </summary>
        public bool SetPulse(LedZone zones, byte brightness, List<Color> colors, int speed, bool sync = false)
        {
            var ret = false;
            var command = Command.Pulse;

            if (!IsInitialized)
                return ret;

            if (colors.Count < PulseColorMax)
                return ret;

            var cycleTime = getCycleTime(speed, PulseMin, PulseMax, PulseDef);

            var request = new PulseProtocol(brightness, colors.ToArray(), (short)cycleTime);

            for (int i = 0; i < MAX_LED_ZONE; i++)
            {
                var cz = (LedZone)(1 << i);
                if ((zones & cz) == cz)
                {
                    ret = NormalWrite((byte)(command + i), request);
                    if (!ret) break;
                    WaitCommand();
                }
            }

            if (ret)
            {
                ret = SetLedMode(zones, LEDLightEffectMode.Pulse, sync);
            }

            return ret;
        }

        /// <summary>
        /// Uses the Rainbow layout at the RainbowWave registers with the RainbowWave bounds (504,
        /// 10000, 3000).
        /// </summary>
        public bool GetRainbowWave(LedZone zone, out byte brightness, out int speed)
        {
            var ret = false;
            var command = Command.RainbowWave;

            brightness = 0;
            speed = 0;

            if (!IsInitialized)
                return ret;

            for (int i = 0; i < MAX_LED_ZONE; i++)
            {
                var cz = (LedZone)(1 << i);
                if ((zone & cz) == cz)
                {
                    var request = new RainbowProtocol();
                    ret = NormalRead((byte)(command + i), ref request);

                    if (ret && request.Length == 3)
                    {
                        brightness = request.Brightness;
                        speed = getSpeed(request.CycleTime, RainbowWaveMin, RainbowWaveMax, RainbowWaveDef);
                        ret = true;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Speed 50 sends 3000 and speed 100 sends 504 to every selected RainbowWave register
        /// before the mode switch.
        /// </summary>
        public bool SetRainbowWave(LedZone zones, byte brightness, int speed, bool sync = false)
        {
            var ret = false;
            var command = Command.RainbowWave;

            if (!IsInitialized)
                return ret;

            var cycleTime = getCycleTime(speed, RainbowWaveMin, RainbowWaveMax, RainbowWaveDef);

            var request = new RainbowProtocol(brightness, (short)cycleTime);

            for (int i = 0; i < MAX_LED_ZONE; i++)
            {
                var cz = (LedZone)(1 << i);
                if ((zones & cz) == cz)
                {
                    ret = NormalWrite((byte)(command + i), request);
                    if (!ret) break;
                    WaitCommand();
                }
            }

            if (ret)
            {
                ret = SetLedMode(zones, LEDLightEffectMode.RainbowWave, sync);
            }

            return ret;
        }

        /// <summary>
        /// Reads colour, brightness and cycle time from the lowest selected zone's Wave register.
        /// </summary>
        public bool GetWave(LedZone zone, out byte brightness, out Color color, out int speed)
        {
            var ret = false;
            var command = Command.Wave;

            brightness = 0;
            color = Colors.Black;
            speed = 0;

            if (!IsInitialized)
                return ret;

            for (int i = 0; i < MAX_LED_ZONE; i++)
            {
                var cz = (LedZone)(1 << i);
                if ((zone & cz) == cz)
                {
                    var request = new WaveProtocol();
                    ret = NormalRead((byte)(command + i), ref request);

                    if (ret && request.Length == 6)
                    {
                        brightness = request.Color.Brightness;
                        color = Color.FromRgb(request.Color.Red, request.Color.Green, request.Color.Blue);
                        speed = getSpeed(request.CycleTime, WaveMin, WaveMax, WaveDef);
                        ret = true;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Wave bounds are (10, 500, 40). Speed 75 gives (10 − 40) × 1.5 + 80 − 10 = 25, which
        /// getSpeed turns back into 75.
        /// </summary>
        public bool SetWave(LedZone zones, byte brightness, Color color, int speed, bool sync = false)
        {
            var ret = false;
            var command = Command.Wave;

            if (!IsInitialized)
                return ret;

            // Color is a struct, so changing alpha here does not affect the caller's copy; it
            // moves brightness into the slot WaveProtocol sends.
            color.A = brightness;

            var cycleTime = getCycleTime(speed, WaveMin, WaveMax, WaveDef);

            var request = new WaveProtocol(color, (short)cycleTime);

            for (int i = 0; i < MAX_LED_ZONE; i++)
            {
                var cz = (LedZone)(1 << i);
                if ((zones & cz) == cz)
                {
                    ret = NormalWrite((byte)(command + i), request);
                    if (!ret) break;
                    WaitCommand();
                }
            }

            if (ret)
            {
                ret = SetLedMode(zones, LEDLightEffectMode.Wave, sync);
            }

            return ret;
        }

        /// <summary>
        /// Uses the Rainbow layout at the Star registers with bounds (500, 10000, 2000).
        /// </summary>
        public bool GetStar(LedZone zone, out byte brightness, out int speed)
        {
            var ret = false;
            var command = Command.Star;

            brightness = 0;
            speed = 0;

            if (!IsInitialized)
                return ret;

            for (int i = 0; i < MAX_LED_ZONE; i++)
            {
                var cz = (LedZone)(1 << i);
                if ((zone & cz) == cz)
                {
                    var request = new RainbowProtocol();
                    ret = NormalRead((byte)(command + i), ref request);

                    if (ret && request.Length == 3)
                    {
                        brightness = request.Brightness;
                        speed = getSpeed(request.CycleTime, StarMin, StarMax, StarDef);
                        ret = true;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Writes brightness and cycle time to the Star registers of the selected zones, then
        /// switches them to Star.
        /// </summary>
        public bool SetStar(LedZone zones, byte brightness, int speed, bool sync = false)
        {
            var ret = false;
            var command = Command.Star;

            if (!IsInitialized)
                return ret;

            var cycleTime = getCycleTime(speed, StarMin, StarMax, StarDef);

            var request = new RainbowProtocol(brightness, (short)cycleTime);

            for (int i = 0; i < MAX_LED_ZONE; i++)
            {
                var cz = (LedZone)(1 << i);
                if ((zones & cz) == cz)
                {
                    ret = NormalWrite((byte)(command + i), request);
                    if (!ret) break;
                    WaitCommand();
                }
            }

            if (ret)
            {
                ret = SetLedMode(zones, LEDLightEffectMode.Star, sync);
            }
            return ret;
        }

        /// <summary>
        /// Uses the Pulse layout at the ColorStack registers, returning seven colours and the first
        /// entry's brightness.
        /// </summary>
        public bool GetColorStack(LedZone zone, out byte brightness, out List<Color> colors, out int speed)
        {
            var ret = false;
            var command = Command.ColorStack;

            brightness = 0;
            colors = new List<Color>();
            speed = 0;

            if (!IsInitialized)
                return ret;

            for (int i = 0; i < MAX_LED_ZONE; i++)
            {
                var cz = (LedZone)(1 << i);
                if ((zone & cz) == cz)
                {
                    var request = new PulseProtocol();
                    ret = NormalRead((byte)(command + i), ref request);

                    if (ret && request.Length == 30)
                    {
                        brightness = request.GroupColor[0].Brightness;

                        for (int j = 0; j < request.GroupColor.Length; j++)
                        {
                            colors.Add(Color.FromRgb(request.GroupColor[j].Red, request.GroupColor[j].Green, request.GroupColor[j].Blue));
                        }

                        speed = getSpeed(request.CycleTime, ColorStackMin, ColorStackMax, ColorStackDef);
                        ret = true;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Same shape as SetPulse but with the ColorStack bounds (10, 500, 40); at least seven
        /// colours are required.
        /// </summary>
        public bool SetColorStack(LedZone zones, byte brightness, List<Color> colors, int speed, bool sync = false)
        {
            var ret = false;
            var command = Command.ColorStack;

            if (!IsInitialized)
                return ret;

            if (colors.Count < ColorStackColorMax)
                return ret;

            var cycleTime = getCycleTime(speed, ColorStackMin, ColorStackMax, ColorStackDef);

            var request = new PulseProtocol(brightness, colors.ToArray(), (short)cycleTime);

            for (int i = 0; i < MAX_LED_ZONE; i++)
            {
                var cz = (LedZone)(1 << i);
                if ((zones & cz) == cz)
                {
                    ret = NormalWrite((byte)(command + i), request);
                    if (!ret) break;
                    WaitCommand();
                }
            }

            if (ret)
            {
                ret = SetLedMode(zones, LEDLightEffectMode.ColorStack, sync);
            }
            return ret;
        }

        /// <summary>
        /// Reads the Pulse colour count of the lowest selected zone.
        /// </summary>
        public bool GetPulseColorNumber(LedZone zone, out byte length)
        {
            var command = Command.PulseColorNumber;
            return GetColorNumber(command, zone, out length);
        }

        /// <summary>
        /// Sets the Pulse colour count for the selected zones; others are sent 255.
        /// </summary>
        public bool SetPulseColorNumber(LedZone zone, byte length)
        {
            var command = Command.PulseColorNumber;
            return SetColorNumber(command, zone, length);
        }

        public bool GetStackColorNumber(LedZone zone, out byte length)
        {
            var command = Command.StackColorNumber;
            return GetColorNumber(command, zone, out length);
        }

        public bool SetStackColorNumber(LedZone zone, byte length)
        {
            var command = Command.StackColorNumber;
            return SetColorNumber(command, zone, length);
        }

        /// <summary>
        /// Shared reader for the two colour-count registers; any other command returns false before
        /// the bus is touched.
        /// </summary>
        private bool GetColorNumber(Command command, LedZone zone, out byte length)
        {
            var ret = false;

            length = 0;

            if (!IsInitialized)
                return ret;

            if ((command != Command.PulseColorNumber) && (command != Command.StackColorNumber))
                return ret;

            var request = new ColorsLengthProtocol();
            ret = NormalRead((byte)command, ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(ColorsLengthProtocol)) - 1)
            {
                for (int i = 0; i < MAX_LED_ZONE; i++)
                {
                    var cz = (LedZone)(1 << i);
                    if ((zone & cz) == cz)
                    {
                        length = request.ColorsLength[i];
                        ret = true;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Sends length to selected zones and 255 to the rest. The command is not restricted here;
        /// the public wrappers pass only the two count registers.
        /// </summary>
        private bool SetColorNumber(Command command, LedZone zone, byte length)
        {
            var ret = false;

            if (!IsInitialized)
                return ret;

            var lengths = new byte[MAX_LED_ZONE];
            for (int i = 0; i < MAX_LED_ZONE; i++)
            {
                var cz = (LedZone)(1 << i);
                if ((zone & cz) == cz)
                {
                    lengths[i] = length;
                }
                else
                {
                    lengths[i] = 255;
                }
            }

            var request = new ColorsLengthProtocol(lengths);
            ret = NormalWrite((byte)command, request);

            if (ret)
            {
                WaitCommand();
            }
            return ret;
        }

        /// <summary>
        /// Sends per-LED colours for one zone and then switches it to SingleControl mode. The count
        /// must not exceed the zone's LED count; fewer colours are allowed and ColorLength tells
        /// the device how many are used.
        /// </summary>
        public bool SetSingleControl(LedZone zone, byte brightness, List<Color> colors, bool sync = false)
        {
            var ret = false;
            var command = Command.SingleControl;

            if (!IsInitialized)
                return ret;

            // Only single zone flags have a case; LedZone.All or any combination falls through
            // with ret false and nothing is sent.
            switch (zone)
            {
                case LedZone.TopView:
                    if (colors.Count > TOP_LED_MAX) return ret;
                    var requestTop = new SingleControlTopProtocol(brightness, colors.ToArray());
                    ret = NormalWrite((byte)command, requestTop);
                    if (ret) WaitCommand();
                    break;

                case LedZone.FrontSideView:
                    if (colors.Count > FRONTSIDE_LED_MAX) return ret;
                    var requestFrontSide = new SingleControlFrontSideProtocol(brightness, colors.ToArray());
                    ret = NormalWrite((byte)(command + 1), requestFrontSide);
                    if (ret) WaitCommand();
                    break;

                case LedZone.BackView:
                    if (colors.Count > BACK_LED_MAX) return ret;
                    var requestBack = new SingleControlBackProtocol(brightness, colors.ToArray());
                    ret = NormalWrite((byte)(command + 2), requestBack);
                    if (ret) WaitCommand();
                    break;

                case LedZone.External:
                    if (colors.Count > LIGHTBAR_LED_MAX) return ret;
                    var requestExternal = new SingleControlExternalProtocol(brightness, colors.ToArray());
                    ret = NormalWrite((byte)(command + 3), requestExternal);
                    if (ret) WaitCommand();
                    break;
            }
            if (ret)
            {
                ret = SetLedMode(zone, LEDLightEffectMode.SingleControl, sync);
            }

            return ret;
        }

        /// <summary>
        /// Signatures for the colour-stack direction pair that Patch swaps.
        /// </summary>
        public delegate bool GetColorStackDirectionFunc(LedZone zone, out Direction direction);
        public delegate bool SetColorStackDirectionFunc(LedZone zone, Direction direction);

        /// <summary>
        /// Firmware without direction support is reported as TwoWay with success, so callers always
        /// get a value.
        /// </summary>
        private bool GetColorStackDirectionNotSupport(LedZone zone, out Direction direction)
        {
            direction = Direction.TwoWay;
            return true;
        }

        /// <summary>
        /// Reads all four directions and returns the lowest selected zone's. Direction stays NOP
        /// when no zone bit 0–3 is set.
        /// </summary>
        private bool GetColorStackDirectionSupport(LedZone zone, out Direction direction)
        {
            var ret = false;
            var command = Command.ColorStackDirection;

            direction = Direction.NOP;

            if (!IsInitialized)
                return ret;

            var request = new ColorStackDirectionProtocol();
            ret = NormalRead((byte)command, ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(ColorStackDirectionProtocol)) - 1)
            {
                for (int i = 0; i < MAX_LED_ZONE; i++)
                {
                    var cz = (LedZone)(1 << i);
                    if ((zone & cz) == cz)
                    {
                        direction = request.Directions[i];
                        ret = true;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Without firmware support a direction change is refused outright.
        /// </summary>
        private bool SetColorStackDirectionNotSupport(LedZone zones, Direction direction)
        {
            return false;
        }

        /// <summary>
        /// Sends the direction for selected zones and NOP for the rest, then waits 5 ms.
        /// </summary>
        private bool SetColorStackDirectionSupport(LedZone zones, Direction direction)
        {
            var ret = false;
            if (!IsInitialized)
                return ret;

            var command = Command.ColorStackDirection;

            var directions = new Direction[MAX_LED_ZONE];
            for (int i = 0; i < MAX_LED_ZONE; i++)
            {
                var cz = (LedZone)(1 << i);
                if ((zones & cz) == cz)
                {
                    directions[i] = direction;
                }
                else
                {
                    directions[i] = Direction.NOP;
                }
            }

            var request = new ColorStackDirectionProtocol(directions);
            ret = NormalWrite((byte)command, request);
            if (ret)
            {
                WaitCommand();
            }
            return ret;
        }

        /// <summary>
        /// Only fans 2 and 3 are accepted. The mode comes from whichever GetFanControl variant
        /// Patch bound, and a null delegate gives false.
        /// </summary>
        public bool GetAuto(int fanIndex, ref FanModeFW fanMode)
        {
            var ret = false;
            if ((fanIndex == 2) || (fanIndex == 3))
            {
                byte dutyStatus;
                ushort rpmStatus;
                ret = GetFanControl?.Invoke(fanIndex, out fanMode, out dutyStatus, out rpmStatus) ?? false;
            }
            return ret;
        }

        /// <summary>
        /// Auto mode is sent as GpuRpmOffset with zero duty and offset.
        /// </summary>
        public bool SetAuto(int fanIndex)
        {
            var ret = false;
            if ((fanIndex == 2) || (fanIndex == 3))
            {
                ret = SetFanControl(fanIndex, FanModeFW.GpuRpmOffset, 0, 0);
            }
            return ret;
        }

        /// <summary>
        /// Returns the fan's reported duty status, not the last duty written.
        /// </summary>
        public bool GetFanSpeed(int fanIndex, ref byte fanSpeed)
        {
            var ret = false;
            if ((fanIndex == 2) || (fanIndex == 3))
            {
                FanModeFW fanMode;
                ushort rpmStatus;
                ret = GetFanControl?.Invoke(fanIndex, out fanMode, out fanSpeed, out rpmStatus) ?? false;
            }
            return ret;
        }

        /// <summary>
        /// Sets a fixed duty in RpmSetting mode for fan 2 or 3.
        /// </summary>
        public bool SetFanSpeed(int fanIndex, byte duty)
        {
            var ret = false;
            if ((fanIndex == 2) || (fanIndex == 3))
            {
                ret = SetFanControl(fanIndex, FanModeFW.RpmSetting, duty, 0);
            }
            return ret;
        }

        /// <summary>
        /// Same as SetFanSpeed but also accepts fans 0 and 1.
        /// </summary>
        public bool SetFanSpeedFactoryMode(int fanIndex, byte duty)
        {
            var ret = false;
            if ((fanIndex >= 0) && (fanIndex <= 3))
            {
                ret = SetFanControl(fanIndex, FanModeFW.RpmSetting, duty, 0);
            }
            return ret;
        }

        /// <summary>
        /// Returns the RPM status reported for fan 2 or 3.
        /// </summary>
        public bool GetFanTachometer(int fanIndex, ref ushort tachometer)
        {
            var ret = false;
            if ((fanIndex == 2) || (fanIndex == 3))
            {
                FanModeFW fanMode;
                byte dutyStatus;
                ret = GetFanControl?.Invoke(fanIndex, out fanMode, out dutyStatus, out tachometer) ?? false;
            }
            return ret;
        }

        /// <summary>
        /// Tachometer read accepting fans 0 to 3.
        /// </summary>
        public bool GetFanTachometerFactoryMode(int fanIndex, ref ushort tachometer)
        {
            var ret = false;
            if ((fanIndex >= 0) && (fanIndex <= 3))
            {
                FanModeFW fanMode;
                byte dutyStatus;
                ret = GetFanControl?.Invoke(fanIndex, out fanMode, out dutyStatus, out tachometer) ?? false;
            }
            return ret;
        }

        /// <summary>
        /// Erases an SPI region of the given size, then sleeps long enough for it: 140 ms for 4 KB
        /// and 670 ms for 32 or 64 KB. Busy status is left to the caller, as eraseSector does
        /// through waitBusy.
        /// </summary>
        public bool SpiEraseSector(SpiSize spiSize, uint address)
        {
            var ret = false;
            var command = Command.SpiEraseSector;

            uint check = 0;
            switch (spiSize)
            {
                case SpiSize.Sector_4K:
                    check = 4096; break;
                case SpiSize.Block_32K:
                    check = 32768; break;
                case SpiSize.Block_64K:
                    check = 65536; break;
            }
            // The address must be aligned to the erase size: 0x3000 passes for 4 KB but fails for
            // 32 KB. A size outside the three cases leaves check at 0, and the modulo then throws
            // DivideByZeroException.
            if (address % check != 0)
            {
                return ret;
            }

            var request = new SpiEraseSectorProtocol(spiSize, address);
            ret = NormalWrite((byte)command, request);

            if (ret)
            {
                int sleeptime = 0x00;
                switch (spiSize)
                {
                    case SpiSize.Sector_4K: sleeptime = 140; break;
                    case SpiSize.Block_32K:
                    case SpiSize.Block_64K: sleeptime = 670; break;
                }
                Thread.Sleep(sleeptime);
            }

            return ret;
        }

        /// <summary>
        /// Writes one 256-byte page; both the 256-byte address alignment and the exact count of 256
        /// are required before anything is sent.
        /// </summary>
        public bool SpiSetFlashAddressData(uint address, List<byte> buffers)
        {
            var ret = false;
            var command = Command.SpiSetFlashAddressData;

            if (!IsInitialized) return ret;

            if ((address % WriteDataSize) != 0)
            {
                return ret;
            }

            if (buffers.Count != WriteDataSize)
            {
                return ret;
            }

            var request = new SpiSetFlashAddressDataProtocol(address, buffers.ToArray());
            ret = NormalWrite((byte)command, request);

            if (ret)
            {
                Thread.Sleep(5);
            }
            return ret;
        }

        /// <summary>
        /// Sets the SPI read address for SpiGetFlashData; must be 256-aligned.
        /// </summary>
        public bool SpiSetFlashAddress(uint address)
        {
            var ret = false;
            var command = Command.SpiSetFlashAddress;

            if (!IsInitialized)
                return ret;
            if ((address % WriteDataSize) != 0)
            {
                return ret;
            }

            var request = new SpiSetFlashAddressProtocol(address);
            ret = NormalWrite((byte)command, request);

            if (ret)
            {
                Thread.Sleep(5);
            }

            return ret;
        }

        /// <summary>
        /// Reads one 256-byte page from the address last set.
        /// </summary>
        public bool SpiGetFlashData(List<byte> buffers)
        {
            var ret = false;
            var command = Command.SpiGetFlashData;

            if (!IsInitialized)
                return ret;

            var request = new SpiGetFlashDataProtocol();
            ret = NormalRead((byte)command, ref request);

            // The reply is accepted when Length is 255.
            if (ret && request.Length == WriteDataSize - 1)
            {
                var checksum = (byte)0x00;
                for (int i = 0; i < request.Data.Length; i++)
                {
                    checksum += request.Data[i];
                }
                // The plain byte sum of the data must equal Checksum; on a mismatch buffers is
                // left as it was.
                if (checksum == request.Checksum)
                {
                    buffers.Clear();
                    buffers.AddRange(request.Data);
                }
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Reports the controller's SPI status; on failure spiStatus keeps CommandSuccess while
        /// false is returned, so the return value is what counts.
        /// </summary>
        public bool SpiReadStatus(out SpiStatus spiStatus)
        {
            var ret = false;
            var command = Command.SpiReadStatus;

            spiStatus = SpiStatus.CommandSuccess;

            if (!IsInitialized)
                return ret;

            var request = new SpiReadStatusProtocol();
            ret = NormalRead((byte)command, ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(SpiReadStatusProtocol)) - 1)
            {
                spiStatus = request.SpiStatus;
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Reads the single progress byte without checking Length.
        /// </summary>
        public bool GetFirmwareUpdateProgress(out byte progress)
        {
            var ret = false;
            var command = Command.FirmwareUpdateProgress;

            progress = 0x00;

            if (!IsInitialized)
                return ret;

            var request = new OneCommandProtocol();
            ret = NormalRead((byte)command, ref request);

            if (ret)
            {
                progress = request.Data;
            }

            return ret;
        }

        /// <summary>
        /// Writes the progress byte and waits 5 ms.
        /// </summary>
        public bool SetFirmwareUpdateProgress(byte progress)
        {
            var ret = false;
            var command = Command.FirmwareUpdateProgress;

            if (!IsInitialized)
                return ret;

            var request = new OneCommandProtocol(progress);
            ret = NormalWrite((byte)command, request);

            if (ret)
            {
                Thread.Sleep(5);
            }

            return ret;
        }

        /// <summary>
        /// Two steps: it writes 0x01 to the command register, waits 50 ms, then reads the version
        /// from the data register.
        /// </summary>
        public bool GetExternalFlashVersion(out byte version)
        {
            version = 0x00;
            var ret = false;
            if (!IsInitialized)
                return ret;

            var request = new OneCommandProtocol(0x01);
            ret = NormalWrite((byte)Command.SpiFlashCommand, request);

            if (ret)
            {
                Thread.Sleep(50);
                request = new OneCommandProtocol();
                ret = NormalRead((byte)Command.SpiFlashData, ref request);
                if (ret)
                {
                    version = request.Data;
                }
            }

            return ret;
        }

        /// <summary>
        /// Reverse order of the getter: the version goes to the data register first, then 0x00 to
        /// the command register, followed by 50 ms.
        /// </summary>
        public bool SetExternalFlashVersion(byte version)
        {
            var ret = false;
            if (!IsInitialized)
                return ret;

            var request = new OneCommandProtocol(version);
            ret = NormalWrite((byte)Command.SpiFlashData, request);

            if (ret)
            {
                request = new OneCommandProtocol(0x00);
                ret = NormalWrite((byte)Command.SpiFlashCommand, request);

                if (ret)
                {
                    Thread.Sleep(50);
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns Animation as the default and fails if the byte read is not a defined RgbOledMode
        /// value.
        /// </summary>
        public bool GetRgbOledMode(out RgbOledMode mode)
        {
            mode = RgbOledMode.Animation;
            var ret = false;
            var command = Command.RgbOledMode;

            if (!IsInitialized)
                return ret;

            var request = new OneCommandProtocol();
            ret = NormalRead((byte)command, ref request);

            if (ret)
            {
                byte value = request.Data;
                if (Enum.IsDefined(typeof(RgbOledMode), value))
                {
                    mode = (RgbOledMode)value;
                }
                else
                {
                    ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Writes the mode byte without waiting.
        /// </summary>
        public bool SetRgbOledMode(RgbOledMode mode)
        {
            var ret = false;
            var command = Command.RgbOledMode;

            if (!IsInitialized)
                return ret;

            var request = new OneCommandProtocol((byte)mode);
            ret = NormalWrite((byte)command, request);

            return ret;
        }

        /// <summary>
        /// Treats exactly 0x01 as reversed; any other byte reads as not reversed.
        /// </summary>
        public bool GetDisplayReverse(out bool isReverse)
        {
            isReverse = false;
            var ret = false;
            var command = Command.DisplayReverse;

            if (!IsInitialized)
                return ret;

            var request = new OneCommandProtocol();
            ret = NormalRead((byte)command, ref request);

            if (ret)
            {
                isReverse = request.Data == 0x01;
            }

            return ret;
        }

        /// <summary>
        /// Sends 0x01 for reversed and 0x00 otherwise.
        /// </summary>
        public bool SetDisplayReverse(bool isReverse)
        {
            var ret = false;
            var command = Command.DisplayReverse;

            if (!IsInitialized)
                return ret;

            var request = new OneCommandProtocol(isReverse ? (byte)0x01 : (byte)0x00);
            ret = NormalWrite((byte)command, request);

            return ret;
        }

        /// <summary>
        /// Returns the nine slots as read; on a Length mismatch the list is empty and false is
        /// returned.
        /// </summary>
        public bool GetAnimationModes(out List<AnimationMode> modes)
        {
            modes = new List<AnimationMode>();
            var ret = false;
            var command = Command.AnimationMode;

            if (!IsInitialized)
                return ret;

            var request = new AnimationModeProtocol();
            ret = NormalRead((byte)command, ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(AnimationModeProtocol)) - 1)
            {                
                modes = new List<AnimationMode>(request.Modes);
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Always sends nine slots: extra list entries are dropped and missing ones become
        /// NoAnimation. isRestart sets the restart byte.
        /// </summary>
        public bool SetAnimationModes(List<AnimationMode> modes, bool isRestart = true)
        {
            var ret = false;
            var command = Command.AnimationMode;

            if (!IsInitialized)
                return ret;

            var objs = new AnimationMode[MAX_ANIMATION];
            for (int i = 0; i < MAX_ANIMATION; i++)
            {
                if (modes.Count > i)
                {
                    objs[i] = modes[i];
                }
                else
                {
                    objs[i] = AnimationMode.NoAnimation;
                }
            }

            var restart = isRestart ? (byte)0x01 : (byte)0x00;
            var request = new AnimationModeProtocol(objs, restart);
            ret = NormalWrite((byte)command, request);

            return ret;
        }

        /// <summary>
        /// Writes three 0xFF bytes, waits 10 ms, then reads three flags where 0x01 means used. The
        /// read runs whether or not that write succeeded.
        /// </summary>
        public bool GetAnimationUsed(out List<bool> useds)
        {
            useds = new List<bool>();
            var ret = false;
            var command = Command.AnimationUsed;

            if (!IsInitialized)
                return ret;

            var reference = new ThreeCommandProtocol(new byte[] { 0xFF, 0xFF, 0xFF });
            ret = NormalWrite((byte)command, reference);

            if (ret)
            {
                Thread.Sleep(10);
            }

            var request = new ThreeCommandProtocol();
            ret = NormalRead((byte)command, ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(ThreeCommandProtocol)) - 1)
            {
                var datas = request.Data;
                for (int i = 0; i < datas.Length; i++)
                {
                    useds.Add(datas[i] == 0x01);
                }
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Reads the animation area's start address and per-item size; TotalSize is ignored.
        /// </summary>
        public bool GetAnimationAdrSize(out UInt32 startAddress, out UInt32 oneSize)
        {
            startAddress = 0;
            oneSize = 0;
            var ret = false;
            var command = Command.AdrSizeAnimation;

            if (!IsInitialized)
                return ret;

            var request = new PictureAdrSizeProtocol();
            ret = NormalRead((byte)command, ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(PictureAdrSizeProtocol)) - 1)
            {
                startAddress = request.StartAddress;
                oneSize = request.OneSize;
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Returns the sixteen picture slots as read.
        /// </summary>
        public bool GetPictureModes(out List<PictureMode> modes)
        {
            modes = new List<PictureMode>();
            var ret = false;
            var command = Command.PictureMode;

            if (!IsInitialized)
                return ret;

            var request = new PictureModeProtocol();
            ret = NormalRead((byte)command, ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(PictureModeProtocol)) - 1)
            {
                modes = new List<PictureMode>(request.Modes);
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Pads or trims to sixteen slots, filling gaps with NoPicture.
        /// </summary>
        public bool SetPictureModes(List<PictureMode> modes, bool isRestart = true)
        {
            var ret = false;
            var command = Command.PictureMode;

            if (!IsInitialized)
                return ret;

            var objs = new PictureMode[MAX_PICTURE];
            for (int i = 0; i < MAX_PICTURE; i++)
            {
                if (modes.Count > i)
                {
                    objs[i] = modes[i];
                }
                else
                {
                    objs[i] = PictureMode.NoPicture;
                }
            }

            var restart = isRestart ? (byte)0x01 : (byte)0x00;
            var request = new PictureModeProtocol(objs, restart);
            ret = NormalWrite((byte)command, request);

            return ret;
        }

        /// <summary>
        /// Same write-then-read sequence as GetAnimationUsed but with eight bytes.
        /// </summary>
        public bool GetPictureUsed(out List<bool> useds)
        {
            useds = new List<bool>();
            var ret = false;
            var command = Command.PictureUsed;

            if (!IsInitialized)
                return ret;

            var reference = new EightCommandProtocol(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
            ret = NormalWrite((byte)command, reference);

            if (ret)
            {
                Thread.Sleep(10);
            }

            var request = new EightCommandProtocol();
            ret = NormalRead((byte)command, ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(EightCommandProtocol)) - 1)
            {
                var datas = request.Data;
                for (int i = 0; i < datas.Length; i++)
                {
                    useds.Add(datas[i] == 0x01);
                }
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Reads the picture area's start address and per-item size.
        /// </summary>
        public bool GetPictureAdrSize(out UInt32 startAddress, out UInt32 oneSize)
        {
            startAddress = 0;
            oneSize = 0;
            var ret = false;
            var command = Command.AdrSizePicture;

            if (!IsInitialized)
                return ret;

            var request = new PictureAdrSizeProtocol();
            ret = NormalRead((byte)command, ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(PictureAdrSizeProtocol)) - 1)
            {
                startAddress = request.StartAddress;
                oneSize = request.OneSize;
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Returns all sixteen id bytes, including 0xFF entries.
        /// </summary>
        public bool GetDisplayIDs(out List<byte> ids)
        {
            ids = new List<byte>();
            var ret = false;
            var command = Command.IDMode;

            if (!IsInitialized)
                return ret;

            var request = new DisplayIDsProtocol();
            ret = NormalRead((byte)command, ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(DisplayIDsProtocol)) - 1)
            {
                ids = request.IDs.ToList();
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Sends exactly sixteen ids, with 0xFF in unused slots and extra ids dropped.
        /// </summary>
        public bool SetDisplayIDs(List<byte> ids, bool isRestart = true)
        {
            var ret = false;
            var command = Command.IDMode;

            if (!IsInitialized)
                return ret;

            var objs = new byte[MAX_DISPLAY_ID];
            for (int i = 0; i < MAX_DISPLAY_ID; i++)
            {
                if (ids.Count > i)
                {
                    objs[i] = ids[i];
                }
                else
                {
                    objs[i] = 0xFF;
                }
            }

            var restart = isRestart ? (byte)0x01 : (byte)0x00;
            var request = new DisplayIDsProtocol(objs, restart);
            ret = NormalWrite((byte)command, request);

            return ret;
        }

        /// <summary>
        /// Sends one id and its 16-bit value with no wait.
        /// </summary>
        public bool SetIDValue(byte id, UInt16 value)
        {
            var ret = false;
            var command = Command.IDValue;

            if (!IsInitialized)
                return ret;

            var request = new SetIDValueProtocol(id, value);
            ret = NormalWrite((byte)command, request);

            return ret;
        }

        /// <summary>
        /// Both voltage readers share one cache and timer. A successful bus read stores the values
        /// and starts the 100 ms timer; while it runs, callers get a copy of the cache. The timer's
        /// Elapsed handler stops it, so the next call reads the bus again.
        /// </summary>
        public delegate bool ReadVoltagesFunc(out List<UInt16> voltages);
        private bool ReadVoltagesOriginal(out List<UInt16> voltages)
        {
            voltages = new List<UInt16>();
            var ret = false;
            var command = Command.ReadVoltages;

            if (!IsInitialized)
                return ret;

            // The timer is created on first use and is shared with ReadVoltagesChecksum.
            if (_timerReadVoltages == null)
            {
                _timerReadVoltages = new System.Timers.Timer(100);
                _timerReadVoltages.Elapsed += onTimeReadVoltages;
            }

            // Returns a copy so callers cannot change the cached list.
            if (_timerReadVoltages.Enabled && _voltages != null)
            {
                voltages = new List<ushort>(_voltages);
                return true;
            }

            var request = new ReadVoltagesProtocol();
            ret = NormalRead((byte)command, ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(ReadVoltagesProtocol)) - 1)
            {
                voltages = new List<UInt16>(request.Voltages);

                // Cache and timer are updated only on a valid reply, so a failed read leaves any
                // older cache unused once the timer has stopped.
                _voltages = new List<ushort>(voltages);
                _timerReadVoltages.Start();
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Same caching as ReadVoltagesOriginal, but only a reply that also passes IsVerified is
        /// cached or returned.
        /// </summary>
        private bool ReadVoltagesChecksum(out List<UInt16> voltages)
        {
            voltages = new List<UInt16>();
            var ret = false;
            var command = Command.ReadVoltagesChecksum;

            if (!IsInitialized)
                return ret;

            if (_timerReadVoltages == null)
            {
                _timerReadVoltages = new System.Timers.Timer(100);
                _timerReadVoltages.Elapsed += onTimeReadVoltages;
            }

            if (_timerReadVoltages.Enabled && _voltages != null)
            {
                voltages = new List<ushort>(_voltages);
                return true;
            }

            var request = new ReadVoltagesChecksumProtocol();
            ret = NormalRead((byte)command, ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(ReadVoltagesChecksumProtocol)) - 1 && request.IsVerified)
            {
                voltages = new List<UInt16>(request.Voltages);

                _voltages = new List<ushort>(voltages);
                _timerReadVoltages.Start();
            }
            else
            {
                ret = false;
            }

            return ret;
        }
        /// <summary>
        /// Stops the timer on its first tick, so the cache is served only during the 100 ms after a
        /// successful read.
        /// </summary>
        private void onTimeReadVoltages(Object sender, EventArgs e)
        {
            _timerReadVoltages.Stop();
        }

        /// <summary>
        /// Signature for the plain and checksum OLED temperature readers.
        /// </summary>
        public delegate bool ReadOLEDTempFunc(out int temp);
        /// <summary>
        /// Returns the raw 16-bit value unscaled.
        /// </summary>
        private bool ReadOLEDTempOriginal(out int temp)
        {
            temp = 0;
            var ret = false;
            var command = Command.ReadTemp;

            if (!IsInitialized)
                return ret;

            var request = new ReadTempProtocol();
            ret = NormalRead((byte)command, ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(ReadTempProtocol)) - 1)
            {
                temp = request.Temp;
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Returns the temperature only when Length is 3 and the checksum passes.
        /// </summary>
        private bool ReadOLEDTempChecksum(out int temp)
        {
            temp = 0;
            var ret = false;
            var command = Command.ReadTempChecksum;

            if (!IsInitialized)
                return ret;

            var request = new ReadTempChecksumProtocol();
            ret = NormalRead((byte)command, ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(ReadTempChecksumProtocol)) - 1 && request.IsVerified)
            {
                temp = request.Temp;
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Writes 0x01 to MessageUpdated.
        /// </summary>
        public bool MessageUpdated()
        {
            var ret = false;
            var command = Command.MessageUpdated;

            if (!IsInitialized)
                return ret;

            var request = new OneCommandProtocol(0x01);
            ret = NormalWrite((byte)command, request);

            return ret;
        }

        /// <summary>
        /// Reads the message area through the picture layout and returns only its start address.
        /// </summary>
        public bool GetMessageAdrSize(out UInt32 startAddress)
        {
            startAddress = 0;
            var ret = false;
            var command = Command.AdrSizeMessage;

            if (!IsInitialized)
                return ret;

            var request = new PictureAdrSizeProtocol();
            ret = NormalRead((byte)command, ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(PictureAdrSizeProtocol)) - 1)
            {
                startAddress = request.StartAddress;
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Returns the data area's start address and total size.
        /// </summary>
        public bool GetDataAdrSize(out UInt32 startAddress, out UInt32 totalSize)
        {
            startAddress = 0;
            totalSize = 0;
            var ret = false;
            var command = Command.AdrSizeData;

            if (!IsInitialized)
                return ret;

            var request = new DataAdrSizeProtocol();
            ret = NormalRead((byte)command, ref request);

            if (ret && request.Length == Marshal.SizeOf(typeof(DataAdrSizeProtocol)) - 1)
            {
                startAddress = request.StartAddress;
                totalSize = request.TotalSize;
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Address 1 or 2 selects the first or second sensor register; any other value sends
        /// register 0. Values are copied whenever the bus read succeeds.
        /// </summary>
        public bool GetReadAN3221Step(UInt32 address, ref UInt16 ch1Shunt, ref UInt16 ch2Shunt, ref UInt16 ch3Shunt, ref UInt16 ch1Bus, ref UInt16 ch2Bus, ref UInt16 ch3Bus)
        {
            var command = (byte)0;
            switch (address)
            {
                case 0x01: command = (byte)Command.INA3221_1Step; break;
                case 0x02: command = (byte)Command.INA3221_2Step; break;
            }

            var request = new ReadINA3221Step();
            var ret = NormalRead(command, ref request);

            if (ret)
            {
                ch1Shunt = request.ChannelShunt[0];
                ch2Shunt = request.ChannelShunt[1];
                ch3Shunt = request.ChannelShunt[2];

                ch1Bus = request.ChannelBus[0];
                ch2Bus = request.ChannelBus[1];
                ch3Bus = request.ChannelBus[2];
            }
            return ret;
        }

        /// <summary>
        /// Any address but 1 or 2 throws ArgumentException. The ref values change only when the
        /// checksum passes, but the bus result is returned either way.
        /// </summary>
        public bool GetReadAN3221Voltage(UInt32 address, ref UInt16 ch1Voltage, ref UInt16 ch2Voltage, ref UInt16 ch3Voltage, ref UInt16 ch1BusVoltage, ref UInt16 ch2BusVoltage, ref UInt16 ch3BusVoltage)
        {
            var command = (byte)0;
            switch (address)
            {
                case 0x01: command = (byte)Command.INA3221_1VoltageChecksum; break;
                case 0x02: command = (byte)Command.INA3221_2VoltageChecksum; break;
                default: throw new ArgumentException("Invalid address");
            }

            var request = new ReadINA3221Voltage();
            var ret = NormalRead(command, ref request);

            if (ret && request.IsVerified)
            {
                ch1Voltage = request.ChannelShuntVoltage[0];
                ch2Voltage = request.ChannelShuntVoltage[1];
                ch3Voltage = request.ChannelShuntVoltage[2];

                ch1BusVoltage = request.ChannelBusVoltage[0];
                ch2BusVoltage = request.ChannelBusVoltage[1];
                ch3BusVoltage = request.ChannelBusVoltage[2];
            }

            return ret;
        }

        /// <summary>
        /// Values are raw tenths: 1234 becomes 123.4. An invalid address throws as in the voltage
        /// reader.
        /// </summary>
        public bool GetReadAN3221Watt(UInt32 address, ref float ch1Watt, ref float ch2Watt, ref float ch3Watt)
        {
            var command = (byte)0;
            switch (address)
            {
                case 0x01: command = (byte)Command.INA3221_1WattChecksum; break;
                case 0x02: command = (byte)Command.INA3221_2WattChecksum; break;
                default: throw new ArgumentException("Invalid address");
            }

            var request = new ReadINA3221Watt();
            var ret = NormalRead(command, ref request);

            if (ret && request.IsVerified)
            {
                ch1Watt = (float)request.ch1Watt / 10;
                ch2Watt = (float)request.ch2Watt / 10;
                ch3Watt = (float)request.ch3Watt / 10;
            }

            return ret;
        }

        /// <summary>
        /// Reads all five power values, each divided by 10, from the checksum register; values are
        /// set only when verified.
        /// </summary>
        public bool GetReadPowerWatt(ref float EXT8pin_1, ref float EXT8pin_2, ref float F12V_F, ref float EXT8pin_3, ref float TotalWatt)
        {
            var request = new ReadPowerWatt();
            var ret = NormalRead((byte)Command.PowerWattChecksum, ref request);

            if (ret && request.IsVerified)
            {
                EXT8pin_1 = (float)request.EXT8pin_1Watt / 10;
                EXT8pin_2 = (float)request.EXT8pin_2Watt / 10;
                F12V_F = (float)request.F12V_FWatt / 10;
                EXT8pin_3 = (float)request.EXT8pin_3Watt / 10;
                TotalWatt = (float)request.TotalWatt / 10;
            }

            return ret;
        }

        /// <summary>
        /// Forwards to the bound ReadVoltages delegate and replaces data with a new array on
        /// success; a null delegate gives false.
        /// </summary>
        public bool ReadVmonVoltageOffset(ref UInt16[] data)
        {
            List<UInt16> voltages;
            var ret = false;
            if (ReadVoltages?.Invoke(out voltages) ?? false)
            {
                data = voltages.ToArray();
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Each flag is true when the status byte is anything other than 1, so true means the input
        /// is not reported good.
        /// </summary>
        public bool GetPowerStatus(ref bool pcie12V, ref bool pin6_12V, ref bool pin81_12V, ref bool pin82_12V)
        {
            var request = new Power12VStatus();
            var ret = NormalRead((byte)Command.Power12VStatus, ref request);

            if (ret)
            {
                pcie12V = request.PCIE12V != (byte)Test12Led.Get12VStatusGood;
                pin6_12V = request.PIN6_12V != (byte)Test12Led.Get12VStatusGood;
                pin81_12V = request.PIN81_12V != (byte)Test12Led.Get12VStatusGood;
                pin82_12V = request.PIN82_12V != (byte)Test12Led.Get12VStatusGood;
            }
            return ret;
        }

        /// <summary>
        /// Reads back the test flag and each LED state, treating 1 as entered or on.
        /// </summary>
        public bool GetTest12VAlertLED(ref bool mode, ref bool pcie, ref bool pin6, ref bool pin81, ref bool pin82)
        {
            var request = new Test12vAlertLed();
            var ret = NormalRead((byte)Command.TestPower12VAlertLED, ref request);

            if (ret)
            {
                mode = request.TestModeFlag == (byte)Test12Led.EnterTestMode;
                pcie = request.PCIE12V == (byte)Test12Led.LEDON;
                pin6 = request.PIN6_12V == (byte)Test12Led.LEDON;
                pin81 = request.PIN81_12V == (byte)Test12Led.LEDON;
                pin82 = request.PIN82_12V == (byte)Test12Led.LEDON;
            }
            return ret;
        }

        /// <summary>
        /// Writes the test-mode flag and four LED states as 1 or 0, with no IsInitialized check of
        /// its own beyond NormalWrite's.
        /// </summary>
        public bool SetTest12VAlertLED(bool mode, bool pcie, bool pin6, bool pin81, bool pin82)
        {
            var request = new Test12vAlertLed(
                (byte)(mode ? Test12Led.EnterTestMode : Test12Led.LeaveTestMode),
                (byte)(pcie ? Test12Led.LEDON : Test12Led.LEDOFF),
                (byte)(pin6 ? Test12Led.LEDON : Test12Led.LEDOFF),
                (byte)(pin81 ? Test12Led.LEDON : Test12Led.LEDOFF),
                (byte)(pin82 ? Test12Led.LEDON : Test12Led.LEDOFF));
            return NormalWrite((byte)Command.TestPower12VAlertLED, request);
        }

        /// <summary>
        /// Streams a file to SPI flash in 4096-byte chunks starting at _startAddress, each through
        /// WriteSector, and raises FirmwareUpdating with the chunk index. It stops at the first
        /// failing chunk. _startAddress must be 4096-aligned for the erases to be accepted.
        /// </summary>
        public bool UpdateFlashData(UInt32 _startAddress, string fullname)
        {
            bool ret = true;

            using (FileStream file = new FileStream(fullname, FileMode.Open, FileAccess.Read))
            {
                using (var binReader = new System.IO.BinaryReader(file, Encoding.ASCII))
                {
                    UInt32 startAddress = _startAddress;
                    const int maxSectorSize = 4096;
                    // ReadBytes returns fewer bytes at the end of the file and an empty array
                    // after it, which ends the loop; the Encoding argument does not affect
                    // ReadBytes.
                    byte[] chunk = binReader.ReadBytes(maxSectorSize);
                    int iChunkCnt = 0;
                    while (chunk.Length != 0)
                    {
                        if (!WriteSector(startAddress, chunk))
                        {
                            ret = false;
                            break;
                        }
                        FirmwareUpdating?.Invoke(this, iChunkCnt++);
                        startAddress += (UInt32)maxSectorSize;
                        chunk = binReader.ReadBytes(maxSectorSize);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Erases the 4 KB sector at adrStart, then writes the chunk as 256-byte pages,
        /// zero-padding the last one. A 4096-byte chunk gives 16 pages; a 1000-byte chunk gives 4
        /// pages, the last holding 232 bytes and 24 zeros. With isVerify each page is read back and
        /// compared.
        /// </summary>
        public bool WriteSector(UInt32 adrStart, byte[] chunk, bool isVerify = false)
        {
            bool ret = false;
            ret = eraseSector(adrStart);
            if (ret == false)
                return false;

            UInt32 adrWrite = adrStart;
            int remainNum = chunk.Length;
            // i counts pages while remainNum falls by 256 each pass, so the copy offset is i ×
            // 256.
            for (int i = 0; remainNum > 0; i++, remainNum -= WriteDataSize)
            {
                byte[] dataTemp = new byte[WriteDataSize];
                int len = (remainNum >= WriteDataSize) ? WriteDataSize : remainNum;
                Array.Copy(chunk, i * WriteDataSize, dataTemp, 0, len);
                List<byte> dataList = new List<byte>(dataTemp);
                // Up to five attempts per page: a failed send returns at once, while a failed busy
                // wait sends the page again.
                for (int j = 0; j < 5; j++)
                {
                    ret = SpiSetFlashAddressData(adrWrite, dataList);
                    if (ret == false)
                        return false;

                    ret = waitBusy();
                    if (ret == true)
                        break;
                }
                if (ret == false) return false;

                // Verification compares the padded 256-byte page, so the zero padding must read
                // back as zeros too.
                if (isVerify == true)
                {
                    ret = verifyData(adrWrite, dataList);
                    if (ret == false)
                        return false;
                }

                adrWrite += WriteDataSize;
            }

            return true;
        }

        /// <summary>
        /// Erases one 4 KB sector with up to five attempts. A rejected erase command ends at once,
        /// and only a failed busy wait is retried.
        /// </summary>
        private bool eraseSector(UInt32 address)
        {
            bool ret = false;
            for (int j = 0; j < 5; j++)
            {
                ret = SpiEraseSector(SpiSize.Sector_4K, address);
                if (ret == false)
                    return false;

                ret = waitBusy();
                if (ret == true)
                    break;
            }
            return ret;
        }

        /// <summary>
        /// This polls the SPI status until the controller reports success or failure. It waits 20
        /// ms between busy polls. A failed status read, or any other status, ends the wait as a
        /// failure.
        /// </summary>
        private bool waitBusy()
        {
            bool ret = false;
            bool isBusy = true;
            while (isBusy)
            {
                SpiStatus spiStatus = SpiStatus.CommandSuccess;
                if (SpiReadStatus(out spiStatus))
                {
                    switch (spiStatus)
                    {
                        case SpiStatus.CommandSuccess:
                            // Waits 5 ms more before reporting success.
                            Thread.Sleep(5);
                            isBusy = false;
                            ret = true;
                            break;
                        case SpiStatus.CommandFail:
                        default:
                            isBusy = false;
                            break;
                        case SpiStatus.Busy:
                            Thread.Sleep(20);
                            break;
                    }
                }
                else
                    isBusy = false;
            }
            return ret;
        }

        /// <summary>
        /// Sets the read address, reads one page and compares it byte for byte with what was
        /// written.
        /// </summary>
        private bool verifyData(UInt32 address, List<byte> buffer)
        {
            bool ret = SpiSetFlashAddress(address);
            if (ret == false)
                return false;

            List<byte> buffer_read = new List<byte>();
            ret = SpiGetFlashData(buffer_read);
            if (ret == false)
                return false;

            // A read that failed its checksum leaves the list empty, and this length check then
            // fails it.
            if (buffer_read.Count < buffer.Count)
                return false;

            for (int i = 0; i < buffer.Count; i++)
            {
                if (buffer[i] != buffer_read[i])
                    return false;
            }

            return true;
        }

        #region II2cDevice

        /// <summary>
        /// I2C slave address used by every transfer; the constructor sets it, with 0x5A as the
        /// default.
        /// </summary>
        public byte SlaveAddr { get; set; }

        /// <summary>
        /// Ignores enable and always saves the current profile.
        /// </summary>
        public bool ApplyToFlash(bool enable)
        {
            return SaveNowProfile();
        }

        /// <summary>
        /// Writes the enable or disable key and reads the register back; success needs 0xFC after
        /// enabling or 0xFE after disabling in the first byte.
        /// </summary>
        public bool EnableWrite(bool enable = true)
        {
            var ret = false;
            var command = Command.EnableWrite;

            if (!IsInitialized)
                return ret;

            var request = new EnableWriteProtocol(enable);
            ret = NormalWrite((byte)command, request);

            if (ret)
            {
                ret = NormalRead((byte)command, ref request);

                if (ret && request.Length == 4)
                {
                    ret = request.Data[0] == (enable ? (byte)0xFC : (byte)0xFE);
                }
            }

            return ret;
        }

        /// <summary>
        /// Always reports failure.
        /// </summary>
        public bool EnableWriteNV(bool enable)
        {
            return false;
        }

        /// <summary>
        /// Static, so transfers from every instance, and so every GPU, run one at a time.
        /// </summary>
        private static object _locker = new object();
        /// <summary>
        /// Single-byte read with up to 100 attempts 50 ms apart; data changes only on success.
        /// </summary>
        public bool NormalRead(byte reg, ref byte data)
        {
            bool ret = false;
            if (!IsInitialized)
            {
                return ret;
            }

            for (int i = 0; i < _tryCount; i++)
            {
                var buffer = new byte[1];
                lock (_locker)
                {
                    ret = _nvapi.getNormalRead(GpuIndex, SlaveAddr, reg, buffer, _portId);
                }
                if (ret)
                {
                    data = buffer[0];
                    break;
                }
                Thread.Sleep(50);
            }
            return ret;
        }

        /// <summary>
        /// Single-byte write; bRetry false allows one attempt, otherwise up to 100 with 50 ms
        /// between.
        /// </summary>
        public bool NormalWrite(byte reg, byte data, bool bRetry = true)
        {
            bool ret = false;
            if (!IsInitialized)
            {
                return ret;
            }

            var count = bRetry ? _tryCount : 1;
            for (int i = 0; i < count; i++)
            {
                var buffer = new byte[] { data };
                lock (_locker)
                {
                    ret = _nvapi.setNormalWrite(GpuIndex, SlaveAddr, reg, buffer, _portId);
                }
                if (ret)
                {
                    break;
                }
                Thread.Sleep(50);
            }
            return ret;
        }

        /// <summary>
        /// Serializes the passed object so the read buffer has exactly its size; the caller's
        /// template type therefore fixes how many bytes are read. On success the buffer is
        /// deserialized back into data.
        /// </summary>
        public bool NormalRead<T>(byte reg, ref T data)
        {
            bool ret = false;
            if (!IsInitialized)
            {
                return ret;
            }

            var buffer = StructToByteArrayConverter.Serialize(data);
            for (int i = 0; i < _tryCountRead; i++)
            {
                lock (_locker)
                {
                    ret = _nvapi.getNormalRead(GpuIndex, SlaveAddr, reg, buffer, _portId);
                }
                if (ret)
                {
                    data = StructToByteArrayConverter.Deserialize<T>(buffer);
                    break;
                }
                // Reads retry only five times, 5 ms apart, much shorter than writes.
                Thread.Sleep(5);
            }
            return ret;
        }

        /// <summary>
        /// Structured write with the same retry rules as the single-byte overload.
        /// </summary>
        public bool NormalWrite<T>(byte reg, T data, bool bRetry = true)
        {
            bool ret = false;
            if (!IsInitialized)
            {
                return ret;
            }

            var count = bRetry ? _tryCount : 1;
            for (int i = 0; i < count; i++)
            {

                // The request is serialized again on every attempt; the lock is held only for the
                // NvApi call, not during the sleep.
                var buffer = StructToByteArrayConverter.Serialize(data);
                lock (_locker)
                {
                    ret = _nvapi.setNormalWrite(GpuIndex, SlaveAddr, reg, buffer, _portId);
                }
                if (ret)
                {
                    break;
                }
                Thread.Sleep(50);
            }
            return ret;
        }

        #endregion
    }
}
