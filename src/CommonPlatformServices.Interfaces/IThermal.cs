using System;
namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces
{
    public enum ThermalType
    {
        Cpu,
        Gpu,
        Ambient
    }

    public enum ZoneCommand
    {
        StopTrending = 0,
        StartTrending = 1,
        Clear = 2
    }

    /// <summary>
    /// A temperature reading in degrees Celsius with the low and high values the sensor reports.
    /// </summary>
    public readonly record struct TemperatureInfo(int Temperature, int Low, int High);

    /// <summary>
    /// A thermal sensor of the system.
    /// </summary>
    public interface IThermal
    {
        int Index { get; }
        ThermalType Type { get; }
        string Name { get; }

        TemperatureInfo? GetCurrentTemperatureReading();
        int? ReadTemperatureZone() => throw new NotImplementedException();
        void ControlTemperatureZoneReadings(ZoneCommand command) => throw new NotImplementedException();
    }
}
