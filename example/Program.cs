// The host's part: creates the Common Platform Services plug-in as the GalveVex agent does, starts it, waits until
// it is ready, prints what each of its services reads from the machine, and stops it. CPS_MACHINE picks the machine.
using System.Collections;
using Torritix.Client.Framework.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities.Telemetry;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

// Each plug-in is built around an IAgent. Agent has no members, so this host gives the plug-in
// nothing beyond the object itself.
var plugin = new CommonPlatformServices(new Agent());
// The same object is used through two views: its plug-in surface for start, readiness, info and
// stop, and ICommonPlatformServices for every reading below.
var cps = (ICommonPlatformServices)plugin;
var smiCount = 0;
// The handler is subscribed before the plug-in starts, so SMIs raised during start-up are counted
// too. The total is printed just before the plug-in stops.
cps.SmiOccurred += (_, _) => smiCount++;

plugin.OnStartPlugin();
// Polls the initialization state every 100 ms. There is no limit on the number of rounds, so the
// readings below begin only once the state is Ready.
while (await ((IInitializationNotificationSupport)plugin).GetCurrentInitializationStateAsync() != InitializationState.Ready)
{
    await Task.Delay(100);
}
var info = plugin.GetAgentPluginInfo();
Console.WriteLine($"{info.PluginName} {info.PluginVersion} {info.PluginGuid} ({info.PluginDescription}): Ready");
Show("Supported interfaces", () => cps.GetSupportedInterfaces());

Section("Batteries");
// Try prints the error and returns null when enumeration throws. `?? []` then turns that into an
// empty sequence, so the section just lists nothing. Each Show catches its own exception, so one
// failing reading never stops the rest of a battery.
foreach (var battery in Try(() => cps.EnumerateBatteries()) ?? [])
{
    Console.WriteLine($"- {battery.BatteryLocation} ({battery.BatteryInstanceId})");
    Show("Temperature", battery.GetTemperature);
    Show("Voltage (mV)", battery.GetVoltage);
    Show("Current (mA)", battery.GetCurrent);
    Show("Relative state of charge (%)", battery.GetRelativeStateOfCharge);
    // Each capacity is read twice, once per CapacityUnits value, and the two results are printed
    // side by side.
    Show("Remaining capacity (mAh, cWh)", () => $"{battery.GetRemainingCapacity(CapacityUnits.mAh)}, {battery.GetRemainingCapacity(CapacityUnits.cWh)}");
    Show("Full charge capacity (mAh, cWh)", () => $"{battery.GetFullChargeCapacity(CapacityUnits.mAh)}, {battery.GetFullChargeCapacity(CapacityUnits.cWh)}");
    Show("Design capacity (mAh, cWh)", () => $"{battery.GetDesignCapacity(CapacityUnits.mAh)}, {battery.GetDesignCapacity(CapacityUnits.cWh)}");
    Show("Design voltage (mV)", battery.GetDesignVoltage);
    Show("Cycle count", battery.GetCycleCount);
    Show("Serial number", battery.GetSerialNumber);
    // The date is formatted inside the lambda, so an exception from the read is caught and printed
    // by Show.
    Show("Manufacture date", () => battery.GetManufactureDate().ToString("yyyy-MM-dd"));
    Show("Manufacturer access", battery.GetManufacturerAccess);
    Show("Status bits", battery.GetBatteryStatus);
    Show("Mode bits", battery.GetMode);
    Show("Capacity mode, charge mode, alarm mode", () => $"{battery.GetCapacityMode()}, {battery.GetChargeMode()}, {battery.GetAlarmMode()}");
    // The specification word is printed as four uppercase hex digits, followed by the four values
    // read from it separately.
    Show("Specification (revision, version, VScale, IPScale)", () => $"{battery.GetSpecificationInfo():X4} ({battery.GetRevision()}, {battery.GetVersion()}, {battery.GetVScale()}, {battery.GetIPScale()})");
    Show("Manufacturer", battery.GetManufacturerName);
    Show("Device name", battery.GetDeviceName);
    Show("Chemistry", battery.GetDeviceChemistry);
    Show("Manufacturer data", battery.GetManufacturerData);
    Show("EPPID", battery.GetEppid);
    Show("Battman3 capability", battery.GetBattman3Capability);
    Show("Raw analytics", battery.GetBatteryRawAnalytics);
    Show("OS status", battery.GetStatus);
    Show("OS maximum error (%)", battery.GetMaximumErrorPercentageInBatteryData);
    Show("OS design capacity multiplier", battery.GetDesignCapacityMultiplier);
    Show("OS portable battery active", battery.IsPortableBatteryActive);
    Show("OS charge, discharge rate (mW)", () => $"{battery.GetChargeRateInmW()}, {battery.GetDischargeRateInmW()}");
}

