/*
 * Tests the CPU MMIO and MSR tapps, the Intel IPF client and the Broadcom ControlVault telemetry
 * reader against the simulated machine. GetTapp hands out one shared instance per tapp interface
 * and rejects interfaces it has no implementation for. On Arm64, MMIO register reads fail with a
 * bad status, IPF reports the service unavailable and ControlVault is unsupported. The x64 paths
 * check register values, IPF node and schema answers, and decoded telemetry records.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Tests;

public class CpuIpfControlVaultTests
{
    [Fact]
    public void CpuMmioRegistersAreRead()
    {
        var plugin = TestMachine.CreatePlugin();
        var tapp = plugin.GetTapp<ICpuMmioTapp>();

        // A second request returns the same object. An interface that only extends ITappMarker,
        // like IOtherTapp below, throws ArgumentException.
        Assert.Same(tapp, plugin.GetTapp<ICpuMmioTapp>());
        Assert.NotNull(plugin.GetTapp<IMsrTapp>());
        Assert.Throws<ArgumentException>(() => plugin.GetTapp<IOtherTapp>());
        if (TestMachine.IsArm)
        {
            Assert.Contains("bad status", Assert.Throws<DtpException>(() => tapp.TemperatureTarget).Message);
            return;
        }
        Assert.Equal(new byte[] { 0x00, 0x00, 0x64, 0x00 }, tapp.TemperatureTarget.Bytes);
        Assert.Equal(new byte[] { 0x00, 0x00, 0x46, 0x88 }, tapp.ThermalStatusGT.Bytes);
        Assert.Equal(0x2Fu, tapp.PrimaryPlane0Temperature);
        // Wide registers expose Value as one 64-bit number. ConfigurableTDPLevel2 is not offered
        // and throws NotSupportedException.
        Assert.Equal(0x00DD80C8001D80A0ul, tapp.PackagePowerLimit.Value);
        Assert.Equal(0x120078ul, tapp.ConfigurableTDPLevel1.Value);
        Assert.Throws<NotSupportedException>(() => tapp.ConfigurableTDPLevel2);
    }

    [Fact]
    public void ADriverErrorStatusThrows()
    {
        // Rewriting the mmio 597C entry to 0000 makes the read fail with an error status. The
        // number in the message differs by architecture: 2 on x64, 1 on Arm64.
        TestMachine.WithChanged("cpu.txt", text => text.Replace("mmio 597C", "mmio 0000"), _ =>
        {
            var tapp = TestMachine.CreatePlugin().GetTapp<ICpuMmioTapp>();

            Assert.Contains(TestMachine.Expect(": 2", ": 1"), Assert.Throws<DtpException>(() => tapp.PrimaryPlane0Temperature).Message);
        });
    }

    [Fact]
    public void IpfNodesQueriesAndSchemasAreRead()
    {
        var plugin = TestMachine.CreatePlugin();
        if (TestMachine.IsArm)
        {
            Assert.Contains("IPF service is not available", Assert.ThrowsAny<Exception>(() => plugin.GetIntelIpfClient("{}")).Message);
            return;
        }
        // The configuration is given as JSON. A key=value string is rejected as an invalid client
        // configuration.
        var client = plugin.GetIntelIpfClient("{\"Client\":\"CPS\"}");

        Assert.Equal("{\"Battery\":{\"Count\":2,\"Charging\":false}}", client.GetNode("Platform.Battery"));
        Assert.StartsWith("{\"Battery\":[", client.QueryNode("Platform.Battery"));
        Assert.StartsWith("{\"type\":\"array\"", client.GetSchema("Platform.Battery", SchemaType.Query));
        // An unknown node throws, with the node name in the message.
        Assert.Contains("node not found: Platform.Fan", Assert.ThrowsAny<Exception>(() => client.GetNode("Platform.Fan")).Message);
        Assert.Contains("invalid client configuration", Assert.ThrowsAny<Exception>(() => plugin.GetIntelIpfClient("client=CPS")).Message);

        // After Dispose the handle is invalid, so later calls throw.
        client.Dispose();
        Assert.Contains("invalid client handle", Assert.ThrowsAny<Exception>(() => client.GetNode("Platform.Battery")).Message);
    }

    [Fact]
    public void ControlVaultTelemetryIsRead()
    {
        var vault = TestMachine.CreatePlugin().CVTelemetryBroadcom!;
        if (TestMachine.IsArm)
        {
            Assert.False(vault.IsSupported());
            Assert.Throws<NotSupportedException>(() => vault.ReadTelemetryData());
            return;
        }

        // Reading telemetry, then starting and stopping logging, all complete before any result is
        // checked.
        var (records, overflown) = vault.ReadTelemetryData();
        vault.StartTelemetryLogs();
        vault.StopTelemetryLogs();

        Assert.True(vault.IsSupported());
        Assert.Equal("5.12.3.104", vault.GetControlVaultFirmwareVersion());
        // The fixture log reports overflow and holds four records: an enrollment, an
        // authentication result, a performance sample and a plain fingerprint telemetry record,
        // each checked through its decoded type.
        Assert.True(overflown);
        Assert.Equal(4, records.Count);
        var enroll = Assert.IsType<FingerprintEnrollData>(records[0].Record);
        Assert.Equal((new DateTimeOffset(2026, 11, 28, 9, 14, 0, TimeSpan.Zero), 1440u, (byte)4), (enroll.Timestamp, enroll.TemplateSize, enroll.FingerCountDuringEnrollment));
        var authentication = Assert.IsType<FingerprintAuthenticationResult>(records[1].Record);
        Assert.Equal((1, 0), ((int)authentication.FingerprintSensorType, (int)authentication.AuthenticationResult));
        var performance = Assert.IsType<FingerprintAuthenticationPerformance>(records[2].Record);
        Assert.Equal((244, 150, 1000u), (performance.TimeToReadFinger, performance.TimeToProcessSample, performance.TimeToMatchSampleAgainstAllTemplates));
        Assert.Equal(ControlVaultTelemetryRecordType.FingerprintTelemetry, records[3].RecordType);
    }

    [Fact]
    public void ControlVaultIsNotSupportedWhenTheLibraryDoesNotInitialize()
    {
        // With cv.txt empty the library does not initialise, so IsSupported is false and the calls
        // tested here throw NotSupportedException.
        TestMachine.WithChanged("cv.txt", _ => "", _ =>
        {
            var vault = TestMachine.CreatePlugin().CVTelemetryBroadcom!;

            Assert.False(vault.IsSupported());
            Assert.Throws<NotSupportedException>(() => vault.GetControlVaultFirmwareVersion());
            Assert.Throws<NotSupportedException>(() => vault.StartTelemetryLogs());
        });
    }

    /// <summary>
    /// Extends ITappMarker only so GetTapp can be shown to reject a tapp interface with no
    /// implementation.
    /// </summary>
    public interface IOtherTapp : ITappMarker
    {
    }
}
