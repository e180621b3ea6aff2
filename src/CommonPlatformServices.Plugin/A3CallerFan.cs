/*
 * Reads and sets the state of one fan, picked by its index, through the A3 command on the injected
 * caller. Each query sends a sub-command byte, the fan index and a third byte, then gets back a
 * 16-bit value where 0xFFFF marks failure. The state getter and setter throw DtpException on that
 * value. The speed and sampling queries go through a shared helper that logs the failure and
 * returns null. Nominal speed, tolerance and the two sample counts are passed to
 * CpsCache.CacheGetOrAdd, keyed by query name, index and fan state. Current speed and state call
 * the caller directly each time.
 */
using System;

using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Exceptions;
using System.Runtime.Versioning;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    [SupportedOSPlatform("windows")]
    public class A3CallerFan(int index, FanType fanType, string name, IA3Caller caller, IDtpLog log) : IFan
    {
        public int Index { get; } = index;
        public FanType Type { get; } = fanType;
        public string Name { get; } = name;
        /// <summary>
        /// Builds the id from the name and the index; for example, name "Fan" and index 2 give
        /// "Fan2".
        /// </summary>
        public Sdk.Common.Identifiers.ItemId ItemId { get; } = $"{name}{index}";
        private readonly IA3Caller _caller = caller;
        private readonly IDtpLog _log = log;

        /// <summary>
        /// Each member is sent as the sub-command byte. Value 3 is skipped, so CurrentSpeed is 2,
        /// NominalSpeed 4, SpeedTolerance 5, NumberValidSamples 6 and NumberSamplingIntervals 7.
        /// </summary>
        private enum FanRequest
        {
            CurrentState,
            SetCurrentState,
            CurrentSpeed,
            NominalSpeed = 4,
            SpeedTolerance,
            NumberValidSamples,
            NumberSamplingIntervals,
        };

        public FanState GetCurrentState()
        {
            var data = _caller.SendA3CmdRetVal(
                (byte)FanRequest.CurrentState,
                (byte)Index,
                0);

            // Only 0xFFFF counts as failure; any other value is cast to FanState with no range
            // check.
            if (data == 0xffff)
            {
                throw new DtpException("Fan does not exist.");
            }
            else
            {
                return (FanState)data;
            }
        }

        public void SetCurrentState(FanState fanState)
        {
            var data = _caller.SendA3CmdRetVal(
                (byte)FanRequest.SetCurrentState,
                (byte)Index,
                (byte)fanState);

            // Apart from the 0xFFFF check, the returned value is discarded.
            if (data == 0xFFFF)
            {
                throw new DtpException("Function not supported.");
            }
        }

        public int? GetCurrentSpeed()
        {
            // Not cached, so each call reaches the caller.
            return GetFanDataByA3Command((byte)FanRequest.CurrentSpeed, 0);
        }

        public int? GetNominalSpeed(FanState fanState)
        {
            return CpsCache.CacheGetOrAdd<int?>(this,
                ("GetNominalSpeed", Index, fanState),
                _ => GetFanDataByA3Command((byte)FanRequest.NominalSpeed, (byte)fanState));
        }

        public int? GetSpeedTolerance(FanState fanState)
        {
            return CpsCache.CacheGetOrAdd<int?>(this,
                ("GetSpeedTolerance", Index, fanState),
                _ => GetFanDataByA3Command((byte)FanRequest.SpeedTolerance, (byte)fanState));
        }

        public int? GetNumberValidSamples()
        {
            return CpsCache.CacheGetOrAdd<int?>(this,
                ("GetNumberValidSamples", Index, (FanState?)null),
                _ => GetFanDataByA3Command((byte)FanRequest.NumberValidSamples, 0));
        }

        public int? GetNumberSamplingIntervals()
        {
            return CpsCache.CacheGetOrAdd<int?>(this,
                ("GetNumberSamplingIntervals", Index, (FanState?)null),
                _ => GetFanDataByA3Command((byte)FanRequest.NumberSamplingIntervals, 0));
        }

        private int? GetFanDataByA3Command(byte subCmd, byte bh)
        {
            // Built before the call so both failure paths log the same context.
            string sourceVariables = $"subCmd-{subCmd},Index-{Index},FanStatus-{bh}";
            try
            {
                // A successful value widens to int?; for example, 1200 comes back as 1200.
                ushort ax = _caller.SendA3CmdRetVal(subCmd, (byte)Index, bh);
                if (ax == 0xFFFF)
                {
                    _log?.Debug($"{nameof(GetFanDataByA3Command)},{sourceVariables}: A3 error occurred");
                    return null;
                }
                else
                {
                    return ax;
                }
            }
            catch (Exception ex)
            {
                // not critical
                _log?.Debug(ex, sourceVariables);
            }
            // Reached only after an exception has been logged, so callers see null for an A3 error
            // and for an exception alike.
            return null;
        }
    }
}
