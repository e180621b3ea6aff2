/*
 * Reads fingerprint telemetry from a native vendor library through
 * IControlVaultTelemetryBroadcomApi and turns its fixed 16-byte binary records into
 * ControlVaultTelemetryData objects. The constructor checks the signature of the library file in
 * the system directory and initializes the API. Support is fixed at that point, and every public
 * operation throws NotSupportedException when it failed. One static lock serializes the calls
 * across all instances. StartTelemetryLogs and StopTelemetryLogs keep a flag saying whether
 * logging was started through this class. ReadTelemetryData decodes each record header, dispatches
 * on its type and maps each payload struct through the extension methods at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Helpers;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{


    internal class ControlVaultTelemetryBroadcom : IControlVaultTelemetry
    {
        private readonly IControlVaultTelemetryBroadcomApi _cvTelemetry;
        private readonly IDtpLog _log;
        private const string ControlVaultBroadcomLibraryName = "bcmBIPDll.dll";
        /// <summary>
        /// Set only from the result of the native start, and cleared after a successful stop.
        /// </summary>
        private bool _telemetryLoggingStartedByDtp = false;
        /// <summary>
        /// Decided once in the constructor. It is true only when both the signature check and
        /// Initialize succeed.
        /// </summary>
        private readonly bool _isSupported;

        public bool telemetryLoggingStartedByDtp { get => _telemetryLoggingStartedByDtp; }

        public ControlVaultVendorName GetControlVaultVendorName() => ControlVaultVendorName.Broadcom;

        public ControlVaultTelemetryBroadcom(IDtpLog log)
        {
            _log = log;
            // Created before the checks, so the finalizer has an instance to call even when the
            // constructor returns early.
            _cvTelemetry = new ControlVaultTelemetryBroadcomApi(_log);
            try
            {
                // Verify integrity of library being loaded
                var trustedLibPath = Path.Combine(Environment.SystemDirectory, ControlVaultBroadcomLibraryName);
                // Any exception from this check marks the class unsupported and skips Initialize.
                SignatureValidator.ValidateAnySignature(trustedLibPath);
            }
            catch (Exception ex)
            {
                _log.Debug("validate the signature failed: " + ex.Message);
                _isSupported = false;
                return;
            }
            if (!_cvTelemetry.Initialize())
            {
                _log.Debug("Initialize failed");
                _isSupported = false;
                return;
            }

            _isSupported = true;
        }

        ~ControlVaultTelemetryBroadcom()
        {
            // Runs when the object is finalized, and calls Uninitialize whether or not Initialize
            // ran or succeeded.
            _cvTelemetry.Uninitialize();
        }

        public bool IsSupported()
        {
            return _isSupported;
        }

        public string GetControlVaultFirmwareVersion()
        {
            lock (_methodLock)
            {
                if (!IsSupported())
                {
                    throw new NotSupportedException($"Control Vault Telemetry ({GetControlVaultVendorName()}) is not supported on this platform");
                }

                // The 128-byte buffer is pinned so the native call can write through its address.
                // The handle is freed in finally even when the call fails.
                var buffSize = 128;
                byte[] fwVersion = new byte[buffSize];
                var handle = GCHandle.Alloc(fwVersion, GCHandleType.Pinned);

                string fwVersionStr = string.Empty;
                try
                {
                    if (!_cvTelemetry.GetControlVaultFirmwareVersion((uint)buffSize, handle.AddrOfPinnedObject()))
                    {
                        throw new DtpException("GetControlVaultFirmwareVersion failed");
                    }
                    // Decodes only the bytes before the first zero as ASCII. If the library fills
                    // all 128 bytes without a zero, all 128 are decoded.
                    fwVersionStr = System.Text.Encoding.ASCII.GetString(fwVersion.TakeWhile(x => x != 0).ToArray());
                    _log.Debug($"Control Vault Firmware Version ({GetControlVaultVendorName()}): {fwVersionStr}");
                    return fwVersionStr;
                }
                finally
                {
                    handle.Free();
                }
            }
        }

        public (List<ControlVaultTelemetryData>, bool) ReadTelemetryData()
        {
            lock (_methodLock)
            {
                if (!IsSupported())
                {
                    throw new NotSupportedException($"Control Vault Telemetry ({GetControlVaultVendorName()}) is not supported on this platform");
                }

                // A 102400-byte buffer, room for 6400 records of 16 bytes each.
                var buffSize = 102400;
                var buffHandle = GCHandle.Alloc(new byte[buffSize], GCHandleType.Pinned);

                byte isBufferOverflown = 0;
                // Passed by ref holding the buffer capacity. Its value after the call is taken as
                // the number of bytes written.
                uint bytesRead = (uint)buffSize;

                List<ControlVaultTelemetryData> telemetryRecords = new();

                try
                {
                    if (!_cvTelemetry.ReadTelemetryData(buffHandle.AddrOfPinnedObject(), ref bytesRead, ref isBufferOverflown))
                    {
                        throw new DtpException("ReadTelemetryData failed");
                    }

                    // Every record is 16 bytes, and a trailing partial record is ignored. For
                    // example, 40 bytes read gives 2 records, at offsets 0 and 16.
                    uint totalRecords = bytesRead / 16;
                    _log.Trace($"Start reading Telemetry logs. Read Data Length: {bytesRead}\tIs Buffer Overflown: {isBufferOverflown}, Total Records: {totalRecords}");

                    for (uint recordIndex = 0; recordIndex < totalRecords; recordIndex++)
                    {
                        var offset = (int)recordIndex * 16;
                        // The type-specific payload starts 5 bytes into the record. For record 1
                        // the header is read at 16 and the payload at 21. The largest payload, the
                        // 10-byte performance struct, fills bytes 5 to 14 of its record.
                        var recordOffset = offset + 5;
                        cv_telemetry_data_fields dateTimeObject = Marshal.PtrToStructure<cv_telemetry_data_fields>(IntPtr.Add(buffHandle.AddrOfPinnedObject(), offset));
                        // Enum.TryParse accepts the decimal string of any number, so type values
                        // without a named member also parse and fall to the default case.
                        if (!Enum.TryParse(Convert.ToString(dateTimeObject.RecordType), out TELEMETRY_RECORD_TYPES type))
                        {
                            _log.Error($"Record# {recordIndex}: ***** INVALID LOG ***** ! type value = {type}\n");
                            continue;
                        }
                        // Seconds are fixed at zero and the offset is UTC. Day 0, a month above
                        // 12, an hour above 23 or a minute above 59 makes this constructor throw,
                        // which ends the whole read. The finally block still frees the buffer.
                        DateTimeOffset timestamp = new(dateTimeObject.Year, dateTimeObject.Month, dateTimeObject.Day, dateTimeObject.Hour, dateTimeObject.Minute, 0, TimeSpan.Zero);

                        switch (type)
                        {
                            // Only the three fingerprint types produce output records. Other named
                            // types, such as health status or firmware version, reach the default
                            // case and are logged and skipped.
                            case TELEMETRY_RECORD_TYPES.CV_RECTYPE_FP_ENROLL:
                                {
                                    td_cv_telemetry_data_fp_enroll td_fp_enroll = Marshal.PtrToStructure<td_cv_telemetry_data_fp_enroll>(IntPtr.Add(buffHandle.AddrOfPinnedObject(), recordOffset));
                                    _log.Trace($"Record# {recordIndex}: FP ENROLL: Time: {timestamp}, fpSensorType: {td_fp_enroll.SensorType}," +
                                        $" templateSize: {td_fp_enroll.TemplateSize}, fingerCountDuringEnrollment: {td_fp_enroll.FingerCountDuringEnrollment}, enrollStatus: {td_fp_enroll.EnrollStatus}");
                                    telemetryRecords.Add(td_fp_enroll.ToRecord(timestamp));
                                    break;
                                }

                            case TELEMETRY_RECORD_TYPES.CV_RECTYPE_FP_AUTH_RESULT:
                                {
                                    cv_telemetry_data_fp_auth td_fp_auth = Marshal.PtrToStructure<cv_telemetry_data_fp_auth>(IntPtr.Add(buffHandle.AddrOfPinnedObject(), recordOffset));
                                    _log.Trace($"Record# {recordIndex}: FP AUTH: Time: {timestamp}, fpSensorType: {td_fp_auth.SensorType}, " +
                                        $"fpAuthResult: {td_fp_auth.AuthResult}");
                                    telemetryRecords.Add(td_fp_auth.ToRecord(timestamp));
                                    break;
                                }

                            case TELEMETRY_RECORD_TYPES.CV_RECTYPE_FP_AUTH_PERFORMANCE:
                                {
                                    cv_telemetry_data_fp_performance td_fp_perf = Marshal.PtrToStructure<cv_telemetry_data_fp_performance>(IntPtr.Add(buffHandle.AddrOfPinnedObject(), recordOffset));
                                    _log.Trace($"Record# {recordIndex}:  FP PERF: Time: {timestamp}, fpSensorType: {td_fp_perf.SensorType}, " +
                                        $"noFingersMatched: {td_fp_perf.NoFingersMatched}, timeToReadFinger: {td_fp_perf.TimeToReadFinger}, timeToProcessSample: {td_fp_perf.TimeToProcessSample}, " +
                                        $"timeToMatchSampleAgainstAllTemplates: {td_fp_perf.TimeToMatchSampleAgainstAllTemplates}");
                                    telemetryRecords.Add(td_fp_perf.ToRecord(timestamp));
                                    break;
                                }

                            default:
                                _log.Error($"Record# {recordIndex}: ***** record type is not supported by DTP. Type value = {type}");
                                break;
                        }
                    }
                }
                finally
                {
                    buffHandle.Free();
                }

                // The flag is true when the library set the overflow byte to any nonzero value.
                return (telemetryRecords, isBufferOverflown != 0);
            }
        }

        public void StartTelemetryLogs()
        {
            lock (_methodLock)
            {
                if (!IsSupported())
                {
                    throw new NotSupportedException($"Control Vault Telemetry ({GetControlVaultVendorName()}) is not supported on this platform");
                }

                // A repeated start is only logged. The native start is still called, and its
                // result replaces the flag.
                if (_telemetryLoggingStartedByDtp)
                {
                    _log.Error("StartTelemetryLogs: Control Vault Telemetry is already started by DTP");
                }

                // A failed start leaves the flag false before throwing.
                _telemetryLoggingStartedByDtp = _cvTelemetry.StartTelemetryLogs();
                if (!_telemetryLoggingStartedByDtp)
                {
                    throw new DtpException("StartTelemetryLogs failed");
                }
            }
        }

        public void StopTelemetryLogs()
        {
            lock (_methodLock)
            {
                if (!IsSupported())
                {
                    throw new NotSupportedException($"Control Vault Telemetry ({GetControlVaultVendorName()}) is not supported on this platform");
                }

                // Stopping when this class did not start logging is only logged. The native stop
                // is still called.
                if (!_telemetryLoggingStartedByDtp)
                {
                    _log.Error("StopTelemetryLogs: Control Vault Telemetry is not started by DTP");
                }

                if (!_cvTelemetry.StopTelemetryLogs())
                {
                    throw new DtpException("StopTelemetryLogs failed");
                }

                // Cleared only after a successful stop. A failed stop throws and leaves the flag
                // as it was.
                _telemetryLoggingStartedByDtp = false;
            }
        }

        /* ------------------------------------------------------------------------------ */
        //  Broadcom released APIs and structures details
        /* ------------------------------------------------------------------------------ */

        // This is the record type that is used in the Broadcom CV Telemetry API
        public enum TELEMETRY_RECORD_TYPES : byte
        {
            CV_RECTYPE_FEATURES_ENABLED,
            CV_RECTYPE_HEALTH_STATUS,
            CV_RECTYPE_FW_VERSION,
            /// <summary>
            /// FP_ENROLL, FP_AUTH_RESULT and FP_AUTH_PERFORMANCE take the implicit values 3, 4 and
            /// 5. They are the only types ReadTelemetryData converts.
            /// </summary>
            CV_RECTYPE_FP_ENROLL,
            CV_RECTYPE_FP_AUTH_RESULT,
            CV_RECTYPE_FP_AUTH_PERFORMANCE,
            CV_RECTYPE_CTSC_USAGE,
            CV_RECTYPE_CLSC_USAGE,
        };


        /// <summary>
        /// Static, so it serializes the four locked operations across every instance in the
        /// process, not per object.
        /// </summary>
        static object _methodLock = new object();

        ///<summary>a 48-bit (6-byte) date & time in the following format:
        ///bits [0:4] day (range of [1:31])
        ///bits [5:8] month (range of [1:12])
        ///bits [9:14] year (range of [0:63], starting at 2000)
        ///bits [15:19] hour (range of [0:23])</summary>
        [StructLayout(LayoutKind.Explicit, Size = 6)]
        public struct cv_telemetry_data_fields
        {
            /// <summary>
            /// Tag reads bytes 0 and 1 and DateAndTime reads bytes 1 to 4, so the two fields share
            /// byte 1. Size 6 makes PtrToStructure read six bytes from the start of the record.
            /// </summary>
            [FieldOffset(0)]
            public UInt16 Tag; // bits[:7] type bits[8:15] u.reserved, always 0
            [FieldOffset(1)]
            public UInt32 DateAndTime;

            /// <summary>
            /// The low six bits of Tag, giving 0 to 63. On a little-endian machine these come from
            /// the record's first byte.
            /// </summary>
            public readonly byte RecordType => (byte)(Tag & 0b111111);
            /// <summary>
            /// Bits 0 to 4 of DateAndTime give the day and bits 5 to 8 the month. A raw value of
            /// 0x2F gives Day 15 and Month 1.
            /// </summary>
            public readonly byte Day => (byte)(DateAndTime & 0x1F);
            public readonly byte Month => (byte)((DateAndTime >> 5) & 0xF);
            /// <summary>
            /// Six bits from bit 9 plus 2000, so years run from 2000 to 2063.
            /// </summary>
            public readonly int Year => (int)((DateAndTime >>> 9) & 0x3F) + 2000;
            /// <summary>
            /// Hour is five bits from bit 15 (0 to 31), and Minute is six bits from bit 20 (0 to
            /// 63).
            /// </summary>
            public readonly byte Hour => (byte)((DateAndTime >> 15) & 0x1F);
            public readonly byte Minute => (byte)((DateAndTime >> 20) & 0x3F);
            public readonly int Second => (int)((DateAndTime >>> 26) & 0x3F) * 2;
        };

        /// <summary>
        /// Payload of the authentication-result record: the sensor type at byte 0 and the result at
        /// byte 1.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 2)]
        public struct cv_telemetry_data_fp_auth
        {
            [FieldOffset(0)]
            public TELEMETRY_FP_TYPES SensorType;
            [FieldOffset(1)]
            public TELEMETRY_FP_AUTH_RESULT AuthResult;
        };

        /// <summary>
        /// Payload of the performance record. Two 16-bit timings sit at bytes 2 and 4 and a 32-bit
        /// one at byte 6. Explicit offsets keep padding out.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 10)]
        public struct cv_telemetry_data_fp_performance
        {
            [FieldOffset(0)]
            public TELEMETRY_FP_TYPES SensorType;
            [FieldOffset(1)]
            public byte NoFingersMatched;
            [FieldOffset(2)]
            public UInt16 TimeToReadFinger;
            [FieldOffset(4)]
            public UInt16 TimeToProcessSample;
            [FieldOffset(6)]
            public UInt32 TimeToMatchSampleAgainstAllTemplates;
        };

        /// <summary>
        /// Payload of the enrollment record. TemplateSize is a 32-bit value at the unaligned offset
        /// 1, which explicit layout permits.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 7)]
        public struct td_cv_telemetry_data_fp_enroll
        {
            [FieldOffset(0)]
            public TELEMETRY_FP_TYPES SensorType;
            [FieldOffset(1)]
            public UInt32 TemplateSize;
            [FieldOffset(5)]
            public byte FingerCountDuringEnrollment;
            [FieldOffset(6)]
            public TELEMETRY_FP_ENROLL_RESULT EnrollStatus;
        };
    }

    // Helper functions used to map the Broadcom CV Telemetry API structures to the DTP records
    internal static class TelemetryExtensionMethods
    {
        /// <summary>
        /// Maps the Broadcom CV Telemetry API ControlVault FP fingerprint enrollment structures to the BaseControlVaultTelemetryData (Torritix Enterprise data format of ControlVault FP enrollment)
        /// </summary>
        public static ControlVaultTelemetryData ToRecord(this ControlVaultTelemetryBroadcom.td_cv_telemetry_data_fp_enroll data, DateTimeOffset timestamp)
        {
            // Each overload copies the struct's fields into a data object stamped with the decoded
            // timestamp. It wraps that object with a record-type constant fixed for that overload.
            var recordType = ControlVaultTelemetryRecordType.UserAuthenticatedWithFingerprintReader;

            FingerprintEnrollData record = new FingerprintEnrollData()
            {
                Timestamp = timestamp,
                FingerprintSensorType = data.SensorType,
                TemplateSize = data.TemplateSize,
                FingerCountDuringEnrollment = data.FingerCountDuringEnrollment,
                EnrollStatus = data.EnrollStatus
            };
            return new ControlVaultTelemetryData(recordType, record);
        }

        /// <summary>
        /// Maps the Broadcom CV Telemetry API ControlVault FP fingerprint authentication result structures to the BaseControlVaultTelemetryData (Torritix Enterprise data format of ControlVault FP authentication result)
        /// </summary>
        public static ControlVaultTelemetryData ToRecord(this ControlVaultTelemetryBroadcom.cv_telemetry_data_fp_auth data, DateTimeOffset timestamp)
        {
            var recordType = ControlVaultTelemetryRecordType.FingerprintTelemetry;

            FingerprintAuthenticationResult record = new FingerprintAuthenticationResult()
            {
                Timestamp = timestamp,
                FingerprintSensorType = data.SensorType,
                AuthenticationResult = data.AuthResult
            };
            return new ControlVaultTelemetryData(recordType, record);
        }

        /// <summary>
        /// Maps the Broadcom CV Telemetry API ControlVault FP fingerprint authentication performance structures to the BaseControlVaultTelemetryData (Torritix Enterprise data format of ControlVault FP authentication performance)
        /// </summary>
        public static ControlVaultTelemetryData ToRecord(this ControlVaultTelemetryBroadcom.cv_telemetry_data_fp_performance data, DateTimeOffset timestamp)
        {
            var recordType = ControlVaultTelemetryRecordType.AuthenticationTime;

            FingerprintAuthenticationPerformance record = new FingerprintAuthenticationPerformance()
            {
                Timestamp = timestamp,
                FingerprintSensorType = data.SensorType,
                NoFingersMatched = data.NoFingersMatched,
                TimeToReadFinger = data.TimeToReadFinger,
                TimeToProcessSample = data.TimeToProcessSample,
                TimeToMatchSampleAgainstAllTemplates = data.TimeToMatchSampleAgainstAllTemplates
            };
            return new ControlVaultTelemetryData(recordType, record);
        }
    }
}
