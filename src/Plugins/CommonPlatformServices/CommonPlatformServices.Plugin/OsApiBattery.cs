using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices;

/// <summary>
/// Collects battery information via the Windows OS API (through <see cref="IOsApiCaller"/> WMI queries).
/// </summary>
[SupportedOSPlatform("windows")]
public class OsApiBattery : IBattery
{
    /// <summary>
    /// ROOT\WMI classes are matched by InstanceName against BatteryInstanceId. ROOT\CIMV2 classes
    /// are matched by Name against the DeviceName read from BatteryStaticData.
    /// </summary>
    internal const string RootWmiNamespace = @"ROOT\WMI";
    internal const string RootCimv2Namespace = @"ROOT\CIMV2";
    internal const string Win32BatteryClass = "Win32_Battery";
    internal const string Win32PortableBatteryClass = "Win32_PortableBattery";
    internal const string BatteryStaticDataClass = "BatteryStaticData";
    internal const string BatteryFCCapacityClass = "BatteryFullChargedCapacity";
    internal const string BatteryStatusClass = "BatteryStatus";
    internal const string BatteryCycleCountClass = "BatteryCycleCount";

    private IDtpLog? _log;
    /// <summary>
    /// Every query goes through ?., so a null caller behaves like an unreachable source.
    /// GetCycleCount, GetDeviceName and GetManufacturerName then return a default, while the other
    /// implemented getters throw DtpException.
    /// </summary>
    private readonly IOsApiCaller? _osApiCaller;

    /// <summary>
    /// Class constructor
    /// </summary>
    /// <param name="instanceId">IBattery.BatteryInstanceId</param>
    /// <param name="log">Logger</param>
    /// <param name="osApiCaller">OS WMI caller</param>
    public OsApiBattery(string instanceId, IOsApiCaller osApiCaller, IDtpLog? log)
    {
        BatteryInstanceId = instanceId;
        _log = log;
        _osApiCaller = osApiCaller;
    }

    /// <summary>
    /// Gets the battery location.
    /// </summary>
    public BatteryLocation BatteryLocation => throw new NotImplementedException();

    /// <summary>
    /// The battery unique name.
    /// </summary>
    public string BatteryInstanceId { get; }

    /// <summary>
    /// This function is used to send the analytics command.
    /// </summary>
    /// <param name="cmdCode">cmdCode</param>
    public void ControlBatteryAnalytics(AnalyticsCommand cmdCode)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Retrieves the Alarm mode.
    /// </summary>
    /// <returns>Alarm Mode</returns>
    public bool GetAlarmMode()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// This function is used to read raw analytics data.
    /// </summary>
    /// <returns>Analytics raw data from the battery, first byte is the number of bytes in the message</returns>
    public byte[] GetBatteryRawAnalytics()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Retrieves the Primary Battery status.
    /// </summary>
    /// <returns>Battery status</returns>
    public BitArray GetBatteryStatus()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets battery Battman 3 capability.
    /// </summary>
    /// <returns>battery capability value</returns>
    public int GetBattman3Capability()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets capacity mode. If false, unit is mAh, else 10mWh.
    /// </summary>
    /// <returns>Return true if in 10 mWh mode</returns>
    public bool GetCapacityMode()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Source of the charging.
    /// </summary>
    /// <returns>Charger Enabled</returns>
    public bool GetChargeControllerEnabled()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Retrieves the charger mode.
    /// </summary>
    /// <returns>Charger Mode</returns>
    public bool GetChargeMode()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Retrieves the condition called true if operating.
    /// </summary>
    /// <returns>Condition flag</returns>
    public bool GetConditionFlag()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Retrieves the current value of the designated battery in mA.
    /// </summary>
    /// <returns>current</returns>
    public int GetCurrent()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Retrieves the battery discharge cycle count (WMI class <c>BatteryCycleCount</c>).
    /// </summary>
    /// <returns>Total discharge for the battery; 0 if not found or property missing.</returns>
    public int GetCycleCount()
    {
        // 0 is returned both when no instance matches and when anything fails, so a caller cannot
        // tell zero cycles from an error.
        var cycleCount = 0;
        try
        {
            using var cycleCountEnumerable = _osApiCaller?.MakeOsWmiQuery(RootWmiNamespace, BatteryCycleCountClass);
            if (cycleCountEnumerable != null)
            {
                foreach (ManagementObject cycleCountData in cycleCountEnumerable)
                {
                    var instanceName = cycleCountData["InstanceName"] as string;
                    // Names are compared ordinally and case-insensitively. The first matching
                    // instance wins, and later duplicates are ignored.
                    if (instanceName != null && string.Equals(BatteryInstanceId, instanceName, StringComparison.OrdinalIgnoreCase))
                    {
                        // CycleCount arrives boxed as an unsigned 32-bit integer, so it must be
                        // unboxed as uint before converting to int. Unboxing straight to int would
                        // throw InvalidCastException. A value above int.MaxValue wraps to a
                        // negative number in this unchecked conversion; for example, 4294967295
                        // becomes -1.
                        cycleCount = (int)(uint)cycleCountData["CycleCount"];
                        _log?.Info($"OS API: {nameof(GetCycleCount)} : battery cycle count {cycleCount}");
                        break;
                    }
                }
            }

            return cycleCount;
        }
        catch (Exception ex)
        {
            // Errors are logged at Debug and swallowed, and the value found so far is returned.
            _log?.Debug("Exception when handling OS battery cycle count " + ex.Message);
            return cycleCount;
        }
    }

