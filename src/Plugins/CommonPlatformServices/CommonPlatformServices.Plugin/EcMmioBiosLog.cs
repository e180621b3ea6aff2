/*
 * Lists BIOS log entries of one type by requesting indices from 0 upward over EC MMIO and wrapping
 * each reply in an instance record that holds its type, index and raw bytes. Enumeration stops at
 * the first failed request and returns whatever entries were already read.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Exceptions;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    /// <summary>
    /// BIOS LOG instance
    /// </summary>
    public class EcMmioBiosLogInstance : IBiosLogInstance
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public EcMmioBiosLogInstance(BiosLogType type, int index, byte[] buffer)
        {
            this.Type = type;
            this.Index = index;
            this.RawBuffer = buffer;
        }
        /// <summary>
        /// BIOS LOG type
        /// </summary>
        public BiosLogType Type { get; init; }
        /// <summary>
        /// BIOS LOG Index
        /// </summary>
        public int Index { get; init; }
        /// <summary>
        /// Raw buffer of this BIOS LOG instance
        /// </summary>
        public byte[] RawBuffer { get; init; }
    }

    /// <summary>
    /// Implementation of Common Platform Services using EC MMIO
    /// </summary>
    public class EcMmioBiosLog : IBiosLog
    {
        private readonly IMmioCaller _caller;
        private readonly IDtpLog _log;

        /// <summary>
        /// Constructor
        /// </summary>
        public EcMmioBiosLog(IMmioCaller caller, IDtpLog log)
        {
            _log = log;
            _caller = caller;
        }

        public List<IBiosLogInstance> EnumerateBiosLogByType(BiosLogType type)
        {
            // The type's byte value must be a defined SubCmd; any other type is rejected before
            // any request is sent.
            if (!Enum.IsDefined(typeof(EcMmioBiosLogHelper.SubCmd), (byte)type))
            {
                throw new NotImplementedException();
            }
            List<IBiosLogInstance> bufferList = new();
            try
            {
                // Range(0, 254) covers indices 0 to 253, so at most 254 entries are read.
                foreach(int i in Enumerable.Range(0, 254))
                {
                    byte j = (byte) i;
                    // Each request carries the log type and the entry index as two bytes.
                    var result = EcMmioBiosLogRequest.SendBiosLogRetrievalRequest(_caller, new byte[]{(byte)type, j});
                    var instance = new EcMmioBiosLogInstance(type, j, result.Data.Data);
                    bufferList.Add(instance);
                }
            }
            catch (NullReferenceException ex)
            {
                // A NullReferenceException is the only failure rethrown, wrapped as a retrieval
                // error.
                throw new Exceptions.RetrievalMethodNullResultException("Error initializing EcMmio", ex);
            }
            catch (Exception)
            {
                // Any other exception ends the loop and is taken as the end of the log; if index 5
                // fails, entries 0 to 4 are returned.
                _log?.Debug($"{nameof(EnumerateBiosLogByType)} enumerate {bufferList.Count} log entries in log type {type}");
            }

            return bufferList;
        }
    }
}
