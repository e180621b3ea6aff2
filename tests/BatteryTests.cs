/*
 * Runs the plug-in's battery readings against the simulated machine on x64 or arm64 alike.
 * TestMachine.Expect(a, b) gives a on x64 and b on arm64, as the transport theory's parameter
 * names show. Several tests first edit one machine file through TestMachine.WithChanged and then
 * build a fresh plug-in to check what it finds and reads. Each Replace in those edits matches only
 * one machine's text and leaves the other's unchanged. The A3 tests build batteries by hand on the
 * caller the machine uses: BIOSINTF on arm64, WMI otherwise.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Exceptions;
using static Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces.SupportedDataRetrievalInterface;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Tests;

public class BatteryTests
{
    /// <summary>
    /// Arm64 reaches A3 through the BIOSINTF caller and every other machine through WMI; both
    /// callers get the shared test log.
    /// </summary>
    private static IA3Caller A3Caller() => TestMachine.IsArm ? new A3CallerBiosIntf(TestMachine.Log) : new A3CallerWmi(TestMachine.Log);

    /// <summary>
    /// Picks the A3 transport of each machine: A3Wmi on x64 and InboundCall on arm64. The transport
    /// theory expects each of these to find batteries on its own machine only.
    /// </summary>
    private static SupportedDataRetrievalInterface A3Interface => TestMachine.Expect(A3Wmi, InboundCall);

    [Fact]
    public void BatteriesAreFoundWithTheirReadings()
    {
        var batteries = TestMachine.CreatePlugin().EnumerateBatteries();
        var primary = batteries[0];

        // Enumeration without a transport is expected to yield exactly two batteries, primary
        // first, so batteries[0] and batteries[1] stand for the two locations in the tests below.
        Assert.Equal([BatteryLocation.Primary, BatteryLocation.Secondary], batteries.Select(b => b.BatteryLocation));
        Assert.Equal(TestMachine.Expect(@"ACPI\PNP0C0A\1_0", @"ACPI\QCOM0C0A\1_0"), primary.BatteryInstanceId);
        Assert.Equal(TestMachine.Expect(12450, 7700), primary.GetVoltage());
        Assert.Equal(TestMachine.Expect(-1000, -2000), primary.GetCurrent());
        // Each pair keeps the ratio of the design voltage asserted below: 4000 × 11600 / 1000 =
        // 46400 on x64 and 3200 × 7700 / 1000 = 24640 on arm64.
        Assert.Equal(TestMachine.Expect((4000, 46400), (3200, 24640)), (primary.GetRemainingCapacity(CapacityUnits.mAh), primary.GetRemainingCapacity(CapacityUnits.cWh)));
        Assert.Equal(TestMachine.Expect(new DateTime(2024, 3, 15), new DateTime(2025, 8, 30)), primary.GetManufactureDate());
        Assert.Equal(TestMachine.Expect("TX53 Prime", "TX74 Main"), primary.GetDeviceName());
        // Revision, version and both scales are the same on each machine, so no Expect is needed.
        Assert.Equal((1, 3, 1, 1), (primary.GetRevision(), primary.GetVersion(), primary.GetVScale(), primary.GetIPScale()));
        Assert.True(primary.GetInternalChargeController());
        Assert.Equal(TestMachine.Expect(11600, 7700), primary.GetDesignVoltage());
        // On x64, 12450 equals the voltage times the size of the current, 12450 × 1000 / 1000. On
        // arm64 the primary battery is expected to report 0 here.
        Assert.Equal(TestMachine.Expect(12450, 0), primary.GetDischargeRateInmW());
    }

    /// <summary>
    /// Each row gives the battery count a transport should find on each machine. The EC, EC RAM and
    /// A3 paths find batteries only on x64, InboundCall only on arm64, and OsCimWmi on both.
    /// </summary>
    [Theory]
    [InlineData(EcMmio, 2, 0)]
    [InlineData(WmiEcRam, 2, 0)]
    [InlineData(A3Wmi, 2, 0)]
    [InlineData(A3SwSmi, 2, 0)]
    [InlineData(OsCimWmi, 2, 2)]
    [InlineData(InboundCall, 0, 2)]
    public void EachTransportFindsTheBatteriesItReaches(SupportedDataRetrievalInterface transport, int x64Count, int arm64Count)
    {
        var batteries = TestMachine.CreatePlugin().EnumerateBatteries(transport);

        Assert.Equal(TestMachine.Expect(x64Count, arm64Count), batteries.Count);
        // Take(1) checks the first battery's voltage where one is found and passes on an empty
        // list, so the zero-count rows need no special case.
        Assert.All(batteries.Take(1), b => Assert.Equal(TestMachine.Expect(12450, 7700), b.GetVoltage()));
    }

    [Fact]
    public void EcMmioProbesTheBatteriesWhenItsInstallCheckFails()
    {
        // Dropping the "01 03" line and renaming the "01 00 02" key leaves both requests unlisted,
        // so Providers answers each with status 0x02. x64 is then expected to find one battery
        // instead of two, and arm64 still none.
        TestMachine.WithChanged("ecmmio.txt", text => text.Replace("01 03 => 00 03", "").Replace("01 00 02 =>", "01 00 09 =>"), _ =>
        {
            var batteries = TestMachine.CreatePlugin().EnumerateBatteries(EcMmio);

            Assert.Equal(TestMachine.Expect(1, 0), batteries.Count);
        });
    }

    [Fact]
    public void BiosIntfStopsAtTheNumberOfOsBatteries()
    {
        // Renaming the BatteryStaticData section leaves wmi.txt without that class. InboundCall is
        // then expected to find no battery even on arm64, where it normally finds two.
        TestMachine.WithChanged("wmi.txt", text => text.Replace(@"[root\wmi:BatteryStaticData]", @"[root\wmi:OtherData]"), _ =>
        {
            Assert.Empty(TestMachine.CreatePlugin().EnumerateBatteries(InboundCall));
        });
    }

    [Fact]
    public void TheOsInstanceIsFoundBySerialNumberElseTheFirstIsTaken()
    {
        // Sets the listed serial numbers to 1 so they no longer tell the OS entries apart.
        TestMachine.WithChanged("wmi.txt", text => text.Replace("SerialNumber = 22136", "SerialNumber = 1").Replace("SerialNumber = 15186", "SerialNumber = 1"), _ =>
        {
            var batteries = TestMachine.CreatePlugin().EnumerateBatteries();

            // The second battery is expected to share the first one's instance. The expected sums
            // equal the primary's voltage times the size of its current: 12450 × 1000 / 1000 and
            // 7700 × 2000 / 1000 = 15400. Adding the charge and discharge rates covers either sign
            // of the current.
            Assert.Equal(batteries[0].BatteryInstanceId, batteries[1].BatteryInstanceId);
            Assert.Equal(TestMachine.Expect(12450, 15400), batteries[1].GetDischargeRateInmW() + batteries[1].GetChargeRateInmW());
        });
    }

    [Fact]
    public void EcMmioReadingsAreCachedForOneSecond()
    {
        // EcMmio finds no batteries on arm64, so there is nothing to cache there.
        if (TestMachine.IsArm)
        {
            return;
        }
        // The text is left unchanged here; the callback's argument is the folder holding
        // ecmmio.txt, which the test edits by hand after the first readings.
        TestMachine.WithChanged("ecmmio.txt", text => text, machine =>
        {
            var batteries = TestMachine.CreatePlugin().EnumerateBatteries(EcMmio);
            var battery = batteries[0];
            var voltage = battery.GetVoltage();
            // Both batteries are read before any edit, so each holds a cached reading taken from
            // the original file.
            var secondVoltage = batteries[1].GetVoltage();
            var ecmmio = Path.Combine(machine, "ecmmio.txt");
            // Alters only the answer line behind the first battery's reading: 12450 before the
            // edit, 12440 once the cache has expired.
            File.WriteAllText(ecmmio, File.ReadAllText(ecmmio).Replace("00 40 00 CA 0B A2 30", "00 40 00 CA 0B 98 30"));

            Assert.Equal(12450, voltage);
            // The reading is still 12450 although the file changed, because it comes from the
            // cache within its one second.
            Assert.Equal(12450, battery.GetVoltage());
            // Waits past the one-second cache so the next read reaches the edited file.
            Thread.Sleep(1100);
            Assert.Equal(12440, battery.GetVoltage());

            // one battery's refresh does not keep another's old reading
            File.WriteAllText(ecmmio, File.ReadAllText(ecmmio).Replace("00 40 00 AF 0B 16 30", "00 40 00 AF 0B 0C 30"));
            // The second battery's earlier read has also expired by now, so its fresh read shows
            // the edited 12300.
            Assert.Equal((12310, 12300), (secondVoltage, batteries[1].GetVoltage()));
        });
    }

    [Fact]
    public void A3AnswersForAnInvalidLocationOrATooSmallBufferThrow()
    {
        // Location 3 is cast into BatteryLocation. x64 expects the A3 path to reject it with
        // ArgumentException, and arm64 expects a DtpException.
        var invalid = new A3CallerBattery((BatteryLocation)3, A3Caller(), TestMachine.Log);
        if (TestMachine.IsArm)
        {
            Assert.Throws<DtpException>(() => invalid.GetVoltage());
        }
        else
        {
            Assert.Throws<ArgumentException>(() => invalid.GetVoltage());
        }

        // Only the answer to the bl=01 bh=09 request changes, from ax=0000 to ax=FFFE. The caller
        // is expected to turn it into a DtpException about a buffer that is not large enough.
        TestMachine.WithChanged("smi.txt", text => text.Replace("bl=01 bh=09 => ax=0000", "bl=01 bh=09 => ax=FFFE"), _ =>
        {
            var battery = new A3CallerBattery(BatteryLocation.Primary, A3Caller(), TestMachine.Log);

            Assert.Contains("not large enough", Assert.Throws<DtpException>(() => battery.GetVoltage()).Message);
        });
    }

    [Theory]
    [InlineData("ax=FFFC", "Bad checksum")]
    [InlineData("ax=0000 buf=07", "Bad block head")]
    public void RawAnalyticsBlocksAreChecked(string answer, string error)
    {
        // The raw analytics line differs per machine in its buffer. It is swapped for a line with
        // the same request and the answer under test.
        var block = TestMachine.Expect("bl=01 bh=01 => ax=0000 buf=0129", "bl=01 bh=01 => ax=0000 buf=0130");
        TestMachine.WithChanged("smi.txt", text => text.Replace(block, $"bl=01 bh=01 => {answer} x=0129"), _ =>
        {
            var battery = TestMachine.CreatePlugin().EnumerateBatteries(A3Interface)[0];

            // ax=FFFC is expected to fail as a bad checksum, and a zero status with buf=07 as a
            // bad block head.
            Assert.Contains(error, Assert.Throws<DtpException>(() => battery.GetBatteryRawAnalytics()).Message);
        });
    }

    [Fact]
    public void OsCapacityInMilliampHoursNeedsAVoltage()
    {
        // Each Replace zeroes one machine's voltage; the other finds no match and leaves the text
        // as it was.
        TestMachine.WithChanged("wmi.txt", text => text.Replace("Voltage:uint32 = 12450", "Voltage:uint32 = 0").Replace("Voltage:uint32 = 7700", "Voltage:uint32 = 0"), _ =>
        {
            var battery = TestMachine.CreatePlugin().EnumerateBatteries(OsCimWmi)[0];

            Assert.Equal(TestMachine.Expect(46400, 24640), battery.GetRemainingCapacity(CapacityUnits.cWh));
            // Only the mAh reading is expected to throw; the cWh reading keeps the value asserted
            // in the first test.
            Assert.Throws<DtpException>(() => battery.GetRemainingCapacity(CapacityUnits.mAh));
        });
    }

    [Fact]
    public void OsReadingsOfAnEntryThatIsNotFoundThrow()
    {
        var (instance, name) = TestMachine.Expect((@"ACPI\PNP0C0A\1_0", "TX53 Prime"), (@"ACPI\QCOM0C0A\1_0", "TX74 Main"));
        // The patterns hold a bare \n, so they match only where wmi.txt puts LF between a section
        // header and its first line. Renaming the BatteryStatus instance and the Win32_Battery
        // name leaves the battery without matching OS entries.
        TestMachine.WithChanged("wmi.txt", text => text.Replace($"BatteryStatus]\nInstanceName = {instance}", "BatteryStatus]\nInstanceName = none")
            .Replace($"Win32_Battery]\nName = {name}", "Win32_Battery]\nName = none"), _ =>
        {
            var battery = TestMachine.CreatePlugin().EnumerateBatteries(OsCimWmi)[0];

            // Capacity, charge state and design voltage are each expected to throw DtpException
            // once their entry is gone.
            Assert.Throws<DtpException>(() => battery.GetFullChargeCapacity(CapacityUnits.mAh));
            Assert.Throws<DtpException>(() => battery.GetRelativeStateOfCharge());
            Assert.Throws<DtpException>(() => battery.GetDesignVoltage());
        });
    }

    [Fact]
    public void AnalyticsControlReachesTheA3Node()
    {
        var batteries = TestMachine.CreatePlugin().EnumerateBatteries();

        // Start is accepted for the primary battery, so only the second call is expected to fail.
        batteries[0].ControlBatteryAnalytics(AnalyticsCommand.Start);
        // the firmware refuses the second battery: A3 reads it as a bad location, BIOSINTF as a failed call
        Assert.Throws(TestMachine.Expect(typeof(ArgumentException), typeof(DtpException)), () => batteries[1].ControlBatteryAnalytics(AnalyticsCommand.Start));
    }
}