Section("Fans");
foreach (var fan in Try(() => cps.EnumerateFans()) ?? [])
{
    // Looks the fan up again by its ItemId, so the line shows whether GetFan finds an enumerated
    // fan (True or False).
    Console.WriteLine($"- {fan.Index} {fan.Type} {fan.Name} ({fan.ItemId}), found again by id: {cps.GetFan(fan.ItemId) != null}");
    Show("Speed (RPM)", fan.GetCurrentSpeed);
    Show("State", fan.GetCurrentState);
    Show("Nominal speed, tolerance (High)", () => $"{fan.GetNominalSpeed(FanState.High)}, {fan.GetSpeedTolerance(FanState.High)}");
    Show("Valid samples, sampling intervals", () => $"{fan.GetNumberValidSamples()}, {fan.GetNumberSamplingIntervals()}");
}

Section("Thermal sensors");
foreach (var thermal in Try(() => cps.EnumerateThermals()) ?? [])
{
    Console.WriteLine($"- {thermal.Index} {thermal.Type} {thermal.Name}");
    Show("Temperature", thermal.GetCurrentTemperatureReading);
    Show("Zone temperature", thermal.ReadTemperatureZone);
}

Section("Charger and adaptor");
// If ChargerInstance is null, the `!` only silences the compiler. The call then throws
// NullReferenceException inside the lambda, and Show prints it as this label's error. The same
// holds for every `!` on an instance below.
Show("Charger status", () => cps.ChargerInstance!.GetStatus());
Show("Charger id, design voltage, design current", () => $"{cps.ChargerInstance!.GetId()}, {cps.ChargerInstance!.GetDesignVoltage()}, {cps.ChargerInstance!.GetDesignCurrent()}");
Show("Charger design power dynamic, static", () => $"{cps.ChargerInstance!.GetDesignPowerDynamic()}, {cps.ChargerInstance!.GetDesignPowerStatic()}");
Show("Charger PSID valid, AC present", () => $"{cps.ChargerInstance!.IsPsidValid()}, {cps.ChargerInstance!.GetAcPresent()}");
Show("Charger manufacture date, serial", () => $"{cps.ChargerInstance!.GetManufactureDate():yyyy-MM-dd}, {cps.ChargerInstance!.GetSerialNumber()}");
Show("Adaptor id, design power", () => $"{cps.AdaptorInstance!.GetId()}, {cps.AdaptorInstance!.GetDesignPower()}");

Section("PAID");
Show("Tests results", () => cps.PaidInstance!.GetTestsResults());
Show("Tests blocked", () => cps.PaidInstance!.GetTestsBlocked());
Show("Tests supported", () => cps.PaidInstance!.GetTestsSupported());
Show("Tests results history", () => cps.PaidInstance!.GetTestsResultsHistory());
Show("Features supported", () => cps.PaidInstance!.GetFeaturesSupported());
Show("Features status", () => cps.PaidInstance!.GetFeaturesStatus());

Section("SEEPROM");
Show("Reserved block size, page size", () => $"{cps.SEepromInstance!.GetSEepromReservedBlockSize()}, {cps.SEepromInstance!.GetSEepromPageSize()}");
// The page comes back as a BitArray. Format prints it as a string of 0s and 1s in index order.
Show("Page 0", () => cps.SEepromInstance!.ReadSEepromPage(0));

