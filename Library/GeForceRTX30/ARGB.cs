using System.Runtime.InteropServices;

namespace Library.GeForceRTX30
{
    /// <summary>
    /// One LED colour as the controller reads it: brightness first, then red, green and blue, 4
    /// bytes with no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ARGB
    {
        public byte Brightness;
        public byte Red;
        public byte Green;
        public byte Blue;

        public ARGB(byte a, byte r, byte g, byte b)
        {
            Brightness = a; Red = r; Green = g; Blue = b;
        }
    }
}
