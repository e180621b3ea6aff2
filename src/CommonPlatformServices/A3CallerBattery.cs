using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Torritix.Client.Framework.Common;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Exceptions;
using static Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces.WmiBiosLogInstance;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices;

[SupportedOSPlatform("windows")]
public partial class A3CallerBattery : IBattery
{
    // Arch is arm-based
    private static readonly bool _isRunOnArmOS = OSArchitecture.GetOSArchitecture() == Architecture.Arm64;
    private readonly IA3Caller _caller;
    private const uint _buffSize = 32;
    private readonly IDtpLog? _log;

    /// <summary>
    ///     Default Constructor
    /// </summary>
    /// <param name="batteryLocation"></param>
    public A3CallerBattery(BatteryLocation batteryLocation, IA3Caller caller, IDtpLog? log)
    {
        BatteryLocation = batteryLocation;
        _caller = caller;
        _log = log;
    }

    public BatteryLocation BatteryLocation { get; }

    public string BatteryInstanceId { get; }

    private enum InfoRequestDataCode
    {
        ManufacturerAccess = 0x00, // 2 byte manufaturere defined.
        BatteryMode = 0x03, // 2 byte battery mode (See section 6.7 of BIOS Intf Spec).
        Temperature = 0x08, // 2 byte, degrees Celsius + 273.15
        Voltage = 0x09, // 2 byte, mV (positive value)
        Current = 0x0A, // 2 byte, mA (positive values C, negative values D)
        RelativeStateOfCharge = 0x0D, // 1 byte, %
        RemainingCapacity = 0x0F, // 2 byte, mAh or 10mWh
        FullChargeCapacity = 0x10, // 2 byte, mAh or 10mWh
        BatteryStatus = 0x16, // 2 bytes, See BIOS IF Spec section 6.10
        CycleCount = 0x17, // 2 bytes, count
        DesignCapacity = 0x18, // 2 bytes, mAh or 10 mWh
        DesignVoltage = 0x19, // 2 bytes, mV
        SpecificationInfo = 0x1A, // 2 bytes, See VIPr Spec
        ManufactureDate = 0x1B, // 2 bytes, see VIPR Spec
        SerialNumber = 0x1C, // 2 bytes, Battery identification
        Battman3Capability = 0x2D // 2 bytes, Battery Status bits 31-16
    }

    /// <summary>
    /// Returns capacity unchanged when it is negative, when both units are equal, or when either
    /// unit is null. Voltage is in mV, so it is scaled by 0.001 to volts. Example: 57000 cWh at
    /// 11400 mV gives 57000 / 11.4 = 5000 mAh, and 5000 mAh gives 5000 * 11.4 = 57000.
    /// </summary>
    private static int CapacityUnitConverter(
        CapacityUnits? unitsIn,
        CapacityUnits? unitsOut,
        int capacity,
        int voltage)
    {
        if (capacity < 0 || unitsIn == unitsOut || !unitsIn.HasValue || !unitsOut.HasValue)
        {
            return capacity;
        }
        if (unitsOut == CapacityUnits.mAh) // We don't have to worry about null so direct assignment won't get a compiler error.
        {
            return (int)(capacity / (voltage * 0.001));
        }
        return (int)(capacity * voltage * 0.001);
    }

    /// <summary>
    /// Get the desired Torritix BIOSIntf value from the Execute A3 Code.
    /// The output of this function is the value returned in DX register when
    /// AX = 0x0000 which indicated success.
    /// Any other return of AX may indicate an error if in the range 0xFFFx
    /// else when 0xABCx it is a status indicating that the DX value is unusable
    /// for some reason.  So, the caller must evaluate the Result object for
    /// proper handling of the return.
    /// </summary>
    /// <param name="batteryLocation">The Battery/Device Location.  Values from 0 to 24 are valid locations.</param>
    /// <param name="reqDataCode"> The Info Request Data code per BIOS Systems Management Proposal</param>
    /// <returns>uint 2 Byte with the value from Battery in the Torritix System or 0 on device error.</returns>
    private uint GetBatteryInfo(BatteryLocation batteryLocation, InfoRequestDataCode reqDataCode)
    {
        // The x64 path returns only the 16-bit DX. The ARM path returns the full 32-bit EDX and
        // accepts a custom buffer size.
        if (!_isRunOnArmOS)
        {
            // Windows/Intel based
            return GetBatteryInfoX64(batteryLocation, reqDataCode);
        }
        // Windows/Arm64 Based
        return GetBatteryInfoArm(batteryLocation, reqDataCode, _buffSize);
    }

