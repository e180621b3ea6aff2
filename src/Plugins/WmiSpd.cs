/*
 * Reads SPD data and layout values for one memory device handle by filling a register set with
 * 0xA3 in AL, 0x63 in AH, the handle and a request code, then sending it through the injected
 * IA3Caller. Every public method goes through SpdReadWrite, which asks for a 32-byte return buffer
 * and turns the status left in AX into either that buffer or an exception. Size and area values
 * are read back from CX or BX of the same registers after the call returns.
 */
using System;
using System.Runtime.Versioning;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Exceptions;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    [SupportedOSPlatform("windows")]
    public class WmiSpd : ISpd
    {
        /// <summary>
        /// Status codes as they appear in the 16-bit AX after a call; 0xFFFF is -1 seen as an
        /// unsigned word.
        /// </summary>
        private enum SpdError : int
        {
            Nonspecific = 0xFFFF, //error resulted in -1
            WriteRequestedProtectedArea = 0xFFFE,
            InvalidHandle = 0xFFFD,
            RequestOutsideSpdRange = 0xFFFC,
            NoSpd = 0xFFFB
        }

        /// <summary>
        /// Not checked in the constructor, so a null caller only fails on the first request.
        /// </summary>
        private readonly IA3Caller _caller;

        // set to 0xA3
        private readonly byte _A3Al = 0xA3;

        // set to 63h
        private readonly byte _SpdAh = 0x63;

        private enum SpdRequest : int
        {
            ReadSpd = 0,
            WriteSpd = 1,
            SpdSize = 2,
            CustomerUseAreaBase = 3,
            CustomerUseAreaSize = 4
        }

        public int Handle { get; }

        public WmiSpd(int handle, IA3Caller caller)
        {
            Handle = handle;
            _caller = caller;
        }

        public byte[] GetData(int baseBlocks, int count)
        {
            Regs regs = new Regs();
            regs.H.Al = _A3Al;
            regs.H.Ah = _SpdAh;
            regs.W.Bx = (UInt16)Handle;
            // Shifting EBX left by 16 moves the handle just written to BX into the upper half and
            // clears BX for the request code set below.
            regs.D.Ebx = (regs.D.Ebx << 16);
            regs.W.Cx = (UInt16)count;
            // Same packing for ECX: count ends up in the upper half and baseBlocks in CX, so count
            // 4 and baseBlocks 2 give ECX 0x00040002.
            regs.D.Ecx = (regs.D.Ecx << 16);
            regs.W.Cx = (UInt16)baseBlocks;
            regs.H.Bl = (byte)SpdRequest.ReadSpd;

            return SpdReadWrite(ref regs);
        }

        public int GetSize()
        {
            Regs regs = new Regs();
            regs.H.Al = _A3Al;
            regs.H.Ah = _SpdAh;
            regs.W.Bx = (UInt16)Handle;
            regs.D.Ebx = (regs.D.Ebx << 16);
            regs.H.Bl = (byte)SpdRequest.SpdSize;
            SpdReadWrite(ref regs);
            // The returned buffer is ignored here; the size comes back in CX of the same
            // registers.
            return regs.W.Cx;
        }

        public int GetCustomerUseAreaBase()
        {
            Regs regs = new Regs();
            regs.H.Al = _A3Al;
            regs.H.Ah = _SpdAh;
            regs.W.Bx = (UInt16)Handle;
            regs.D.Ebx = (regs.D.Ebx << 16);
            regs.H.Bl = (byte)SpdRequest.CustomerUseAreaBase;
            SpdReadWrite(ref regs);
            // Unlike the two size queries, this value is returned in BX.
            return regs.W.Bx;
        }

        public int GetCustomerUseAreaSize()
        {
            Regs regs = new Regs();
            regs.H.Al = _A3Al;
            regs.H.Ah = _SpdAh;
            regs.W.Bx = (UInt16)Handle;
            regs.D.Ebx = (regs.D.Ebx << 16);
            regs.H.Bl = (byte)SpdRequest.CustomerUseAreaSize;
            SpdReadWrite(ref regs);
            return regs.W.Cx;
        }

        private byte[] SpdReadWrite(ref Regs r)
        {
            byte[] output = _caller.SendA3WithRetBuff(ref r, 32);
            // Zero means success; any other AX value is mapped to an exception below.
            SpdError error = (SpdError)r.W.Ax;
            if (error == 0)
            {
                return output;
            }
            else if (error == SpdError.Nonspecific)
            {
                throw new DtpException($"{nameof(GetData)}: Nonspecific error occurred while performing specified function ({error})");
            }
            else if (error == SpdError.WriteRequestedProtectedArea)
            {
                throw new ArgumentException($"{nameof(GetData)}: Write was requested to protected area ({error})");
            }
            else if (error == SpdError.InvalidHandle)
            {
                throw new ArgumentException($"{nameof(GetData)}: Invalid Type 17 Memory Device handle specified ({error})");
            }
            else if (error == SpdError.RequestOutsideSpdRange)
            {
                throw new ArgumentException($"{nameof(GetData)}: Request is outside of SPD range ({error})");
            }
            else if (error == SpdError.NoSpd)
            {
                throw new DtpException($"{nameof(GetData)}: There is no SPD (example: soldered down memory) ({error})");
            }

            // Reached for any nonzero AX not listed in SpdError.
            throw new DtpException($"{nameof(GetData)}: Unknown error occurred while performing specified function ({error})");
        }
    }
}
