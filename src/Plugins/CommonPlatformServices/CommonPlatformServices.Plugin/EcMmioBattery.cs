/*
 * Reads one battery's data through EC MMIO requests and caches each value under a key made of the
 * getter's name and the battery index, so the two batteries never overwrite each other's entries.
 * Each getter asks the cache first, using BatteryDataExpiryInterval, and runs its factory only on
 * a miss. GetAndUpdateCache sends one request and hands the whole response buffer to an update
 * callback, and the two update methods store every numeric or every string field parsed from that
 * single buffer, so one fetch also refreshes the sibling getters. Capacity getters cache the raw
 * value and convert units only afterwards. Raw analytics skip the cache and are read block by
 * block.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Exceptions;
using System;
using System.Collections.Generic;
using static Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities.EcMmioBatteryHelper;
using static Torritix.GalveVex.Plugins.CommonPlatformServices.EcRamAccessBattery;
using static Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities.CpsCache;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    public sealed partial class EcMmioBattery : IBattery
    {
        private readonly IMmioCaller _caller;
        private readonly IDtpLog _log;
        /// <summary>
        /// 1 for Primary, 2 for Secondary, 255 for any other location; it is the first byte of each
        /// request and the second part of each cache key.
        /// </summary>
        private readonly uint _batteryIndex;

        /// <summary>
        /// An instance field, so each battery object holds its own copy; only these two locations
        /// are mapped.
        /// </summary>
        public readonly IReadOnlyDictionary<BatteryLocation, uint> BatteryIndexLUT = new Dictionary<BatteryLocation, uint>
        {
            {BatteryLocation.Primary, 1u},
            {BatteryLocation.Secondary, 2u}
        };

        public EcMmioBattery(BatteryLocation location, IMmioCaller ecMmioCaller, IDtpLog log)
        {
            _caller = ecMmioCaller;
            // An unmapped location does not throw here; it yields index 255, which is then sent to
            // the EC as is.
            _batteryIndex = BatteryIndexLUT.ContainsKey(location) ? BatteryIndexLUT[location] : 255u;
            BatteryLocation = location;
            _log = log;
        }

        public BatteryLocation BatteryLocation { get; }

        public string BatteryInstanceId { get; }

        /// <summary>
        /// Reads block 0, takes the block count from it, then appends blocks 1 through that count
        /// in order; with a count of 3 it sends four requests and returns block 0 followed by
        /// blocks 1, 2 and 3.
        /// </summary>
        public byte[] GetBatteryRawAnalytics()
        {
            // cmd index 0 is always the number of data block
            byte cmdIndex = 0;
            // prep the rest of the params for ECMMIO
            byte[] battery = new byte[] { (byte)_batteryIndex };

            // The argument is the battery byte, the two bytes of the block argument in
            // BitConverter's machine byte order, then 0x20; the first byte of each reply is
            // dropped before its data is kept.
            var rawAnalytics = EcMmioBatteryRequest.SendBattmanRequest(
                _caller,
                [.. battery,
                    .. BitConverter.GetBytes((ushort)EcRamAccessBattery.ToBatteryRawAnalyticsByBlockArg(_batteryIndex, cmdIndex)),
                    0x20,
                ]
            ).Data.Data[1..];

            // The count is parsed from block 0's data only, which is why block 0 must be fetched
            // before any other block.
            uint numOfBlock = GetNumberOfDataBlock(rawAnalytics);
            // A count of zero is treated as a failed read, so block 0 alone is never returned.
            if (numOfBlock == 0)
            {
                throw new DtpException("Unable to calculate the number of data block");
            }
            cmdIndex = 1;
            // The bound is inclusive, because block 0 was already read and the data blocks are
            // numbered from 1.
            while (cmdIndex <= numOfBlock)
            {
                var data = EcMmioBatteryRequest.SendBattmanRequest(
                    _caller, 
                    [.. battery,
                        .. BitConverter.GetBytes((ushort)EcRamAccessBattery.ToBatteryRawAnalyticsByBlockArg(_batteryIndex, cmdIndex)),
                        0x20,
                    ]
                ).Data.Data[1..];

                // Each block is appended in the order it was requested, so the result keeps block
                // order.
                rawAnalytics = [.. rawAnalytics, .. data];
                cmdIndex++;
            }
            return rawAnalytics;
        }

        /// <summary>
        /// The key pairs the method name with the battery index; the update methods below write to
        /// the same keys, so a fetch made for one getter can satisfy later calls to the others.
        /// </summary>
        public int GetCurrent() =>
            CacheGetOrUpdate<short>(this, (nameof(GetCurrent), _batteryIndex),
                (key) => GetAndUpdateCacheNumeric(EcMmioBatteryHelper.GetCurrent), BatteryDataExpiryInterval);

        public int GetCycleCount() =>
            CacheGetOrUpdate<ushort>(this, (nameof(GetCycleCount), _batteryIndex),
                (_) => GetAndUpdateCacheNumeric(EcMmioBatteryHelper.GetCycle), BatteryDataExpiryInterval);

        /// <summary>
        /// The cached value is the raw capacity; CapacityUnitConverter applies the requested units
        /// together with the design voltage, which comes from its own cache entry.
        /// </summary>
        public int GetDesignCapacity(CapacityUnits? units = null) => CapacityUnitConverter
        (
            units,
            CacheGetOrUpdate<ushort>(this, (nameof(GetDesignCapacity), _batteryIndex),
                (_) => GetAndUpdateCacheNumeric(EcMmioBatteryHelper.GetDesignCapacity), BatteryDataExpiryInterval),
            GetDesignVoltage()
        );

        public int GetDesignVoltage() =>
            CacheGetOrUpdate<ushort>(this, (nameof(GetDesignVoltage), _batteryIndex),
                (_) => GetAndUpdateCacheNumeric(EcMmioBatteryHelper.GetDesignVoltage), BatteryDataExpiryInterval);

        public string GetDeviceChemistry() =>
            CacheGetOrUpdate<string>(this, (nameof(GetDeviceChemistry), _batteryIndex),
                (_) => GetAndUpdateCacheString(EcMmioBatteryHelper.GetChemistryString), BatteryDataExpiryInterval);

        public string GetDeviceName() =>
            CacheGetOrUpdate<string>(this, (nameof(GetDeviceName), _batteryIndex),
                (_) => GetAndUpdateCacheString(EcMmioBatteryHelper.GetModelString), BatteryDataExpiryInterval);

        public string GetEppid() =>
            CacheGetOrUpdate<string>(this, (nameof(GetEppid), _batteryIndex),
                (_) => GetAndUpdateCacheString(EcMmioBatteryHelper.GetPpidString), BatteryDataExpiryInterval);

        public int GetFullChargeCapacity(CapacityUnits? units = null) => CapacityUnitConverter
        (
            units,
            CacheGetOrUpdate<ushort>(this, (nameof(GetFullChargeCapacity), _batteryIndex),
                (_) => GetAndUpdateCacheNumeric(EcMmioBatteryHelper.GetFullyCapacity), BatteryDataExpiryInterval),
            GetDesignVoltage()
        );

        public DateTime GetManufactureDate() =>
            CacheGetOrUpdate<DateTime>(this, (nameof(GetManufactureDate), _batteryIndex),
                (_) => GetAndUpdateCacheNumeric(EcMmioBatteryHelper.GetManufactureDate), BatteryDataExpiryInterval);
        /// <summary>
        /// Cached as a ushort and widened to uint on return.
        /// </summary>
        public uint GetManufacturerAccess() =>
           CacheGetOrUpdate<ushort>(this, (nameof(GetManufacturerAccess), _batteryIndex),
                (_) => GetAndUpdateCacheNumeric(EcMmioBatteryHelper.GetManufacturingAccess), BatteryDataExpiryInterval);

        public string GetManufacturerName() =>
            CacheGetOrUpdate<string>(this, (nameof(GetManufacturerName), _batteryIndex),
                (_) => GetAndUpdateCacheString(EcMmioBatteryHelper.GetManufacturerString), BatteryDataExpiryInterval);

        public int GetRemainingCapacity(CapacityUnits? units = null) => CapacityUnitConverter
        (
            units,
            CacheGetOrUpdate<ushort>(this, (nameof(GetRemainingCapacity), _batteryIndex),
                (_) => GetAndUpdateCacheNumeric(EcMmioBatteryHelper.GetCapacity), BatteryDataExpiryInterval),
            GetDesignVoltage()
        );

        public int GetRelativeStateOfCharge() =>
            CacheGetOrUpdate<byte>(this, (nameof(GetRelativeStateOfCharge), _batteryIndex),
                (_) => GetAndUpdateCacheNumeric(EcMmioBatteryHelper.GetRSOC), BatteryDataExpiryInterval);

        public int GetSerialNumber() =>
            CacheGetOrUpdate<ushort>(this, (nameof(GetSerialNumber), _batteryIndex),
                (_) => GetAndUpdateCacheNumeric(EcMmioBatteryHelper.GetSerialNumber), BatteryDataExpiryInterval);
        public int GetTemperature() =>
            CacheGetOrUpdate<int>(this, (nameof(GetTemperature), _batteryIndex),
                (_) => GetAndUpdateCacheNumeric(EcMmioBatteryHelper.GetTemperature), BatteryDataExpiryInterval);
        public int GetVoltage() =>
            CacheGetOrUpdate<short>(this, (nameof(GetVoltage), _batteryIndex),
                (_) => GetAndUpdateCacheNumeric(EcMmioBatteryHelper.GetVoltage), BatteryDataExpiryInterval);

        #region BatteryCache

        /// <summary>
        /// Send EcMmio request, parse buffer, update cache, and return fetched data.
        /// </summary>
        internal T GetAndUpdateCache<T>(Func<byte[], MmioBuffer> ecmmioRequest, Func<byte[], T> bufferParser, Action<byte[]> updateCache)
        {
            // Only the battery index is sent, and the full reply data is kept without dropping its
            // first byte, unlike the raw analytics reads.
            var buf = ecmmioRequest([(byte)_batteryIndex]).Data.Data;
            var value = bufferParser(buf);

            // The value is parsed before the cache update, so the returned value comes straight
            // from this buffer rather than being read back from the cache.
            updateCache(buf);
            _log.Trace($"data is fetched and cache is update for battery {_batteryIndex}");
            return value;
        }

        /// <summary>
        /// Each key name must match the nameof used by the matching getter, or that getter would
        /// miss the cache and fetch again.
        /// </summary>
        internal void UpdateBatteryNumericDataCache(byte[] buffer)
        {
            CacheUpdate(this, (nameof(GetCurrent), _batteryIndex), EcMmioBatteryHelper.GetCurrent(buffer));
            CacheUpdate(this, (nameof(GetCycleCount), _batteryIndex), EcMmioBatteryHelper.GetCycle(buffer));
            CacheUpdate(this, (nameof(GetDesignCapacity), _batteryIndex), EcMmioBatteryHelper.GetDesignCapacity(buffer));
            CacheUpdate(this, (nameof(GetDesignVoltage), _batteryIndex), EcMmioBatteryHelper.GetDesignVoltage(buffer));
            CacheUpdate(this, (nameof(GetFullChargeCapacity), _batteryIndex), EcMmioBatteryHelper.GetFullyCapacity(buffer));
            CacheUpdate(this, (nameof(GetManufactureDate), _batteryIndex), EcMmioBatteryHelper.GetManufactureDate(buffer));
            CacheUpdate(this, (nameof(GetManufacturerAccess), _batteryIndex), EcMmioBatteryHelper.GetManufacturingAccess(buffer));
            CacheUpdate(this, (nameof(GetRelativeStateOfCharge), _batteryIndex), EcMmioBatteryHelper.GetRSOC(buffer));
            CacheUpdate(this, (nameof(GetSerialNumber), _batteryIndex), EcMmioBatteryHelper.GetSerialNumber(buffer));
            CacheUpdate(this, (nameof(GetTemperature), _batteryIndex), EcMmioBatteryHelper.GetTemperature(buffer));
            CacheUpdate(this, (nameof(GetVoltage), _batteryIndex), EcMmioBatteryHelper.GetVoltage(buffer));
            // Stores the raw remaining capacity; unit conversion happens in GetRemainingCapacity
            // after the cache lookup.
            CacheUpdate(this, (nameof(GetRemainingCapacity), _batteryIndex), EcMmioBatteryHelper.GetCapacity(buffer));
        }

        internal void UpdateBatteryStringDataCache(byte[] buffer)
        {
            // The four string fields are parsed from one buffer and share the same key scheme as
            // the numeric ones.
            CacheUpdate(this, (nameof(GetDeviceChemistry), _batteryIndex), EcMmioBatteryHelper.GetChemistryString(buffer));
            CacheUpdate(this, (nameof(GetDeviceName), _batteryIndex), EcMmioBatteryHelper.GetModelString(buffer));
            CacheUpdate(this, (nameof(GetEppid), _batteryIndex), EcMmioBatteryHelper.GetPpidString(buffer));
            CacheUpdate(this, (nameof(GetManufacturerName), _batteryIndex), EcMmioBatteryHelper.GetManufacturerString(buffer));
        }
        #endregion BatteryCache
    }
}