    /// <summary>
    /// Gets the battery's dsign capacity.
    /// </summary>
    /// <param name="units">The desired capacity unit.</param>
    /// <returns>Design capacity of the designated battery in mAh.</returns>
    /// <exception cref="ArgumentOutOfRangeException">When units is not null and not a valid member of CapacityUnits.</exception>
    /// <exception cref="DtpException">The OS isn't able to retrieve the capacity.</exception>
    /// <exception cref="ArgumentException">The OS is able to retrieve the voltage in an unknown unit.</exception>
    public int GetDesignCapacity(CapacityUnits? units = null)
    {
        int? GetDesignCapacity()
        {
            // A null caller throws here, and the exception leaves the local function to be logged
            // by the outer catch. Failures on individual instances inside the loop are logged and
            // skipped, and a null return means no instance matched.
            using var staticDataEnumerable = _osApiCaller?.MakeOsWmiQuery(RootWmiNamespace, BatteryStaticDataClass)
                ?? throw new DtpException(@"Cannot reach the ROOT\WMI\BatteryStaticData");

            foreach (var staticData in staticDataEnumerable)
            {
                try
                {
                    var instanceName = staticData["InstanceName"] as string;
                    if (instanceName != null && string.Equals(BatteryInstanceId, instanceName, StringComparison.OrdinalIgnoreCase))
                    {
                        return (int)(uint)staticData["DesignedCapacity"];
                    }
                }
                catch (Exception ex)
                {
                    // The failure is logged and the instance skipped, so one malformed instance
                    // does not stop the search for the matching one.
                    _log?.Info($"Cannot retrieve a property for battery {BatteryInstanceId} (WMI path is {staticData.Path.ToString() ?? "(unknown)"})")
                         .Debug(ex);
                }
            }
            return null;
        }

        // A null units means cWh, in which case the raw WMI value is returned unconverted.
        var unitsUsed = units.GetValueOrDefault(CapacityUnits.cWh);
        // This is checked before the try, so an undefined value escapes without going through the
        // logging catch.
        if (!Enum.IsDefined(unitsUsed))
        {
            throw new ArgumentOutOfRangeException(nameof(units));
        }

        try
        {
            // Inside this method the name binds to the local function above, not to the public
            // method, so this is not a recursive call.
            var retval = GetDesignCapacity();
            if (!retval.HasValue)
            {
                throw new DtpException("The " + BatteryInstanceId + " battery's design capacity could not be retrieved");
            }
            _log?.Info($"OS API: {nameof(GetDesignCapacity)} : WMI battery design capacity {retval}");

            switch (unitsUsed)
            {
                case CapacityUnits.mAh:
                    {
                        // GetDesignVoltage reports mV, so multiplying by 0.001 gives volts; for
                        // example, 11400 mV becomes 11.4 V. Any failure there throws and is logged
                        // again by the catch below.
                        var designVoltageInV = GetDesignVoltage() * 0.001;
                        // This branch is reached only when units was passed as mAh, because a null
                        // units defaults to cWh. So units is never null here, and the second test
                        // is always true. Without the check, the double division would give
                        // infinity instead of throwing.
                        if (designVoltageInV == 0 && units!.Value == CapacityUnits.mAh)
                        {
                            throw new DtpException("OS API battery design capacity in mAh cannot be computed because its voltage is 0.");
                        }
                        // The raw WMI capacity is divided by the voltage in volts, and the cast
                        // truncates toward zero. For example, 50000 with a design voltage of 12000
                        // mV gives 50000 / 12.0 = 4166.67, returned as 4166.
                        return (int)(retval / designVoltageInV)!.Value;
                    }
                case CapacityUnits.cWh:
                    return retval!.Value;

                default:
                    throw new ArgumentException($"Unknown {unitsUsed} unit", nameof(units));
            }
        }
        catch (Exception ex)
        {
            _log?.Info("Exception when handling OS API battery design capacity " + ex.Message).Debug(ex);

            // throw; keeps the original stack trace after logging. The exception reaching the
            // caller is whichever one was raised, not always a DtpException.
            throw;
        }
    }

