/*
 * Implements A3 BIOS calls once over an abstract CallBios, with two transports: a WMI diagnostics
 * class and the driver API's software SMI. Every public call goes through Execute, which calls
 * CallBios and then raises SmiOccurred. SendA3Cmd puts 0xA3 in AL, the function in AH and the
 * selectors in BL and BH, and returns the registers the BIOS left. An AX below 0xFFF0 counts as
 * success. Either transport throws NotSupportedException when it cannot reach the BIOS, and that
 * exception passes through every public method.
 */
using System;
using System.Linq;
using System.Management;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Common.Utilities.Extensions;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    /// <summary>
    /// Makes the A3 calls on top of one transport's SMI call.
    /// </summary>
    public abstract class A3CallerBase : IA3Caller
    {
        protected readonly IDtpLog? _log;

        protected A3CallerBase(IDtpLog? log)
        {
            _log = log;
        }

        public event EventHandler<SmiEventArgs>? SmiOccurred;

        /// <summary>
        /// Calls the BIOS with the registers and the data buffer; the BIOS's answer is left in both.
        /// Throws NotSupportedException when the transport is not available.
        /// </summary>
        protected abstract void CallBios(ref Regs regs, byte[] buffer);

        private void Execute(ref Regs regs, byte[] buffer)
        {
            CallBios(ref regs, buffer);
            // The event is raised only when CallBios returns normally, so a failed call raises
            // none.
            SmiOccurred.SafeInvoke(this, new SmiEventArgs());
        }

        public void ExecSmi(ref Regs regs)
        {
            // Register-only calls pass an empty buffer.
            Execute(ref regs, []);
        }

        public byte[] SendA3WithRetBuff(ref Regs regs, uint bufferSize, bool keepBufferOnError = false)
        {
            var buffer = new byte[bufferSize];
            Execute(ref regs, buffer);
            // A failing AX gives an empty array unless keepBufferOnError is set. For example, AX
            // 0xFFFE gives [] while AX 0x0000 gives the filled buffer.
            return keepBufferOnError || IsCommandSuccess(regs.W.Ax) ? buffer : [];
        }

        public Regs SendA3Cmd(byte function, byte bl, byte bh)
        {
            var regs = new Regs();
            regs.H.Al = 0xA3;
            // AH selects the function and BH the selector; for example, 0x21 (BATTERY) with 0x00
            // (GET_INFO).
            regs.H.Ah = function;
            regs.H.Bl = bl;
            regs.H.Bh = bh;
            ExecSmi(ref regs);
            return regs;
        }

        /// <summary>
        /// AX is returned without a success check; callers test it with IsCommandSuccess.
        /// </summary>
        public ushort SendA3CmdRetVal(byte function, byte bl, byte bh) => SendA3Cmd(function, bl, bh).W.Ax;

        public (ushort AX, ushort BX) SendA3CmdRetAxBxVal(byte function, byte bl, byte bh)
        {
            var regs = SendA3Cmd(function, bl, bh);
            return (regs.W.Ax, regs.W.Bx);
        }

        /// <summary>
        /// 0xFFF0 through 0xFFFF are error codes: 0xFFEF succeeds and 0xFFFF fails.
        /// </summary>
        public bool IsCommandSuccess(ushort ax) => ax < 0xFFF0;
    }

    /// <summary>
    /// A3 calls through the BIOS's WMI diagnostics class.
    /// </summary>
    public class A3CallerWmi : A3CallerBase
    {
        private const string DiagnosticsNamespace = @"root\dcim\sysman\diagnostics";
        private const string DiagnosticsClass = "LegacyDiags";
        private const string SmiMethod = "CallSmi";

        private readonly ManagementObject? _instance;
        private readonly object _wmiLock = new();

        public A3CallerWmi(IDtpLog? log) : base(log)
        {
            try
            {
                // When the class is missing or has no instances, _instance stays null.
                // Construction still succeeds, and the first call throws NotSupportedException
                // instead.
                _instance = new SmarterWmiHelper(DiagnosticsNamespace, DiagnosticsClass).Get().FirstOrDefault();
            }
            catch (ManagementException ex)
            {
                _log?.Debug($"A3 WMI class not found: {ex.Message}");
            }
        }

        protected override void CallBios(ref Regs regs, byte[] buffer)
        {
            if (_instance == null)
            {
                throw new NotSupportedException($"{DiagnosticsClass} WMI class is not available");
            }

            // The lock serializes calls on this caller's WMI instance.
            lock (_wmiLock)
            {
                using var inParams = _instance.GetMethodParameters(SmiMethod);
                // Six 32-bit registers go in and come back in the fixed order EAX, EBX, ECX, EDX,
                // ESI, EDI.
                inParams["Registers"] = new[] { regs.D.Eax, regs.D.Ebx, regs.D.Ecx, regs.D.Edx, regs.D.Esi, regs.D.Edi };
                inParams["Buffer"] = buffer;
                using var outParams = _instance.InvokeMethod(SmiMethod, inParams, null);
                var registers = (uint[])outParams["Registers"];
                // All six registers are replaced. The returned buffer is copied into the caller's
                // own array, so SendA3WithRetBuff returns the array it allocated; CopyTo throws if
                // the returned buffer is longer.
                regs.D = new Regs.DWordRegs { Eax = registers[0], Ebx = registers[1], Ecx = registers[2], Edx = registers[3], Esi = registers[4], Edi = registers[5] };
                ((byte[])outParams["Buffer"]).CopyTo(buffer, 0);
            }
        }
    }

    /// <summary>
    /// A3 calls through the software SMI of the driver API.
    /// </summary>
    public class A3CallerSwSmi : A3CallerBase
    {
        private readonly DbUtilApiInvoker _nativeInvoker;

        public A3CallerSwSmi(IDtpLog? log) : base(log)
        {
            _nativeInvoker = new DbUtilApiInvoker(log);
        }

        protected override void CallBios(ref Regs regs, byte[] buffer)
        {
            DBUL_STATUS status = DBUL_STATUS.OK;
            // The status starts as OK and is overwritten by ExecuteSmi. Any nonzero return becomes
            // NotSupportedException with that status in the message.
            if (_nativeInvoker.ExecuteSmi(ref regs, buffer, ref status) != 0)
            {
                throw new NotSupportedException($"{nameof(DbUtilApiInvoker)}.{nameof(_nativeInvoker.ExecuteSmi)}() returned a bad status: {status}");
            }
        }
    }
}
