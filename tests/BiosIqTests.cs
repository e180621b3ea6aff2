/*
 * Exercises the plugin's BIOS IQ telemetry paths against the simulated machine: preboot NVRAM
 * records, EC MMIO event reads, the dynamic policy round trip over the WMI BIQLOG class, and
 * record files offloaded to the ESP as JSON. Most tests branch on TestMachine.IsArm. There, the
 * x64-only sources either enumerate nothing or throw. Otherwise the body runs inside
 * TestMachine.WithChanged, with a fixture file such as biqlog.txt, wmi.txt or machine.txt
 * rewritten by a text transform. Expect pairs give the x64 value first and the Arm64 value second.
 */
using System.Management;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities.Telemetry;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Tests;

public class BiosIqTests
{
    [Fact]
    public void PrebootEventsAreReadAndDeleted()
    {
        // The identity transform leaves biqlog.txt as it is but still runs the body under
        // WithChanged, as the later tests that delete or write records also do.
        TestMachine.WithChanged("biqlog.txt", text => text, _ =>
        {
            var sources = TestMachine.CreatePlugin().EnumeratePrebootBiosIqSources();
            // Arm64 enumerates no NVRAM source, so an empty list is the whole check there.
            if (TestMachine.IsArm)
            {
                Assert.Empty(sources);
                return;
            }
            var source = Assert.IsType<NvRamBiosIqSource>(Assert.Single(sources));

            // There are three events. Index 1 is read as info, and one alert remains after
            // DeleteInfoRecords, so the set is two info records plus one alert. DeleteAllRecords
            // then empties all of it.
            Assert.Equal(3, source.GetEventsJson().Count);
            Assert.Contains("\"Scenario\":\"SetupFieldChange\"", source.GetInfoEventsJson()[1]);
            source.DeleteInfoRecords();
            Assert.Empty(source.GetInfoEventsJson());
            Assert.Single(source.GetAlertEventsJson());
            source.DeleteAllRecords();
            Assert.Empty(source.GetEventsJson());
        });
    }

    [Fact]
    public void AnUnreadableRecordThrows()
    {
        if (TestMachine.IsArm)
        {
            return;
        }
        // Turning the alert block header into alert! makes that record unreadable. The failure
        // only shows when alert events are read, as a DtpException saying the call resulted in an
        // error.
        TestMachine.WithChanged("biqlog.txt", text => text.Replace("alert {", "alert! {"), _ =>
        {
            var source = TestMachine.CreatePlugin().EnumeratePrebootBiosIqSources()[0];

            Assert.Contains("resulted in an error", Assert.Throws<DtpException>(() => source.GetAlertEventsJson()).Message);
        });
    }

    [Fact]
    public void EcMmioEventsAreRead()
    {
        var plugin = TestMachine.CreatePlugin();
        if (TestMachine.IsArm)
        {
            // On Arm64 the MMIO caller is never initialised, so the read throws instead of
            // returning null.
            Assert.Contains("MmioCaller uninitialized", Assert.Throws<DtpException>(() => plugin.GetMmioBiosIqEvents(5, 0)).Message);
            return;
        }

        // Only the first 18 hex digits, nine bytes, of the answer for arguments (5, 0) are
        // compared. The same call with 1 as the second argument yields null.
        Assert.Equal("0201101A0B1E080F00", Convert.ToHexString(plugin.GetMmioBiosIqEvents(5, 0))[..18]);
        Assert.Null(plugin.GetMmioBiosIqEvents(5, 1));
    }

