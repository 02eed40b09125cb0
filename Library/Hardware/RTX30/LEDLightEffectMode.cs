/*
 * LED effects numbered 0 (StaticOff) through 11 (LedMapping), with NOP at 0xff, outside that
 * range.
 */
namespace Library.Hardware.RTX30
{
    public enum LEDLightEffectMode : byte
    {
        StaticOff,
        StaticOn,
        Breathing,
        Rainbow,
        Pulse,
        RainbowWave,
        Wave,
        Star,
        ColorStack,
        Temperature,
        SingleControl,
        LedMapping,
        NOP = 0xff
    }
}
