using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Torritix.Client.Framework.Common;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Exceptions;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    /// <summary>
    /// This is an A3 Retrieval Handler that is specific to batteries.
    /// </summary>
    public class A3BatteryRequestHandler : A3RequestHandler
    {
        /// <summary>
        /// constructor instance to bind methods
        /// </summary>
        /// <param name="methods"></param>
        /// <param name="log"></param>
        public A3BatteryRequestHandler(IDataRetrieverMethodsSet methods, Object methodInstance, IDtpLog log, SupportedDataRetrievalInterface intf) : base(methods, methodInstance, log, intf)
        {
        }

        /// <summary>
        /// A call to A3 can return a list of batteries. This call will query 
        /// the each battery via the adapter.
        /// </summary>
        /// <param name="handler"></param>
        /// <returns></returns>
        public override List<Object> GetInstances(LinkedListNode<BaseDataRetrieveRequestHandler> handler)
        {
            // store the batteries here
            uint buffSize = 32;
            // Declared outside the ARM local function so that both paths fill and return the same
            // list.
            var batteries = new List<Object>();

            // ARM64
            List<object> GetInstancesArm()
            {
                // Get total available battery count from BatteryStaticData
                int availableCount = GetTotalAvailableBatteryCount();
                // Returns null rather than an empty list, both when the WMI count failed (-1) and
                // when it listed no batteries.
                if (availableCount == -1 || availableCount == 0)
                    return null;

                int numFoundBatteries = 0;

                // buffSize is captured from the outer method, so this overwrites the 32-byte size.
                // The non-ARM loop never runs after this because the ARM path returns early.
                buffSize = 256;

                // send an SMI for primary & secondary, if the battery instance
                // does not exist this will fail and we'll treat as a non-pool
                foreach (BatteryLocation battery in Enum.GetValues(typeof(BatteryLocation)))
                {
                    // Unknow is skipped, so only named locations are queried.
                    if (battery != BatteryLocation.Unknow)
                    {
                        // Al selects the A3 call, Ah the battery request, Bl the location and Bh
                        // the get-info selector. Ecx carries the same return size that is passed
                        // to SendA3WithRetBuff.
                        Regs regs = new Regs();
                        regs.H.Al = 0xA3;
                        regs.H.Ah = (byte)ACPI_REQUEST_CODE.BATTERY;
                        regs.H.Bl = (byte)battery;
                        regs.H.Bh = (byte)BATTERY_SELECTOR.GET_INFO;
                        regs.D.Ecx = buffSize;

                        ((IA3Caller)RetrieverInstance).SendA3WithRetBuff(ref regs, buffSize);

                        // 0xFFFE aborts the whole enumeration, so batteries already found at
                        // earlier locations are not returned.
                        if (regs.W.Ax == 0xFFFE)
                        {
                            throw new DtpException("The buffer was not large enough to store all the data.");
                        }

                        // Only 0xFFFF is read as "no battery here" on this path. The non-ARM loop
                        // also treats 0x21A3 that way.
                        if (regs.W.Ax != 0xFFFF)
                        {
                            // If the location has no entry in the table, index stays 0 and the
                            // proxy is still added.
                            EcRamAccessBattery.BatteryIndexLUT.TryGetValue(battery, out uint index);
                            batteries.Add(new BatteryProxy(index, battery, null, _methodsSet, handler, _log));
                            numFoundBatteries++;

                            // Once the WMI count is reached, the remaining locations are not
                            // queried.
                            if (numFoundBatteries == availableCount)
                                break;
                        }
                    }
                }

                _log?.Debug($"Got total {batteries.Count} batteries from A3Battery BiosIntf.");
                return batteries;

                // Helper method to get total available battery count
                int GetTotalAvailableBatteryCount()
                {
                    try
                    {
                        using DisposableEnumerable<IManagementObjectHelper> result = new SmarterWmiHelper2("root\\wmi", "BatteryStaticData").Get();
                        // Count enumerates the WMI results, and the using declaration disposes
                        // them on return.
                        return result.Count();
                    }
                    catch (Exception ex)
                    {
                        _log.Debug("Failed to get total available battery count from BatteryStaticData: " + ex.Message);
                    }
                    // -1 tells the caller that the count could not be read, which is distinct from
                    // zero batteries.
                    return -1;
                }
            }

            // ARM returns from its own path and never reaches the loop below.
            if (OSArchitecture.GetOSArchitecture() == Architecture.Arm64)
                return GetInstancesArm();

            // send an SMI for primary & secondary, if the battery instance
            // does not exist this will fail and we'll treat as a non-pool
            foreach (BatteryLocation battery in Enum.GetValues(typeof(BatteryLocation)))
            {
                if (battery != BatteryLocation.Unknow)
                {
                    Regs regs = new Regs();
                    regs.H.Al = 0xA3;
                    regs.H.Ah = (byte)ACPI_REQUEST_CODE.BATTERY;
                    regs.H.Bl = (byte)battery;
                    regs.H.Bh = (byte)BATTERY_SELECTOR.GET_INFO;
                    regs.D.Ecx = buffSize;

                    ((IA3Caller)RetrieverInstance).SendA3WithRetBuff(ref regs, buffSize);

                    if (regs.W.Ax == 0xFFFE)
                    {
                        throw new DtpException("The buffer was not large enough to store all the data.");
                    }

                    // Both 0xFFFF and 0x21A3 mean no battery at this location, so it gets no
                    // proxy.
                    if (regs.W.Ax != 0xFFFF && regs.W.Ax != 0x21A3)
                    {
                        // An unmapped location leaves index at 0.
                        EcRamAccessBattery.BatteryIndexLUT.TryGetValue(battery, out uint index);
                        batteries.Add(new BatteryProxy(index, battery, null, _methodsSet, handler, _log));
                    }
                }
            }

            _log?.Debug($"Got total {batteries.Count} batteries from A3Battery WMI/SwSMI.");
            return batteries;
        }
    }

    /// <summary>
    /// This is the Ec Ram Access handler the uses WMI to access battery instances.
    /// </summary>
    public class ECRamAccessBatteryRequestHandler : ECRamAccessRequestHandler
    {
        /// <summary>
        /// constructor instance to bind methods
        /// </summary>
        /// <param name="methods"></param>
        /// <param name="log"></param>
        public ECRamAccessBatteryRequestHandler(IDataRetrieverMethodsSet methods, IDtpLog log) : base(methods, log)
        {
        }

        /// <summary>
        /// This will search all batteries, primary and secondary, for their existence by trying
        /// to read from EC ram. If the EC ram reports values, we can assume a battery is present.
        /// </summary>
        /// <param name="handler"></param>
        /// <returns></returns>
        public override List<Object> GetInstances(LinkedListNode<BaseDataRetrieveRequestHandler> handler)
        {
            var batteries = new List<Object>();

            // index is shared by both lambdas: Where fills it through TryGetValue and the Select
            // right after reads it. This only pairs correctly because LINQ streams each element
            // through Where and then Select before taking the next one. Buffering between them,
            // for example by sorting, would hand each location the wrong index. Locations with no
            // table entry are filtered out.
            uint index = 0;
            batteries.AddRange(Enum.GetValues<BatteryLocation>()
                .Where(location => location != BatteryLocation.Unknow && EcRamAccessBattery.BatteryIndexLUT.TryGetValue(location, out index))
                .Select(location =>
                {
                    try
                    {
                        // if there's no data, the call will throw an exception
                        _ = new EcRamAccessBattery(_methodsSet.EcRamAccessor, index, BatteryLocation.Unknow);

                        // if the above call didn't fail, we return a new BatteryProxy to the
                        // caller, who will add it to the new device instance to return
                        return new BatteryProxy(index, location, null, _methodsSet, handler, _log);
                    }
                    catch (NotSupportedException)
                    {
                        _log?.Debug($"data of index-{index} is not supported.");
                        // Absent batteries become null and are dropped by the following Where.
                        return null;
                    }
                }).Where(battery => battery != null).ToList());

            _log?.Debug($"Got total {batteries.Count} batteries from EC RAM access WMI.");
            return batteries;
        }
    }

    /// <summary>
    /// This handler retrieves batteries using Os WMI calls to BatteryStaticData
    /// </summary>
    public class OsApiBatteryRequestHandler : BaseDataRetrieveRequestHandler
    {
        /// <summary>
        /// constructor instance to bind methods
        /// </summary>
        /// <param name="methods"></param>
        /// <param name="log"></param>
        public OsApiBatteryRequestHandler(IDataRetrieverMethodsSet methods, IDtpLog log) 
            : base(methods, methods.OsApiCaller, log, SupportedDataRetrievalInterface.OsCimWmi)
        {
        }

        /// <summary>
        /// Executes for battery handler class
        /// </summary>
        /// <param name="handler"></param>
        /// <param name="functionName"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public override List<Object> Execute(LinkedListNode<BaseDataRetrieveRequestHandler> handler, DataRetrieverInstanceSet retrieverInstances, string functionName, params Object[] parameters)
        {
            // sanitize the input parameters
            ValidateExecuteParameters(handler, retrieverInstances, functionName, parameters);

            // Call into parent class
            return ExecuteMethod(handler, retrieverInstances, retrieverInstances?.OsApiInstance, functionName, parameters);
        }

        /// <summary>
        /// Gets Instance/s of Battery using Os API caller.
        /// </summary>
        /// <param name="handler"></param>
        /// <returns></returns>
        public override List<Object> GetInstances(LinkedListNode<BaseDataRetrieveRequestHandler> handler)
        {
            var batteries = new List<Object>();

            // If the retriever is not an IOsApiCaller, an empty list is returned.
            IOsApiCaller caller = RetrieverInstance as IOsApiCaller;

            if (caller != null)
            {
                using (DisposableEnumerable<System.Management.ManagementObject> queryResult = caller.MakeOsWmiQuery(@"root\wmi", "BatteryStaticData"))
                {
                    // A null query result also yields an empty list.
                    if(queryResult != null)
                    {
                        foreach (var item in queryResult)
                        {
                            String instanceName = item["InstanceName"] as String;
                            // Entries without a non-empty InstanceName are skipped. The rest are
                            // identified only by that name, with index 0 and location Unknow.
                            if ((instanceName != null) && !(instanceName.Equals("")))
                            {
                                batteries.Add(new BatteryProxy(0, BatteryLocation.Unknow, instanceName, _methodsSet, handler, _log));
                                continue;
                            }
                        }
                    }
                }
            }
            return batteries;
        }
    }

    /// <summary>
    /// This is an MMIO Retrieval Handler that is specific to batteries.
    /// </summary>
    public class ECMmioBatteryRequestHandler : BaseDataRetrieveRequestHandler
    {
        /// <summary>
        /// constructor instance to bind methods
        /// </summary>
        /// <param name="methods"></param>
        /// <param name="log"></param>
        public ECMmioBatteryRequestHandler(IDataRetrieverMethodsSet methods, IDtpLog log) 
            : base(methods, methods.EcMmioCaller, log, SupportedDataRetrievalInterface.EcMmio)
        {
        }

        public override List<Object> Execute(LinkedListNode<BaseDataRetrieveRequestHandler> handler, DataRetrieverInstanceSet retrieverInstances, string functionName, params Object[] parameters)
        {
            return ExecuteMethod(handler, retrieverInstances, retrieverInstances?.ECMmioInstance, functionName, parameters);
        }

        /// <summary>
        /// we don' thave a way to tell how many batteries there are at this time
        /// </summary>
        /// <param name="handler"></param>
        /// <returns></returns>
        public override List<Object> GetInstances(LinkedListNode<BaseDataRetrieveRequestHandler> handler)
        {
            IMmioCaller mmioCaller = RetrieverInstance as IMmioCaller;
            var batteries = new List<Object>();

            // try the battery install check method first. this information is available only from BIOS3.0 or later.
            try
            {
                // A NullReferenceException from this block is rethrown as
                // RetrievalMethodNullResultException. Any other failure falls through to the
                // per-battery probes below.
                MmioBuffer batteryInstallCheckResponse = EcMmioBatteryRequest.SendBatteryInstallCheckRequest(mmioCaller);
                if (EcMmioBatteryHelper.GetPrimaryInstallCheck(batteryInstallCheckResponse.Data.Data))
                {
                    // Index 1 is always primary and 2 secondary, the same numbers sent as the
                    // request byte in the fallback probes.
                    batteries.Add(new BatteryProxy(1, BatteryLocation.Primary, null, _methodsSet, handler, _log));
                }

                if (EcMmioBatteryHelper.GetSecondaryInstallCheck(batteryInstallCheckResponse.Data.Data))
                {
                    batteries.Add(new BatteryProxy(2, BatteryLocation.Secondary, null, _methodsSet, handler, _log));
                }
                _log?.Debug($"Got total {batteries.Count} batteries from EC MMIO.");
                return batteries;
            }
            catch (NullReferenceException e)
            {
                // Handle initialization error properly, as null reference means that there is an issue with a dependency.
                throw new RetrievalMethodNullResultException($"Error initializing EcMmio", e);
            }
            catch
            {
                // if battery install check cannot be performed return all available batteries
                _log?.Debug("Unable to perform battery install check");
            }

            // perform successive data query to detect presence of the batteries.
            _log?.Debug("Perform data query to detect presence of the batteries.");
            // A fresh list is used so that a proxy added before the install check failed is not
            // returned twice.
            var newBatteries = new List<Object>();
            try
            {
                // The response is ignored, and only whether the call throws decides presence.
                // Every exception is swallowed, so one failing probe does not stop the other.
                EcMmioBatteryRequest.SendBatteryNumericDataRequest(mmioCaller, new byte[] { 1 });
                newBatteries.Add(new BatteryProxy(1, BatteryLocation.Primary, null, _methodsSet, handler, _log));
            }
            catch
            {
                _log?.Debug("Primary battery is not detected.");
            }

            try
            {
                EcMmioBatteryRequest.SendBatteryNumericDataRequest(mmioCaller, new byte[] { 2 });
                newBatteries.Add(new BatteryProxy(2, BatteryLocation.Secondary, null, _methodsSet, handler, _log));
            }
            catch
            {
                _log?.Debug("Secondary battery is not detected.");
            }

            _log?.Debug($"Got total {newBatteries.Count} batteries from EC MMIO.");
            return newBatteries;
        }
    }
}