Section("LCD");
Show("Panel id, max brightness, brightness", () => $"{cps.LcdInstance!.RetrievePanelId():X4}, {cps.LcdInstance!.RetrieveMaxLcdBrightnessLevel()}, {cps.LcdInstance!.RetrieveLcdCurrentBrightnessLevel()}");
Show("Lid", () => cps.LcdInstance!.GetLcdLidCurrentState());
Show("Inverter lamp, type, mode, vendor", () => $"{cps.LcdInstance!.ReadInverterLampStatus()}, {cps.LcdInstance!.ReadInverterType()}, {cps.LcdInstance!.RetrieveInverterMode()}, {cps.LcdInstance!.RetrieveInverterVendorId()}");
Show("Inverter fault status", () => cps.LcdInstance!.RetrieveInverterFaultStatus());
Show("ALS brightness", () => cps.LcdInstance!.RetrieveInverterALSBrightness());
Show("ALS low, high limits", () => $"{cps.LcdInstance!.RetrieveInverterALSLowLimit()}, {cps.LcdInstance!.RetrieveInverterALSHighLimit()}");

Section("BIOS log");
// Goes through every BiosLogType value, General to BiosLed. Each type is read twice: through the
// BIOS log instance and through EC MMIO.
foreach (var type in Enum.GetValues<BiosLogType>())
{
    // Select is lazy, but Show enumerates it inside its try, so an error raised while reading
    // entries is still reported under this label.
    Show($"{type} entries", () => cps.BiosLogInstance!.EnumerateBiosLogByType(type)!.Select(e => $"#{e.Index} {Hex(e.RawBuffer)}"));
    Show($"{type} entries by EC MMIO", () => cps.EnumerateBiosLogByEcMmio(type).Select(e => $"#{e.Index} {Hex(e.RawBuffer)}"));
}
// IBiosLog's default GetProgressCode throws NotImplementedException. On an instance that does not
// implement it, each of the three calls fails and the whole line prints that error.
Show("Progress codes (previous, current, power events)", () =>
    $"{Format(cps.BiosLogInstance!.GetProgressCode())}; {Format(cps.BiosLogInstance!.GetProgressCode(current: true))}; {Format(cps.BiosLogInstance!.GetProgressCode(pwrEvent: true))}");

Section("Misc BIOS services");
// The same device type 1 is queried for its vendor id (default flag) and its device id (flag
// true), both printed as four hex digits.
Show("Device 1 vendor id, device id, status", () => $"{cps.MiscInstance!.GetDeviceIdAndVendorId(1):X4}, {cps.MiscInstance!.GetDeviceIdAndVendorId(1, true):X4}, {cps.MiscInstance!.GetDeviceStatus(1)}");
// A null list passes through `?.` and Format prints "null". Trailing NUL characters are trimmed
// from the asset information.
Show("Installed items", () => cps.MiscInstance!.InstalledItemStatusCheck()?.Select(i => $"{i.Type}/{i.Status}/{i.Data} {i.AssetInfo.TrimEnd('\0')}"));
// When no Misc instance exists for an interface, `?.` yields null. A null interpolates as an empty
// string, so that side of the comma stays blank.
Show("Revision (A3 WMI, A3 SW SMI)", () => $"{cps.MiscInstanceByInterface(SupportedDataRetrievalInterface.A3Wmi)?.RevisionCheck():X4}, {cps.MiscInstanceByInterface(SupportedDataRetrievalInterface.A3SwSmi)?.RevisionCheck():X4}");

Section("Memory SPD");
// Each SPD is listed by its handle, then the first 16 bytes of its data from offset 0.
foreach (var spd in Try(() => cps.SmBiosInstance!.GetMemoryDeviceSpds()) ?? [])
{
    Console.WriteLine($"- handle {spd.Handle:X4}");
    Show("Size, customer use area base, size", () => $"{spd.GetSize()}, {spd.GetCustomerUseAreaBase():X}, {spd.GetCustomerUseAreaSize()}");
    Show("Data", () => spd.GetData(0, 16));
}

