/*
 * Wraps the native telemetry library's exports behind an interface, so callers depend on
 * IControlVaultTelemetryBroadcomApi rather than on the DLL. Each public method routes its P/Invoke
 * through Call, which turns a missing library or missing export into a logged false instead of an
 * exception. ReadTelemetryData copies its ref arguments through locals because a lambda cannot
 * capture ref parameters.
 */
using System;
using System.Runtime.InteropServices;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    /// <summary>
    /// The Broadcom ControlVault telemetry library's calls; each returns whether it succeeded.
    /// </summary>
    internal interface IControlVaultTelemetryBroadcomApi
    {
        bool Initialize();
        bool Uninitialize();
        bool GetControlVaultFirmwareVersion(uint bufferSize, IntPtr buffer);
        bool ReadTelemetryData(IntPtr buffer, ref uint bytesRead, ref byte isBufferOverflown);
        bool StartTelemetryLogs();
        bool StopTelemetryLogs();
    }

    internal class ControlVaultTelemetryBroadcomApi : IControlVaultTelemetryBroadcomApi
    {
        /// <summary>
        /// DllImport binds on the first call, not at construction, so an absent library shows up
        /// only when a method runs, where Call catches it.
        /// </summary>
        private const string BroadcomLibrary = "bcmBIPDll.dll";

        private readonly IDtpLog _log;

        public ControlVaultTelemetryBroadcomApi(IDtpLog log)
        {
            _log = log;
        }

        /// <summary>
        /// With no MarshalAs attribute, each bool return is marshalled as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport(BroadcomLibrary)]
        private static extern bool cvTelemetryInitialize();

        [DllImport(BroadcomLibrary)]
        private static extern bool cvTelemetryUninitialize();

        [DllImport(BroadcomLibrary)]
        private static extern bool cvGetFirmwareVersion(uint bufferSize, IntPtr buffer);

        [DllImport(BroadcomLibrary)]
        private static extern bool cvReadTelemetryData(IntPtr buffer, ref uint bytesRead, ref byte isBufferOverflown);

        [DllImport(BroadcomLibrary)]
        private static extern bool cvStartTelemetryLogs();

        [DllImport(BroadcomLibrary)]
        private static extern bool cvStopTelemetryLogs();

        /// <summary>
        /// Runs a library call; a library that cannot be loaded answers false.
        /// </summary>
        private bool Call(Func<bool> call)
        {
            try
            {
                // Only load failures are swallowed; any other exception thrown by the native call
                // reaches the caller.
                return call();
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                _log?.Debug($"{BroadcomLibrary} is not available: {ex.Message}");
                return false;
            }
        }

        public bool Initialize() => Call(cvTelemetryInitialize);
        public bool Uninitialize() => Call(cvTelemetryUninitialize);
        public bool GetControlVaultFirmwareVersion(uint bufferSize, IntPtr buffer) => Call(() => cvGetFirmwareVersion(bufferSize, buffer));
        public bool StartTelemetryLogs() => Call(cvStartTelemetryLogs);
        public bool StopTelemetryLogs() => Call(cvStopTelemetryLogs);

        public bool ReadTelemetryData(IntPtr buffer, ref uint bytesRead, ref byte isBufferOverflown)
        {
            uint read = bytesRead;
            byte overflown = isBufferOverflown;
            var result = Call(() => cvReadTelemetryData(buffer, ref read, ref overflown));
            // The locals are written back even when Call returns false, so after a load failure
            // the caller gets its own values back unchanged.
            bytesRead = read;
            isBufferOverflown = overflown;
            return result;
        }
    }
}
