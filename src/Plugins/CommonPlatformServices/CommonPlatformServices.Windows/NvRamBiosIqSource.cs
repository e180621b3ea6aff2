/*
 * Reads health-event records from the first instance of a WMI class and returns them as ASCII
 * strings, and can also clear those records. The constructor looks up that instance once and
 * stores it in _iqLogInst, and every read and delete method invokes WMI methods on it. Info and
 * alert records are each read in two steps: a count method reports how many records there are,
 * then a data method is called once per index from zero up to that count. The combined methods
 * handle info before alert. An unparsable or non-success status raises DtpException, so any
 * records already gathered in that call are not returned.
 */
using System;
using System.Linq;
using System.Text;
using System.Management;
using System.Collections.Generic;
using Torritix.GalveVex.Sdk.Exceptions;
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    /// <summary>
    /// Used to get the Health Events from the NVRAM in a windows OS
    /// </summary>
    [PrebootBiosIqSource]
    public class NvRamBiosIqSource : IPrebootBiosIqSource
    {
        private const string BiosIqNamespace = "root\\dcim\\sysman\\iq";
        private const string BiosIqLogClass = "BIQLOG";
        /// <summary>
        /// These names are passed to GetMethodParameters and InvokeMethod on the stored instance.
        /// Each count method pairs with a data method that reads one record at a time by
        /// RecordIndex.
        /// </summary>
        private const string GetInfoInstancesMethod = "GetInfoInstanceData";
        private const string GetInfoCountMethod = "GetInfoInstanceCount";
        private const string GetAlertInstancesMethod = "GetAlertInstanceData";
        private const string GetAlertCountMethod = "GetAlertInstanceCount";
        private const string DeleteInfoRecordsMethod = "DeleteAllInfoInstances";
        private const string DeleteAlertRecordsMethod = "DeleteAllAlertInstances";

        /// <summary>
        /// Assigned only in the constructor, which throws if no instance is found, so a constructed
        /// object always holds a non-null instance.
        /// </summary>
        private readonly ManagementObject _iqLogInst;

        /// <summary>
        /// Create NvRamBiosIqSource from the first instance of the BIQLOG WMI class
        /// </summary>
        public NvRamBiosIqSource()
        {
            try
            {
                // The helper's result may be null, and the null-conditional below folds that case
                // into the same not-found check as an empty result.
                DisposableEnumerable<ManagementObject>? iqLogsGetResult = new SmarterWmiHelper(BiosIqNamespace, BiosIqLogClass).Get();
                // Only the first instance is used, and any further instances are ignored.
                _iqLogInst = iqLogsGetResult?.FirstOrDefault();
                if (_iqLogInst is null)
                {
                    // DtpException is not a ManagementException, so this escapes the catch below
                    // unchanged.
                    throw new DtpException($"{nameof(NvRamBiosIqSource)}: Instance of WMI class {BiosIqLogClass} not found");
                }
            }
            catch (ManagementException ex)
            {
                // A ManagementException raised during the query is rewrapped with the original
                // kept as the inner exception.
                throw new DtpException($"{nameof(NvRamBiosIqSource)}: {BiosIqLogClass} WMI class does not exist", ex);
            }
        }

        ///<inheritdoc/>
        public List<string> GetEventsJson()
        {
            // The alert records are appended after the info records, so info entries come first;
            // if the alert read throws, nothing is returned.
            List<string> returnVal = GetInfoEventsJson();
            returnVal.AddRange(GetAlertEventsJson());
            return returnVal;
        }

        ///<inheritdoc/>
        public List<string> GetInfoEventsJson()
        {
            List<string> returnVal = new();
            ManagementBaseObject methodParams = _iqLogInst.GetMethodParameters(GetInfoCountMethod);
            ManagementBaseObject result = _iqLogInst.InvokeMethod(GetInfoCountMethod, methodParams, null);

            // The count is read through ToString and parsed. A count of zero or less makes the
            // loop below run no times and returns an empty list.
            if (!int.TryParse(result["InstanceCount"].ToString(), out int infoRecordNum))
            {
                throw new DtpException($"{nameof(GetInfoEventsJson)}: Could not parse Instance Count after invoking {GetInfoCountMethod}");
            }

            // The data-method parameter object is fetched once and reused, and only RecordIndex
            // changes on each pass.
            methodParams = _iqLogInst.GetMethodParameters(GetInfoInstancesMethod);

            for (int infoRecordIndex = 0; infoRecordIndex < infoRecordNum; infoRecordIndex++)
            {
                // Indices are zero-based, so a count of 3 requests records 0, 1 and 2 in that
                // order.
                methodParams["RecordIndex"] = infoRecordIndex;
                result = _iqLogInst.InvokeMethod(GetInfoInstancesMethod, methodParams, null);

                if (!int.TryParse(result["Status"].ToString(), out int status))
                {
                    throw new DtpException($"{nameof(GetInfoEventsJson)}: Could not parse status while invoking {GetInfoInstancesMethod} at record index {infoRecordIndex}");
                }

                // Only status 0 lets the record through. Status 1 and status 2 get their own
                // messages, and any other value falls to the generic error.
                switch (status)
                {
                    case 0: //Success
                        break;
                    case 1: //Error
                        throw new DtpException($"{nameof(GetInfoEventsJson)}: Invoking {GetInfoInstancesMethod} at record index {infoRecordIndex} resulted in an error");
                    case 2: //Invalid Parameter
                        throw new DtpException($"{nameof(GetInfoEventsJson)}: Invalid parameter {infoRecordIndex} when invoking {GetInfoInstancesMethod}");
                    default: //Should never be thrown - This would be a bug
                        throw new DtpException($"{nameof(GetInfoEventsJson)}: Unknown error occurred");
                }

                // Only the first RecordDataSize bytes are decoded. For example, a size of 120
                // yields a 120-character string. Encoding.ASCII turns any byte above 0x7F into
                // '?'.
                returnVal.Add(Encoding.ASCII.GetString(result["RecordData"] as byte[], 0, Convert.ToInt32(result["RecordDataSize"])));
            }

            return returnVal;
        }

        ///<inheritdoc/>
        public List<string> GetAlertEventsJson()
        {
            List<string> returnVal = new();

            // This uses the same count-then-index read as the info path, run against the alert
            // method pair.
            ManagementBaseObject methodParams = _iqLogInst.GetMethodParameters(GetAlertCountMethod);
            ManagementBaseObject result = _iqLogInst.InvokeMethod(GetAlertCountMethod, methodParams, null);

            if (!int.TryParse(result["InstanceCount"].ToString(), out int alertRecordNum))
            {
                throw new DtpException($"{nameof(GetAlertEventsJson)}: Could not parse Instance Count after invoking {GetAlertCountMethod}");
            }

            methodParams = _iqLogInst.GetMethodParameters(GetAlertInstancesMethod);

            for (int alertRecordIndex = 0; alertRecordIndex < alertRecordNum; alertRecordIndex++)
            {
                // The same parameter object is reused, with RecordIndex overwritten for each alert
                // record.
                methodParams["RecordIndex"] = alertRecordIndex;
                result = _iqLogInst.InvokeMethod(GetAlertInstancesMethod, methodParams, null);

                if (!int.TryParse(result["Status"].ToString(), out int status))
                {
                    throw new DtpException($"{nameof(GetAlertEventsJson)}: Could not parse status while invoking {GetAlertInstancesMethod} at record index {alertRecordIndex}");
                }

                switch (status)
                {
                    case 0: //Success
                        break;
                    case 1: //Error
                        throw new DtpException($"{nameof(GetAlertEventsJson)}: Invoking {GetAlertInstancesMethod} at record index {alertRecordIndex} resulted in an error");
                    case 2: //Invalid Parameter
                        throw new DtpException($"{nameof(GetAlertEventsJson)}: Invalid parameter {alertRecordIndex} when invoking {GetAlertInstancesMethod}");
                    default: //Should never be thrown - This would be a bug
                        throw new DtpException($"{nameof(GetAlertEventsJson)}: Unknown error occurred");
                }

                // Alert record bytes are decoded with the same size-limited ASCII conversion as
                // info records.
                returnVal.Add(Encoding.ASCII.GetString(result["RecordData"] as byte[], 0, Convert.ToInt32(result["RecordDataSize"])));
            }

            return returnVal;
        }

        /// <inheritdoc/>
        public void DeleteAllRecords()
        {
            // Info records are deleted first, so if that step throws, alert deletion is never
            // attempted.
            DeleteInfoRecords();
            DeleteAlertRecords();
        }

        /// <inheritdoc/>
        public void DeleteInfoRecords()
        {
            // No input parameters are passed, and the Status field of the output object decides
            // success.
            ManagementBaseObject result = _iqLogInst.InvokeMethod(DeleteInfoRecordsMethod, null, null);

            if (!int.TryParse(result["Status"].ToString(), out int status))
            {
                throw new DtpException($"{nameof(DeleteInfoRecords)}: Could not parse status while invoking {DeleteInfoRecordsMethod}");
            }

            // Unlike the read paths, there is no case for status 2, so any value other than 0 or 1
            // reaches the default.
            switch (status)
            {
                case 0: //Success
                    break;
                case 1: //Error
                    throw new DtpException($"{nameof(DeleteInfoRecords)}: Deleting Info Records resulted in an error");

                default: //Should never be thrown - This would be a bug
                    throw new DtpException($"{nameof(DeleteInfoRecords)}: Unknown error occurred");
            }
        }

        /// <inheritdoc/>
        public void DeleteAlertRecords()
        {
            // Alert deletion follows the same no-input invoke and status check as info deletion.
            ManagementBaseObject result = _iqLogInst.InvokeMethod(DeleteAlertRecordsMethod, null, null);

            if (!int.TryParse(result["Status"].ToString(), out int status))
            {
                throw new DtpException($"{nameof(DeleteAlertRecords)}: Could not parse status while invoking {DeleteAlertRecordsMethod}");
            }

            // Status 0 returns normally, while 1 and every other value throw.
            switch (status)
            {
                case 0: //Success
                    break;
                case 1: //Error
                    throw new DtpException($"{nameof(DeleteAlertRecords)}: Deleting Alert Records resulted in an error");

                default: //Should never be thrown - This would be a bug
                    throw new DtpException($"{nameof(DeleteAlertRecords)}: Unknown error occurred");
            }
        }
    }
}
