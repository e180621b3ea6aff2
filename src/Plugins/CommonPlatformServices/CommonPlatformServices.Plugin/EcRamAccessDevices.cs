using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common.Identifiers;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    /// <summary>
    /// A battery read from its block of EC RAM (the layout of the EC battery numeric data).
    /// </summary>
    public sealed class EcRamAccessBattery : IBattery
    {
        private const ushort BatteryBlockBase = 0x40;
        private const ushort BatteryBlockSize = 0x20;

        private readonly IEcRamAccess _accessor;
        private readonly uint _index;

        public static readonly IReadOnlyDictionary<BatteryLocation, uint> BatteryIndexLUT = new Dictionary<BatteryLocation, uint>
        {
            {BatteryLocation.Primary, 1u},
            {BatteryLocation.Secondary, 2u}
        };

        /// <summary>
        /// Throws NotSupportedException when the EC RAM holds no data for the battery index.
        /// </summary>
        public EcRamAccessBattery(IEcRamAccess accessor, uint index, BatteryLocation location)
        {
            _accessor = accessor;
            _index = index;
            BatteryLocation = location;
            if (!ReadBlock().Any(b => b != 0))
            {
                throw new NotSupportedException($"No battery data in EC RAM for index {index}");
            }
        }

        public BatteryLocation BatteryLocation { get; }

        public string? BatteryInstanceId => null;

        /// <summary>
        /// Converts a capacity in mAh to the units asked for (cWh: mAh × V at the given voltage in mV, as A3 converts it).
        /// </summary>
        internal static int CapacityUnitConverter(CapacityUnits? units, int capacity, int voltage) =>
            units == CapacityUnits.cWh ? (int)(capacity * voltage * 0.001) : capacity;

        /// <summary>
        /// The argument of the battery manager request for a block of raw analytics data.
        /// </summary>
        internal static uint ToBatteryRawAnalyticsByBlockArg(uint batteryIndex, byte blockIndex) => (batteryIndex << 8) | blockIndex;

        private byte[] ReadBlock() => _accessor.ReadEcRam((ushort)(BatteryBlockBase + (_index - 1) * BatteryBlockSize), EcMmioBatteryHelper.NumericDataSize);

        public uint GetManufacturerAccess() => EcMmioBatteryHelper.GetManufacturingAccess(ReadBlock());
        public int GetTemperature() => EcMmioBatteryHelper.GetTemperature(ReadBlock());
        public int GetVoltage() => EcMmioBatteryHelper.GetVoltage(ReadBlock());
        public int GetCurrent() => EcMmioBatteryHelper.GetCurrent(ReadBlock());
        public int GetRelativeStateOfCharge() => EcMmioBatteryHelper.GetRSOC(ReadBlock());
        public int GetCycleCount() => EcMmioBatteryHelper.GetCycle(ReadBlock());
        public int GetDesignVoltage() => EcMmioBatteryHelper.GetDesignVoltage(ReadBlock());
        public int GetSerialNumber() => EcMmioBatteryHelper.GetSerialNumber(ReadBlock());
        public DateTime GetManufactureDate() => EcMmioBatteryHelper.GetManufactureDate(ReadBlock());

        public int GetRemainingCapacity(CapacityUnits? units = null) =>
            CapacityUnitConverter(units, EcMmioBatteryHelper.GetCapacity(ReadBlock()), GetDesignVoltage());

        public int GetFullChargeCapacity(CapacityUnits? units = null) =>
            CapacityUnitConverter(units, EcMmioBatteryHelper.GetFullyCapacity(ReadBlock()), GetDesignVoltage());

        public int GetDesignCapacity(CapacityUnits? units = null) =>
            CapacityUnitConverter(units, EcMmioBatteryHelper.GetDesignCapacity(ReadBlock()), GetDesignVoltage());
    }

    /// <summary>
    /// A fan read from EC RAM: the number of fans, each fan's type and each fan's speed.
    /// </summary>
    public sealed class EcRamAccessFan : IFan
    {
        private const ushort FanCountOffset = 0x10;
        private const ushort FanTypeBase = 0x11;
        private const ushort FanSpeedBase = 0x18;

        private readonly IEcRamAccess _accessor;

        public static int GetFanCount(IEcRamAccess accessor) => accessor.ReadEcRam(FanCountOffset, 1)[0];

        /// <summary>
        /// Throws NotSupportedException when the EC RAM does not list the fan.
        /// </summary>
        public EcRamAccessFan(IEcRamAccess accessor, int index, IDtpLog log)
        {
            _accessor = accessor;
            if (index >= GetFanCount(accessor))
            {
                throw new NotSupportedException($"No fan {index} in EC RAM");
            }
            Index = index;
            Type = (FanType)accessor.ReadEcRam((ushort)(FanTypeBase + index), 1)[0];
            Name = $"{Type} Fan";
            ItemId = $"{Name}{index}";
        }

        public int Index { get; }
        public FanType Type { get; }
        public string Name { get; }
        public ItemId ItemId { get; }

        public int? GetCurrentSpeed() => BitConverter.ToUInt16(_accessor.ReadEcRam((ushort)(FanSpeedBase + 2 * Index), 2), 0);
    }

    /// <summary>
    /// A thermal sensor read from EC RAM: the number of sensors, then each sensor's temperature (°C) and class.
    /// </summary>
    public sealed class EcRamAccessThermal : IThermal
    {
        private const ushort SensorCountOffset = 0x20;
        private const ushort SensorBase = 0x21;

        private readonly IEcRamAccess _accessor;

        public static int GetSensorCount(IEcRamAccess accessor) => accessor.ReadEcRam(SensorCountOffset, 1)[0];

        /// <summary>
        /// Throws NotSupportedException when the EC RAM does not list the sensor.
        /// </summary>
        public EcRamAccessThermal(IEcRamAccess accessor, int index, IDtpLog log)
        {
            _accessor = accessor;
            if (index >= GetSensorCount(accessor))
            {
                throw new NotSupportedException($"No thermal sensor {index} in EC RAM");
            }
            Index = index;
            Type = EcMmioThermalHelper.GetThermalTemperatureAndClass(ReadSensor()).Class;
            Name = $"{Type} Sensor";
        }

        public int Index { get; }
        public ThermalType Type { get; }
        public string Name { get; }

        private byte[] ReadSensor() => _accessor.ReadEcRam((ushort)(SensorBase + 2 * Index), 2);

        public TemperatureInfo? GetCurrentTemperatureReading() =>
            new TemperatureInfo(EcMmioThermalHelper.GetThermalTemperatureAndClass(ReadSensor()).Temperature, 0, 0);
    }
}