    [Fact]
    public void PolicyIsReadChangedAndWrittenBackWithItsExtraBytes()
    {
        var policy = new BiosIqDynamicPolicy(TestMachine.Log);
        // Writing before any Populate call throws on both architectures, so a policy has to be
        // read before it can be written back.
        Assert.Throws<DtpException>(() => policy.SetBiosIqDynamicPolicy());
        if (TestMachine.IsArm)
        {
            return;
        }
        TestMachine.WithChanged("biqlog.txt", text => text, _ =>
        {
            policy.PopulateBiosIqDynamicPolicy();
            // Baseline values from biqlog.txt: base policy version 1, a DRAM storage budget of
            // 65536 and an offload threshold of 80.
            Assert.Equal((1u, 65536u, 80), (policy.iqBasePolicyVersion, policy.StoragePolicy.TotalStorageBudgetDram, (int)policy.StoragePolicy.OffloadThreshold));
            Assert.Equal(BiosIqPolicyMainControlKnob.EnableLogging, policy.Scenarios[Scenario.AtBoot].MainControl);
            Assert.Equal(BiosIqNamespaceId.NamespaceIdPerformance, policy.Scenarios[Scenario.FlashStart].NamespaceId);

            policy.NamespaceSecurity.PriorityControl = BiosIqNamespacePriorityKnob.LogCriticalOnly;
            policy.Scenarios[Scenario.FlashEnd].MainControl = BiosIqPolicyMainControlKnob.EnableLogging;
            // Two knobs are changed and written. A fresh policy object then reads them back, which
            // shows the change reached the store and not just this instance.
            policy.SetBiosIqDynamicPolicy();

            var read = new BiosIqDynamicPolicy(TestMachine.Log);
            read.PopulateBiosIqDynamicPolicy();
            Assert.Equal(BiosIqNamespacePriorityKnob.LogCriticalOnly, read.NamespaceSecurity.PriorityControl);
            Assert.Equal(BiosIqPolicyMainControlKnob.EnableLogging, read.Scenarios[Scenario.FlashEnd].MainControl);
            // The raw blob is fetched straight from WMI: 106 bytes, with 0xAB and 0xCD at offsets
            // 104 and 105. These trailing bytes outlive the write, so Set keeps bytes beyond the
            // fields it parses.
            using var searcher = new ManagementObjectSearcher(new ManagementScope(@"root\dcim\sysman\iq"), new SelectQuery("SELECT * FROM BIQLOG"));
            var written = (byte[])searcher.Get().OfType<ManagementObject>().First().InvokeMethod("GetBiosIqPolicy", null, null)["BiosIqPolicy"];
            Assert.Equal((106, 0xAB, 0xCD), (written.Length, written[104], written[105]));
        });
    }

    [Fact]
    public void APolicyThatCannotBeReadOrWrittenThrows()
    {
        var policy = new BiosIqDynamicPolicy(TestMachine.Log);
        if (TestMachine.IsArm)
        {
            // the Arm64 machine has no BIOS IQ class
            Assert.Throws<ManagementException>(() => policy.PopulateBiosIqDynamicPolicy());
            return;
        }
        // With the policy line commented out, Populate throws EndOfStreamException rather than a
        // DtpException, because the reader runs out of bytes.
        TestMachine.WithChanged("biqlog.txt", text => text.Replace("\npolicy ", "\n# policy "), _ =>
        {
            Assert.Throws<EndOfStreamException>(() => new BiosIqDynamicPolicy(TestMachine.Log).PopulateBiosIqDynamicPolicy());
        });

        // A successful read comes first, so the write below fails only because the BIQLOG class is
        // taken out of wmi.txt, not for the missing-read reason shown earlier.
        policy.PopulateBiosIqDynamicPolicy();
        TestMachine.WithChanged("wmi.txt", text => text.Replace("[root\\dcim\\sysman\\iq:BIQLOG]\nName = BIQLOG\n", ""), _ =>
        {
            Assert.Throws<ManagementException>(() => policy.SetBiosIqDynamicPolicy());
        });
    }

    [Fact]
    public void EspRecordsAreReadAndTamperedFilesSkipped()
    {
        // Console.Error points at a StringWriter only while OffloadedRecords is built, so the
        // tamper warning can be inspected. It is put back right after.
        var standardError = Console.Error;
        var log = new StringWriter();
        Console.SetError(log);
        var records = new EspBiosIqTelemetry(TestMachine.Log).OffloadedRecords;
        Console.SetError(standardError);

        // Exactly one record file survives on both architectures.
        var file = Assert.Single(records).Value;
        Assert.Equal("Bios_Telemetry_0001.json", file.FileName);
        Assert.Equal(TestMachine.Expect(("TX5301A", "0B7D", 2u), ("TX7455B", "0C21", 1u)), (file.ServiceTag, file.SystemId, file.NumberOfRecords));
        Assert.Equal(TestMachine.Expect(new DateTime(2026, 11, 29, 7, 45, 12), new DateTime(2026, 12, 1, 18, 2, 33)), file.Time);
        Assert.Contains("\"Event\":\"Boot\"", file.Records[0]);
        // The tamper warning is logged on x64 only.
        Assert.Equal(!TestMachine.IsArm, log.ToString().Contains("ESP Record File has been tampered with"));

        // Truncating Bios_Telemetry_0003.json to an unfinished JSON object does not break
        // enumeration: that file is skipped and 0001 stays the only entry.
        TestMachine.WithChanged("esp/EFI/Torritix/BiosTelemetry/Bios_Telemetry_0003.json", _ => "{\"UefiTime\":", _ =>
        {
            Assert.Equal("Bios_Telemetry_0001.json", Assert.Single(new EspBiosIqTelemetry(TestMachine.Log).OffloadedRecords).Key);
        });
        // With the ESP label blanked in machine.txt, the same single file is still found.
        TestMachine.WithChanged("machine.txt", text => text.Replace("esplabel=SYSTEM", "esplabel="), _ =>
        {
            Assert.Equal("Bios_Telemetry_0001.json", Assert.Single(new EspBiosIqTelemetry(TestMachine.Log).OffloadedRecords).Key);
        });
    }
}
