/*
 * Holds the WMI transports for EC RAM reads and for general OS class queries. EcRamAccess finds
 * the BIOS method class once at construction and runs each read as a locked method call, checking
 * its returned status. OsApiCaller passes a namespace and class straight to SmarterWmiHelper.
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
    /// Reads the EC RAM through the BIOS's WMI method class.
    /// </summary>
    public class EcRamAccess : IEcRamAccess
    {
        private const string EcRamNamespace = @"ROOT\WMI";
        private const string EcRamClass = "DDVWmiMethodFunction";
        private const string ReadMethod = "ReadEcRam";

        private readonly ManagementObject? _instance;
        private readonly object _wmiLock = new();

        public EcRamAccess()
        {
            try
            {
                // A missing class or an empty class leaves _instance null, and every read then
                // throws NotSupportedException.
                _instance = new SmarterWmiHelper(EcRamNamespace, EcRamClass).Get().FirstOrDefault();
            }
            catch (ManagementException)
            {
                _instance = null;
            }
        }

        public byte[] ReadEcRam(ushort offset, byte length)
        {
            if (_instance == null)
            {
                throw new NotSupportedException($"{EcRamClass} WMI class is not available");
            }

            // Method calls on the shared instance are serialized per EcRamAccess object.
            lock (_wmiLock)
            {
                using var inParams = _instance.GetMethodParameters(ReadMethod);
                inParams["Offset"] = offset;
                inParams["Length"] = length;
                using var outParams = _instance.InvokeMethod(ReadMethod, inParams, null);
                // Status must come back as a uint32, or the unboxing cast throws. For example,
                // status 5 for 2 bytes at offset 0x1A gives "Reading 2 bytes of EC RAM at 0x1A
                // failed (status 5)".
                if ((uint)outParams["Status"] != 0)
                {
                    throw new DtpException($"Reading {length} bytes of EC RAM at 0x{offset:X} failed (status {outParams["Status"]})");
                }
                // The data is returned as given, without checking its length against the requested
                // one.
                return (byte[])outParams["Data"];
            }
        }
    }

    /// <summary>
    /// Queries the operating system's WMI classes.
    /// </summary>
    public class OsApiCaller : IOsApiCaller
    {
        public DisposableEnumerable<ManagementObject> MakeOsWmiQuery(string namespacePath, string className)
        {
            // Nothing is caught here, so any exception from the helper reaches the caller.
            return new SmarterWmiHelper(namespacePath, className).Get();
        }
    }
}
