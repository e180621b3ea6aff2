/*
 * Exposes hardware and firmware components (battery, fan, thermal, charger, adaptor, LCD, BIOS
 * log, SMBIOS, BIOS configuration, DACI calls and CPU register access) through one agent plugin
 * object. The constructor builds each low-level caller once and bundles them into a shared method
 * set. It then gives each component type an InstanceProvider holding an ordered list of request
 * handlers, one per retrieval interface, with a shorter battery list on ARM64. Properties and
 * Enumerate methods query those providers on every call, so nothing is cached here, and DACI
 * requests take either a WMI buffer path or a BIOS interface path on ARM64, both throwing
 * DtpException on failure. SMI notifications from the WMI and SW SMI callers are re-raised through
 * this object's SmiOccurred event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Common.Identifiers;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Extensions;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    /// <summary>
    /// Registers the class as a plugin with the constants below; GetAgentPluginInfo takes its GUID
    /// from CommonPlatformServicesInfo.Guid, not from this literal.
    /// </summary>
    [Plugin("{e61d6670-ae2c-4219-b2e8-d7aca45a8efe}", Name, Version = Version, Description = Description)]
    public class CommonPlatformServices : IAgentPlugin, ICommonPlatformServices, IInitializationNotificationSupport
    {
        private const string Name = "Common Platform Services Plugin";
        /// <summary>
        /// Tag passed to DtpLog.Create; the resulting logger is handed to most callers and every
        /// request handler built below, so their output shares this tag.
        /// </summary>
        private const string LogId = "CPS";
        private const string Version = "1.0.0.0";
        private const string Description = "Provide access to physical system components";
        private readonly IAgent _agent;
        /// <summary>
        /// Nullable, so most calls go through ?. and skip logging when no logger was created.
        /// </summary>
        private readonly IDtpLog? _log;
        private readonly IA3Caller _wmiCaller;
        private readonly IA3Caller _swSmiCaller;
        private readonly IA3Caller _biosintfCaller;
        private readonly IDaciCaller _daciCaller;
        private readonly IMmioCaller _mmioCaller;
        private readonly IEcRamAccess _ecRamAccess;
        private readonly IOsApiCaller _osApiCaller;
        private readonly IMsrCaller _msrCaller;
        private readonly ICpuMmioCaller _cpuMmioCaller;
        /// <summary>
        /// One shared bundle of low-level callers; every request handler receives this same
        /// instance, so all handlers talk to the same caller objects.
        /// </summary>
        private readonly IDataRetrieverMethodsSet _methodSets;
        private readonly InstanceProvider _batteryInstanceProvider;
        private readonly InstanceProvider _fanInstanceProvider;
        private readonly InstanceProvider _thermalInstanceProvider;
        private readonly InstanceProvider _paidInstanceProvider;
        private readonly InstanceProvider _chargerInstanceProvider;
        private readonly InstanceProvider _adaptorInstanceProvider;
        private readonly InstanceProvider _seepromInstanceProvider;
        private readonly InstanceProvider _lcdInstanceProvider;
        private readonly InstanceProvider _biosLogInstanceProvider;
        private readonly InstanceProvider _miscInstanceProvider;
        /// <summary>
        /// Maps only IBattery, IFan and IThermal to their providers; EnumerateGeneric for any other
        /// type ends in the NotImplementedException in GetInstanceProvider.
        /// </summary>
        private readonly Dictionary<Type, InstanceProvider> _providerDictionary;

        /// <summary>
        /// Built on the first GetTapp request and reused for the plugin's lifetime; a Lazy created
        /// from a factory delegate uses thread-safe execution-and-publication mode, so concurrent
        /// first calls still produce one object.
        /// </summary>
        private readonly Lazy<ICpuMmioTapp> _cpuMmioTapp;
        private readonly Lazy<IMsrTapp> _msrTapp;

        public CommonPlatformServices(IAgent agent)
        {
            _agent = agent;
            _log = DtpLog.Create(LogId);
            _wmiCaller = new A3CallerWmi(_log);
            // Both SMI-capable callers re-raise their SmiOccurred through this plugin's event and
            // keep the caller as the sender, so subscribers can tell which path fired.
            _wmiCaller.SmiOccurred += (s, e) => SmiOccurred.SafeInvoke(s, e);
            _swSmiCaller = new A3CallerSwSmi(_log);
            _swSmiCaller.SmiOccurred += (s, e) => SmiOccurred.SafeInvoke(s, e);
            _biosintfCaller = new A3CallerBiosIntf(_log);
            _ecRamAccess = new EcRamAccess();
            _osApiCaller = new OsApiCaller();
            _msrCaller = new MsrCaller(_log);
            _cpuMmioCaller = new CpuMmioCaller(_log);

            _cpuMmioTapp = new Lazy<ICpuMmioTapp>(() => new CpuMmioTapp(_cpuMmioCaller));
            _msrTapp = new Lazy<IMsrTapp>(() => new MsrTapp(_msrCaller));

            _mmioCaller = new MmioCaller(_log, true);
            // Built before the providers below because each handler takes it in its constructor.
            _methodSets = new DataRetrieverMethodsSet()
            {
                WmiCaller = _wmiCaller,
                SwSmiCaller = _swSmiCaller,
                EcRamAccessor = _ecRamAccess,
                OsApiCaller = _osApiCaller,
                EcMmioCaller = _mmioCaller,
                BiosIntfCaller = _biosintfCaller
            };

            // On ARM64 only the BIOS interface (InboundCall) and OS API battery handlers are
            // registered; the EC MMIO, EC RAM and A3 WMI/SW SMI paths are left out of the battery
            // chain there, while the other providers keep them.
            if (OSArchitecture.GetOSArchitecture() == System.Runtime.InteropServices.Architecture.Arm64)
            {
                _batteryInstanceProvider = new InstanceProvider(
                    new LinkedList<BaseDataRetrieveRequestHandler>(new List<BaseDataRetrieveRequestHandler>()
                    {
                        new A3BatteryRequestHandler(_methodSets, _methodSets.BiosIntfCaller, _log, SupportedDataRetrievalInterface.InboundCall),
                        new OsApiBatteryRequestHandler(_methodSets, _log)
                    }), _log, true);
            }
            else
            {
                // Handlers are kept in the listed order: EC MMIO, EC RAM, A3 over WMI, A3 over SW
                // SMI, OS API, then A3 over the BIOS interface. A3BatteryRequestHandler appears
                // three times, differing only in the caller and interface tag it receives. Both
                // battery providers pass true as the last argument, while every other provider
                // passes false.
                _batteryInstanceProvider = new InstanceProvider(
                    new LinkedList<BaseDataRetrieveRequestHandler>(new List<BaseDataRetrieveRequestHandler>()
                    {
                        new ECMmioBatteryRequestHandler(_methodSets, _log),
                        new ECRamAccessBatteryRequestHandler(_methodSets, _log),
                        new A3BatteryRequestHandler(_methodSets, _methodSets.WmiCaller, _log, SupportedDataRetrievalInterface.A3Wmi),
                        new A3BatteryRequestHandler(_methodSets, _methodSets.SwSmiCaller, _log, SupportedDataRetrievalInterface.A3SwSmi),
                        new OsApiBatteryRequestHandler(_methodSets, _log),
                        new A3BatteryRequestHandler(_methodSets, _methodSets.BiosIntfCaller, _log, SupportedDataRetrievalInterface.InboundCall)
                    }), _log, true);
            }
            // Fan and thermal chains match the x86 battery list minus the OS API handler, and are
            // used unchanged on ARM64.
            _fanInstanceProvider = new InstanceProvider(
                new LinkedList<BaseDataRetrieveRequestHandler>(new List<BaseDataRetrieveRequestHandler>()
                {
                    new ECMmioFanRequestHandler(_methodSets, _log),
                    new ECRamAccessFanRequestHandler(_methodSets, _log),
                    new A3FanRequestHandler(_methodSets, _methodSets.WmiCaller, _log, SupportedDataRetrievalInterface.A3Wmi),
                    new A3FanRequestHandler(_methodSets, _methodSets.SwSmiCaller, _log, SupportedDataRetrievalInterface.A3SwSmi),
                    new A3FanRequestHandler(_methodSets, _methodSets.BiosIntfCaller, _log, SupportedDataRetrievalInterface.InboundCall)
                }), _log, false);
            _thermalInstanceProvider = new InstanceProvider(
                new LinkedList<BaseDataRetrieveRequestHandler>(new List<BaseDataRetrieveRequestHandler>()
                {
                    new ECMmioThermalRequestHandler(_methodSets, _log),
                    new ECRamAccessThermalRequestHandler(_methodSets, _log),
                    new A3ThermalRequestHandler(_methodSets, _methodSets.WmiCaller, _log, SupportedDataRetrievalInterface.A3Wmi),
                    new A3ThermalRequestHandler(_methodSets, _methodSets.SwSmiCaller, _log, SupportedDataRetrievalInterface.A3SwSmi),
                    new A3ThermalRequestHandler(_methodSets, _methodSets.BiosIntfCaller, _log, SupportedDataRetrievalInterface.InboundCall)
                }), _log, false);
            // Paid, charger, adaptor, SEEPROM, LCD and misc providers hold only the two A3
            // handlers, over WMI and over SW SMI.
            _paidInstanceProvider = new InstanceProvider(
                new LinkedList<BaseDataRetrieveRequestHandler>(new List<BaseDataRetrieveRequestHandler>()
                {
                    new A3PaidRequestHandler(_methodSets, _methodSets.WmiCaller, _log, SupportedDataRetrievalInterface.A3Wmi),
                    new A3PaidRequestHandler(_methodSets, _methodSets.SwSmiCaller, _log, SupportedDataRetrievalInterface.A3SwSmi)
                }), _log, false);
            _chargerInstanceProvider = new InstanceProvider(
                new LinkedList<BaseDataRetrieveRequestHandler>(new List<BaseDataRetrieveRequestHandler>()
                {
                    new A3ChargerRequestHandler(_methodSets, _methodSets.WmiCaller, _log, SupportedDataRetrievalInterface.A3Wmi),
                    new A3ChargerRequestHandler(_methodSets, _methodSets.SwSmiCaller, _log, SupportedDataRetrievalInterface.A3SwSmi)
                }), _log, false);
            _adaptorInstanceProvider = new InstanceProvider(
                new LinkedList<BaseDataRetrieveRequestHandler>(new List<BaseDataRetrieveRequestHandler>()
                {
                    new A3AdaptorRequestHandler(_methodSets, _methodSets.WmiCaller, _log, SupportedDataRetrievalInterface.A3Wmi),
                    new A3AdaptorRequestHandler(_methodSets, _methodSets.SwSmiCaller, _log, SupportedDataRetrievalInterface.A3SwSmi)
                }), _log, false);
            _seepromInstanceProvider = new InstanceProvider(
                new LinkedList<BaseDataRetrieveRequestHandler>(new List<BaseDataRetrieveRequestHandler>()
                {
                    new A3SEepromRequestHandler (_methodSets, _methodSets.WmiCaller, _log, SupportedDataRetrievalInterface.A3Wmi),
                    new A3SEepromRequestHandler (_methodSets, _methodSets.SwSmiCaller, _log, SupportedDataRetrievalInterface.A3SwSmi)
                }), _log, false);
            _lcdInstanceProvider = new InstanceProvider(
                new LinkedList<BaseDataRetrieveRequestHandler>(new List<BaseDataRetrieveRequestHandler>()
                {
                    new A3LcdRequestHandler(_methodSets, _methodSets.WmiCaller, _log, SupportedDataRetrievalInterface.A3Wmi),
                    new A3LcdRequestHandler(_methodSets, _methodSets.SwSmiCaller, _log, SupportedDataRetrievalInterface.A3SwSmi)
                }), _log, false);
            // The BIOS log chain puts an EC MMIO handler, given the shared MmioCaller, ahead of
            // the two A3 paths.
            _biosLogInstanceProvider = new InstanceProvider(
                new LinkedList<BaseDataRetrieveRequestHandler>(new List<BaseDataRetrieveRequestHandler>()
                {
                    new EcMmioBiosLogRequestHandler(_methodSets, _methodSets.EcMmioCaller, _log, SupportedDataRetrievalInterface.EcMmio),
                    new A3BiosLogRequestHandler(_methodSets, _methodSets.WmiCaller, _log, SupportedDataRetrievalInterface.A3Wmi),
                    new A3BiosLogRequestHandler(_methodSets, _methodSets.SwSmiCaller, _log, SupportedDataRetrievalInterface.A3SwSmi)
                }), _log, false);
            _miscInstanceProvider = new InstanceProvider(
                new LinkedList<BaseDataRetrieveRequestHandler>(new List<BaseDataRetrieveRequestHandler>()
                {
                    new A3MiscRequestHandler(_methodSets, _methodSets.WmiCaller, _log, SupportedDataRetrievalInterface.A3Wmi),
                    new A3MiscRequestHandler(_methodSets, _methodSets.SwSmiCaller, _log, SupportedDataRetrievalInterface.A3SwSmi)
                }), _log, false);
            // Used only by the non-ARM64 branch of CallDaci.
            _daciCaller = new DaciCaller();
            _providerDictionary = new Dictionary<Type, InstanceProvider>()
            {
                { typeof(IBattery), _batteryInstanceProvider },
                { typeof(IFan), _fanInstanceProvider },
                { typeof(IThermal), _thermalInstanceProvider }
            };

            // SmBiosInstance is get-only, so it can be set only here; if construction throws it
            // stays null and the plugin still loads.
            try
            {
                SmBiosInstance = new WmiSmBios(_log);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is DtpException)
            {
                // ArgumentException and DtpException are logged at Debug, any other exception at
                // Error; neither is rethrown.
                _log?.Debug("Failure in creating SMBIOS instance: " + ex.Message);
            }
            catch (Exception ex)
            {
                _log?.Error("Failure in creating SMBIOS instance: " + ex.Message);
            }

            // Created without a guard, so an exception here fails the whole constructor, unlike
            // the SMBIOS and ControlVault instances.
            BiosConfigInstance = new BiosConfigAPI();

            try
            {
                // On failure CVTelemetryBroadcom stays null and only an Error line is written.
                CVTelemetryBroadcom = new ControlVaultTelemetryBroadcom(_log);
            }
            catch (Exception ex)
            {
                _log?.Error("Failure in creating ControlVaultTelemetryBroadcom instance: " + ex.Message);
            }
        }

        /// <summary>
        /// Raised only by the forwarding lambdas wired to the WMI and SW SMI callers in the
        /// constructor.
        /// </summary>
        public event EventHandler<SmiEventArgs>? SmiOccurred;
        public AgentPluginInfo GetAgentPluginInfo() => AgentPluginInfo;

        /// <summary>
        /// Static, so all plugin instances share one descriptor; static initialization completes
        /// before first use, so GetAgentPluginInfo never sees it unset even though it is declared
        /// after that method.
        /// </summary>
        private static readonly AgentPluginInfo AgentPluginInfo = new AgentPluginInfo
        {
            PluginName = Name,
            PluginGuid = CommonPlatformServicesInfo.Guid,
            PluginVersion = Version,
            PluginDescription = Description,
            PluginEnabled = true
        };

        /// <summary>
        /// Start does no setup of its own and only writes trace lines; the empty using block
        /// disposes the Disposable right after the first trace.
        /// </summary>
        public void OnStartPlugin()
        {
            _log?.Trace("Starting CommonPlatformServices...");
            using (new Disposable(() => _log?.Trace("Started CommonPlatformServices"), _log)) { }
        }

        /// <summary>
        /// Stop only traces; callers, providers and any lazily created Tapps stay alive afterwards.
        /// </summary>
        public void OnStopPlugin()
        {
            _log?.Trace("Stopping CommonPlatformServices...");
            using (new Disposable(() => _log?.Trace("Stopped CommonPlatformServices"), _log)) { }
        }

        public enum BootDevice
        {
            Disable = 0x00,
            Fdd = 0x01,
            Hdd = 0x02,
            CdRom = 0x03,
            Diagnostics = 0xE0,
            ServiceOS = 0xE1,
            Dbar = 0xE2,
        }

        public IPaid? PaidInstance
        {
            // Each read queries the provider afresh and materializes all instances before taking
            // the first, so two reads may return different objects; null when the provider yields
            // none. Cast throws InvalidCastException if a returned instance does not implement
            // IPaid. The charger, adaptor, SEEPROM, LCD, BIOS log and misc properties below follow
            // the same pattern.
            get { return _paidInstanceProvider.GetInstances().Cast<IPaid>().ToList().FirstOrDefault(); }
        }

        /// <summary>
        /// Null when WmiSmBios construction failed in the constructor, so callers need a null
        /// check.
        /// </summary>
        public ISmBios? SmBiosInstance { get; }

        public IBiosConfigAPI? BiosConfigInstance { get; }
        public IControlVaultTelemetry? CVTelemetryBroadcom { get; }

        public ICharger? ChargerInstance
        {
            get { return _chargerInstanceProvider.GetInstances().Cast<ICharger>().ToList().FirstOrDefault(); }
        }

        public IAdaptor? AdaptorInstance
        {
            get { return _adaptorInstanceProvider.GetInstances().Cast<IAdaptor>().ToList().FirstOrDefault(); }
        }

        public ISEeprom? SEepromInstance
        {
            get { return _seepromInstanceProvider.GetInstances().Cast<ISEeprom>().ToList().FirstOrDefault(); }
        }

        public ILcd? LcdInstance
        {
            get { return _lcdInstanceProvider.GetInstances().Cast<ILcd>().ToList().FirstOrDefault(); }
        }

        public IBiosLog? BiosLogInstance
        {
            get { return _biosLogInstanceProvider.GetInstances().Cast<IBiosLog>().ToList().FirstOrDefault(); }
        }

        public IMisc? MiscInstance
        {
            get { return _miscInstanceProvider.GetInstances().Cast<IMisc>().ToList().FirstOrDefault(); }
        }

        public IMisc? MiscInstanceByInterface(SupportedDataRetrievalInterface designatedInterface)
        {
            // Same as MiscInstance, but passes the designated interface to the provider's
            // GetInstances; returns the first result or null.
            return _miscInstanceProvider.GetInstances(designatedInterface).Cast<IMisc>().ToList().FirstOrDefault();
        }

        /// <summary>
        /// None is the default and is handed straight to the provider; each call returns a new
        /// list.
        /// </summary>
        private List<T> EnumerateGeneric<T> (SupportedDataRetrievalInterface retrievalInterface = SupportedDataRetrievalInterface.None)
        {
            return GetInstanceProvider<T>().GetInstances(retrievalInterface).Cast<T>().ToList();
        }

        /// <summary>
        /// The lookup uses the exact generic type, so a base or derived interface of a mapped type
        /// finds no entry.
        /// </summary>
        private InstanceProvider GetInstanceProvider<T>()
        {
            if (!_providerDictionary.TryGetValue(typeof(T), out var value))
            {
                throw new NotImplementedException($"The {typeof(T)} doesn't have a support provider");
            }

            return value;
        }

        public List<IBattery> EnumerateBatteries(SupportedDataRetrievalInterface retrievalInterface = SupportedDataRetrievalInterface.None)
        {
            return EnumerateGeneric<IBattery>(retrievalInterface);
        }

        public List<IFan> EnumerateFans(SupportedDataRetrievalInterface retrievalInterface = SupportedDataRetrievalInterface.None)
        {
            return EnumerateGeneric<IFan>(retrievalInterface);
        }

        public IFan? GetFan(ItemId itemId, SupportedDataRetrievalInterface retrievalInterface = SupportedDataRetrievalInterface.None)
        {
            // Enumerates all fans through the chosen interface and keeps the first whose ItemId
            // equals the requested one, or null if none match.
            return EnumerateFans(retrievalInterface).Where(f => f.ItemId == itemId).FirstOrDefault();
        }

        public List<IThermal> EnumerateThermals(SupportedDataRetrievalInterface retrievalInterface = SupportedDataRetrievalInterface.None)
        {
            return EnumerateGeneric<IThermal>(retrievalInterface);
        }

        /// <summary>
        /// A new EcMmioBiosLog is built on the shared MmioCaller per call. Any exception, from
        /// construction or enumeration, is logged at Debug and becomes an empty list, so callers
        /// cannot tell a failure from an empty log.
        /// </summary>
        public List<IBiosLogInstance> EnumerateBiosLogByEcMmio(BiosLogType type)
        {
            try
            {
                EcMmioBiosLog ecMmioBiosLog = new EcMmioBiosLog(_mmioCaller, _log);
                return ecMmioBiosLog.EnumerateBiosLogByType(type);
            }
            catch (Exception ex)
            {
                _log?.Debug("Unable to perform bios log enumeration " + ex.Message);
                return new List<IBiosLogInstance>();
            }
        }

        /// <summary>
        /// Scans every type in this plugin's assembly for PrebootBiosIqSourceAttribute,
        /// instantiates each marked type through its public parameterless constructor and returns a
        /// new list per call.
        /// </summary>
        public List<IPrebootBiosIqSource> EnumeratePrebootBiosIqSources()
        {
            List<IPrebootBiosIqSource> sources = new List<IPrebootBiosIqSource>();
            Type[] classes = this.GetType().Assembly.GetTypes();
            foreach (Type c in classes.Where(c => c.GetCustomAttribute(typeof(PrebootBiosIqSourceAttribute)) != null))
            {
                try
                {
                    // A marked type that does not implement IPrebootBiosIqSource raises a
                    // DtpException that is caught below and skipped, so one bad type does not stop
                    // the scan.
                    if (!c.IsAssignableTo(typeof(IPrebootBiosIqSource)))
                    {
                        throw new DtpException("EnumeratePrebootBiosIqSources: Invalid source " + c.Name);

                    }
                    // DoNotWrapExceptions makes a constructor's own exception surface unwrapped
                    // rather than as TargetInvocationException; only DtpException is caught, so
                    // any other constructor exception propagates out of this method.
                    sources.Add((IPrebootBiosIqSource)Activator.CreateInstance(c, BindingFlags.DoNotWrapExceptions | BindingFlags.Public | BindingFlags.Instance, null, null, null)!);
                }
                catch (DtpException ex)
                {
                    _log?.Debug("Failure in creating " + c.Name + " instance: " + ex.Message);
                }
            }
            return sources;
        }

        /// <summary>
        /// Sends one EC MMIO request under commandClass whose payload is the single subCommand
        /// byte. Throws DtpException when the EC MMIO WMI instance is absent, returns null when the
        /// response status is anything but success, and otherwise returns the response data bytes.
        /// </summary>
        public byte[] GetMmioBiosIqEvents(byte commandClass, byte subCommand) 
        {
            if (_mmioCaller == null || !_mmioCaller.IsEcMmioWmiInstancePresent)
            {
                throw new DtpException("GetMmioBiosIqEvents: MmioCaller uninitialized, EC MMIO may not be supported");
            }
            MmioBuffer buffer = new MmioBuffer(commandClass, new byte[] { subCommand }) ;
            MmioBuffer response = _mmioCaller.SendRequestBuffer(buffer);
            if (response.Header.Status != MmioHeader.MmioStatus.MmioStatusSuccess)
            {
                _log?.Debug($"Failure in getting EC MMIO event at command class {commandClass}, subcommand {subCommand}: {response.Header.Status}");
                return null;
            }
            return response.Data.Data;
        }

        /// <summary>
        /// Builds a helper on the SW SMI caller on every call and tests each
        /// SupportedDataRetrievalInterface value, None included, keeping those the helper reports
        /// as supported.
        /// </summary>
        public IEnumerable<SupportedDataRetrievalInterface> GetSupportedInterfaces()
        {
            // Get the supported interface using the swsmi method
            SupportedInterfaceHelper supportedInterface = new SupportedInterfaceHelper(_swSmiCaller, _log);
            return Enum.GetValues(typeof(SupportedDataRetrievalInterface))
                .OfType<SupportedDataRetrievalInterface>()
                .Where(intf => supportedInterface.IsSupported(intf))
                .ToList();
        }

        /// <summary>
        /// Runs a DACI call against the BIOS. On ARM64 it delegates to CallDaciArm. Elsewhere the
        /// struct and optional input bytes are packed into one buffer and executed through WMI, and
        /// the response is read back from that same buffer.
        /// </summary>
        public DaCallStandardInterface CallDaci(DaCallStandardInterface standardInterface, out byte[] outputDataBuffer, in byte[]? inputDataBuffer = null, string? password = null)
        {
            if (OSArchitecture.GetOSArchitecture() == System.Runtime.InteropServices.Architecture.Arm64)
            {
                // On ARM64 no output bytes are produced and inputDataBuffer is not forwarded.
                outputDataBuffer = null!;
                return CallDaciArm(standardInterface, password);
            }

            WmiDescriptor wmi = _daciCaller.Initialize();
            //Authenticate the user with configured admin password
            if (!string.IsNullOrEmpty(password))
            {
                // Verification runs only for a non-empty password and only when an admin password
                // is set. statusCode just chooses which Debug line is written, and the call
                // continues on the same path whatever the result.
                PasswordManager passwordManager = new PasswordManager();
                if (passwordManager.IsAdminPasswordSet(wmi))
                {
                    uint statusCode = passwordManager.VerifyAdminPassword(wmi, password);
                    if (statusCode != 0)
                    {
                        _log.Debug("Password Verified");

                    }
                    else
                    {
                        _log.Debug("Password Verification failed");
                    }
                }
            }

            // Without input bytes the buffer is built from the struct alone.
            byte[] buffer = inputDataBuffer != null
                ? _daciCaller.BuildBuffer(wmi, standardInterface, inputDataBuffer)
                : _daciCaller.BuildBuffer(wmi, standardInterface);

            //execute daci command
            if (!_daciCaller.ExecDACommand(wmi, ref buffer))
            {
                // ExecDACommand rewrites buffer in place through ref; a false return throws before
                // any parsing.
                throw new DtpException("DACI executed unsuccessfully");
            }

            //extracting the data from buffer(out parameters of DACI call)
            DaCallStandardInterface dACallStandardInterfaceResponse = ByteMapper
                .BytesToStruct<DaCallStandardInterface>(buffer);
            // cbRes1 holds the BIOS result code, and any value other than NoError throws with both
            // its name and number. After this check, the bytes past the marshalled struct size
            // become outputDataBuffer: if the struct marshals to 32 bytes and the buffer holds 40,
            // the caller gets the last 8. The struct is then parsed again from the start of the
            // buffer as the return value.
            if (dACallStandardInterfaceResponse.cbRes1 != DaciErrorCodeEnum.NoError)
            {
                throw new DtpException($"Error executing DACI command. Unable to send data to the BIOS: {dACallStandardInterfaceResponse.cbRes1} ({(int)dACallStandardInterfaceResponse.cbRes1})");
            }

            //output Data Buffer
            outputDataBuffer = buffer[Marshal.SizeOf(typeof(DaCallStandardInterface))..];

            //DaCallStandardInterface
            return ByteMapper.BytesToStruct<DaCallStandardInterface>(buffer);
        }

        /// <summary>
        /// Overload that sends no input bytes and discards the output buffer.
        /// </summary>
        public DaCallStandardInterface CallDaci(DaCallStandardInterface standardInterface, string? password = null)
        {
            return CallDaci(standardInterface,out _, null, password);
        }

        /// <summary>
        /// ARM64 path. Copies the argument and result words into TokenData, converting cbRes1 from
        /// the enum to int, and runs the call through the BIOS interface with Class and Selector
        /// passed as separate arguments.
        /// </summary>
        private DaCallStandardInterface CallDaciArm(DaCallStandardInterface standardInterface, string? password = null)
        {
            MarshalBiosData daciData = new MarshalBiosData()
            {
                tokenData = new TokenData
                {
                    cbArg1 = standardInterface.cbArg1,
                    cbArg2 = standardInterface.cbArg2,
                    cbArg3 = standardInterface.cbArg3,
                    cbArg4 = standardInterface.cbArg4,
                    cbRes1 = (int)standardInterface.cbRes1,
                    cbRes2 = standardInterface.cbRes2,
                    cbRes3 = standardInterface.cbRes3,
                    cbRes4 = standardInterface.cbRes4
                }
            };

            DaciCallerBiosIntf daci = new DaciCallerBiosIntf(_log);
            // A null password becomes an empty string, and the password type is always Passwd.
            BiosIntfStatus status = daci.ExecuteDACI(standardInterface.Class, standardInterface.Selector, ref daciData, password ?? "", PwdType.Passwd);

            if (status != BiosIntfStatus.Success)
            {
                throw new DtpException($"BIOSIntf DACI call failed: {status}");
            }

            // A successful BIOS interface call can still carry a BIOS error in cbRes1; any nonzero
            // value throws, shown both as a DaciErrorCodeEnum name and as the raw number.
            if (daciData.tokenData.cbRes1 != 0)
            {
                throw new DtpException($"Error executing DACI command: {(DaciErrorCodeEnum)daciData.tokenData.cbRes1} ({daciData.tokenData.cbRes1})");
            }

            // Only the eight argument and result fields are copied back; any other member of the
            // returned value, such as Class or Selector, keeps its default.
            return new DaCallStandardInterface()
            {
                cbArg1 = daciData.tokenData.cbArg1,
                cbArg2 = daciData.tokenData.cbArg2,
                cbArg3 = daciData.tokenData.cbArg3,
                cbArg4 = daciData.tokenData.cbArg4,
                cbRes1 = (DaciErrorCodeEnum)daciData.tokenData.cbRes1,
                cbRes2 = daciData.tokenData.cbRes2,
                cbRes3 = daciData.tokenData.cbRes3,
                cbRes4 = daciData.tokenData.cbRes4
            };
        }

        /// <summary>
        /// Explicit interface implementations forward to the public overloads, so interface callers
        /// and direct callers share one code path.
        /// </summary>
        DaCallStandardInterface ICommonPlatformServices.CallDaci(DaCallStandardInterface standardInterface, out byte[] outputDataBuffer, in byte[]? inputDataBuffer, string? password)
        {
            return CallDaci(standardInterface, out outputDataBuffer, in inputDataBuffer, password);
        }

        TResult ICommonPlatformServices.CallDaciFunction<TFunction, TResult>(IBaseDaciParameters? parameters, out byte[] outputBuffer, in byte[]? inputDataBuffer, string? password)
        {
            return CallDaciFunction<TFunction, TResult>(parameters, out outputBuffer, inputDataBuffer, password);
        }

        /// <summary>
        /// Creates a fresh function object and calls SetParameters only when parameters is
        /// non-null. It then runs the function's StandardInterface through CallDaci and lets the
        /// function convert the response. The cast throws InvalidCastException if GetResult returns
        /// a non-null object that is not a TResult.
        /// </summary>
        public TResult CallDaciFunction<TFunction, TResult>(IBaseDaciParameters? parameters, out byte[] outputBuffer, in byte[]? inputDataBuffer = null, string? password = null)
            where TFunction : class, IBaseDaciFunction, new()
            where TResult : class, IBaseDaciResult
        {
            TFunction function = new TFunction();
            if (parameters != null)
            {
                function.SetParameters(parameters);
            }

            DaCallStandardInterface daciResult = CallDaci(function.StandardInterface, out outputBuffer, inputDataBuffer, password);
            return (TResult)function.GetResult(daciResult);
        }

        /// <summary>
        /// Same flow without input or output bytes, through the two-argument CallDaci overload.
        /// </summary>
        public TResult CallDaciFunction<TFunction, TResult>(IBaseDaciParameters? parameters, string? password = null)
            where TFunction : class, IBaseDaciFunction, new()
            where TResult : class, IBaseDaciResult
        {
            TFunction function = new TFunction();
            if (parameters != null)
            {
                function.SetParameters(parameters);
            }

            DaCallStandardInterface daciResult = CallDaci(function.StandardInterface, password);
            return (TResult)function.GetResult(daciResult);
        }

        /// <summary>
        /// Passes null parameters, so SetParameters is never called.
        /// </summary>
        public TResult CallDaciFunction<TFunction, TResult>(string? password = null)
            where TFunction : class, IBaseDaciFunction, new()
            where TResult : class, IBaseDaciResult
        {
            return CallDaciFunction<TFunction, TResult>(null, password);
        }

        private ICpuMmioTapp GetCpuMmioTapp() => _cpuMmioTapp.Value;
        private IMsrTapp GetMsrTapp() => _msrTapp.Value;
        /// <summary>
        /// Supports only ICpuMmioTapp and IMsrTapp, each returning this plugin's single lazily
        /// created instance; any other T throws an ArgumentException without a message.
        /// </summary>
        public T GetTapp<T>() where T : class, ITappMarker
        {
            if (typeof(T) == typeof(ICpuMmioTapp))
            {
                return (T)GetCpuMmioTapp();
            }
            if (typeof(T) == typeof(IMsrTapp))
            {
                return (T)GetMsrTapp();
            }
            throw new ArgumentException();
        }


        /// <summary>
        /// Returns a new client on each call, built from the shared logger and the given config
        /// string; this class keeps no reference to it.
        /// </summary>
        public IIntelIpfClient GetIntelIpfClient(string config)
        {
            return new IntelIpfClient(_log, config);
        }

        #region IInitializationNotificationSupport

        /// <summary>
        /// Add and remove are empty, so subscriptions are dropped and this notification is never
        /// raised.
        /// </summary>
        event EventHandler<InitializationStateEventArgs>? IInitializationNotificationSupport.InitializationStateNotification
        {
            add { }
            remove { }
        }
        /// <summary>
        /// Always reports Ready, completed synchronously, since all setup finishes in the
        /// constructor.
        /// </summary>
        ValueTask<InitializationState> IInitializationNotificationSupport.GetCurrentInitializationStateAsync() => ValueTask.FromResult(InitializationState.Ready);

        #endregion
    }
}
