/*
 * Finds the first WMI instance of DaciInterface in root\wmi and sends it a byte buffer made of a
 * marshalled call structure followed by the input data. Initialize must run first, because its
 * descriptor carries the instance that ExecDACommand invokes; the BIOS's answer then replaces the
 * caller's buffer.
 */
using System;
using System.Linq;
using System.Management;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    /// <summary>
    /// Executes DACI calls through the BIOS's DACI WMI class: the buffer holds the call structure, then its data.
    /// </summary>
    public class DaciCaller : IDaciCaller
    {
        private const string DaciNamespace = @"root\wmi";
        private const string DaciClass = "DaciInterface";
        private const string ExecuteMethod = "ExecuteDaci";

        public WmiDescriptor Initialize()
        {
            try
            {
                // A missing instance throws DtpException inside the try; the ManagementException
                // clause does not catch it, so it leaves unchanged.
                var instance = new SmarterWmiHelper(DaciNamespace, DaciClass).Get().FirstOrDefault()
                    ?? throw new DtpException($"No instance of the {DaciClass} WMI class");
                return new WmiDescriptor(instance);
            }
            catch (ManagementException ex)
            {
                throw new DtpException($"{DaciClass} WMI class is not available", ex);
            }
        }

        public byte[] BuildBuffer(WmiDescriptor wmi, DaCallStandardInterface standardInterface)
        {
            return BuildBuffer(wmi, standardInterface, []);
        }

        public byte[] BuildBuffer(WmiDescriptor wmi, DaCallStandardInterface standardInterface, byte[] inputData)
        {
            return [.. ByteMapper.StructToBytes(standardInterface), .. inputData];
        }

        public bool ExecDACommand(WmiDescriptor wmi, ref byte[] buffer)
        {
            using var inParams = wmi.Instance.GetMethodParameters(ExecuteMethod);
            inParams["Buffer"] = buffer;
            using var outParams = wmi.Instance.InvokeMethod(ExecuteMethod, inParams, null);
            buffer = (byte[])outParams["Buffer"];
            // Status must come back boxed as a uint or the cast throws; only 0 counts as success,
            // yet the buffer has been replaced either way.
            return (uint)outParams["Status"] == 0;
        }
    }
}
