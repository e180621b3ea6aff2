/*
 * Converts between byte arrays and structs through the interop marshaller. BytesToStruct pins the
 * array and reads a T at the given offset. StructToBytes writes the struct into a temporary
 * unmanaged block and copies that block into a new array. Both hand the release of their pin or
 * block to a Disposable in a using block.
 */
using System;

using System.Runtime.InteropServices;

using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    public static class ByteMapper
    {
        public static T BytesToStruct<T>(byte[] bytes, int offset = 0)
        {
            var objSize = Marshal.SizeOf(typeof(T));
            // Rejects a read that would run past the end of the array. With an 8-byte T and a
            // 10-byte array, offset 2 passes (2 + 8 = 10) and offset 3 throws (11 > 10).
            if (offset + objSize > bytes.Length)
                throw new ArgumentException("Index out of range", "offset");
            GCHandle pinnedMemBytes = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            using (new Disposable(() =>
            {
                pinnedMemBytes.Free();
            }))
            {
                return (T)Marshal.PtrToStructure(pinnedMemBytes.AddrOfPinnedObject() + offset, typeof(T));
            }
        }

        public static byte[] StructToBytes<T>(T msg) where T : struct
        {
            IntPtr buff = IntPtr.Zero;
            try
            {
                int size = Marshal.SizeOf(typeof(T));
                byte[] buffer = new byte[size];
                buff = Marshal.AllocHGlobal(size);
                using (new Disposable(() =>
                {
                    Marshal.FreeHGlobal(buff);
                }))
                {
                    Marshal.StructureToPtr(msg, buff, true);
                    Marshal.Copy(buff, buffer, 0, size);
                    return buffer;
                }
            }
            catch
            {
                // Any failure in sizing, allocation, marshalling or copying surfaces as this
                // DtpException, without the inner exception.
                throw new DtpException("Error in converting structure into array of bytes.");
            }
        }
    }
}