    private uint GetBatteryInfoX64(BatteryLocation batteryLocation, InfoRequestDataCode reqDataCode)
    {

        var regs = new Regs();
        regs.H.Al = 0xa3;
        regs.H.Ah = 0x21;
        regs.H.Bl = (byte)batteryLocation;
        regs.H.Bh = (byte)reqDataCode;
        regs.D.Ecx = _buffSize;
        _ = _caller.SendA3WithRetBuff(ref regs, _buffSize);

        // This must stay ahead of the generic 0xffff check. A BatteryMode failure then surfaces as
        // NotSupportedException, which GetMode and every mode-flag getter propagate, rather than
        // as an invalid location.
        if (regs.W.Ax == 0xffff && reqDataCode.Equals(InfoRequestDataCode.BatteryMode))
        {
            throw new NotSupportedException();
        }
        if (regs.W.Ax == 0xffff)
        {
            throw new ArgumentException("Invalid battery location.");
        }
        if (regs.W.Ax == 0xfffe)
        {
            throw new DtpException("The buffer was not large enough to store all the data.");
        }

        return regs.W.Dx;
    }
    /// <summary>
    /// buffSize is passed both in ECX and to the caller, so a larger size such as 256 for
    /// SerialNumber reaches the firmware and the returned buffer alike.
    /// </summary>
    private uint GetBatteryInfoArm(BatteryLocation batteryLocation, InfoRequestDataCode reqDataCode, uint buffSize = _buffSize)
    {
        // Windows/Arm64 Based
        Regs regs = new Regs();
        regs.H.Al = 0xa3;
        regs.H.Ah = 0x21;
        regs.H.Bl = (byte)batteryLocation;
        regs.H.Bh = (byte)reqDataCode;
        regs.D.Ecx = buffSize;
        _ = _caller.SendA3WithRetBuff(ref regs, buffSize);

        if (regs.W.Ax == 0xffff)
        {
            if (reqDataCode.Equals(InfoRequestDataCode.BatteryMode))
                throw new NotSupportedException();
            throw new DtpException($"BIOSIntf did not return a SUCCESS status.");
        }
        if (regs.W.Ax == 0xfffe)
        {
            throw new DtpException($"The buffer was not large enough to store all the data.");
        }
        return regs.D.Edx;
    }

    public uint GetManufacturerAccess()
    {
        return GetBatteryInfo(BatteryLocation, InfoRequestDataCode.ManufacturerAccess);
    }

    public int GetTemperature()
    {
        return (int)GetBatteryInfo(BatteryLocation, InfoRequestDataCode.Temperature);
    }

    public int GetVoltage()
    {
        return (int)GetBatteryInfo(BatteryLocation, InfoRequestDataCode.Voltage);
    }

    public int GetCurrent()
    {
        // The cast to short sign-extends the low 16 bits, so a raw 0xFFF6 becomes -10. Per the
        // enum comment, negative current means discharge.
        return (short)GetBatteryInfo(BatteryLocation, InfoRequestDataCode.Current);
    }

    public int GetRelativeStateOfCharge()
    {
        return (int)GetBatteryInfo(BatteryLocation, InfoRequestDataCode.RelativeStateOfCharge);
    }

