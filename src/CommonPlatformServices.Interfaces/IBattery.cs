/*
 * Declares the battery contract the plug-in hands out, with the enums its members take. An
 * implementation must supply the location, the instance id and each member without a body. Each
 * member with a default body is optional and throws NotImplementedException when called, unless
 * the implementation provides it. Capacity readers take an optional CapacityUnits, so one battery
 * can answer in mAh or cWh.
 */
using System;
using System.Collections;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces
{
    public enum BatteryLocation
    {
        /// <summary>
        /// Zero is the enum's default, so an unset BatteryLocation reads as Unknow.
        /// </summary>
        Unknow = 0,
        Primary = 1,
        Secondary = 2
    }

    /// <summary>
    /// Capacity units: mAh, or cWh, which every transport gives as mAh × V.
    /// </summary>
    public enum CapacityUnits
    {
        mAh,
        cWh
    }

    /// <summary>
    /// Stored as a byte, and ControlBatteryAnalytics takes one of these three codes.
    /// </summary>
    public enum AnalyticsCommand : byte
    {
        Start = 0,
        Stop = 1,
        Reset = 2
    }

    /// <summary>
    /// A battery of the system.
    /// </summary>
    public interface IBattery
    {
        BatteryLocation BatteryLocation { get; }
        /// <summary>
        /// Nullable, so a battery may have no instance id and callers must check it before use.
        /// </summary>
        string? BatteryInstanceId { get; }

        uint GetManufacturerAccess();
        int GetTemperature();
        int GetVoltage();
        int GetCurrent();
        int GetRelativeStateOfCharge();
        /// <summary>
        /// A null units argument leaves the unit to the implementation; GetFullChargeCapacity and
        /// GetDesignCapacity take the same optional argument.
        /// </summary>
        int GetRemainingCapacity(CapacityUnits? units = null);
        int GetFullChargeCapacity(CapacityUnits? units = null);
        /// <summary>
        /// Each member from here on that has a body is optional: an implementation that does not
        /// provide it throws NotImplementedException, so callers should be ready for that
        /// exception.
        /// </summary>
        BitArray GetBatteryStatus() => throw new NotImplementedException();
        int GetCycleCount();
        int GetDesignCapacity(CapacityUnits? units = null);
        int GetDesignVoltage();
        int GetSerialNumber();
        int GetBattman3Capability() => throw new NotImplementedException();
        DateTime GetManufactureDate();
        BitArray GetMode() => throw new NotImplementedException();
        bool GetInternalChargeController() => throw new NotImplementedException();
        bool GetPrimaryBatterySupport() => throw new NotImplementedException();
        bool GetConditionFlag() => throw new NotImplementedException();
        bool GetChargeControllerEnabled() => throw new NotImplementedException();
        bool GetPrimaryBattery() => throw new NotImplementedException();
        bool GetAlarmMode() => throw new NotImplementedException();
        bool GetChargeMode() => throw new NotImplementedException();
        bool GetCapacityMode() => throw new NotImplementedException();
        uint GetSpecificationInfo() => throw new NotImplementedException();
        int GetRevision() => throw new NotImplementedException();
        int GetVersion() => throw new NotImplementedException();
        int GetVScale() => throw new NotImplementedException();
        int GetIPScale() => throw new NotImplementedException();
        string GetManufacturerName() => throw new NotImplementedException();
        string GetDeviceName() => throw new NotImplementedException();
        string GetDeviceChemistry() => throw new NotImplementedException();
        byte[] GetManufacturerData() => throw new NotImplementedException();
        /// <summary>
        /// GetBatteryRawAnalytics below returns the analytics as raw bytes.
        /// </summary>
        void ControlBatteryAnalytics(AnalyticsCommand cmdCode) => throw new NotImplementedException();
        byte[] GetBatteryRawAnalytics() => throw new NotImplementedException();
        string GetEppid() => throw new NotImplementedException();
        string GetStatus() => throw new NotImplementedException();
        uint GetMaximumErrorPercentageInBatteryData() => throw new NotImplementedException();
        uint GetDesignCapacityMultiplier() => throw new NotImplementedException();
        bool IsPortableBatteryActive() => throw new NotImplementedException();
        int GetChargeRateInmW() => throw new NotImplementedException();
        int GetDischargeRateInmW() => throw new NotImplementedException();
    }
}
