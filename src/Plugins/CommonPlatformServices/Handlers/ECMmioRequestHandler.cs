/*
 * Builds the EC MMIO handlers of a request chain. The abstract base runs each call on the
 * ECMmioInstance of the instance set it is given. The three subclasses differ only in how
 * GetInstances finds devices. The fan and thermal handlers pass methods.EcMmioCaller to the base
 * and send requests through RetrieverInstance, cast to IMmioCaller. The BIOS log handler only
 * checks whether the interface is present. Each device found becomes a proxy that holds the
 * methods set, the chain node and the log, so later calls can go back through the chain.
 */
using System;
using System.Collections.Generic;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    /// <summary>
    /// The EC MMIO node of a chain: its devices run their methods on their EC MMIO instance.
    /// </summary>
    public abstract class ECMmioRequestHandler : BaseDataRetrieveRequestHandler
    {
        protected ECMmioRequestHandler(IDataRetrieverMethodsSet methods, Object methodInstance, IDtpLog log, SupportedDataRetrievalInterface intf) : base(methods, methodInstance, log, intf)
        {
        }

        /// <summary>
        /// Execute works on the instance set passed with each call, not on the RetrieverInstance
        /// given at construction, so discovery and execution can use different objects.
        /// </summary>
        public override List<Object> Execute(LinkedListNode<BaseDataRetrieveRequestHandler> handler, DataRetrieverInstanceSet retrieverInstances, string functionName, params Object[] parameters)
        {
            // sanitize the input parameters
            ValidateExecuteParameters(handler, retrieverInstances, functionName, parameters);

            // With the null-conditional, a null instance set passes a null instance on instead of
            // throwing here, unless ValidateExecuteParameters has already rejected it.
            return ExecuteMethod(handler, retrieverInstances, retrieverInstances?.ECMmioInstance, functionName, parameters);
        }
    }

    /// <summary>
    /// Finds the fans that the EC MMIO fan install check reports.
    /// </summary>
    public class ECMmioFanRequestHandler : ECMmioRequestHandler
    {
        public ECMmioFanRequestHandler(IDataRetrieverMethodsSet methods, IDtpLog log) : base(methods, methods.EcMmioCaller, log, SupportedDataRetrievalInterface.EcMmio)
        {
        }

        public override List<Object> GetInstances(LinkedListNode<BaseDataRetrieveRequestHandler> handler)
        {
            var fans = new List<Object>();
            // One install check request covers all fans; EcMmioFanHelper turns its payload into
            // (index, type) pairs.
            var installCheck = EcMmioFanRequest.SendFanInstallCheckRequest((IMmioCaller)RetrieverInstance);
            foreach (var (index, type) in EcMmioFanHelper.GetInstalledFans(installCheck.Data.Data))
            {
                // The index comes from the helper, not from the list position. For example, type
                // CPU at index 1 gives the name "CPU Fan" and the item id "CPU Fan1".
                fans.Add(new FanProxy(index, type, $"{type} Fan", $"{type} Fan{index}", _methodsSet, handler, _log));
            }

            _log?.Debug($"Got total {fans.Count} fans from EC MMIO.");
            return fans;
        }
    }

    /// <summary>
    /// Finds the thermal sensors that EC MMIO counts, each with the class its temperature request reports.
    /// </summary>
    public class ECMmioThermalRequestHandler : ECMmioRequestHandler
    {
        public ECMmioThermalRequestHandler(IDataRetrieverMethodsSet methods, IDtpLog log) : base(methods, methods.EcMmioCaller, log, SupportedDataRetrievalInterface.EcMmio)
        {
        }

        public override List<Object> GetInstances(LinkedListNode<BaseDataRetrieveRequestHandler> handler)
        {
            var caller = (IMmioCaller)RetrieverInstance;
            var thermals = new List<Object>();
            // One request gives the sensor count. Each index below it then costs one temperature
            // request, so a count of zero sends nothing more and returns an empty list.
            var count = EcMmioThermalHelper.GetNumberOfInstalledSensors(EcMmioThermalRequest.SendThermalNumberofInstallRequest(caller).Data.Data);
            for (int index = 0; index < count; index++)
            {
                // The temperature is discarded; only the class is kept, and the index is sent as a
                // single-byte payload.
                var (_, type) = EcMmioThermalHelper.GetThermalTemperatureAndClass(
                    EcMmioThermalRequest.SendThermalTemperatureAndClassRequest(caller, new byte[] { (byte)index }).Data.Data);
                // The name is built from the class alone, so two sensors of one class share a name
                // and differ only by index.
                thermals.Add(new ThermalProxy(index, type, $"{type} Sensor", _methodsSet, handler, _log));
            }

            _log?.Debug($"Got total {thermals.Count} thermal sensors from EC MMIO.");
            return thermals;
        }
    }

    /// <summary>
    /// Gives the BIOS log where the EC MMIO interface is present.
    /// </summary>
    public class EcMmioBiosLogRequestHandler : ECMmioRequestHandler
    {
        /// <summary>
        /// Unlike its siblings, this handler takes its method instance and interface from the
        /// caller.
        /// </summary>
        public EcMmioBiosLogRequestHandler(IDataRetrieverMethodsSet methods, Object methodInstance, IDtpLog log, SupportedDataRetrievalInterface intf) : base(methods, methodInstance, log, intf)
        {
        }

        public override List<Object> GetInstances(LinkedListNode<BaseDataRetrieveRequestHandler> handler)
        {
            // No request is sent. The result holds one BiosLogProxy or nothing, and a
            // RetrieverInstance that is not an IMmioCaller throws InvalidCastException.
            return ((IMmioCaller)RetrieverInstance).IsEcMmioWmiInstancePresent
                ? new List<Object>() { new BiosLogProxy(_methodsSet, handler, _log) }
                : new List<Object>();
        }
    }
}