    private int GetCapacity(InfoRequestDataCode desiredCapacity, CapacityUnits? units = null)
    {
        // Only the three capacity codes are accepted, because the result is divided and
        // unit-converted as a capacity.
        if (
            desiredCapacity != InfoRequestDataCode.RemainingCapacity &&
            desiredCapacity != InfoRequestDataCode.FullChargeCapacity &&
            desiredCapacity != InfoRequestDataCode.DesignCapacity)
        {
            throw new ArgumentException($"request is not about capacity: {desiredCapacity}");
        }

        _log?.Debug($"Get capacity of type {desiredCapacity} for battery location {BatteryLocation}");
        // When capacity mode (BatteryMode bit 15) is set, the raw value is divided by 10 and
        // tagged cWh; otherwise it is tagged mAh. Example: a raw 4500 with the bit set gives 450
        // cWh. One capacity read makes four A3 calls: mode twice, the value, and design voltage.
        return CapacityUnitConverter(
            (GetCapacityMode()
                ? CapacityUnits.cWh
                : CapacityUnits.mAh),
            units,
            (int)GetBatteryInfo(BatteryLocation, desiredCapacity) / (GetCapacityMode() ? 10 : 1),
            GetDesignVoltage());
    }

    public int GetRemainingCapacity(Interfaces.CapacityUnits? units = null)
    {
        return GetCapacity(InfoRequestDataCode.RemainingCapacity, units);
    }

    public int GetFullChargeCapacity(Interfaces.CapacityUnits? units = null)
    {
        return GetCapacity(InfoRequestDataCode.FullChargeCapacity, units);
    }

    public BitArray GetBatteryStatus()
    {
        // BitConverter produces 4 bytes from the uint, so the array holds 32 bits, with bit 0 as
        // the least significant bit.
        return new BitArray(BitConverter.GetBytes(
            GetBatteryInfo(BatteryLocation, InfoRequestDataCode.BatteryStatus)));
    }

    public int GetCycleCount()
    {
        return (int)GetBatteryInfo(BatteryLocation, InfoRequestDataCode.CycleCount);
    }

    public int GetDesignCapacity(Interfaces.CapacityUnits? units = null)
    {
        return GetCapacity(InfoRequestDataCode.DesignCapacity, units);
    }

    public int GetDesignVoltage()
    {
        return (int)GetBatteryInfo(BatteryLocation, InfoRequestDataCode.DesignVoltage);
    }

    public int GetSerialNumber()
    {
        if (!_isRunOnArmOS)
        {
            // Windows/Intel based
            return (int)GetBatteryInfoX64(BatteryLocation, InfoRequestDataCode.SerialNumber);
        }
        // Windows/Arm64 Based
        return (int)GetBatteryInfoArm(BatteryLocation, InfoRequestDataCode.SerialNumber, 256);
    }

    public int GetBattman3Capability()
    {
        return (int)GetBatteryInfo(BatteryLocation, InfoRequestDataCode.Battman3Capability);
    }

    public DateTime GetManufactureDate()
    {
        // Packed date: bits 15-9 hold years since 1980 (0-127, so 1980-2107), bits 8-5 the month
        // and bits 4-0 the day. A month or day of 0, or a month above 12, makes the DateTime
        // constructor throw ArgumentOutOfRangeException.
        var rawDate = (int)GetBatteryInfo(BatteryLocation, InfoRequestDataCode.ManufactureDate);
        var year = ((rawDate & 0xfe00) >> 9) + 1980;
        var month = (rawDate & 0x01e0) >> 5;
        var day = rawDate & 0x001f;
        return new DateTime(year, month, day);
    }

    public BitArray GetMode()
    {
        // Each mode-flag getter below issues its own A3 call. Reading several flags therefore
        // means several firmware round trips.
        return new BitArray(BitConverter.GetBytes(GetBatteryInfo(BatteryLocation, InfoRequestDataCode.BatteryMode)));
    }

    public bool GetInternalChargeController()
    {
        return GetMode().Get(0);
    }

    public bool GetPrimaryBatterySupport()
    {
        return GetMode().Get(1);
    }

    public bool GetConditionFlag()
    {
        return GetMode().Get(7);
    }

