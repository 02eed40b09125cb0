/*
 * Register-level I2C access at a settable slave address, with EnableWrite, EnableWriteNV and
 * ApplyToFlash switches; every call returns success as a bool.
 */
namespace Library.Interface
{
    public interface II2cDevice
    {
        byte SlaveAddr { get; set; }

        bool NormalRead(byte reg, ref byte data);
        bool NormalWrite(byte reg, byte data, bool bRetry = true);

        bool EnableWrite(bool enable);
        bool EnableWriteNV(bool enable);
        bool ApplyToFlash(bool enable);
    }
}
