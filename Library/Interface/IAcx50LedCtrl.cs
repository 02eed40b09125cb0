/*
 * LED control contract covering a mode byte, fixed GPU, power and memory colors, or
 * temperature-banded colors. Getters fill a ref argument, and each call returns whether it
 * succeeded.
 */
using System.Windows.Media;


namespace Library.Interface
{
    public struct AmbientColor
    {
        public Color crGpu, crPower, crMemory;
    }

    public interface IAcx50LedCtrl
    {
        bool IsInitialized { get; }

        bool GetMode(ref byte mode);
        bool SetMode(byte mode);

        bool GetLed(ref AmbientColor color);
        bool SetLed(AmbientColor color);

        bool GetLed(ref TemperatureColors colors);
        bool SetLed(TemperatureColors colors);
    }
}
