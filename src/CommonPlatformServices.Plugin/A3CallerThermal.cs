/*
 * Reads one thermal sensor through SMI calls made by the injected caller. Each method fills a
 * fresh register block with 0xA3 in AL, a subfunction in AH and selectors in BL/BH, runs it, then
 * decodes the returned registers. The two readers treat an AX of 0xFFFF as an unknown sensor
 * index, and they log and swallow exceptions, returning null. The zone control call throws
 * instead.
 */
using System;
using System.Runtime.Versioning;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices;

[SupportedOSPlatform("windows")]
public class A3CallerThermal(int index, ThermalType type, string name, IA3Caller caller, IDtpLog log) : IThermal
{
    private readonly IA3Caller _caller = caller;
    private readonly IDtpLog _log = log;
    private readonly byte _A3Al = 0xA3;
    private enum ThermalRequest
    {
        CurrentTemperature = 0x10,
        ZoneTemperature = 0x12
    }

    private enum ZoneRequest
    {
        Clear = 0,
        StartStopTrending = 1,
        Read = 2,
    }

    public int Index { get; } = index;
    public ThermalType Type { get; } = type;
    public string Name { get; } = name;

    public TemperatureInfo? GetCurrentTemperatureReading()
    {

        var regs = new Regs();
        regs.H.Al = _A3Al;
        regs.H.Ah = (byte)ThermalRequest.CurrentTemperature;
        // The index is cast to a byte, so indices above 255 wrap.
        regs.H.Bl = (byte)Index;

        try
        {
            _caller.ExecSmi(ref regs);
            if (regs.W.Ax == 0xffff)
            {
                _log?.Debug($"{nameof(GetCurrentTemperatureReading)},Index-{Index}: Invalid sensor index");
                return null;
            }
            // AL, BL and BH are read as signed bytes, so readings below zero survive, and they are
            // passed in that order.
            return new TemperatureInfo((sbyte)regs.H.Al, (sbyte)regs.H.Bl, (sbyte)regs.H.Bh);
        }
        catch (Exception ex)
        {
            _log?.Debug($"{nameof(GetCurrentTemperatureReading)},Index-{Index}: Unexpected exception is thrown: {ex}");
        }
        return null;
    }
    public int? ReadTemperatureZone()
    {
        var regs = new Regs();
        regs.H.Al = _A3Al;
        regs.H.Ah = (byte)ThermalRequest.ZoneTemperature;
        regs.H.Bl = (byte)ZoneRequest.Read;
        // The index moves to BH here because BL carries the zone subcommand.
        regs.H.Bh = (byte)Index;
        try
        {
            _caller.ExecSmi(ref regs);
            if (regs.W.Ax == 0xffff)
            {
                _log?.Debug($"{nameof(ReadTemperatureZone)},Index-{Index}: Invalid sensor index");
                return null;
            }
            // Only the low byte of AX is kept and sign-extended; for example, AX 0x00F6 gives -10.
            return (sbyte)regs.W.Ax;
        }
        catch (Exception ex)
        {
            _log?.Debug($"{nameof(ReadTemperatureZone)},Index-{Index}: Unexpected exception is thrown: {ex}");
        }
        return null;
    }


    public void ControlTemperatureZoneReadings(ZoneCommand command)
    {
        var regs = new Regs();
        regs.H.Al = _A3Al;
        regs.H.Ah = (byte)ThermalRequest.ZoneTemperature;
        regs.H.Bl = (byte)ZoneRequest.Clear;

        // Clear leaves BH at zero. Any other command is sent as start/stop trending, with the
        // command's value cast to a byte in BH. No sensor index is sent.
        if (command != ZoneCommand.Clear)
        {
            regs.H.Bl = (byte)ZoneRequest.StartStopTrending;
            regs.H.Bh = (byte)command;
        }

        // There is no try block here, so exceptions from the call reach the caller.
        _caller.ExecSmi(ref regs);
        if (!_caller.IsCommandSuccess(regs.W.Ax))
        {
            throw new DtpException($"A3 error occurred (AX is 0x{regs.W.Ax:X})");
        }
    }
}
