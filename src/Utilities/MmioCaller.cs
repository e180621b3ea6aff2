/*
 * Sends MMIO request buffers through the VarCmd method of one WMI OpaqueAccess instance, which the
 * constructor looks up. A reply is returned only after its SHA-256 digest has been checked. If no
 * instance is found, the constructor either throws or, when told to ignore that, only logs;
 * IsEcMmioWmiInstancePresent tells callers which happened. One lock per caller serializes the WMI
 * calls.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Common.Utilities.Extensions;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Exceptions;


namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    /// <summary>
    /// Each instance holds its own WMI object and lock, so the lock only serializes calls made
    /// through the same MmioCaller.
    /// </summary>
    public class MmioCaller : IMmioCaller
    {

        #region private const 

        /// <summary>
        /// MmioNamespace for WMI query
        /// </summary>
        public const string MmioNamespace = "root/dcim/sysman/ecinterface";

        /// <summary>
        /// MmioClass for WMI query
        /// </summary>
        public const string MmioClass = "OpaqueAccess";

        /// <summary>
        /// WMI method
        /// </summary>
        private const string MmioMethod = "VarCmd";

        #endregion

        #region private fields 

        /// <summary>
        /// Wmi instance
        /// </summary>
        private readonly ManagementObject _mmioInstance;
        /// <summary>
        /// Logger
        /// </summary>
        private readonly IDtpLog _log;
        /// <summary>
        /// Object for lock
        /// </summary>
        private readonly object _wmiLock = new();

        #endregion

        #region Constructor

        /// <summary>
        /// Looks up the Mmio WMI instance
        /// </summary>
        /// <param name="log">DTP Log interface</param>
        /// <param name="ignoreNullWmiInstance">Whether to ignore if WmiInstance is null    </param>
        public MmioCaller(IDtpLog log,bool ignoreNullWmiInstance=false)
        {
            _log = log;

            try
            {
                // Only the first instance found is kept; the null-conditional covers the helper
                // returning null as well as returning nothing.
                var wmiObjects = new SmarterWmiHelper(MmioNamespace, MmioClass).Get();
                _mmioInstance = wmiObjects?.FirstOrDefault();
                if (_mmioInstance == null)
                {
                    // When the missing instance is ignored, _mmioInstance stays null.
                    // SendRequestBuffer would then hit a NullReferenceException, so check
                    // IsEcMmioWmiInstancePresent first.
                    if (ignoreNullWmiInstance)
                    {
                        _log.Debug("MmioCaller: No Mmio instances found");
                    }
                    else
                    {
                        throw new DtpException("MmioCaller: No Mmio instances found");
                    }
                }
            }
            catch (ManagementException ex)
            {
                // A WMI failure during lookup follows the same rule as a missing instance: it is
                // logged when ignored, otherwise rethrown as a DtpException that keeps only the
                // message.
                if (ignoreNullWmiInstance)
                {
                    _log.Debug($"Wmi error occurred ({ex.Message})");
                }
                else
                {
                    throw new DtpException($"Wmi error occurred ({ex.Message})");
                }
            }
        }
        #endregion

        #region IMmioCaller Methods

        /// <summary>
        /// Send Mmio request
        /// </summary>
        /// <param name="requestBuffer">Mmio request packet</param>
        /// <returns>MmioBuffer</returns>
        public MmioBuffer SendRequestBuffer(MmioBuffer requestBuffer)
        {
            try
            {
                // The lock keeps concurrent callers from interleaving parameter setup and
                // invocation on the shared WMI object.
                lock (_wmiLock)
                {
                    var inParams = _mmioInstance.GetMethodParameters(MmioMethod);

                    var reqBytes = requestBuffer.GetBytes();

                    inParams["Var"] = reqBytes;
                    // VarLen is sent as a single byte, which holds lengths 0 through 255.
                    inParams["VarLen"] = (byte)reqBytes.Length;

                    var outParams = _mmioInstance.InvokeMethod(MmioMethod, inParams, null);
                    var resBytes = (byte[])outParams["Var"];

                    // The reply is laid out using the request's sub-command count, so it is parsed
                    // as carrying the same number of sub-commands.
                    var responseBuffer = new MmioBuffer(resBytes, requestBuffer.Data.SubCmds.Length, false);

                    using (var sha256 = SHA256.Create())
                    {
                        // The digest covers the header bytes followed by the data bytes; the
                        // digest field itself is left out of the hash.
                        var outbuf = responseBuffer.Header.GetBytes().Concat(responseBuffer.Data.GetBytes()).ToArray();
                        var hashValue = sha256.ComputeHash(outbuf);

                        // Validate size of computed hash
                        if (hashValue.Length > MmioBuffer.DigestSize) throw new DtpException("Generated hash is too large, expected 32 bytes (256 bit)");

                        //Validate computed digest vs the one provided in MMIO response buffer
                        if (!hashValue.SequenceEqual(responseBuffer.Digest))
                        {
                            throw new DtpException("Generated hash does not match the hash within the response buffer");
                        }

                        return responseBuffer;
                    }
                }
            }
            catch (ManagementException ex)
            {
                // Only ManagementException is wrapped here. The DtpExceptions from the digest
                // checks, and any other exception, pass through unchanged.
                throw new DtpException($"Wmi error occurred ({ex.Message})");
            }
        }

        /// <summary>
        /// Whether Ec mmio wmi instance 
        /// </summary>
        public bool IsEcMmioWmiInstancePresent => _mmioInstance != null;

        #endregion
    }
}
