/*
 * Checks the plug-in's BIOS configuration and its DACI calls on the simulated machine, with
 * TestMachine.Expect giving the x64 value first and the arm64 one second. The attribute tests read
 * names, types and bounds, then set values inside and outside those bounds, and check that a
 * refused value leaves the old one in place. The DACI tests cover raw calls, an error code,
 * password lengths and calls through a function object. Each test builds its own plug-in.
 */
using System.Text;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Core;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Tests;

public class BiosConfigDaciTests
{
    [Fact]
    public void AttributesAreListedAndTyped()
    {
        // The tests expect the simulated machine to provide a BIOS configuration, hence the
        // null-forgiving operator.
        var config = TestMachine.CreatePlugin().BiosConfigInstance!;

        // The order matters here. x64 lists four attributes and arm64 three, with ChargeStopLevel
        // in place of AutoOnHour and no SecureBoot.
        Assert.Equal(TestMachine.Expect(new[] { "BootMode", "SecureBoot", "AutoOnHour", "AssetTag" }, ["BootMode", "ChargeStopLevel", "AssetTag"]), config.GetBiosAttributeNames());
        var boot = Assert.IsType<EnumerationAttribute>(config.GetBiosAttribute("BootMode"));
        Assert.Equal(("Boot Mode", "UEFI", "UEFI"), (boot.DisplayName, boot.DefaultValue, boot.CurrentValue));
        Assert.Equal(TestMachine.Expect(new[] { "UEFI", "Legacy" }, ["UEFI"]), boot.PossibleValue);
        var tag = Assert.IsType<StringAttribute>(config.GetBiosAttribute("AssetTag"));
        // AssetTag takes 1 to 12 characters, which the set test probes with an empty value and a
        // 13-character one.
        Assert.Equal((1, 12, false), (tag.MinLength, tag.MaxLength, tag.ReadOnly));
        var number = Assert.IsType<IntegerAttribute>(config.GetBiosAttribute(TestMachine.Expect("AutoOnHour", "ChargeStopLevel")));
        // On x64, AutoOnHour runs from 0 to 22 in steps of 2 and is set at 6. On arm64,
        // ChargeStopLevel runs from 55 to 100 in steps of 5 and is set at 90.
        Assert.Equal(TestMachine.Expect((0, 22, 2, 6), (55, 100, 5, 90)), (number.LowerBound, number.UpperBound, number.ScalarIncrement, (int)number.CurrentValue));
    }

