/*
 * Adds generic overloads that read or write a value of any type T.
 */
namespace Library.Interface
{
    public interface II2cDevice2 : II2cDevice
    {
        bool NormalRead<T>(byte reg, ref T data);
        bool NormalWrite<T>(byte reg, T data, bool bRetry = true);
    }
}
