/*
 * Covers the A3 device services reached through the plugin: charger and adaptor, PAID test bits,
 * SEEPROM, LCD panel, misc services, the SMI notification event and memory SPDs. NotOnArm probes
 * one call on Arm64 and lets the x64 body go on. Error cases rewrite answer lines in smi.txt
 * through WithChanged and check which result or exception each answer code leads to.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Exceptions;
using static Torritix.GalveVex.Plugins.CommonPlatformServices.CommonPlatformServices;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Tests;

/// <summary>
/// The A3 services (A3 WMI, then A3 SW SMI): the Arm64 machine has neither, so its calls end in NotSupportedException.
/// </summary>
public class DeviceTests
{
    /// <summary>
    /// Returns true on x64, so callers write if (!NotOnArm(...)) return. The probe call runs only
    /// on Arm64, inside Assert.Throws.
    /// </summary>
    private static bool NotOnArm(Action call)
    {
        if (TestMachine.IsArm)
        {
            Assert.Throws<NotSupportedException>(call);
        }
        return !TestMachine.IsArm;
    }

    [Fact]
    public void ChargerAndAdaptorAreRead()
    {
        var plugin = TestMachine.CreatePlugin();
        if (!NotOnArm(() => plugin.ChargerInstance!.GetId()))
        {
            return;
        }
        var charger = plugin.ChargerInstance!;

        // Only the first five status flags are compared, of which the last two are set.
        Assert.Equal([false, false, false, true, true], charger.GetStatus().Cast<bool>().Take(5));
        Assert.Equal((130, 20000, 3333), (charger.GetId(), charger.GetDesignVoltage(), charger.GetDesignCurrent()));
        Assert.Equal((130, 130, true, true), (charger.GetDesignPowerDynamic(), charger.GetDesignPowerStatic(), charger.IsPsidValid(), charger.GetAcPresent()));
        Assert.Equal((new DateTime(2024, 3, 2), 12345), (charger.GetManufactureDate(), charger.GetSerialNumber()));
        Assert.Equal(((ushort)130, (ushort)130), (plugin.AdaptorInstance!.GetId(), plugin.AdaptorInstance.GetDesignPower()));
    }

    [Theory]
    [InlineData("FFFF", "A3 error occurred")]
    [InlineData("FFFE", "not available")]
    public void AdaptorErrorAnswersThrow(string answer, string error)
    {
        if (TestMachine.IsArm)
        {
            return;
        }
        // Charger and adaptor ids share the one answer for ah=24 bh=00, so rewriting it makes both
        // fail. FFFF maps to a generic A3 error and FFFE to not available, matched
        // case-insensitively.
        TestMachine.WithChanged("smi.txt", text => text.Replace("ah=24 bh=00 => ax=0082", $"ah=24 bh=00 => ax={answer}"), _ =>
        {
            var plugin = TestMachine.CreatePlugin();

            Assert.Contains(error, Assert.Throws<DtpException>(() => plugin.ChargerInstance!.GetId()).Message, StringComparison.OrdinalIgnoreCase);
            Assert.Contains(error, Assert.Throws<DtpException>(() => plugin.AdaptorInstance!.GetId()).Message, StringComparison.OrdinalIgnoreCase);
        });
    }

    [Fact]
    public void PaidBitsAreEbxEcxEdx()
    {
        var plugin = TestMachine.CreatePlugin();
        if (!NotOnArm(() => plugin.PaidInstance!.GetTestsSupported()))
        {
            return;
        }

        var supported = plugin.PaidInstance!.GetTestsSupported()!;

        // There are 96 bits, 32 per register in the order EBX, ECX, EDX. So bit 3 of ECX is index
        // 35 and bit 1 of EDX is index 65.
        Assert.Equal(96, supported.Length);
        Assert.Equal([true, false, true, false], new[] { 7, 8, 32 + 3, 32 + 4 }.Select(i => supported[i]));
        Assert.True(supported[64 + 1]);
        // With the ah=42 request changed to ah=99 the query gets no answer, and GetTestsSupported
        // returns null instead of throwing.
        TestMachine.WithChanged("smi.txt", text => text.Replace("al=a3 ah=42", "al=a3 ah=99"), _ =>
        {
            Assert.Null(TestMachine.CreatePlugin().PaidInstance!.GetTestsSupported());
        });
    }

    [Fact]
    public void SEepromPageIsReadInPageSize()
    {
        var plugin = TestMachine.CreatePlugin();
        if (!NotOnArm(() => plugin.SEepromInstance!.GetSEepromPageSize()))
        {
            return;
        }
        var seeprom = plugin.SEepromInstance!;

        Assert.Equal((256, 16), (seeprom.GetSEepromReservedBlockSize(), seeprom.GetSEepromPageSize()));
        // CopyTo into a 16-byte array fails if the page is longer than the page size. The
        // comparison with 0 through 15 then checks its content.
        var page = new byte[16];
        seeprom.ReadSEepromPage(1)!.CopyTo(page, 0);
        Assert.Equal(Enumerable.Range(0, 16).Select(i => (byte)i), page);
    }

    [Fact]
    public void LcdIsReadAndItsBrightnessSet()
    {
        var plugin = TestMachine.CreatePlugin();
        if (!NotOnArm(() => plugin.LcdInstance!.RetrievePanelId()))
        {
            return;
        }
        var lcd = plugin.LcdInstance!;

        // Both values set here are read back below: brightness 35 and an ALS low limit of 12, next
        // to an absolute limit of 5.
        lcd.SetLcdCurrentBrightnessLevel(35);
        lcd.SetInverterALSLowLimit(12);

        Assert.Equal(((ushort)0x0AF3, (ushort)100, (ushort)35), (lcd.RetrievePanelId(), lcd.RetrieveMaxLcdBrightnessLevel(), lcd.RetrieveLcdCurrentBrightnessLevel()));
        Assert.Equal(LidSwitchState.Open, lcd.GetLcdLidCurrentState());
        Assert.Equal(new FaultStatusFlag { LampStatus = InverterLampStatus.On }, lcd.RetrieveInverterFaultStatus());
        Assert.Equal(new InverterALSLimit { CurrentLowHighBrightnessValue = 12, AbsoluteLowHighBrightnessValue = 5 }, lcd.RetrieveInverterALSLowLimit());
        lcd.StartPanelSelfTest();
        lcd.StopPanelSelfTest();
    }

    [Fact]
    public void AMachineWithoutPanelAnswersNoPanelDetected()
    {
        // Removing every ah=52 line leaves the panel query unanswered, which the LCD reports on
        // x64 as No panel detected.
        TestMachine.WithChanged("smi.txt", text => string.Join('\n', text.Split('\n').Where(l => !l.Contains("ah=52"))), _ =>
        {
            var plugin = TestMachine.CreatePlugin();
            if (NotOnArm(() => plugin.LcdInstance!.RetrievePanelId()))
            {
                Assert.Contains("No panel detected", Assert.Throws<DtpException>(() => plugin.LcdInstance!.RetrievePanelId()).Message);
            }
        });
    }

    [Fact]
    public void MiscServicesAnswer()
    {
        var plugin = TestMachine.CreatePlugin();
        if (!NotOnArm(() => plugin.MiscInstance!.DisableHardwareSMIs()))
        {
            return;
        }
        var misc = plugin.MiscInstance!;

        misc.DisableHardwareSMIs();
        misc.RestoreHardwareSMIs();
        // Hdd is accepted, Fdd is declined with false and CdRom throws, so a refusal and an error
        // are distinct outcomes.
        Assert.True(misc.SetOneTimeBootDevice(BootDevice.Hdd));
        Assert.False(misc.SetOneTimeBootDevice(BootDevice.Fdd));
        Assert.Throws<DtpException>(() => misc.SetOneTimeBootDevice(BootDevice.CdRom));
        // The second argument changes which id comes back for slot 1: 0x14E4 without it, 0x5865
        // with it.
        Assert.Equal((0x14E4, 0x5865, 3), (misc.GetDeviceIdAndVendorId(1), misc.GetDeviceIdAndVendorId(1, true), misc.GetDeviceStatus(1)));
        // Asset strings come back NUL-padded, hence TrimEnd('\0').
        Assert.Equal(["TX-DOCK WD22 SN4411", "Torritix 130W USB-C"], misc.InstalledItemStatusCheck()!.Select(i => i.AssetInfo.TrimEnd('\0')));
        // Both A3 interfaces report the same revision, 0x0102.
        Assert.Equal((ushort)0x0102, plugin.MiscInstanceByInterface(SupportedDataRetrievalInterface.A3Wmi)!.RevisionCheck());
        Assert.Equal((ushort)0x0102, plugin.MiscInstanceByInterface(SupportedDataRetrievalInterface.A3SwSmi)!.RevisionCheck());
    }

    [Fact]
    public void TheRevisionIsNullWhenTheSignatureDoesNotMatch()
    {
        // Changing the signature value in the eax answer makes RevisionCheck return null rather
        // than a revision.
        TestMachine.WithChanged("smi.txt", text => text.Replace("eax=44494147", "eax=44494148"), _ =>
        {
            var plugin = TestMachine.CreatePlugin();
            if (NotOnArm(() => plugin.MiscInstanceByInterface(SupportedDataRetrievalInterface.A3SwSmi)!.DisableHardwareSMIs()))
            {
                Assert.Null(plugin.MiscInstance!.RevisionCheck());
            }
        });
    }

    [Fact]
    public void EachSmiOfTheWmiAndSwSmiCallersIsNotified()
    {
        var plugin = TestMachine.CreatePlugin();
        // The handler is attached before any call, so each of the two SMIs below adds one to the
        // count.
        var events = 0;
        plugin.SmiOccurred += (_, _) => events++;
        if (!NotOnArm(() => plugin.AdaptorInstance!.GetId()))
        {
            return;
        }

        plugin.AdaptorInstance!.GetDesignPower();
        plugin.MiscInstanceByInterface(SupportedDataRetrievalInterface.A3SwSmi)!.RevisionCheck();

        Assert.Equal(2, events);
    }

    [Fact]
    public void SpdIsReadForEachMemoryDevice()
    {
        var spds = TestMachine.CreatePlugin().SmBiosInstance!.GetMemoryDeviceSpds();

        // x64 lists two memory devices and Arm64 one. Only the second x64 device lacks an SPD.
        Assert.Equal(TestMachine.Expect([0x1100, 0x1101], new[] { 0x1100 }), spds.Select(s => s.Handle));
        if (!NotOnArm(() => spds[0].GetSize()))
        {
            return;
        }
        // Size 512 with a customer-use area at 0x180 of 128 bytes, which ends exactly at 0x200,
        // the end of the SPD.
        Assert.Equal((512, 0x180, 128), (spds[0].GetSize(), spds[0].GetCustomerUseAreaBase(), spds[0].GetCustomerUseAreaSize()));
        Assert.Equal(new byte[] { 0x23, 0x11, 0x0C, 0x03 }, spds[0].GetData(0, 4)[..4]);
        Assert.Contains("no SPD", Assert.Throws<DtpException>(() => spds[1].GetSize()).Message);
    }

    [Theory]
    [InlineData("FFFF", typeof(DtpException))]
    [InlineData("FFFE", typeof(ArgumentException))]
    [InlineData("FFFD", typeof(ArgumentException))]
    [InlineData("FFFC", typeof(ArgumentException))]
    [InlineData("FFF0", typeof(DtpException))]
    public void EachSpdErrorCodeThrowsItsException(string answer, Type exception)
    {
        if (TestMachine.IsArm)
        {
            return;
        }
        // Rewriting the status for ebx=11000002 maps each code to its exception: FFFF and FFF0 to
        // DtpException, FFFE through FFFC to ArgumentException. Record.Exception returns null if
        // nothing is thrown, which IsType rejects.
        TestMachine.WithChanged("smi.txt", text => text.Replace("ebx=11000002 => ax=0000", $"ebx=11000002 => ax={answer}"), _ =>
        {
            var spd = TestMachine.CreatePlugin().SmBiosInstance!.GetMemoryDeviceSpds()[0];

            Assert.IsType(exception, Record.Exception(() => spd.GetSize()));
        });
    }
}
