/*
 * Exposes charger status and adaptor properties through the A3 caller. GetStatus sends charger
 * source 0x22 with request 0x13 and returns the 16-bit result as bits. Every adaptor getter goes
 * through GetAdaptorInfo, which sends source 0x24 with a request code, rejects the two reserved AX
 * values and hands back AX together with BX. Each getter makes its own call, and the instance
 * holds no state besides the caller.
 */
using System;
using System.Collections;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices;

public sealed class A3CallerCharger : ICharger
{
    private readonly IA3Caller _caller;


    public A3CallerCharger(IA3Caller caller)
    {
        _caller = caller;
    }

    public BitArray GetStatus()
    {
        var retVal = _caller.SendA3CmdRetVal((byte)InfoSource.ChargerInfo, (byte)RequestedDataCodeCharger.SmartBatteryChargerStatusCommand, 0);

        if (retVal == ushort.MaxValue)
        {
            throw new DtpException("A3 Error Occurred.");
        }

        // BitConverter.GetBytes on a ushort yields two bytes, so the BitArray has 16 bits; on a
        // little-endian machine bit 0 is the value's lowest bit.
        return new BitArray(BitConverter.GetBytes(retVal));
    }

    /// <summary>
    ///     Used to request info about the adaptor.
    /// </summary>
    /// <exception cref="DtpException"></exception>
    /// <returns></returns>
    private (ushort AX, ushort BX) GetAdaptorInfo(RequestedDataCodeAdaptor request)
    {
        var (AX, BX) = _caller.SendA3CmdRetAxBxVal((byte)InfoSource.AdaptorInfo, 0x00, (byte)request);
        if (AX == 0xffff)
        {
            throw new DtpException("GetAdaptorInfo: A3 error occurred.");
        }

        if (AX == 0xfffe)
        {
            throw new DtpException("GetAdaptorInfo: Information not available.");
        }

        return (AX, BX);
    }

    public int GetDesignPowerDynamic()
    {
        return GetAdaptorInfo(RequestedDataCodeAdaptor.DesignPowerDynamic).AX;
    }

    public int GetDesignPowerStatic()
    {
        return GetAdaptorInfo(RequestedDataCodeAdaptor.DesignPowerStatic).AX;
    }

    public bool IsPsidValid()
    {
        // The DesignPowerStatic request also returns flags in BX. This reads mask 2 (bit 1), while
        // GetAcPresent reads mask 1 (bit 0), so BX = 3 makes both true.
        return (2 & GetAdaptorInfo(RequestedDataCodeAdaptor.DesignPowerStatic).BX) > 0;
    }

    public bool GetAcPresent()
    {
        return (1 & GetAdaptorInfo(RequestedDataCodeAdaptor.DesignPowerStatic).BX) > 0;
    }

    public int GetId()
    {
        return GetAdaptorInfo(RequestedDataCodeAdaptor.Id).AX;
    }

    public int GetDesignVoltage()
    {
        return GetAdaptorInfo(RequestedDataCodeAdaptor.DesignVoltage).AX;
    }

    public int GetDesignCurrent()
    {
        return GetAdaptorInfo(RequestedDataCodeAdaptor.DesignCurrent).AX;
    }

    public DateTime GetManufactureDate()
    {
        var rawDate = GetAdaptorInfo(RequestedDataCodeAdaptor.ManufactureDate).AX;
        // AX packs the date in 16 bits: bits 15–9 hold years after 1980, bits 8–5 the month and
        // bits 4–0 the day. A month or day field of 0 makes the DateTime constructor throw
        // ArgumentOutOfRangeException.
        var year = ((rawDate & 0xfe00) >> 9) + 1980;
        var month = (rawDate & 0x01e0) >> 5;
        var day = rawDate & 0x001f;
        return new DateTime(year, month, day);
    }

    public int GetSerialNumber()
    {
        return GetAdaptorInfo(RequestedDataCodeAdaptor.SerialNumber).AX;
    }

    #region enums

    private enum InfoSource
    {
        ChargerInfo = 0x22,
        AdaptorInfo = 0x24
    }

    private enum RequestedDataCodeCharger
    {
        SmartBatteryChargerStatusCommand = 0x13
    }

    private enum RequestedDataCodeAdaptor : byte
    {
        Id = 0x00,
        DesignVoltage = 0x01,
        DesignCurrent = 0x02,
        DesignPowerDynamic = 0x03,
        ManufactureDate = 0x04,
        SerialNumber = 0x05,
        DesignPowerStatic = 0x06
    }

    #endregion
}
