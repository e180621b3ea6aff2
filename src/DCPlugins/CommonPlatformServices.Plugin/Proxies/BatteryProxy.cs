/*
 * Represents one battery and routes each reading or command by method name through the handler
 * chain. The instance set holds WMI, SW SMI, BIOS interface and EC MMIO sources, plus EC RAM
 * access when it can be built. The constructor also works out the battery's instance name in the
 * OS WMI BatteryStaticData class. It uses the given name; failing that, it matches the battery's
 * own serial number against OS entries; failing that, it takes the first OS entry with a string
 * serial number. An OS API instance is added only when a name is found.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    [SupportedOSPlatform("windows")]
    public class BatteryProxy : BaseProxy, IBattery
    {
        public BatteryLocation BatteryLocation { get; }
        /// <summary>
        /// Null when no name was given and the lookup found none or threw.
        /// </summary>
        public string? BatteryInstanceId { get; }
        /// <summary>
        /// index is used only for the EC RAM access instance, while batteryLocation selects the
        /// battery in every per-source instance.
        /// </summary>
        public BatteryProxy(uint index, BatteryLocation batteryLocation, string? batteryInstanceName, IDataRetrieverMethodsSet methodSet, LinkedListNode<BaseDataRetrieveRequestHandler> handlers, IDtpLog log) :
            base(new DataRetrieverInstanceSet()
            {
                WmiInstance = new A3CallerBattery(batteryLocation, methodSet.WmiCaller, log),
                SwSmiInstance = new A3CallerBattery(batteryLocation, methodSet.SwSmiCaller, log),
                BiosIntfInstance = new A3CallerBattery(batteryLocation, methodSet.BiosIntfCaller, log),
                ECMmioInstance = new EcMmioBattery(batteryLocation, methodSet.EcMmioCaller, log)
            }, handlers)
        {
            // EC RAM access is optional: if building it throws, the error is logged and the proxy
            // is built without that instance.
            try
            {
                SetEcRamAccessInstance(new EcRamAccessBattery(methodSet.EcRamAccessor, index, batteryLocation));
            }
            catch (Exception ex)
            {
                log?.Info($"Could not assign ECIO instance").Debug(ex);
            }

            BatteryLocation = batteryLocation;

            //Find battery instance ID to use in OS WMI and other methods.
            try
            {
                // A name supplied by the caller is taken as is and skips both WMI lookups.
                BatteryInstanceId = batteryInstanceName;

                if (batteryInstanceName == null)
                {
                    // Read through the handler chain before any OS API instance is in the set. If
                    // this throws, the outer catch leaves BatteryInstanceId null and no OS API
                    // instance is added.
                    int batterySerialNumber = GetSerialNumber();
                    log?.Info($" battery serial number {batterySerialNumber}");

                    // Null when methodSet or its OS API caller is null, which skips the loop; the
                    // query is disposed when the enclosing block ends.
                    using var query = methodSet?.OsApiCaller?.MakeOsWmiQuery(@"root\wmi", "BatteryStaticData");

                    if (query != null)
                    {
                        foreach (var queryResult in query)
                        {
                            // Compares the decimal text of the serial number, ignoring case; for
                            // example 1234 matches an OS SerialNumber of "1234" but not "01234".
                            // Entries whose SerialNumber is not a string fall to the mismatch log.
                            if (queryResult["SerialNumber"] is string serialNumber &&
                                (string.Equals(batterySerialNumber.ToString(), serialNumber, StringComparison.OrdinalIgnoreCase)))
                            {
                                // If InstanceName is not a string this yields null, yet the loop
                                // still stops, so the fallback below runs.
                                BatteryInstanceId = queryResult["InstanceName"] as string;
                                break;
                            }
                            else
                            {
                                log?.Info($" battery serial number {batterySerialNumber} not matched with os serial number {queryResult["SerialNumber"]}");
                            }
                        }
                    }

                    //if not resolved using serial number.
                    if (BatteryInstanceId == null)
                    {
                        log?.Info(" BIOS/OS Serial numbers mismatched. Considering first available battery instance ID in OS list");

                        // Runs a fresh query and takes the first entry whose SerialNumber is any
                        // string, whatever its value; with no such entry the ID stays null.
                        using var queryOs = methodSet?.OsApiCaller?.MakeOsWmiQuery(@"root\wmi", "BatteryStaticData");

                        if (queryOs != null)
                        {
                            foreach (var queryResult in queryOs)
                            {
                                if (queryResult["SerialNumber"] is string serialNumber)
                                {
                                    BatteryInstanceId = queryResult["InstanceName"] as string;
                                    break;
                                }
                            }
                        }
                    }
                }

                log?.Info(" battery OS ID " + BatteryInstanceId);

                if (BatteryInstanceId != null)
                {
                    // Added last, only when a name is known.
                    SetOsApiInstance(new OsApiBattery(BatteryInstanceId, methodSet.OsApiCaller, log));
                }
            }
            catch (Exception ex)
            {
                // A failure in the serial read, the WMI queries or the OS API instance is logged
                // and swallowed, so construction does not fail for these reasons.
                log?.Info($"Could not assign OS API instance for battery location {batteryLocation}").Debug(ex);
            }
        }

        /// <summary>
        /// Every getter below follows one pattern. The method name and any arguments go to the
        /// current handler, together with this node and the instance set. The first element of the
        /// returned sequence is then cast to the return type. First throws if the sequence is
        /// empty, and unboxing throws if the boxed type differs from the cast, for example an int
        /// boxed where uint is expected.
        /// </summary>
        public uint GetManufacturerAccess()
        {
            return (uint)Handlers.Value.Execute(Handlers, Instances, "GetManufacturerAccess").First();
        }
        public int GetTemperature()
        {
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetTemperature").First();
        }

        public int GetVoltage()
        {
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetVoltage").First();
        }

        public int GetCurrent()
        {
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetCurrent").First();
        }

        public int GetRelativeStateOfCharge()
        {
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetRelativeStateOfCharge").First();
        }

        public int GetRemainingCapacity(CapacityUnits? units = null)
        {
            // units is forwarded as is, null included.
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetRemainingCapacity", units).First();
        }

        public int GetFullChargeCapacity(CapacityUnits? units = null)
        {
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetFullChargeCapacity", units).First();
        }
        /// <summary>
        /// A reference-type result such as this BitArray passes through as null if the handler
        /// yields null, unlike the value-type getters, whose unboxing would throw.
        /// </summary>
        public BitArray GetBatteryStatus()
        {
            return (BitArray)Handlers.Value.Execute(Handlers, Instances, "GetBatteryStatus").First();
        }
        public int GetCycleCount()
        {
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetCycleCount").First();
        }
        public int GetDesignCapacity(CapacityUnits? units = null)
        {
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetDesignCapacity", units).First();
        }
        public int GetDesignVoltage()
        {
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetDesignVoltage").First();
        }
        /// <summary>
        /// Also called by the constructor to match the battery against OS WMI entries.
        /// </summary>
        public int GetSerialNumber()
        {
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetSerialNumber").First();
        }
        public int GetBattman3Capability()
        {
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetBattman3Capability").First();
        }
        public DateTime GetManufactureDate()
        {
            return (DateTime)Handlers.Value.Execute(Handlers, Instances, "GetManufactureDate").First();
        }
        public BitArray GetMode()
        {
            return (BitArray)Handlers.Value.Execute(Handlers, Instances, "GetMode").First();
        }
        public bool GetInternalChargeController()
        {
            return (bool)Handlers.Value.Execute(Handlers, Instances, "GetInternalChargeController").First();
        }
        public bool GetPrimaryBatterySupport()
        {
            return (bool)Handlers.Value.Execute(Handlers, Instances, "GetPrimaryBatterySupport").First();
        }
        public bool GetConditionFlag()
        {
            return (bool)Handlers.Value.Execute(Handlers, Instances, "GetConditionFlag").First();
        }
        public bool GetChargeControllerEnabled()
        {
            return (bool)Handlers.Value.Execute(Handlers, Instances, "GetChargeControllerEnabled").First();
        }
        public bool GetPrimaryBattery()
        {
            return (bool)Handlers.Value.Execute(Handlers, Instances, "GetPrimaryBattery").First();
        }
        public bool GetAlarmMode()
        {
            return (bool)Handlers.Value.Execute(Handlers, Instances, "GetAlarmMode").First();
        }

        public bool GetChargeMode()
        {
            return (bool)Handlers.Value.Execute(Handlers, Instances, "GetChargeMode").First();
        }

        public bool GetCapacityMode()
        {
            return (bool)Handlers.Value.Execute(Handlers, Instances, "GetCapacityMode").First();
        }

        public uint GetSpecificationInfo()
        {
            return (uint)Handlers.Value.Execute(Handlers, Instances, "GetSpecificationInfo").First();
        }

        public int GetRevision()
        {
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetRevision").First();
        }
        public int GetVersion()
        {
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetVersion").First();
        }
        public int GetVScale()
        {
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetVScale").First();
        }
        public int GetIPScale()
        {
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetIPScale").First();
        }
        public string GetManufacturerName()
        {
            return (string)Handlers.Value.Execute(Handlers, Instances, "GetManufacturerName").First();
        }
        public string GetDeviceName()
        {
            return (string)Handlers.Value.Execute(Handlers, Instances, "GetDeviceName").First();
        }
        public string GetDeviceChemistry()
        {
            return (string)Handlers.Value.Execute(Handlers, Instances, "GetDeviceChemistry").First();
        }
        public byte[] GetManufacturerData()
        {
            return (byte[])Handlers.Value.Execute(Handlers, Instances, "GetManufacturerData").First();
        }
        /// <summary>
        /// Only dispatches the command; the returned sequence is not read.
        /// </summary>
        public void ControlBatteryAnalytics(AnalyticsCommand cmdCode)
        {
            Handlers.Value.Execute(Handlers, Instances, "ControlBatteryAnalytics", cmdCode);
        }
        public byte[] GetBatteryRawAnalytics()
        {
            return (byte[])Handlers.Value.Execute(Handlers, Instances, "GetBatteryRawAnalytics").First();
        }
        public string GetEppid()
        {
            return (string)Handlers.Value.Execute(Handlers, Instances, "GetEppid").First();
        }
        public string GetStatus()
        {
            return (string)Handlers.Value.Execute(Handlers, Instances, "GetStatus").First();
        }
        public uint GetMaximumErrorPercentageInBatteryData()
        {
            return (uint)Handlers.Value.Execute(Handlers, Instances, "GetMaximumErrorPercentageInBatteryData").First();
        }
        public uint GetDesignCapacityMultiplier()
        {
            return (uint)Handlers.Value.Execute(Handlers, Instances, "GetDesignCapacityMultiplier").First();
        }
        public bool IsPortableBatteryActive()
        {
            return (bool)Handlers.Value.Execute(Handlers, Instances, "IsPortableBatteryActive").First();
        }
        public int GetChargeRateInmW()
        {
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetChargeRateInmW").First();
        }
        public int GetDischargeRateInmW()
        {
            return (int)Handlers.Value.Execute(Handlers, Instances, "GetDischargeRateInmW").First();
        }
    }
}
