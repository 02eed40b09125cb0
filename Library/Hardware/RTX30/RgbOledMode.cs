/*
 * Display modes with explicit byte codes from 0x00 to 0x04.
 */
namespace Library.Hardware.RTX30
{
    public enum RgbOledMode : byte
    {
        Default = 0x00,
        Animation = 0x01,
        Monitoring = 0x02,
        Message = 0x03,
        Picture = 0x04
    }
}