    /// <summary>
    /// Gets the device voltage.
    /// </summary>
    /// <returns>voltage in mV</returns>
    /// <exception cref="DtpException">Any error encountered while calling this code</exception>
    public int GetDesignVoltage()
    {
        var deviceVoltage = -1;
        try
        {
            using var batteryEnumerable = _osApiCaller?.MakeOsWmiQuery(RootWmiNamespace, BatteryStaticDataClass);
            // A null caller ends here too, and the catch below logs the DtpException at Debug and
            // rethrows it.
            if (batteryEnumerable == null)
            {
                throw new DtpException("No valid data returned by osApiCaller from BatteryStaticDataClass");
            }

            // This bridges the two namespaces. The ROOT\WMI entry is found by InstanceName, and
            // its DeviceName then becomes the key into the Name of Win32_Battery. A missing match
            // or a non-string DeviceName leaves battName null, which the check below rejects.
            string? battName = batteryEnumerable.Where(bat => (bat["InstanceName"] as string) is string instanceName &&
                                                                       string.Equals(BatteryInstanceId, instanceName, StringComparison.OrdinalIgnoreCase))
                                                         .Select(bat => bat["DeviceName"] as string)
                                                         .FirstOrDefault();
            if (string.IsNullOrEmpty(battName))
            {
                throw new DtpException("Battery Name returned by osApiCaller from BatteryStaticDataClass is invalid");
            }

            using var win32BatteryEnumerable = _osApiCaller?.MakeOsWmiQuery(RootCimv2Namespace, Win32BatteryClass);
            if (win32BatteryEnumerable == null)
            {
                throw new DtpException("No valid data returned by osApiCaller from Win32BatteryClass");
            }
            // The lookup inside does not depend on batt, so every pass computes the same value;
            // the loop only repeats it once per static data entry. If no Win32_Battery row has a
            // matching Name, the -1 sentinel remains and triggers the throw below.
            foreach (var batt in batteryEnumerable)
            {
                // Map Battery Instance Name from BatteryStaticDataClass with Name from Win32BatteryClass
                // DesignVoltage from Win32BatteryClass corresponds to that Battery.
                deviceVoltage = win32BatteryEnumerable.Where(bat => (bat["Name"] as string) is string name &&
                                                                                    string.Equals(battName, name, StringComparison.OrdinalIgnoreCase))
                                                      .Select(bat => (int)(ulong)bat["DesignVoltage"])
                                                      .FirstOrDefault(-1);
                _log?.Info($"OS API: {nameof(GetDesignVoltage)} : battery design voltage {deviceVoltage}");
            }

            if (deviceVoltage == -1)
            {
                throw new DtpException("Unable to read battery design voltage using osApiCaller");
            }

            return deviceVoltage;
        }
        catch (Exception ex)
        {
            _log?.Debug("Exception when handling OS API battery design voltage " + ex.Message);

            throw;
        }
    }

    /// <summary>
    /// Gets the battery device chemistry.
    /// </summary>
    /// <returns>device chemistry as string</returns>
    public string GetDeviceChemistry()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Retrieves the current battery name.
    /// </summary>
    /// <returns>device name</returns>
    public string GetDeviceName()
    {
        // The empty string is the result when the caller is null, when no instance matches, or
        // when the query fails.
        var deviceName = string.Empty;
        try
        {
            using var batteryEnumerable = _osApiCaller?.MakeOsWmiQuery(RootWmiNamespace, BatteryStaticDataClass);
            if (batteryEnumerable != null)
            {
                foreach (var batt in batteryEnumerable)
                {
                    var instanceName = batt["InstanceName"] as string;
                    if (instanceName != null && string.Equals(BatteryInstanceId, instanceName, StringComparison.OrdinalIgnoreCase))
                    {
                        // If the matched DeviceName is not a string, the result becomes null; the
                        // ! on the return only silences the compiler. The loop stops at the first
                        // match.
                        deviceName = batt["DeviceName"] as string;
                        _log?.Info("OS API: GetDeviceName : battery name " + deviceName);
                        break;
                    }
                }
            }

            return deviceName!;
        }
        catch (Exception ex)
        {
            _log?.Debug("Exception when handling OS API battery device name " + ex.Message);
            return deviceName!;
        }
    }

