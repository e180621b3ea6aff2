/*
 * Calls the native BiosIntf.dll to make A3 and DACI calls to the BIOS. A3CallerBiosIntf plugs into
 * A3CallerBase by overriding CallBios, and it turns any status other than Success into a
 * NotSupportedException. DaciCallerBiosIntf logs the status of each DACI call and hands it back to
 * the caller without throwing.
 */
using System;
using System.Runtime.InteropServices;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    public enum BiosIntfStatus
    {
        /// <summary>
        /// Zero is the only status treated as success; both callers below treat every other value
        /// as a failure.
        /// </summary>
        Success = 0
    }

    public enum PwdType
    {
        Passwd = 0
    }

    /// <summary>
    /// The arguments and results of a DACI token call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TokenData
    {
        /// <summary>
        /// The layout matches DaCallStandardInterface's four arguments and four results: eight
        /// 4-byte fields, or 32 bytes. Class and selector are passed as separate arguments instead.
        /// </summary>
        public uint cbArg1;
        public uint cbArg2;
        public uint cbArg3;
        public uint cbArg4;
        public int cbRes1;
        public uint cbRes2;
        public uint cbRes3;
        public uint cbRes4;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MarshalBiosData
    {
        public TokenData tokenData;
    }

    /// <summary>
    /// The BIOSINTF library's calls (the inbound call interface of Arm64 systems).
    /// </summary>
    internal static class BiosIntfApi
    {
        private const string BiosIntfLibrary = "BiosIntf.dll";

        [DllImport(BiosIntfLibrary)]
        internal static extern BiosIntfStatus BiosIntfCallA3(ref Regs regs, byte[] buffer, uint length);

        [DllImport(BiosIntfLibrary)]
        internal static extern BiosIntfStatus BiosIntfExecuteDaci(ushort daciClass, ushort selector, ref MarshalBiosData data, string password, PwdType pwdType);
    }

    /// <summary>
    /// A3 calls through BIOSINTF.
    /// </summary>
    public class A3CallerBiosIntf : A3CallerBase
    {
        public A3CallerBiosIntf(IDtpLog? log) : base(log)
        {
        }

        protected override void CallBios(ref Regs regs, byte[] buffer)
        {
            // Regs goes by reference, so the BIOS's answer lands back in the caller's registers;
            // the buffer's own length is passed so the library knows how big it is.
            var status = BiosIntfApi.BiosIntfCallA3(ref regs, buffer, (uint)buffer.Length);
            if (status != BiosIntfStatus.Success)
            {
                throw new NotSupportedException($"BIOSIntf A3 call failed: {status}");
            }
        }
    }

    /// <summary>
    /// DACI calls through BIOSINTF.
    /// </summary>
    public class DaciCallerBiosIntf
    {
        private readonly IDtpLog? _log;

        public DaciCallerBiosIntf(IDtpLog? log)
        {
            _log = log;
        }

        public BiosIntfStatus ExecuteDACI(ushort daciClass, ushort selector, ref MarshalBiosData data, string password, PwdType pwdType)
        {
            var status = BiosIntfApi.BiosIntfExecuteDaci(daciClass, selector, ref data, password, pwdType);
            // The log is optional, and the status is returned whether or not there is a log.
            _log?.Debug($"BIOSIntf DACI call {daciClass}/{selector}: {status}");
            return status;
        }
    }
}
