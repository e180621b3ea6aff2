/*
 * Tests fan and thermal sensor enumeration and readings, fan state changes, the fan data cache,
 * and the error paths of A3 fans and sensors built directly on a caller. Readings differ by
 * architecture through Expect, x64 first, because Arm64 answers through BIOSINTF.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common.Identifiers;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Tests;

public class FanThermalTests
{
    /// <summary>
    /// Picks the transport each architecture has, BIOSINTF on Arm64 and A3 WMI on x64, so the
    /// directly built fan and sensor reach a working caller on both.
    /// </summary>
    private static IA3Caller A3Caller() => TestMachine.IsArm ? new A3CallerBiosIntf(TestMachine.Log) : new A3CallerWmi(TestMachine.Log);

    [Fact]
    public void FansAreFoundWithTheirReadings()
    {
        var plugin = TestMachine.CreatePlugin();
        var fans = plugin.EnumerateFans();
        var cpuFan = fans[0];

        Assert.Equal([(0, FanType.Cpu, "Cpu Fan"), (1, FanType.Gpu, "Gpu Fan")], fans.Select(f => (f.Index, f.Type, f.Name)));
        // The fan at index 1 is found as Gpu Fan1, while Gpu Fan7 matches nothing and gives null.
        Assert.Equal(1, plugin.GetFan("Gpu Fan1")!.Index);
        Assert.Null(plugin.GetFan("Gpu Fan7"));
        Assert.Equal(TestMachine.Expect(2736, 3500), cpuFan.GetCurrentSpeed());
        Assert.Equal(TestMachine.Expect(5000, 4500), cpuFan.GetNominalSpeed(FanState.High));
        Assert.Equal(TestMachine.Expect(200, 100), cpuFan.GetSpeedTolerance(FanState.High));
        Assert.Equal(TestMachine.Expect((8, 4), (6, 3)), (cpuFan.GetNumberValidSamples(), cpuFan.GetNumberSamplingIntervals()));
    }

    [Fact]
    public void AFanStateThatIsSetIsReadBack()
    {
        var fan = TestMachine.CreatePlugin().EnumerateFans()[1];

        fan.SetCurrentState(FanState.High);

        Assert.Equal(FanState.High, fan.GetCurrentState());
    }

    [Fact]
    public void A3FanDataIsReadOnce()
    {
        // The cache is cleared first, so the nominal speed below comes from a fresh A3 read.
        CpsCache.Clear();
        var fan = TestMachine.CreatePlugin().EnumerateFans()[0];
        var nominal = fan.GetNominalSpeed(FanState.High);

        // Both high-speed answers become 0FA0 (4000). The fan keeps its cached value until the
        // IFan entries are cleared, then reads 4000.
        TestMachine.WithChanged("smi.txt", text => text.Replace("bh=02 => ax=1388", "bh=02 => ax=0FA0").Replace("bh=02 => ax=1194", "bh=02 => ax=0FA0"), _ =>
        {
            Assert.Equal(nominal, fan.GetNominalSpeed(FanState.High));
            CpsCache.Clear(typeof(IFan));
            Assert.Equal(4000, fan.GetNominalSpeed(FanState.High));
        });
    }

    [Fact]
    public void A3FanErrorsGiveNullOrThrow()
    {
        // Index 7 names no fan: a speed read answers null, the state read throws Fan does not
        // exist, and a set throws Function not supported.
        var missing = new A3CallerFan(7, FanType.Cpu, "Cpu Fan", A3Caller(), TestMachine.Log);

        Assert.Null(missing.GetCurrentSpeed());
        Assert.Equal("Fan does not exist.", Assert.Throws<DtpException>(() => missing.GetCurrentState()).Message);
        Assert.Equal("Function not supported.", Assert.Throws<DtpException>(() => missing.SetCurrentState(FanState.Low)).Message);
    }

    [Fact]
    public void ThermalSensorsAreFoundWithTheirReadings()
    {
        var thermals = TestMachine.CreatePlugin().EnumerateThermals();
        var gpu = thermals[1];

        Assert.Equal([ThermalType.Cpu, ThermalType.Gpu, ThermalType.Ambient], thermals.Select(t => t.Type));
        Assert.Equal("Gpu Sensor", gpu.Name);
        Assert.Equal(TestMachine.Expect(new TemperatureInfo(50, 0, 0), new TemperatureInfo(44, 15, 85)), gpu.GetCurrentTemperatureReading());
        Assert.Equal(TestMachine.Expect(52, 45), gpu.ReadTemperatureZone());
        // Zone control commands only have to complete without throwing.
        gpu.ControlTemperatureZoneReadings(ZoneCommand.StartTrending);
        gpu.ControlTemperatureZoneReadings(ZoneCommand.Clear);
    }

    [Fact]
    public void AnInvalidSensorReadsNullAndAFailedZoneControlThrows()
    {
        // Sensor 7 does not exist, so both readings are null rather than an exception.
        var missing = new A3CallerThermal(7, ThermalType.Cpu, "Cpu Sensor", A3Caller(), TestMachine.Log);

        Assert.Null(missing.GetCurrentTemperatureReading());
        Assert.Null(missing.ReadTemperatureZone());
        // Removing the ah=12 bl=00 answer leaves Clear unanswered, which ends in a DtpException.
        TestMachine.WithChanged("smi.txt", text => text.Replace("al=a3 ah=12 bl=00 => ax=0000", ""), _ =>
        {
            Assert.Throws<DtpException>(() => missing.ControlTemperatureZoneReadings(ZoneCommand.Clear));
        });
    }
}
