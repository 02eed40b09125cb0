using System.Runtime.InteropServices;


namespace Library.Hardware
{
    public static class R0
    {
        /// <summary>
        /// Native calls into PX1x64 moving count units of unitSize bytes at a raw address, starting
        /// at the given buffer byte.
        /// </summary>
        [DllImport("PX1x64", CharSet = CharSet.Unicode)]
        public static extern long A1(ulong address, out byte buffer, ulong count, ulong unitSize);
        [DllImport("PX1x64", CharSet = CharSet.Unicode)]
        public static extern void A2(ulong address, ref byte buffer, ulong count, ulong unitSize);
    }
}