    /// <summary>
    /// Gets EPPID data.
    /// </summary>
    /// <returns>EPPID data</returns>
    public string GetEppid()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets the battery's full charge capacity in design units.
    /// </summary>
    /// <param name="units">The desired capacity unit.</param>
    /// <returns>full charge capacity of the designated battery in the requested mode.</returns>
    /// <exception cref="ArgumentOutOfRangeException">When units is not null and not a valid member of CapacityUnits.</exception>
    /// <exception cref="DtpException">The OS isn't able to retrieve the capacity.</exception>
    /// <exception cref="ArgumentException">The OS is able to retrieve the voltage in an unknown unit.</exception>
    public int GetFullChargeCapacity(CapacityUnits? units = null)
    {
        int? GetFullChargeCapacity()
        {
            using var fullChargedCapacityEnumerable = _osApiCaller?.MakeOsWmiQuery(RootWmiNamespace, BatteryFCCapacityClass)
                ?? throw new DtpException(@"Cannot reach the ROOT\WMI\BatteryFullChargedCapacity");

            foreach (var fullChargedCapacity in fullChargedCapacityEnumerable)
            {
                try
                {
                    var instanceName = fullChargedCapacity["InstanceName"] as string;
                    if (instanceName != null && string.Equals(BatteryInstanceId, instanceName, StringComparison.OrdinalIgnoreCase))
                    {
                        return (int)(uint)fullChargedCapacity["FullChargedCapacity"];
                    }
                }
                catch (Exception ex)
                {
                    _log?.Info($"Cannot retrieve a property for battery {BatteryInstanceId} (WMI path is {fullChargedCapacity.Path.ToString() ?? "(unknown)"})" )
                         .Debug(ex);
                }
            }
            return null;
        }

        var unitsUsed = units.GetValueOrDefault(CapacityUnits.cWh);
        if (!Enum.IsDefined(unitsUsed))
        {
            throw new ArgumentOutOfRangeException(nameof(units));
        }

        try
        {
            var retval = GetFullChargeCapacity();
            if (!retval.HasValue)
            {
                throw new DtpException("The " + BatteryInstanceId + " battery's full charge capacity could not be retrieved");
            }
            _log?.Info($"OS API: {nameof(GetFullChargeCapacity)} : battery full charged capacity {retval}");
            switch (unitsUsed)
            {
                case CapacityUnits.mAh:
                    {
                        // Unlike design capacity, this conversion uses the present voltage from
                        // BatteryStatus. The same full charge capacity therefore gives different
                        // mAh figures as the voltage changes.
                        var designVoltageInV = GetVoltage() * 0.001;
                        if (designVoltageInV == 0 && units!.Value == CapacityUnits.mAh)
                        {
                            throw new DtpException("OS API battery full charge capacity in mAh cannot be computed because its voltage is 0.");
                        }
                        // This is the same conversion as in GetDesignCapacity: capacity divided by
                        // volts, truncated toward zero.
                        return (int)(retval / designVoltageInV)!.Value;
                    }
                case CapacityUnits.cWh:
                    return retval!.Value;

                default:
                    throw new ArgumentException($"Unknown {unitsUsed} unit", nameof(units));
            }
        }
        catch (Exception ex)
        {
            _log?.Info("Exception when handling OS API battery full charge capacity " + ex.Message).Debug(ex);

            throw;
        }
    }

    /// <summary>
    /// Gets value indicating capability.
    /// </summary>
    /// <returns>capability</returns>
    public bool GetInternalChargeController()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Retrieves the current value of the designated battery in mW.
    /// </summary>
    /// <returns>power scale in mW</returns>
    public int GetIPScale()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets the manufacture date of the designated battery.
    /// </summary>
    /// <returns>The manufacture date of the designated battery</returns>
    public DateTime GetManufactureDate()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets manufacturer access data.
    /// </summary>
    /// <returns>manufacturer access</returns>
    public uint GetManufacturerAccess()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// This function is used to get ManufacturerData data.
    /// </summary>
    /// <returns>ManufacturerData</returns>
    public byte[] GetManufacturerData()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Retrieves the battery manufacturer name.
    /// </summary>
    /// <returns>manufacturer name</returns>
    public string GetManufacturerName()
    {
        var manufacturerName = string.Empty;
        try
        {
            using var batteryEnumerable = _osApiCaller?.MakeOsWmiQuery(RootWmiNamespace, BatteryStaticDataClass);
            if (batteryEnumerable != null)
            {
                foreach (var batt in batteryEnumerable)
                {
                    var instanceName = batt["InstanceName"] as string;
                    if (instanceName != null && string.Equals(BatteryInstanceId, instanceName, StringComparison.OrdinalIgnoreCase))
                    {
                        // If the matched ManufactureName is not a string, the result becomes null;
                        // the ! on the return only silences the compiler.
                        manufacturerName = batt["ManufactureName"] as string;
                        _log?.Info("OS API: GetManufacturerName : battery manufacturer name " + manufacturerName);
                        break;
                    }
                }
            }

            return manufacturerName!;
        }
        catch (Exception ex)
        {
            _log?.Debug("Exception when handling OS API battery manufacturer name " + ex.Message);
            return manufacturerName!;
        }
    }

    /// <summary>
    /// Retrieves the Smart battery mode.
    /// </summary>
    /// <returns>Smart Battery Mode</returns>
    public BitArray GetMode()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets value indicating primary battery support.
    /// </summary>
    /// <returns>Primary battery support</returns>
    public bool GetPrimaryBattery()
    {
        throw new NotImplementedException();
    }


