/*
 * Represents one fan read over EC MMIO: the constructor fixes its index, type, name and an item
 * id, and GetCurrentSpeed sends the index as a one-byte request and parses the speed from the
 * reply.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common.Identifiers;
using Torritix.GalveVex.Sdk.Common.Utilities.Helpers;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using System;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    /// <summary>
    /// Implementation of Common Platform Services through EC MMIO
    /// </summary>
    public sealed class EcMmioFan : DebugExProperty, IFan
    {
        private readonly IMmioCaller _caller;
        private readonly IDtpLog _log;

        public EcMmioFan(int index, FanType fanType, string name, IMmioCaller ecMmioCaller, IDtpLog log)
        {
            _caller = ecMmioCaller;
            _log = log;
            Index = index;
            Type = fanType;
            Name = name;
            // Built from the name followed by the index, so a fan named "Fan" with index 1 gets
            // "Fan1".
            ItemId = $"{name}{index}";
        }
        public int Index { get; init; }
        public FanType Type { get; init; }
        public string Name { get; init; }
        public ItemId ItemId { get; }

        public int? GetCurrentSpeed()
        {
            // Index is cast to one byte, so only values from 0 to 255 reach the EC unchanged; the
            // helper decides whether a speed is present.
            return EcMmioFanHelper.GetCurrentSpeed(EcMmioFanRequest.SendFanSpeedRequest(_caller, new byte[] {(byte)this.Index}).Data.Data);
        }

    }
}
