/*
 * Reads 32-bit and 64-bit CPU MMIO values at a given offset through DbUtilApiInvoker, and turns a
 * failing native call into a DtpException. Each read passes a result variable and a status by
 * reference. A native return of 0 means success, and the filled result is returned. Any other
 * return throws with the status in the message, prefixed by a processor description when the
 * calling thread has stored one.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    public class CpuMmioCaller : ICpuMmioCaller
    {
        private readonly DbUtilApiInvoker _nativeInvoker;

        private bool DbulSuccess(int returnValue)
        {
            return (returnValue == 0);
        }

        private string _exceptionTitle
        {
            // Reads the current thread's named data slot "ProcessorDescription". A string stored
            // there gives a prefix such as "on CPU0: ". Anything else, or nothing, gives an empty
            // prefix.
            get => (System.Threading.Thread.GetData(System.Threading.Thread.GetNamedDataSlot("ProcessorDescription")) is string description ? $"on {description}: " : "");
        }

        public CpuMmioCaller(IDtpLog log)
        {
            _nativeInvoker = new DbUtilApiInvoker(log);
        }

        public int ReadCpuMmio32(int offset)
        {
            int retVal = 0;
            // Status starts as OK and keeps whatever the native call leaves in it, which is the
            // value the exception reports.
            DBUL_STATUS status = DBUL_STATUS.OK;
            int nativeRetVal = _nativeInvoker.ReadCpuMmio32(offset, ref retVal, ref status);
            if (!DbulSuccess(nativeRetVal))
            {
                throw new DtpException($"{_exceptionTitle}{nameof(DbUtilApiInvoker)}.{nameof(_nativeInvoker.ReadCpuMmio32)}() returned a bad status: {status}");
            }

            return retVal;
        }

        public long ReadCpuMmio64(int offset)
        {
            long retVal = 0;
            DBUL_STATUS status = DBUL_STATUS.OK;
            int nativeRetVal = _nativeInvoker.ReadCpuMmio64(offset, ref retVal, ref status);
            if (!DbulSuccess(nativeRetVal))
            {
                throw new DtpException($"{_exceptionTitle}{nameof(DbUtilApiInvoker)}.{nameof(_nativeInvoker.ReadCpuMmio64)}() returned a bad status: {status}");
            }

            return retVal;
        }
    }
}