    /// <summary>
    /// This function is used to get primary battery support.
    /// </summary>
    /// <returns>Indicates support for Primary Battery</returns>
    public bool GetPrimaryBatterySupport()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Retrieves the battery relative charge.
    /// </summary>
    /// <returns>The battery relative charge.</returns>
    public int GetRelativeStateOfCharge()
    {
        var relativeStateOfCharge = -1;
        try
        {
            using var batteryEnumerable = _osApiCaller?.MakeOsWmiQuery(RootWmiNamespace, BatteryStaticDataClass);
            if (batteryEnumerable == null)
            {
                throw new DtpException("No valid data returned by osApiCaller from BatteryStaticDataClass");
            }

            string? battName = batteryEnumerable.Where(bat => (bat["InstanceName"] as string) is string instanceName &&
                                                                       string.Equals(BatteryInstanceId, instanceName, StringComparison.OrdinalIgnoreCase))
                                                         .Select(bat => bat["DeviceName"] as string)
                                                         .FirstOrDefault();
            if (string.IsNullOrEmpty(battName))
            {
                throw new DtpException("Battery Name returned by osApiCaller from BatteryStaticDataClass is invalid");
            }

            using var win32BatteryEnumerable = _osApiCaller?.MakeOsWmiQuery(RootCimv2Namespace, Win32BatteryClass);
            if (win32BatteryEnumerable == null)
            {
                throw new DtpException("No valid data returned by osApiCaller from Win32BatteryClass");
            }
            // Estimated Charge remaining mapped from Win32BatteryClass to Real Capacity
            relativeStateOfCharge = win32BatteryEnumerable.Where(bat => (bat["Name"] as string) is string name &&
                                                                                    string.Equals(battName, name, StringComparison.OrdinalIgnoreCase))
                                                          .Select(bat => (int)(ushort)bat["EstimatedChargeRemaining"])
                                                          .FirstOrDefault(-1);
            _log?.Info($"OS API: {nameof(GetRelativeStateOfCharge)} : battery estimated charge remaining {relativeStateOfCharge}");
            // The check comes after logging, so a missing match is still recorded as -1 before the
            // DtpException.
            if (relativeStateOfCharge == -1)
            {
                throw new DtpException("Unable to read Estimated Charge Remaining using osApiCaller");
            }

            return relativeStateOfCharge;
        }
        catch (Exception ex)
        {
            _log?.Debug("Exception when handling OS API battery relative state of charge " + ex.Message);

            throw;
        }
    }

    /// <summary>
    /// Gets the relative state of charge of the designated battery in mAh or 10 mWh.
    /// </summary>
    /// <param name="units">The unit of measure used to retrieve the capacity.</param>
    /// <returns>The discharge level as a percentage of full charge.</returns>
    /// <exception cref="ArgumentOutOfRangeException">When units is not null and not a valid member of CapacityUnits.</exception>
    /// <exception cref="DtpException">The OS isn't able to retrieve the capacity.</exception>
    /// <exception cref="ArgumentException">The OS is able to retrieve the voltage in an unknown unit.</exception>
    public int GetRemainingCapacity(CapacityUnits? units = null)
    {
        int? GetRemainingCapacity()
        {
            using var batteryStatusEnumerable = _osApiCaller?.MakeOsWmiQuery(RootWmiNamespace, BatteryStatusClass)
                ?? throw new DtpException(@"Cannot reach the ROOT\WMI\BatteryStatus");

            foreach (var batteryStatus in batteryStatusEnumerable)
            {
                try
                {
                    var instanceName = batteryStatus["InstanceName"] as string;
                    if (instanceName != null && string.Equals(BatteryInstanceId, instanceName, StringComparison.OrdinalIgnoreCase))
                    {
                        return (int)(uint)batteryStatus["RemainingCapacity"];
                    }
                }
                catch (Exception ex)
                {
                    _log?.Info($"Cannot retrieve a property for battery {BatteryInstanceId} (WMI path is {batteryStatus.Path.ToString() ?? "(unknown)"})" )
                         .Debug(ex);
                }
            }
            return null;
        }

        var unitsUsed = units.GetValueOrDefault(CapacityUnits.cWh);
        if (!Enum.IsDefined(unitsUsed))
        {
            throw new ArgumentOutOfRangeException(nameof(units));
        }

        try
        {
            var retval = GetRemainingCapacity();
            if (!retval.HasValue)
            {
                throw new DtpException("The " + BatteryInstanceId + " battery's remaining capacity could not be retrieved");
            }
            _log?.Info($"OS API: {nameof(GetRemainingCapacity)} : WMI battery remaining capacity {retval}");
            switch (unitsUsed)
            {
                case CapacityUnits.mAh:
                    {
                        // This uses the present voltage from BatteryStatus, as in
                        // GetFullChargeCapacity, so the mAh result moves with the voltage as well
                        // as the capacity.
                        var designVoltageInV = GetVoltage() * 0.001;
                        if (designVoltageInV == 0 && units!.Value == CapacityUnits.mAh)
                        {
                            throw new DtpException("OS API battery remaining capacity in mAh cannot be computed because its voltage is 0");
                        }
                        // This is the same conversion as in GetDesignCapacity: capacity divided by
                        // volts, truncated toward zero.
                        return (int)(retval / designVoltageInV)!.Value;
                    }
                case CapacityUnits.cWh:
                    return retval!.Value;

                default:
                    throw new ArgumentException($"Unknown {unitsUsed} unit", nameof(units));
            }
        }
        catch (Exception ex)
        {
            _log?.Info("Exception when handling OS API battery remaining capacity " + ex.Message).Debug(ex);

            throw;
        }
    }

