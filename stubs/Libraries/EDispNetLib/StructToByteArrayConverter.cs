// Stand-in for EDispNetLib, an outside library that is not served by any registry.
// Only what this project uses: turning a formatted class or struct into its marshalled bytes and back.
using System;
using System.Runtime.InteropServices;

namespace EDispNetLib.Converters
{
    public static class StructToByteArrayConverter
    {
        /// <summary>
        /// Exactly Marshal.SizeOf bytes of the marshalled object. Memory starts zeroed, so a null
        /// fixed-size array field comes out as zeros.
        /// </summary>
        public static byte[] Serialize<T>(T data)
        {
            var bytes = new byte[Marshal.SizeOf(data)];
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(data, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }
            return bytes;
        }

        /// <summary>
        /// A new T read from bytes laid out as Serialize writes them.
        /// </summary>
        public static T Deserialize<T>(byte[] bytes)
        {
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