    [Theory]
    [InlineData("Boot'Mode")]
    [InlineData(@"AssetTag\")]
    [InlineData("NoSuchAttribute")]
    public void AnUnknownNameDoesNotExist(string name)
    {
        var config = TestMachine.CreatePlugin().BiosConfigInstance!;

        Assert.Equal("GetBiosAttribute: Attribute does not exist", Assert.Throws<DtpException>(() => config.GetBiosAttribute(name)).Message);
    }

    [Fact]
    public void AValidValueIsSetAndAnInvalidOneRefused()
    {
        var config = TestMachine.CreatePlugin().BiosConfigInstance!;
        var number = TestMachine.Expect("AutoOnHour", "ChargeStopLevel");

        // TX-0099 has 7 characters. 20 = 0 + 10 × 2 on x64 and 60 = 55 + 5 on arm64 both lie on
        // the scalar steps.
        config.SetBiosAttribute("AssetTag", "TX-0099");
        config.SetBiosAttribute(number, TestMachine.Expect(20, 60));

        Assert.Equal("TX-0099", config.GetBiosAttribute("AssetTag").CurrentValue);
        Assert.Equal(TestMachine.Expect(20, 60), config.GetBiosAttribute(number).CurrentValue);
        // Each value breaks one rule: 0 and 13 characters for AssetTag, 23 above 22, 61 off the
        // step of 5, -2 below 0 and 50 below 55. The last pair is an enumeration value per machine
        // that is expected to be refused.
        foreach (var (name, value) in new (string, object)[]
            { ("AssetTag", ""), ("AssetTag", "TX-0123456789"), (number, TestMachine.Expect(23, 61)), (number, TestMachine.Expect(-2, 50)), (TestMachine.Expect("SecureBoot", "BootMode"), TestMachine.Expect("Enabled", "UEFI")) })
        {
            Assert.Equal("Proposed value is invalid", Assert.Throws<DtpException>(() => config.SetBiosAttribute(name, value)).Message);
        }
        // None of the refused values may overwrite the value set earlier.
        Assert.Equal("TX-0099", config.GetBiosAttribute("AssetTag").CurrentValue);
    }

    [Fact]
    public void AnEnumerationValueMustBeAPossibleOne()
    {
        // On arm64, BootMode offers only UEFI, so there is no other possible value to set.
        if (TestMachine.IsArm)
        {
            return;
        }
        var config = TestMachine.CreatePlugin().BiosConfigInstance!;

        // Legacy is one of x64's possible BootMode values, so it is accepted.
        config.SetBiosAttribute("BootMode", "Legacy");

        Assert.Equal("Legacy", config.GetBiosAttribute("BootMode").CurrentValue);
        // Bios is not a possible BootMode value, and SecureBoot is expected to refuse Disabled as
        // well.
        Assert.Throws<DtpException>(() => config.SetBiosAttribute("BootMode", "Bios"));
        Assert.Throws<DtpException>(() => config.SetBiosAttribute("SecureBoot", "Disabled"));
    }

    [Fact]
    public void DaciCallsReturnTheResultAndItsData()
    {
        var plugin = TestMachine.CreatePlugin();

        // Class 0x11 selector 2, with one input byte and the machine's admin password. x64 is
        // expected to return the bytes of TX-5301A and arm64 no output, both with a cbRes2 of 7.
        var tag = plugin.CallDaci(new DaCallStandardInterface { Class = 0x11, Selector = 2 }, out var output, [0x01], TestMachine.Expect("Adm1nPass", "Arm64Admin"));
        // Class 0 selector 0 with cbArg1 0x48, called without input or password; its cbRes2 is
        // expected to be 1.
        var token = plugin.CallDaci(new DaCallStandardInterface { Class = 0, Selector = 0, cbArg1 = 0x48 });

        Assert.Equal((DaciErrorCodeEnum.NoError, 7u), (tag.cbRes1, tag.cbRes2));
        Assert.Equal(TestMachine.Expect("TX-5301A", null), output == null ? null : Encoding.ASCII.GetString(output));
        Assert.Equal(1u, token.cbRes2);
    }

    [Fact]
    public void ADaciErrorCodeThrows()
    {
        var plugin = TestMachine.CreatePlugin();

        // cbArg1 0xFFFF is expected to come back as an error code, with the thrown message
        // carrying it as (-3).
        var error = Assert.Throws<DtpException>(() => plugin.CallDaci(new DaCallStandardInterface { Class = 0, Selector = 0, cbArg1 = 0xFFFF }));

        Assert.Contains("(-3)", error.Message);
        if (TestMachine.IsArm)
        {
            // BIOSINTF refuses a wrong password before the call reaches the BIOS
            Assert.Throws<DtpException>(() => plugin.CallDaci(new DaCallStandardInterface { Class = 0x11, Selector = 2 }, "WrongAdmin"));
        }
    }

    /// <summary>
    /// A 3-character password is expected to be refused as too short, and a 41-character one as too
    /// long.
    /// </summary>
    [Theory]
    [InlineData("abc", "too short")]
    [InlineData("a-password-much-longer-than-32-characters", "too long")]
    public void APasswordOutsideItsLengthsThrows(string password, string error)
    {
        // Runs on x64 only; on arm64 the password goes through BIOSINTF, as the error code test
        // above shows.
        if (TestMachine.IsArm)
        {
            return;
        }
        var plugin = TestMachine.CreatePlugin();

        Assert.Contains(error, Assert.Throws<DtpException>(() => plugin.CallDaci(new DaCallStandardInterface { Class = 0x11, Selector = 2 }, password)).Message);
    }

    [Fact]
    public void DaciFunctionsOfTheCallerRun()
    {
        var plugin = TestMachine.CreatePlugin();

        // The parameters replace the whole StandardInterface with one that sets only cbArg1. This
        // makes it the same token call as the direct 0x48 call above, expected to give 1.
        Assert.Equal(1u, plugin.CallDaciFunction<ReadToken, TokenValue>(new TokenParameters(0x48)).Value);
        // Token 0x49 is expected to read 0 on x64 and 1 on arm64.
        Assert.Equal(TestMachine.Expect(0u, 1u), plugin.CallDaciFunction<ReadToken, TokenValue>(new TokenParameters(0x49), out _, null).Value);
        // With no parameters, ReadToken keeps class 0x11 selector 2, the call made directly above,
        // whose cbRes2 is 7.
        Assert.Equal(7u, plugin.CallDaciFunction<ReadToken, TokenValue>().Value);
    }

    /// <summary>
    /// A minimal DACI function: StandardInterface starts as class 0x11 selector 2, and GetResult
    /// wraps cbRes2 as a TokenValue.
    /// </summary>
    private class ReadToken : IBaseDaciFunction
    {
        public DaCallStandardInterface StandardInterface { get; private set; } = new() { Class = 0x11, Selector = 2 };

        /// <summary>
        /// Builds a new call on the given token and leaves Class and Selector unset, unlike the
        /// initial value.
        /// </summary>
        public void SetParameters(IBaseDaciParameters parameters) =>
            StandardInterface = new DaCallStandardInterface { cbArg1 = ((TokenParameters)parameters).Token };

        public IBaseDaciResult GetResult(DaCallStandardInterface result) => new TokenValue(result.cbRes2);
    }

    private record TokenParameters(uint Token) : IBaseDaciParameters;

    private record TokenValue(uint Value) : IBaseDaciResult;
}