    /// <summary>
    /// Gets the revision of the designated battery.
    /// </summary>
    /// <returns>The battery revision</returns>
    public int GetRevision()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets the serial number of the designated battery.
    /// </summary>
    /// <returns>The battery serial number</returns>
    public int GetSerialNumber()
    {
        using var staticDataEnumerable = _osApiCaller?.MakeOsWmiQuery(RootWmiNamespace, BatteryStaticDataClass);
        if (staticDataEnumerable == null)
        {
            throw new DtpException($@"Cannot reach {RootWmiNamespace}\{BatteryStaticDataClass}");
        }
        const string What = "Battery Serial Number";
        foreach (var staticData in staticDataEnumerable)
        {
            try
            {
                var instanceName = staticData["InstanceName"] as string;
                if (instanceName != null && string.Equals(BatteryInstanceId, instanceName, StringComparison.OrdinalIgnoreCase))
                {
                    // Convert.ToInt32 accepts a string or a numeric value, and a null property
                    // yields 0. Text that is not a valid integer throws FormatException, which is
                    // logged, and the next instance is tried.
                    return Convert.ToInt32(staticData["SerialNumber"], CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                _log?.Info($"Exception when handling OS API - {What}. WMI path is {staticData.Path.ToString() ?? "(unknown)"}.")
                     .Debug(ex);
            }
        }
        // This is reached when no instance matched or when every matching instance failed to
        // convert.
        throw new DtpException(@$"Cannot get ({BatteryInstanceId})'s {What} from {RootWmiNamespace}\{BatteryStaticDataClass}");
    }

    /// <summary>
    /// Gets the specification information of the designated battery.
    /// </summary>
    /// <returns>The specification information</returns>
    public uint GetSpecificationInfo()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Retrieves the current value of the designated battery in Celsius.
    /// </summary>
    /// <returns>Temperature</returns>
    public int GetTemperature()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets the version of the designated battery.
    /// </summary>
    /// <returns>The battery version</returns>
    public int GetVersion()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Retrieves the current value of the battery voltage in mV.
    /// </summary>
    /// <returns>The battery voltage in mV.</returns>
    public int GetVoltage()
    {
        // -1 is a sentinel for "no matching instance". It is never returned, because the check
        // below turns it into a DtpException; a null caller also ends there.
        var batteryVoltage = -1;
        try
        {
            using var batteryStatusEnumerable = _osApiCaller?.MakeOsWmiQuery(RootWmiNamespace, BatteryStatusClass);
            if (batteryStatusEnumerable != null)
            {
                foreach (var batteryStatus in batteryStatusEnumerable)
                {
                    var instanceName = batteryStatus["InstanceName"] as string;
                    if (instanceName != null && string.Equals(BatteryInstanceId, instanceName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Voltage is boxed as uint, and unboxing it as any other type throws. The
                        // catch logs that exception at Debug and rethrows it.
                        batteryVoltage = (int)(uint)batteryStatus["Voltage"];
                        _log?.Info($"OS API: {nameof(GetVoltage)} : battery voltage {batteryVoltage}");
                        break;
                    }
                }
            }
            if (batteryVoltage == -1)
            {
                throw new DtpException("Unable to read battery voltage using osApiCaller");
            }
            return batteryVoltage;
        }
        catch (Exception ex)
        {
            _log?.Debug("Exception when handling OS API battery voltage " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Gets the voltage of one bit.
    /// </summary>
    /// <returns>The Voltage of one bit.</returns>
    public int GetVScale()
    {
        throw new NotImplementedException();
    }


    /// <summary>
    /// Gets the battery status reported by the Win32_Battery class.
    /// </summary>
    /// <returns>The battery status (e.g., "OK", "Pred Fail", "Unknown").</returns>
    /// <exception cref="DtpException">Thrown if the Win32_Battery data is inaccessible.</exception>
    public string GetStatus()
    {
        using var batteryEnumerable = _osApiCaller?.MakeOsWmiQuery(RootCimv2Namespace, Win32BatteryClass);
        if (batteryEnumerable == null)
        {
            throw new DtpException(@"Cannot reach the ROOT\CIMV2\Win32_Battery");
        }

        // GetDeviceName runs its own ROOT\WMI query and returns an empty string when the battery
        // is not found. An empty name then matches only a Win32_Battery entry whose Name is also
        // empty.
        var battName = GetDeviceName();
        foreach (var win32BatteryData in batteryEnumerable)
        {
            try
            {
                var name = win32BatteryData["Name"] as string;
                if (name != null && string.Equals(battName, name, StringComparison.OrdinalIgnoreCase))
                {
                    // A Status that is not a string throws InvalidCastException, and the entry is
                    // skipped. A null Status is returned as null.
                    return (string)win32BatteryData["Status"];
                }
            }
            catch (Exception ex)
            {
                _log?.Info("Exception when handling OS API battery status. WMI path is " + (win32BatteryData.Path.ToString() ?? "(unknown)") + ".")
                     .Debug(ex);
            }
        }
        // "Unknown" covers both the case where no entry carries the device name and the case where
        // every matching entry failed.
        return "Unknown";
    }

    /// <summary>
    /// Gets the maximum error percentage in battery data.
    /// </summary>
    /// <returns>The maximum error percentage in battery data</returns>
    public uint GetMaximumErrorPercentageInBatteryData()
    {
        using var staticDataEnumerable = _osApiCaller?.MakeOsWmiQuery(RootWmiNamespace, BatteryStaticDataClass);
        if (staticDataEnumerable == null)
        {
            throw new DtpException($@"Cannot reach {RootWmiNamespace}\{BatteryStaticDataClass}");
        }

        using var portableBatteryEnumerable = _osApiCaller?.MakeOsWmiQuery(RootCimv2Namespace, Win32PortableBatteryClass);
        if (portableBatteryEnumerable == null)
        {
            throw new DtpException($@"Cannot reach {RootCimv2Namespace}\{Win32PortableBatteryClass}");
        }

        string? devicename = null;
        const string What = "Maximum Error % in Battery Data";
        foreach (var bsds in staticDataEnumerable)
        {
            try
            {
                var instanceName = bsds["InstanceName"] as string;
                if (instanceName == null || !string.Equals(BatteryInstanceId, instanceName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // The cast throws for a non-string DeviceName; the outer catch logs it and moves
                // on to the next static data entry. devicename lives outside the loop so the final
                // exception message shows the last name tried, or nothing if no instance matched.
                devicename = (string)bsds["DeviceName"];
                // The whole portable battery list is scanned for each matching static data entry,
                // and the first row whose Name equals the device name wins.
                foreach (var wpb in portableBatteryEnumerable)
                {
                    try
                    {
                        var wpbname = wpb["Name"] as string;
                        if (wpbname != null && string.Equals(wpbname, devicename, StringComparison.OrdinalIgnoreCase))
                        {
                            // Convert.ToUInt32 returns 0 for a null property. A negative or
                            // non-numeric value throws, and that row is skipped after logging.
                            return Convert.ToUInt32(wpb["MaxBatteryError"], CultureInfo.InvariantCulture);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log?.Info($"Exception when handling OS API - {What}. WMI path is {wpb.Path.ToString() ?? "(unknown)"}.")
                             .Debug(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.Info($"Exception when handling OS API - {What}. WMI path is {bsds.Path.ToString() ?? "(unknown)"}.")
                     .Debug(ex);
            }
        }
        throw new DtpException(@$"Cannot get ({BatteryInstanceId})({devicename})'s {What} from {RootCimv2Namespace}\{Win32PortableBatteryClass}");
    }

    /// <summary>
    /// Gets the battery design capacity multiplier.
    /// </summary>
    /// <returns>The battery design capacity multiplier</returns>
    /// <exception cref="DtpException">Thrown if the data is inaccessible or if the specific battery instance cannot be found or queried.</exception>
    public uint GetDesignCapacityMultiplier()
    {
        using var staticDataEnumerable = _osApiCaller?.MakeOsWmiQuery(RootWmiNamespace, BatteryStaticDataClass);
        if (staticDataEnumerable == null)
        {
            throw new DtpException($@"Cannot reach {RootWmiNamespace}\{BatteryStaticDataClass}");
        }

        using var portableBatteryEnumerable = _osApiCaller?.MakeOsWmiQuery(RootCimv2Namespace, Win32PortableBatteryClass);
        if (portableBatteryEnumerable == null)
        {
            throw new DtpException($@"Cannot reach {RootCimv2Namespace}\{Win32PortableBatteryClass}");
        }
        string? devicename = null;
        const string What = "Battery Design Capacity Multiplier";
        foreach (var bsds in staticDataEnumerable)
        {
            try
            {
                var instanceName = bsds["InstanceName"] as string;
                if (instanceName == null || !string.Equals(BatteryInstanceId, instanceName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                devicename = (string)bsds["DeviceName"];
                foreach (var wpb in portableBatteryEnumerable)
                {
                    try
                    {
                        var wpbname = wpb["Name"] as string;
                        if (wpbname != null && string.Equals(wpbname, devicename, StringComparison.OrdinalIgnoreCase))
                        {
                            // As above, a null CapacityMultiplier yields 0, and an unconvertible
                            // value causes this row to be skipped.
                            return Convert.ToUInt32(wpb["CapacityMultiplier"], CultureInfo.InvariantCulture);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log?.Info($"Exception when handling OS API - {What}. WMI path is {wpb.Path.ToString() ?? "(unknown)"}.")
                             .Debug(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.Info($"Exception when handling OS API - {What}. WMI path is {bsds.Path.ToString() ?? "(unknown)"}.")
                     .Debug(ex);
            }
        }
        throw new DtpException(@$"Cannot get ({BatteryInstanceId})({devicename})'s {What} from {RootCimv2Namespace}\{Win32PortableBatteryClass}");
    }

    /// <summary>
    /// Gets the battery active state.
    /// </summary>
    /// <returns>True if battery is Primary, else False</returns>
    /// <exception cref="DtpException">Thrown if the data is inaccessible or if the specific battery instance cannot be found or queried.</exception>
    public bool IsPortableBatteryActive()
    {
        using var staticDataEnumerable = _osApiCaller?.MakeOsWmiQuery(RootWmiNamespace, BatteryStaticDataClass);
        if (staticDataEnumerable == null)
        {
            throw new DtpException($@"Cannot reach {RootWmiNamespace}\{BatteryStaticDataClass}");
        }

        using var portableBatteryEnumerable = _osApiCaller?.MakeOsWmiQuery(RootCimv2Namespace, Win32PortableBatteryClass);
        if (portableBatteryEnumerable == null)
        {
            throw new DtpException($@"Cannot reach {RootCimv2Namespace}\{Win32PortableBatteryClass}");
        }

        string? devicename = null;
        const string What = "Portable Battery Active";
        foreach (var bsds in staticDataEnumerable)
        {
            try
            {
                var instanceName = bsds["InstanceName"] as string;
                if (instanceName == null || !string.Equals(BatteryInstanceId, instanceName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                devicename = (string)bsds["DeviceName"];
                foreach (var wpb in portableBatteryEnumerable)
                {
                    try
                    {
                        var wpbname = wpb["Name"] as string;
                        if (wpbname != null && string.Equals(wpbname, devicename, StringComparison.OrdinalIgnoreCase))
                        {
                            // This method returns only true. When no Win32_PortableBattery row
                            // matches the device name, it throws rather than returning false.
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        _log?.Info($"Exception when handling OS API - {What}. WMI path is {wpb.Path.ToString() ?? "(unknown)"}.")
                             .Debug(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.Info($"Exception when handling OS API - {What}. WMI path is {bsds.Path.ToString() ?? "(unknown)"}.")
                     .Debug(ex);
            }
        }
        throw new DtpException(@$"Cannot get ({BatteryInstanceId})({devicename})'s instance of {RootCimv2Namespace}\{Win32PortableBatteryClass}. {What} is unknown.");
    }

    /// <summary>
    /// Gets current battery charge rate charge rate in mW
    /// </summary>
    /// <returns>battery charge rate in mW</returns>
    /// <exception cref="DtpException">Thrown if the data is inaccessible or if the specific battery instance cannot be found or queried.</exception>
    public int GetChargeRateInmW()
    {
        // A null caller throws before the loop. Only failures on individual instances are logged
        // and skipped.
        using var batteryStatusEnumerable = _osApiCaller?.MakeOsWmiQuery(RootWmiNamespace, BatteryStatusClass)
            ?? throw new DtpException(@"Cannot reach the ROOT\WMI\BatteryStatus");

        const string What = "Battery Charge Rate in mW";
        foreach (var batteryStatus in batteryStatusEnumerable)
        {
            try
            {
                var instanceName = batteryStatus["InstanceName"] as string;
                if (instanceName != null && string.Equals(BatteryInstanceId, instanceName, StringComparison.OrdinalIgnoreCase))
                {
                    // Unboxing succeeds only when the boxed value is exactly Int32. Any other type
                    // throws InvalidCastException, which is logged below, and the search moves on
                    // to the next instance. If no instance succeeds, the method ends in the
                    // DtpException after the loop.
                    return (int)batteryStatus["ChargeRate"];
                }
            }
            catch (Exception ex)
            {
                _log?.Info($"Exception when handling OS API - {What}. WMI path is {batteryStatus.Path.ToString() ?? "(unknown)"}.")
                     .Debug(ex);
            }
        }
        throw new DtpException(@$"Cannot get ({BatteryInstanceId})'s {What} from {RootWmiNamespace}\{BatteryStatusClass}");
    }

    /// <summary>
    /// Gets current battery discharge rate in mW
    /// </summary>
    /// <returns>battery discharge rate in mW</returns>
    /// <exception cref="DtpException">Thrown if the data is inaccessible or if the specific battery instance cannot be found or queried.</exception>
    public int GetDischargeRateInmW()
    {
        using var batteryStatusEnumerable = _osApiCaller?.MakeOsWmiQuery(RootWmiNamespace, BatteryStatusClass)
            ?? throw new DtpException(@"Cannot reach the ROOT\WMI\BatteryStatus");

        const string What = "Battery Discharge Rate in mW";
        foreach (var batteryStatus in batteryStatusEnumerable)
        {
            try
            {
                var instanceName = batteryStatus["InstanceName"] as string;
                if (instanceName != null && string.Equals(BatteryInstanceId, instanceName, StringComparison.OrdinalIgnoreCase))
                {
                    // As in GetChargeRateInmW, the value must be boxed as Int32; otherwise this
                    // instance is skipped after logging.
                    return (int)batteryStatus["DischargeRate"];
                }
            }
            catch (Exception ex)
            {
                _log?.Info($"Exception when handling OS API - {What}. WMI path is {batteryStatus.Path.ToString() ?? "(unknown)"}.")
                     .Debug(ex);
            }
        }
        throw new DtpException(@$"Cannot get ({BatteryInstanceId})'s {What} from {RootWmiNamespace}\{BatteryStatusClass}");
    }
}
