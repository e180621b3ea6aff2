using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml.Linq;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices;

public class A3CallerBiosLog : IBiosLog
{
    private readonly IA3Caller _caller;
    private readonly IDtpLog? _log;

    public A3CallerBiosLog(IA3Caller caller, IDtpLog? log)
    {
        _log = log;
        _caller = caller;
    }

    /// <summary>
    /// Retrieves BIOS log entry based on the desired type, returning the EventLog, EventData, and UTCOffset.
    /// </summary>
    /// <param name="type">Desired category of BIOS log to be returned, such as general, power events, or crisis dumps.</param>
    /// <returns>A list of events of BIOSIntf error codes that correspond to the calls.</returns>
    public List<IBiosLogInstance>? EnumerateBiosLogByType(BiosLogType type)
    {
        try
        {
            List<IBiosLogInstance>? BiosLogEvents = new List<IBiosLogInstance>();
            // Indices run from 0 to 253. The entry that reports end-of-log stops the loop and is
            // not added.
            foreach (var eventIndex in Enumerable.Range(0, 0xFE))
            {
                var index = (byte)eventIndex;
                var regs = new Regs();
                regs.H.Al = 0xA3;
                regs.H.Ah = 0x5F;
                regs.H.Bl = index;
                regs.H.Bh = (byte)type;
                regs.D.Ecx = 16;
                var buffer = _caller.SendA3WithRetBuff(ref regs, 16, true);
                var BiosLog = new WmiBiosLogInstance(regs.W.Ax, index, type, buffer);
                _log?.Trace($"Ax: {regs.W.Ax}, status: {BiosLog.Status}, {nameof(BiosLog.EndOfLog)}: {BiosLog.EndOfLog()}, buffer: {string.Join(null, BiosLog.RawBuffer.Select(b => string.Format("{0:x2}", b)))}");

                if (BiosLog.EndOfLog())
                {
                    break;
                }

                BiosLogEvents.Add(BiosLog);
            }
            return BiosLogEvents;
        }
        catch (Exception ex)
        {
            // Any failure returns an empty list, never null, and discards entries already read.
            _log?.Error("Failure during EnumerateBiosLogByType.")?.Debug(ex);
            return new List<IBiosLogInstance>();
        }
    }

    /// <summary>
    /// Send an A3 call to clear the BIOS log.
    /// The purpose of the BIOS log is to record minimal, critical failure events as well as system status changes, such as power events.
    /// </summary>
    /// <returns>True for success, false for failure.</returns>

    public bool ClearBiosLog()
    {
        try
        {
            // One initial call plus up to 11 retries, each retry followed by a 1 s sleep, so the
            // worst case is about 11 s before giving up. The DtpException thrown below is caught
            // here, so callers only ever see false.
            ushort result = _caller.SendA3CmdRetVal(0x53, 0xFE, 0x00);
            int attempts = 0;
            while (!_caller.IsCommandSuccess(result))
            {
                //Try again
                result = _caller.SendA3CmdRetVal(0x53, 0xFE, 0x00);
                attempts++;
                Thread.Sleep(1000);
                if (attempts > 10)
                {
                    throw new DtpException($"Bios Log clear unsuccessful (AX is 0x{result:X})");
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            _log?.Error("Failure during ClearBiosLog.")?.Debug(ex);
            return false;
        }
    }

    /// <summary>
    /// Retrieves the current or last known progress code that can be cross referenced with VIPr Schema's 'Code Repository'
    /// </summary>
    /// <param name="current">flag to look for the current progress code</param>
    /// <param name="pwrEvent">flag to be used when the previous code is otherwise the power event code (can only be used for previous code)</param>
    /// <returns>progress code</returns>
    public List<UInt16> GetProgressCode(bool current = false, bool pwrEvent = false)
    {
        try
        {
            List<UInt16> codes = new List<UInt16>();
            // BL 0x02 reads current codes and 0x01 reads previous ones. Indices run from 0 to 254,
            // and reading stops at the first status IsCommandSuccess rejects.
            for (byte index = 0; index < 0xFF; index++)
            {
                var regs = new Regs();
                regs.H.Al = 0xA3;
                regs.H.Ah = 0x53;
                regs.H.Bl = (byte)(current ? 0x02 : 0x01);
                regs.H.Bh = index;
                regs.D.Ecx = 16;
                _caller.SendA3WithRetBuff(ref regs, 16);

                if (!_caller.IsCommandSuccess(regs.W.Ax))
                {
                    break;
                }

                // Only a status of exactly 0x0000 takes the low byte CL as the power-event code.
                // Any other status IsCommandSuccess accepts still records BX.
                if ((regs.W.Ax == 0x0000) && pwrEvent)
                {
                    codes.Add(regs.H.Cl);
                }
                else
                {
                    codes.Add(regs.W.Bx);
                }
            }
            return codes;
        }
        catch (Exception ex)
        {
            _log?.Error("Failure during GetProgressCode.")?.Debug(ex);
            return new List<UInt16>();
        }
    }

    /// <summary>
    /// Sets the progress code with the inputted value
    /// </summary>
    /// <param name="index">the codes index to be overwritten</param>
    /// <param name="setCode">the codes value to be written</param>
    /// <returns>wether or not the successful progress code overwrite was successful</returns>
    public bool SetProgressCode(int index, UInt16 setCode)
    {
        try
        {
            var regs = new Regs();
            regs.H.Al = 0xA3;
            regs.H.Ah = 0x53;
            regs.H.Bl = 0x00;/*Set Mode*/
            regs.D.Ecx = 16;
            regs.W.Cx = setCode;
            regs.H.Bh = (byte)index;
            _caller.SendA3WithRetBuff(ref regs, 16);

            // The filter below lets this DtpException reach the caller. Only other exceptions turn
            // into a false return.
            if (!_caller.IsCommandSuccess(regs.W.Ax))
            {
                throw new DtpException($"Invalid index for progress code or function is not supported (AX is 0x{regs.W.Ax:X})");
            }

            return (regs.W.Ax == 0x0000);
        }
        catch (Exception ex) when(ex is not DtpException)
        {
            _log?.Error("Failure during SetProgressCode.")?.Debug(ex);
            return false;
        }
    }
}