    public bool GetChargeControllerEnabled()
    {
        return GetMode().Get(8);
    }

    public bool GetPrimaryBattery()
    {
        return GetMode().Get(9);
    }

    public bool GetAlarmMode()
    {
        return GetMode().Get(13);
    }

    public bool GetChargeMode()
    {
        return GetMode().Get(14);
    }

    public bool GetCapacityMode()
    {
        return GetMode().Get(15);
    }

    public uint GetSpecificationInfo()
    {
        return GetBatteryInfo(BatteryLocation, InfoRequestDataCode.SpecificationInfo);
    }

    public int GetRevision()
    {
        // SpecificationInfo nibbles: bits 0-3 revision, 4-7 version, 8-11 VScale, 12-15 IPScale.
        // Example: 0x3021 gives revision 1, version 2, VScale 0, IPScale 3.
        var revisionField = (uint)0b1111;
        return (int)(revisionField & GetSpecificationInfo());
    }

    public int GetVersion()
    {
        var versionField = (uint)0b11110000;
        return (int)((versionField & GetSpecificationInfo()) >> 4);
    }

    public int GetVScale()
    {
        var vScaleField = (uint)0b111100000000;
        return (int)((vScaleField & GetSpecificationInfo()) >> 8);
    }

    public int GetIPScale()
    {
        var iPScaleField = (uint)0b1111000000000000;
        return (int)((iPScaleField & GetSpecificationInfo()) >> 12);
    }

    // Gets the battery string for 'GetManufacturerName', 'GetDeviceName', 'GetDeviceChemistry', and 'GetManufacturerData',
    // which share this implementation; 'reqDataCode' specifies which data code is requested.
    private string GetBatteryString(BatteryLocation batteryLocation, StringRequestDataCode reqDataCode,
        uint buffSize = _buffSize)
    {
        // For arm based devices, manufacturer name only works for proprietary batteries which is the main battery slot. So, if the battery location coming here is secondary, we are forcing it to always read from main battery location.
        if (_isRunOnArmOS)
        {
            // This overrides the location passed in, so on ARM a secondary battery reports the
            // primary battery's strings.
            batteryLocation = BatteryLocation.Primary;
        }
        var regs = new Regs();
        regs.H.Al = 0xa3;
        regs.H.Ah = 0x23;
        regs.H.Bl = (byte)batteryLocation;
        regs.H.Bh = (byte)reqDataCode;
        regs.D.Ecx = buffSize;

        var buffer = _caller.SendA3WithRetBuff(ref regs, buffSize);

        if (regs.W.Ax == 0xffff)
        {
            if (!_isRunOnArmOS)
            {
                throw new ArgumentException($"GetBatteryString: Invalid battery location");
            }
            throw new DtpException($"GetBatteryString: BIOSIntf did not return a SUCCESS status");
        }
        if (regs.W.Ax == 0xfffe)
        {
            throw new DtpException($"GetBatteryString: The buffer was not large enough to store all the data");
        }

        // nullStringIndex is the end of the null-terminated string because reserved indexes are null
        var nullStringIndex = _isRunOnArmOS ? regs.W.Cx : regs.W.Ax;
        var bufferString = Encoding.ASCII.GetString(buffer);
        var nullStrippedString = bufferString.Substring(0, nullStringIndex);
        // The above returns a null terminated string.  The trim is to remove the termination.
        return nullStrippedString.Replace("\0", string.Empty);
    }

    public string GetManufacturerName()
    {
        if (!_isRunOnArmOS)
        {
            return GetBatteryString(BatteryLocation, StringRequestDataCode.ManufacturerName);
        }
        return GetBatteryString(BatteryLocation, StringRequestDataCode.ManufacturerName, 256);
    }

    public string GetDeviceName()
    {
        var str = _isRunOnArmOS ? GetBatteryString(BatteryLocation, StringRequestDataCode.DeviceName, 256) : GetBatteryString(BatteryLocation, StringRequestDataCode.DeviceName);
        // There seems to be an extra character at the end, removing it.
        return str.Remove(str.Length - 1, 1);
    }

