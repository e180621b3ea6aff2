/*
 * Declares the ControlVault telemetry contract and the immutable records it returns. Every record
 * derives from BaseControlVaultTelemetryData, so each has a timestamp and a sensor type.
 * ControlVaultTelemetryData pairs a record with a ControlVaultTelemetryRecordType, so readers can
 * tell the three kinds apart before they cast Record to its derived class.
 */
using System;
using System.Collections.Generic;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces
{
    public enum ControlVaultVendorName
    {
        /// <summary>
        /// The only vendor named here; ICommonPlatformServices exposes this telemetry as
        /// CVTelemetryBroadcom.
        /// </summary>
        Broadcom
    }

    public enum ControlVaultTelemetryRecordType
    {
        UserAuthenticatedWithFingerprintReader,
        FingerprintTelemetry,
        AuthenticationTime
    }

    /// <summary>
    /// Byte-backed, so a raw byte from a record converts by a cast, and a value with no named
    /// member still keeps its number.
    /// </summary>
    public enum TELEMETRY_FP_TYPES : byte
    {
    }

    public enum TELEMETRY_FP_AUTH_RESULT : byte
    {
    }

    public enum TELEMETRY_FP_ENROLL_RESULT : byte
    {
    }

    /// <summary>
    /// The fields every ControlVault telemetry record has.
    /// </summary>
    public abstract class BaseControlVaultTelemetryData
    {
        /// <summary>
        /// Init-only, like every field of these records, so a record cannot change once it is
        /// built.
        /// </summary>
        public DateTimeOffset Timestamp { get; init; }
        public TELEMETRY_FP_TYPES FingerprintSensorType { get; init; }
    }

    public class FingerprintEnrollData : BaseControlVaultTelemetryData
    {
        public uint TemplateSize { get; init; }
        public byte FingerCountDuringEnrollment { get; init; }
        public TELEMETRY_FP_ENROLL_RESULT EnrollStatus { get; init; }
    }

    public class FingerprintAuthenticationResult : BaseControlVaultTelemetryData
    {
        public TELEMETRY_FP_AUTH_RESULT AuthenticationResult { get; init; }
    }

    public class FingerprintAuthenticationPerformance : BaseControlVaultTelemetryData
    {
        public byte NoFingersMatched { get; init; }
        public ushort TimeToReadFinger { get; init; }
        public ushort TimeToProcessSample { get; init; }
        public uint TimeToMatchSampleAgainstAllTemplates { get; init; }
    }

    /// <summary>
    /// A ControlVault telemetry record and its type.
    /// </summary>
    public class ControlVaultTelemetryData
    {
        public ControlVaultTelemetryRecordType RecordType { get; }
        public BaseControlVaultTelemetryData Record { get; }

        /// <summary>
        /// Both values are fixed here, and nothing checks that recordType matches the runtime class
        /// of record.
        /// </summary>
        public ControlVaultTelemetryData(ControlVaultTelemetryRecordType recordType, BaseControlVaultTelemetryData record)
        {
            RecordType = recordType;
            Record = record;
        }
    }

    /// <summary>
    /// The ControlVault's telemetry.
    /// </summary>
    public interface IControlVaultTelemetry
    {
        bool IsSupported();
        ControlVaultVendorName GetControlVaultVendorName();
        string GetControlVaultFirmwareVersion();
        (List<ControlVaultTelemetryData>, bool) ReadTelemetryData();
        void StartTelemetryLogs();
        void StopTelemetryLogs();
    }
}
