/*
 * Flash erase sizes, plus a status byte where zero means success, bit 0 means failure and bit 7
 * means busy.
 */
using System;

namespace Library.Hardware.RTX30
{
    public enum SpiSize : byte
    {
        Sector_4K,
        Block_32K,
        Block_64K,
    }

    [Flags]
    public enum SpiStatus : byte
    {
        CommandSuccess = 0,
        CommandFail = 1 << 0,
        Busy = 1 << 7,
    }
}