Section("BIOS attributes");
foreach (var name in Try(() => cps.BiosConfigInstance!.GetBiosAttributeNames()) ?? [])
{
    // The attribute's runtime type picks the line. Enumerations list their possible values,
    // integers their bounds and step, and strings their length range. Any other attribute falls
    // back to CurrentValue, which Format prints with ToString.
    Show(name, () => cps.BiosConfigInstance!.GetBiosAttribute(name) switch
    {
        Torritix.GalveVex.Plugins.CommonPlatformServices.Core.EnumerationAttribute e => $"{e.CurrentValue} of [{string.Join(", ", e.PossibleValue)}], read-only {e.ReadOnly}",
        Torritix.GalveVex.Plugins.CommonPlatformServices.Core.IntegerAttribute i => $"{i.CurrentValue} in {i.LowerBound}..{i.UpperBound} by {i.ScalarIncrement}, read-only {i.ReadOnly}",
        Torritix.GalveVex.Plugins.CommonPlatformServices.Core.StringAttribute s => $"\"{s.CurrentValue}\" of {s.MinLength}..{s.MaxLength} characters, read-only {s.ReadOnly}",
        var a => a.CurrentValue
    });
}

Section("DACI");
Show("Service tag (class 17, selector 2)", () =>
{
    // Class 0x11 is 17. The call's data comes back in output, and a null output is read as an
    // empty array before ASCII decoding.
    var result = cps.CallDaci(new DaCallStandardInterface { Class = 0x11, Selector = 2 }, out var output);
    return $"{result.cbRes1}, {System.Text.Encoding.ASCII.GetString(output ?? [])}";
});
// ReadToken puts 0x48 into cbArg1 of a class 0, selector 0 call and turns the call's cbRes2 into
// TokenValue.Value.
Show("Token 0048", () => cps.CallDaciFunction<ReadToken, TokenValue>(new TokenParameters(0x48)).Value);

Section("CPU taps");
Show("GT thermal status", () => cps.GetTapp<ICpuMmioTapp>().ThermalStatusGT);
Show("Temperature target", () => cps.GetTapp<ICpuMmioTapp>().TemperatureTarget);
Show("Primary plane 0 temperature", () => cps.GetTapp<ICpuMmioTapp>().PrimaryPlane0Temperature);
// PackagePowerLimit and the cTDP levels hold ulong values, printed as 16 uppercase hex digits.
Show("Package power limit", () => $"{cps.GetTapp<ICpuMmioTapp>().PackagePowerLimit.Value:X16}");
Show("cTDP level 1", () => $"{cps.GetTapp<ICpuMmioTapp>().ConfigurableTDPLevel1.Value:X16}");
Show("cTDP level 2", () => $"{cps.GetTapp<ICpuMmioTapp>().ConfigurableTDPLevel2.Value:X16}");
// IMsrTapp has no members, so only the runtime type of the returned tap is shown.
Show("MSR tap", () => cps.GetTapp<IMsrTapp>().GetType().Name);

Section("Intel IPF");
Show("Platform.Battery", () =>
{
    // The using declaration disposes the client when the lambda returns, after GetNode has run.
    using var client = cps.GetIntelIpfClient("{}");
    return client.GetNode("Platform.Battery");
});

Section("ControlVault");
Show("Supported", () => cps.CVTelemetryBroadcom!.IsSupported());
Show("Firmware version", () => cps.CVTelemetryBroadcom!.GetControlVaultFirmwareVersion());
Show("Telemetry", () =>
{
    var (records, overflown) = cps.CVTelemetryBroadcom!.ReadTelemetryData();
    // Each record's timestamp and concrete type are listed, and the overflow flag is appended as
    // the last item.
    return records.Select(r => $"{r.RecordType} at {r.Record.Timestamp:yyyy-MM-dd HH:mm} ({r.Record.GetType().Name})").Append($"overflown {overflown}");
});

