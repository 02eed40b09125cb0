/*
 * Returns an int for a given Reg value, plus an initialization flag.
 */
using Library.Enumeration.Icx;


namespace Library.Interface.Icx
{
    public interface ITemperature
    {
        bool IsInitialized { get; }
        int GetValue(Reg tempName);
    }
}
