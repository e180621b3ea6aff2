/*
 * Thin P/Invoke wrappers over DbUtilApi.dll for a software SMI with a register block and data
 * buffer, and for 32- and 64-bit CPU MMIO reads. Results come back through the int return and the
 * ref status; nothing is caught here, so a missing DLL throws DllNotFoundException to the caller.
 */
using System.Runtime.InteropServices;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    public enum DBUL_STATUS
    {
        /// <summary>
        /// Only success is named; any other status arrives as an unnamed value of the enum.
        /// </summary>
        OK = 0
    }

    /// <summary>
    /// Calls the driver API library: software SMI and CPU MMIO reads. Each call returns 0 on success, else the status tells why.
    /// </summary>
    public class DbUtilApiInvoker
    {
        private const string DbUtilLibrary = "DbUtilApi.dll";

        private readonly IDtpLog? _log;

        public DbUtilApiInvoker(IDtpLog? log)
        {
            _log = log;
        }

        [DllImport(DbUtilLibrary)]
        private static extern int DbUtilExecuteSmi(ref Regs regs, byte[] buffer, uint length, ref DBUL_STATUS status);

        [DllImport(DbUtilLibrary)]
        private static extern int DbUtilReadCpuMmio32(int offset, ref int value, ref DBUL_STATUS status);

        [DllImport(DbUtilLibrary)]
        private static extern int DbUtilReadCpuMmio64(int offset, ref long value, ref DBUL_STATUS status);

        public int ExecuteSmi(ref Regs regs, byte[] buffer, ref DBUL_STATUS status)
        {
            // The length comes from the buffer itself, so it always matches; regs is passed by
            // reference so the native call can write registers back.
            return DbUtilExecuteSmi(ref regs, buffer, (uint)buffer.Length, ref status);
        }

        public int ReadCpuMmio32(int offset, ref int value, ref DBUL_STATUS status)
        {
            return DbUtilReadCpuMmio32(offset, ref value, ref status);
        }

        public int ReadCpuMmio64(int offset, ref long value, ref DBUL_STATUS status)
        {
            return DbUtilReadCpuMmio64(offset, ref value, ref status);
        }
    }
}
