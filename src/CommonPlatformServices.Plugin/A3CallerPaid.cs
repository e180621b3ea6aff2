/*
 * Reads test and feature bitmaps. Each getter passes one PaidRequest to ProcessPaidCommand, which
 * fills fresh registers, runs ExecSmi and packs EBX, ECX and EDX into a 96-bit BitArray. When the
 * caller judges AX unsuccessful, it returns null instead.
 */
using System.Collections;
using System.Runtime.Versioning;

using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;



namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    [SupportedOSPlatform("windows")]
    public class A3CallerPaid(IA3Caller caller, IDtpLog log) : IPaid
    {
        private readonly IA3Caller _caller = caller;
        private readonly IDtpLog _log = log;

        public BitArray? ProcessPaidCommand(PaidRequest paidTest)
        {
            // A new Regs for each call, so no values from an earlier call are carried into this
            // one.
            Regs callRegs = new();
            callRegs.H.Al = 0xa3;
            // AH carries the request, so PaidRequest values are cut to one byte.
            callRegs.H.Ah = (byte)paidTest;

            _caller.ExecSmi(ref callRegs);
            // Success is decided by the caller's check of AX after the call, not by this class.
            if (!_caller.IsCommandSuccess(callRegs.W.Ax))
            {
                _log.Debug($"{nameof(ProcessPaidCommand)}: PAID is not supported (AX is 0x{callRegs.W.Ax:X})");
                return null;
            }
            // EBX fills bits 0–31, ECX bits 32–63 and EDX bits 64–95, lowest bit first; the
            // uint-to-int casts keep the bit patterns.
            return new BitArray(new int[] { (int)callRegs.D.Ebx, (int)callRegs.D.Ecx, (int)callRegs.D.Edx });
        }

        public BitArray? GetTestsResults()
        {
            return ProcessPaidCommand(PaidRequest.TestsResults);
        }

        public BitArray? GetTestsBlocked()
        {
            return ProcessPaidCommand(PaidRequest.TestsBlocked);
        }

        public BitArray? GetTestsSupported()
        {
            return ProcessPaidCommand(PaidRequest.TestsSupported);
        }

        public BitArray? GetTestsResultsHistory()
        {
            return ProcessPaidCommand(PaidRequest.TestsResultsHistory);
        }

        public BitArray? GetFeaturesSupported()
        {
            return ProcessPaidCommand(PaidRequest.FeaturesSupported);
        }

        public BitArray? GetFeaturesStatus()
        {
            return ProcessPaidCommand(PaidRequest.FeaturesStatus);
        }

    }
}
