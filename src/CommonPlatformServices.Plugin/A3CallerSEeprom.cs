/*
 * Queries serial EEPROM sizes and reads pages through the A3 register call, with AH set to 0x50
 * and CH choosing the operation. GetSEeprom returns BX for the size queries, or 0 when AX reports
 * failure. ReadSEepromPage first asks for the page size, then passes it with the page number to
 * SendA3WithRetBuff and wraps the result in a BitArray.
 */
using System.Collections;
using System.Runtime.Versioning;

using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

using System.Buffers.Binary;


namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    public class A3CallerSEeprom(IA3Caller caller, IDtpLog log) : ISEeprom
    {
        private readonly IA3Caller _caller = caller;
        private readonly IDtpLog _log = log;

        /// <summary>
        /// These values go into CH; values 1 and 2 have no names here.
        /// </summary>
        public enum SEepromRequest
        {
            ReservedBlockSize = 0,
            PageSize = 3,
            ReadPage = 4,
        }

        private ushort GetSEeprom(byte request)
        {
            Regs callRegs = new();
            callRegs.H.Al = 0xa3;
            callRegs.H.Ah = 0x50;
            callRegs.H.Ch = request;

            _caller.ExecSmi(ref callRegs);
            if (!_caller.IsCommandSuccess(callRegs.W.Ax))
            {
                _log.Debug($"{nameof(GetSEeprom)}: Error occurred while reading/writing SEEPROM data (AX is 0x{callRegs.W.Ax:X})");

                // A failed query and a true size of 0 both return 0, so callers can't tell them
                // apart.
                return 0;
            }
            return callRegs.W.Bx;
        }

        public ushort GetSEepromReservedBlockSize()
        {
            return GetSEeprom((byte)SEepromRequest.ReservedBlockSize);
        }

        public ushort GetSEepromPageSize()
        {
            return GetSEeprom((byte)SEepromRequest.PageSize);
        }

        public BitArray? ReadSEepromPage(ushort page)
        {
            Regs callRegs = new();
            callRegs.H.Al = 0xa3;
            callRegs.H.Ah = 0x50;
            // BX carries the page number in, the same register the size queries read their result
            // from.
            callRegs.W.Bx = page;
            callRegs.H.Ch = (byte)SEepromRequest.ReadPage;

            // The page size is fetched with a separate call on every read; if that query fails,
            // the length passed is 0.
            return new BitArray(_caller.SendA3WithRetBuff(ref callRegs, GetSEepromPageSize()));
        }
    }
}