Section("BIOS IQ");
foreach (var source in Try(() => cps.EnumeratePrebootBiosIqSources()) ?? [])
{
    // Sources are labelled by their runtime type name, since the interface carries no name.
    Show($"{source.GetType().Name} info events", source.GetInfoEventsJson);
    Show($"{source.GetType().Name} alert events", source.GetAlertEventsJson);
}
Show("EC MMIO events (class 5, sub-command 0)", () => cps.GetMmioBiosIqEvents(5, 0));
// One log is shared by the dynamic policy and the ESP telemetry objects below.
var log = DtpLog.Create("Example");
Show("Dynamic policy", () =>
{
    var policy = new BiosIqDynamicPolicy(log);
    // The policy is populated first; only then are its version, storage budgets and controls read.
    policy.PopulateBiosIqDynamicPolicy();
    var storage = policy.StoragePolicy;
    return $"version {policy.iqBasePolicyVersion}, DRAM {storage.TotalStorageBudgetDram}, NVRAM {storage.TotalStorageBudgetNvram}, HDD {storage.TotalStorageBudgetHdd}, "
        + $"offload {storage.OffloadDestination} at {storage.OffloadThreshold}%, diagnostics {policy.NamespaceDiagnostics.MainControl}, AtBoot {policy.Scenarios[Scenario.AtBoot].MainControl}";
});
// Only the values of OffloadedRecords are listed; each record's Records are joined with spaces.
Show("ESP offloaded records", () => new EspBiosIqTelemetry(log).OffloadedRecords.Values
    .Select(r => $"{r.FileName}: {r.NumberOfRecords} of {r.ServiceTag} ({r.SystemId}) at {r.Time:yyyy-MM-dd HH:mm:ss}: {string.Join(" ", r.Records)}"));

Console.WriteLine($"\nSMIs made: {smiCount}");
plugin.OnStopPlugin();

static void Section(string title) => Console.WriteLine($"\n== {title}");

// Used where a failure must yield an empty loop rather than a printed value. The class constraint
// lets null stand for "failed" after the error is printed.
static T? Try<T>(Func<T> read) where T : class
{
    try
    {
        return read();
    }
    catch (Exception ex)
    {
        Console.WriteLine($"  error: {ex.GetType().Name}: {ex.Message}");
        return null;
    }
}

static void Show<T>(string label, Func<T> read)
{
    try
    {
        // Format runs inside the try, so exceptions from lazy sequences enumerated while
        // formatting are caught here as well.
        Console.WriteLine($"  {label}: {Format(read())}");
    }
    catch (Exception ex)
    {
        Console.WriteLine($"  {label}: error: {ex.GetType().Name}: {ex.Message}");
    }
}

// Order matters. string and byte[] are enumerable, so they are matched before IEnumerable;
// otherwise text would print as a list of characters and bytes as a list of numbers. The thermal
// records wrap byte arrays, which their default ToString would not show. Nested items are
// formatted recursively. For example, bits true,false,true print as "101".
static string Format(object? value) => value switch
{
    null => "null",
    string s => s,
    byte[] bytes => Hex(bytes),
    BitArray bits => string.Concat(bits.Cast<bool>().Select(b => b ? '1' : '0')),
    ThermalStatus status => Hex(status.Bytes),
    TemperatureTarget target => Hex(target.Bytes),
    IEnumerable items => $"[{string.Join(", ", items.Cast<object>().Select(Format))}]",
    _ => value.ToString() ?? ""
};

// Uppercase hex with no separators: bytes 0x0A, 0xFF give "0AFF".
static string Hex(byte[] bytes) => Convert.ToHexString(bytes);

/// <summary>The agent that hosts the plug-in.</summary>
class Agent : IAgent
{
}

/// <summary>A DACI function of the host's: reads an SMBIOS token's value.</summary>
class ReadToken : IBaseDaciFunction
{
    /// <summary>
    /// Set only by SetParameters, so SetParameters must run before the call is built.
    /// </summary>
    public DaCallStandardInterface StandardInterface { get; private set; }

    /// <summary>
    /// The cast throws InvalidCastException for any parameters other than TokenParameters.
    /// </summary>
    public void SetParameters(IBaseDaciParameters parameters) =>
        StandardInterface = new DaCallStandardInterface { Class = 0, Selector = 0, cbArg1 = ((TokenParameters)parameters).Token };

    /// <summary>
    /// Only cbRes2 of the answered structure is kept.
    /// </summary>
    public IBaseDaciResult GetResult(DaCallStandardInterface result) => new TokenValue(result.cbRes2);
}

record TokenParameters(uint Token) : IBaseDaciParameters;

record TokenValue(uint Value) : IBaseDaciResult;
