/*
 * Fan control modes: unknown, hardware-automatic, software-automatic or manual.
 */
namespace Library.Enumeration
{
    public enum FanMode
    {
        UNKNOWN,
        AUTO_HARDWARE,
        AUTO_SOFTWARE,
        MANUAL
    }
}
