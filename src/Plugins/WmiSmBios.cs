/*
 * Reads the raw SMBIOS tables once from WMI at construction. It walks the structures and records
 * the handle of each memory device structure, then creates a single WMI A3 caller.
 * GetMemoryDeviceSpds pairs every recorded handle with that shared caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    /// <summary>
    /// The SMBIOS tables as the OS's WMI class gives them.
    /// </summary>
    public class WmiSmBios : ISmBios
    {
        private const string SmBiosNamespace = @"root\wmi";
        private const string SmBiosClass = "MSSmBios_RawSMBiosTables";
        /// <summary>
        /// SMBIOS type 17 is the Memory Device structure, and type 127 ends the table.
        /// </summary>
        private const byte MemoryDeviceType = 17;
        private const byte EndOfTableType = 127;

        private readonly List<int> _memoryDeviceHandles = new();
        private readonly IA3Caller _caller;

        /// <summary>
        /// Reads the tables; throws DtpException when there are none and ArgumentException when a structure is malformed.
        /// </summary>
        public WmiSmBios(IDtpLog log)
        {
            byte[] tables;
            try
            {
                using var instances = new SmarterWmiHelper(SmBiosNamespace, SmBiosClass).Get();
                // Only the first instance is read. A missing or non-byte value ends in
                // DtpException, either directly or through the ManagementException wrapped below.
                tables = instances.FirstOrDefault()?["SMBiosData"] as byte[] ?? throw new DtpException("No SMBIOS tables");
            }
            catch (ManagementException ex)
            {
                throw new DtpException($"{SmBiosClass} WMI class is not available", ex);
            }

            // each structure: type, length of its formatted area, handle; then its strings, ended by two nulls
            for (int offset = 0; offset + 4 <= tables.Length && tables[offset] != EndOfTableType;)
            {
                // The header is 4 bytes: type, formatted length, then a 2-byte handle. The loop
                // stops at a type 127 header or when fewer than 4 bytes remain.
                var length = tables[offset + 1];
                // A length below 4 would not move past the header, and an overrun would read
                // beyond the array.
                if (length < 4 || offset + length > tables.Length)
                {
                    throw new ArgumentException($"Malformed SMBIOS structure at offset {offset}");
                }
                if (tables[offset] == MemoryDeviceType)
                {
                    _memoryDeviceHandles.Add(BitConverter.ToUInt16(tables, offset + 2));
                }
                offset += length;
                // The loop scans the string area for two adjacent zeros. For example, with
                // "A\0B\0\0" after the formatted area, it stops on the zero after B and the next
                // line skips both zeros. A structure with no strings starts with two zeros and
                // just moves by 2. If no pair is found, offset goes past the end and the outer
                // loop stops.
                while (offset + 1 < tables.Length && (tables[offset] != 0 || tables[offset + 1] != 0))
                {
                    offset++;
                }
                offset += 2;
            }
            // The caller is created only after parsing succeeds and is shared by every SPD.
            _caller = new A3CallerWmi(log);
        }

        /// <summary>
        /// Each call builds new WmiSpd objects in table order, and returns an empty list when there
        /// are no type 17 structures.
        /// </summary>
        public List<ISpd> GetMemoryDeviceSpds() => _memoryDeviceHandles.Select(handle => (ISpd)new WmiSpd(handle, _caller)).ToList();
    }
}
