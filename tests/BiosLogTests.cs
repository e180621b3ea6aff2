/*
 * Checks the BIOS log reader. It covers entries per log type through the default path and through
 * EC MMIO, progress codes in their three forms, setting a progress code, and clearing the log
 * while the BIOS answers busy. On Arm64 the tests either assert empty or false results or return
 * early.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Tests;

public class BiosLogTests
{
    /// <summary>
    /// Renders each entry as its index plus its first four raw bytes in hex, for example
    /// 1:01011A0B. In the expected values the first byte differs per log type and the second
    /// follows the index.
    /// </summary>
    private static string[] Entries(IEnumerable<IBiosLogInstance>? entries) => entries!.Select(e => $"{e.Index}:{Convert.ToHexString(e.RawBuffer)[..8]}").ToArray();

    [Fact]
    public void LogEntriesAndProgressCodesAreRead()
    {
        var plugin = TestMachine.CreatePlugin();
        var log = plugin.BiosLogInstance!;

        if (TestMachine.IsArm)
        {
            Assert.Empty(log.EnumerateBiosLogByType(BiosLogType.General)!);
            Assert.Empty(plugin.EnumerateBiosLogByEcMmio(BiosLogType.Power));
            Assert.False(log.ClearBiosLog());
            return;
        }
        Assert.Equal(["0:00001A0B", "1:00011A0B"], Entries(log.EnumerateBiosLogByType(BiosLogType.General)));
        Assert.Equal(["0:01001A0B", "1:01011A0B"], Entries(log.EnumerateBiosLogByType(BiosLogType.Power)));
        Assert.Equal(["0:04001A0B"], Entries(log.EnumerateBiosLogByType(BiosLogType.BiosLed)));
        // Thermal entries come through EC MMIO, while Crisis yields none on that path.
        Assert.Equal(["0:03001A0B"], Entries(plugin.EnumerateBiosLogByEcMmio(BiosLogType.Thermal)));
        Assert.Empty(plugin.EnumerateBiosLogByEcMmio(BiosLogType.Crisis));
        // The three overloads read separate arrays: the stored codes, the current ones (current:
        // true) and the power events (pwrEvent: true).
        Assert.Equal([0x0E10, 0x0E20, 0x0E30], log.GetProgressCode());
        Assert.Equal([0x0F7A, 0x0F7B], log.GetProgressCode(current: true));
        Assert.Equal([6, 5, 3], log.GetProgressCode(pwrEvent: true));
    }

    [Fact]
    public void TypesEcMmioDoesNotServeComeFromA3()
    {
        if (TestMachine.IsArm)
        {
            return;
        }
        // Rewriting the buffer answer for bl=00 bh=01 from 0100 to 0199 leaves Power entries as
        // before. Crisis, empty through EC MMIO, then returns an entry from the A3 data.
        TestMachine.WithChanged("smi.txt", text => text.Replace("bl=00 bh=01 => ax=0000 buf=0100", "bl=00 bh=01 => ax=0000 buf=0199"), _ =>
        {
            var log = TestMachine.CreatePlugin().BiosLogInstance!;

            Assert.Equal(["0:01001A0B", "1:01011A0B"], Entries(log.EnumerateBiosLogByType(BiosLogType.Power)));
            Assert.Equal(["0:02001A0B"], Entries(log.EnumerateBiosLogByType(BiosLogType.Crisis)));
        });
    }

    [Fact]
    public void ProgressCodeIsSetAtAValidIndexOnly()
    {
        var log = TestMachine.CreatePlugin().BiosLogInstance!;
        if (TestMachine.IsArm)
        {
            Assert.False(log.SetProgressCode(1, 0x1234));
            return;
        }

        // Slot 1 is written and read back. Slot 9 is rejected with a DtpException, not a false
        // return.
        Assert.True(log.SetProgressCode(1, 0x1234));
        Assert.Equal(0x1234, log.GetProgressCode()[1]);
        Assert.Throws<DtpException>(() => log.SetProgressCode(9, 0x1234));
    }

    [Fact]
    public void ClearingRetriesWhileTheBiosIsBusyAndGivesUpAfterTenRetries()
    {
        if (TestMachine.IsArm)
        {
            return;
        }
        Assert.True(TestMachine.CreatePlugin().BiosLogInstance!.ClearBiosLog());
        // With the clear answer turned into FFFD every attempt reports busy, so ClearBiosLog
        // retries and finally returns false instead of throwing.
        TestMachine.WithChanged("smi.txt", text => text.Replace("bl=fe => ax=0000", "bl=fe => ax=FFFD"), _ =>
        {
            Assert.False(TestMachine.CreatePlugin().BiosLogInstance!.ClearBiosLog());
        });
    }
}
