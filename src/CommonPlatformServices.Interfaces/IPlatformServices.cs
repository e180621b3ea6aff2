using System;
using System.Collections.Generic;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces
{
    /// <summary>
    /// A BIOS attribute with its value and the rule its values keep.
    /// </summary>
    public interface IBiosAttribute
    {
        string AttributeName { get; }
        string? DisplayName { get; }
        string? Modifiers { get; }
        bool ReadOnly { get; }
        string Help { get; }
        object DefaultValue { get; }
        object CurrentValue { get; }

        /// <summary>
        /// Whether the value may be set to this attribute.
        /// </summary>
        bool Validate(object value);
    }

    /// <summary>
    /// Reads and sets the BIOS attributes.
    /// </summary>
    public interface IBiosConfigAPI
    {
        List<string> GetBiosAttributeNames();
        IBiosAttribute GetBiosAttribute(string attributeName);
        void SetBiosAttribute(string attributeName, object value);
    }

    /// <summary>
    /// A source of the BIOS IQ events logged before the OS started.
    /// </summary>
    public interface IPrebootBiosIqSource
    {
        List<string> GetEventsJson();
        List<string> GetInfoEventsJson();
        List<string> GetAlertEventsJson();
        void DeleteAllRecords();
        void DeleteInfoRecords();
        void DeleteAlertRecords();
    }

    /// <summary>
    /// Marks a class that the plug-in creates as an <see cref="IPrebootBiosIqSource"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PrebootBiosIqSourceAttribute : Attribute
    {
    }

    /// <summary>
    /// Passed straight to the native GetSchema as its underlying int (Get 0, Query 1), so the
    /// member order must not change.
    /// </summary>
    public enum SchemaType
    {
        Get,
        Query
    }

    /// <summary>
    /// A client of the Intel IPF node library; disposing it destroys the client.
    /// </summary>
    public interface IIntelIpfClient : IDisposable
    {
        /// <summary>
        /// Paths are node paths such as "Platform.Battery".
        /// </summary>
        string GetNode(string path);
        string QueryNode(string path);
        string GetSchema(string path, SchemaType schemaType);
    }

    /// <summary>
    /// Marks the CPU taps that <see cref="ICommonPlatformServices.GetTapp{T}"/> returns.
    /// </summary>
    public interface ITappMarker
    {
    }

    /// <summary>
    /// Record equality compares the Bytes array by reference, so two statuses with equal contents
    /// are not equal. default(ThermalStatus) has null Bytes.
    /// </summary>
    public readonly record struct ThermalStatus(byte[] Bytes);

    public readonly record struct TemperatureTarget(byte[] Bytes);

    /// <summary>
    /// This is the raw 64-bit register value. The example prints it as 16 hex digits.
    /// </summary>
    public readonly record struct PackagePowerLimit(ulong Value);

    public readonly record struct ConfigurableTDPLevel(ulong Value);

    /// <summary>
    /// Registers of the CPU read through its memory mapped I/O.
    /// </summary>
    public interface ICpuMmioTapp : ITappMarker
    {
        ThermalStatus ThermalStatusGT { get; }
        TemperatureTarget TemperatureTarget { get; }
        uint PrimaryPlane0Temperature { get; }
        PackagePowerLimit PackagePowerLimit { get; }
        ConfigurableTDPLevel ConfigurableTDPLevel1 { get; }
        ConfigurableTDPLevel ConfigurableTDPLevel2 { get; }
    }

    /// <summary>
    /// The CPU's model specific registers.
    /// </summary>
    public interface IMsrTapp : ITappMarker
    {
    }
}