    public string GetDeviceChemistry()
    {
        return GetBatteryString(BatteryLocation, StringRequestDataCode.DeviceChemistry);
    }

    public byte[] GetManufacturerData()
    {
        var batteryString = GetBatteryString(BatteryLocation, StringRequestDataCode.ManufacturerData);
        // This is not the raw buffer. NULs were stripped, and any byte above 0x7F was already
        // decoded as '?' and is re-encoded as 0x3F.
        return Encoding.ASCII.GetBytes(batteryString);
    }

    private enum StringRequestDataCode
    {
        ManufacturerName = 0x20, // 21 byte, Manufacturer Device Name
        DeviceName = 0x21, // 21 byte, Device Name
        DeviceChemistry = 0x22, // 6 byte, Device Chemistry (Eg. Lion, LiPolymer)
        ManufacturerData = 0x23, // 5 byte, Manufacturer Data
        BatteryPpidString = 0x37 // Private
    }

    public void ControlBatteryAnalytics(AnalyticsCommand cmdCode)
    {
        // Command 0x25 takes the location in the second byte and the analytics command in the
        // third. The return value carries only status.
        var retVal = _caller.SendA3CmdRetVal(0x25, (byte)BatteryLocation, (byte)cmdCode);
        if (retVal == 0xffff)
        {
            if (_isRunOnArmOS)
            {
                throw new DtpException($"ControlBatteryAnalytics: BIOSIntf did not return a SUCCESS status");
            }
            throw new ArgumentException($"ControlBatteryAnalytics: Invalid battery location");
        }
        if (retVal == 0xfffe)
        {
            throw new ArgumentException($"ControlBatteryAnalytics: Invalid requested data code");
        }
    }

    public byte[] GetBatteryRawAnalytics()
    {
        var largeAnalyticData = new List<byte>();
        var size = 0;

        // Block 0 carries the total size in bytes 1-2, little-endian. Each later block subtracts
        // 29 from it, and the loop stops once the size is 0 or less, or after block 254. Example:
        // a size of 100 leaves 71, 42 and 13, and block 4 gives -16, so blocks 0-4 are collected.
        for (uint req_data_code = 0; req_data_code < 0xff; req_data_code++)
        {
            var regs = new Regs();
            regs.H.Al = 0xa3;
            regs.H.Ah = 0x26;
            regs.H.Bl = (byte)BatteryLocation;
            regs.H.Bh = (byte)req_data_code;
            regs.D.Ecx = _buffSize;
            var buffer = _caller.SendA3WithRetBuff(ref regs, _buffSize, true);

            if (regs.W.Ax == 0xffff)
            {
                if (_isRunOnArmOS)
                {
                    throw new DtpException($"GetBatteryRawAnalytics: BIOSIntf did not return a SUCCESS status");
                }
                throw new ArgumentException($"GetBatteryRawAnalytics: Invalid battery location");
            }
            if (regs.W.Ax == 0xfffe)
            {
                throw new DtpException($"GetBatteryRawAnalytics: The buffer was not large enough to store all the data");
            }
            if (regs.W.Ax == 0xfffc)
            {
                throw new DtpException($"GetBatteryRawAnalytics: Bad checksum");
            }
            // Each block's first byte must echo its request code. A mismatch means the blocks
            // arrived out of sequence.
            if (req_data_code != buffer[0])
            {
                throw new DtpException($"GetBatteryRawAnalytics: Bad block head");
            }

            // The whole buffer is appended, including the head byte and, for block 0, the size
            // bytes.
            largeAnalyticData.AddRange(new Span<byte>(buffer, 0, buffer.Length).ToArray());

            if (req_data_code == 0) // Grab the size
            {
                size = buffer[2] << 8 | buffer[1];
            }
            else
            {
                size -= 29;
                if (size <= 0) // No more data to collect
                {
                    break;
                }
            }
        }

        return largeAnalyticData.ToArray();
    }
}
