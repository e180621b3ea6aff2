/*
 * Wraps BIOS A3 calls in the IMisc operations: hardware SMI disable and restore, one-time boot
 * device selection, per-device enumeration, installed item listing and a revision probe. Every
 * call goes through the shared IA3Caller with AL set to 0xA3 and the subfunction in AH or in the
 * command byte. The enumeration methods repeat the call with a rising instance or cursor until AX
 * comes back as 0xFFFF. Failures inside the loops are logged through the optional IDtpLog and
 * turned into -1 or null instead of being thrown.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Exceptions;

using System;
using System.Collections.Generic;
using System.Text;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    internal class A3CallerMisc(
        IA3Caller caller,
        IDtpLog log) : IMisc
    {
        private readonly IA3Caller _caller = caller;
        private readonly IDtpLog _log = log;

        public void DisableHardwareSMIs()
        {
            _ = _caller.SendA3Cmd((byte)AdvanceBiosServices.A3CommandType.DisableHardwareSMIs, 0x00, 0x00);
        }

        public void RestoreHardwareSMIs()
        {
            _ = _caller.SendA3Cmd((byte)AdvanceBiosServices.A3CommandType.RestoreHardwareSMIs, 0x00, 0x00);
        }

        public bool SetOneTimeBootDevice(CommonPlatformServices.BootDevice bootDevice)
        {
            // The last argument is passed as 0x01 along with the boot device byte; the raw AX
            // value is kept for both the success test and the return value.
            ushort ax = _caller.SendA3CmdRetVal((byte)AdvanceBiosServices.A3CommandType.OneTimeBootDevice, (byte)bootDevice, 0x01);
            if (!_caller.IsCommandSuccess(ax))
            {
                throw new DtpException($"Invalid Device or Permission Denied or Function is not supported (AX is 0x{ax:X})");
            }

            // A result that passes IsCommandSuccess but is not exactly zero yields false rather
            // than an exception.
            if (ax == 0)
            {
                return true;
            }

            return false;
        }

        public int GetDeviceIdAndVendorId(int deviceType, bool deviceId = false)
        {
            int instanceNo = 0;
            int id = -1;

            try
            {
                // Each pass asks for the next instance of the same device type, and the loop ends
                // only when AX is 0xFFFF or an exception is raised.
                while (true)
                {
                    Regs callRegs = new();
                    callRegs.H.Al = 0xa3;
                    callRegs.H.Ah = 0x56;
                    callRegs.H.Bl = (byte)deviceType;
                    callRegs.H.Bh = (byte)instanceNo;
                    // ECX and the buffer size are both 32, so the caller fills a 32-byte return
                    // buffer; this method ignores that buffer.
                    callRegs.D.Ecx = 32;
                    _ = _caller.SendA3WithRetBuff(ref callRegs, 32);
                    ++instanceNo;

                    // The value returned belongs to the last instance that answered. For example,
                    // if instances 0 and 1 answer and instance 2 gives 0xFFFF, the value from
                    // instance 1 is returned, and -1 is returned if instance 0 already gives
                    // 0xFFFF.
                    if (callRegs.W.Ax == 0xFFFF)
                    {
                        return id;
                    }
                    else if (deviceId)
                    {
                        id = callRegs.W.Bx;
                    }
                    else
                    {
                        id = callRegs.W.Ax;
                    }
                }
            }
            catch (Exception ex)
            {
                _ = _log?.Error("Failure during GetDeviceIdAndVendorId.").Debug(ex);
            }

            // Reached only after an exception, so a failed scan is indistinguishable from no
            // device being found.
            return -1;
        }

        public int GetDeviceStatus(int deviceType)
        {
            int instanceNo = 0;
            int status = -1;

            try
            {
                while (true)
                {
                    Regs callRegs = new();
                    callRegs.H.Al = 0xa3;
                    callRegs.H.Ah = 0x56;
                    callRegs.H.Bl = (byte)deviceType;
                    callRegs.H.Bh = (byte)instanceNo;
                    callRegs.D.Ecx = 32;
                    _ = _caller.SendA3WithRetBuff(ref callRegs, 32);
                    ++instanceNo;

                    if (callRegs.W.Ax == 0xFFFF)
                    {
                        return status;
                    }
                    else
                    {
                        // CX of each answering instance overwrites the previous one, so only the
                        // last instance's status is returned.
                        status = callRegs.W.Cx;
                    }
                }
            }
            catch (Exception ex)
            {
                _ = _log?.Error("Failure during GetDeviceStatus.").Debug(ex);
            }

            return -1;
        }

        public List<InstalledItemStatus>? InstalledItemStatusCheck()
        {
            List<InstalledItemStatus> installedItems = new();
            try
            {
                while (true)
                {
                    Regs callRegs = new();
                    callRegs.H.Al = 0xa3;
                    callRegs.H.Ah = 0x80;
                    callRegs.D.Ecx = 32;
                    byte[] assetInfo = _caller.SendA3WithRetBuff(ref callRegs, 32);
                    // No instance or index is set, so the loop depends on the BIOS moving to the
                    // next item on each call; an AX that is neither 0 nor 0xFFFF is skipped and
                    // the loop calls again.
                    if (callRegs.W.Ax == 0xffff)
                    {
                        return installedItems;
                    }
                    else if (callRegs.W.Ax == 0)
                    {
                        // The whole 32-byte buffer is decoded, so any padding bytes end up in the
                        // string.
                        InstalledItemStatus deviceAssetInfo = new(
                            callRegs.H.Bl,
                            callRegs.H.Bh,
                            callRegs.D.Ecx,
                            Encoding.UTF8.GetString(assetInfo)
                            );
                        installedItems.Add(deviceAssetInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                _ = _log?.Error("Failure during InstalledItemStatusCheck.").Debug(ex);
            }
            // An exception discards the items already gathered and returns null instead of a
            // partial list.
            return null;
        }

        public ushort? RevisionCheck()
        {
            try
            {
                const byte REVISION_CHECK = 0xFE;

                Regs callRegs = new();
                callRegs.H.Al = 0xa3;
                callRegs.H.Ah = REVISION_CHECK;
                callRegs.D.Ecx = 32;
                _caller.ExecSmi(ref callRegs);

                // AX equal to 0xFEA3 after the call is treated as failure and yields null.
                if (callRegs.W.Ax == 0xfea3)
                {
                    _ = _log?.Debug("revision check failed");
                    return null;
                }

                // EDX and EAX are each turned into four ASCII characters in BitConverter byte
                // order, which is little-endian on common platforms.
                string edx = Encoding.ASCII.GetString(BitConverter.GetBytes(callRegs.D.Edx));
                string eax = Encoding.ASCII.GetString(BitConverter.GetBytes(callRegs.D.Eax));
                // CX is returned only when both registers match their expected four-character
                // signatures; otherwise null is returned.
                return edx.Equals("LLED") && eax.Equals("GAID") ? callRegs.W.Cx : null;
            }
            catch (Exception ex)
            {
                _ = _log?.Error("Failure during RevisionCheck.").Debug(ex);
            }
            return null;
        }

    }
}
