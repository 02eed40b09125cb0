using System.Runtime.InteropServices;

namespace Library.GeForceRTX30
{
    /// <summary>
    /// One LED colour without brightness, 3 bytes with no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RGB
    {
        public byte Red;
        public byte Green;
        public byte Blue;

        /// <summary>
        /// The byte sum of the three channels, wrapping at 256.
        /// </summary>
        public byte CheckSum()
        {
            return (byte)(Red + Green + Blue);
        }
    }
}
