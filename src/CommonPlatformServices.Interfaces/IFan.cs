/*
 * Declares the fan contract and its type and state enums. Only the properties and GetCurrentSpeed
 * must be implemented; each member with a body throws NotImplementedException unless an
 * implementation provides it.
 */
using System;
using Torritix.GalveVex.Sdk.Common.Identifiers;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces
{
    public enum FanType
    {
        Cpu,
        Gpu,
        System
    }

    public enum FanState
    {
        Off,
        Low,
        High
    }

    /// <summary>
    /// A fan of the system.
    /// </summary>
    public interface IFan
    {
        int Index { get; }
        FanType Type { get; }
        string Name { get; }
        /// <summary>
        /// The key that ICommonPlatformServices.GetFan looks a fan up by.
        /// </summary>
        ItemId ItemId { get; }

        FanState GetCurrentState() => throw new NotImplementedException();
        void SetCurrentState(FanState fanState) => throw new NotImplementedException();
        /// <summary>
        /// Nullable, so a fan can report no speed.
        /// </summary>
        int? GetCurrentSpeed();
        int? GetNominalSpeed(FanState fanState) => throw new NotImplementedException();
        int? GetSpeedTolerance(FanState fanState) => throw new NotImplementedException();
        int? GetNumberValidSamples() => throw new NotImplementedException();
        int? GetNumberSamplingIntervals() => throw new NotImplementedException();
    }
}
