/*
 * Direction as a byte: two-way, left-to-right, right-to-left, or NOP at 0xff.
 */
namespace Library.Hardware.RTX30
{
    public enum Direction : byte
    {
        TwoWay,
        LeftToRight,
        RightToLeft,
        NOP = 0xff
    }
}
