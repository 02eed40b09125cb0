/*
 * Bit flags, one per LED zone, that combine with |; All is 0x0F and None is 0.
 */
using System;

namespace Library.Hardware.RTX30
{
    [Flags]
    public enum LedZone : byte
    {
        None = 0,
        TopView = 1 << 0,
        FrontSideView = 1 << 1,
        BackView = 1 << 2,
        External = 1 << 3,
        All = TopView | FrontSideView | BackView | External
    }
}
