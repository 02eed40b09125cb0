/*
 * Declares entry points A1 and A2 of native library PX1x64, each taking an address, a byte by
 * reference, a count and a unit size.
 */
using System.Runtime.InteropServices;


namespace Library.Hardware
{
    public static class PhysicalMemory
    {
        [DllImport("PX1x64", EntryPoint = "A1", CharSet = CharSet.Unicode)]
        public static extern long ReadValue(ulong address, out byte buffer, ulong count, ulong unitSize);
        [DllImport("PX1x64", EntryPoint = "A2", CharSet = CharSet.Unicode)]
        public static extern void Read(ulong address, ref byte buffer, ulong count, ulong unitSize);
    }
}
