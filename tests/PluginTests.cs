/*
 * Checks the plug-in's reported identity, its start-to-stop lifecycle and its supported
 * data-retrieval interfaces against the simulated machine's files, choosing the x64 or Arm64
 * expectation through TestMachine.Expect.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using static Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces.SupportedDataRetrievalInterface;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Tests;

public class PluginTests
{
    [Fact]
    public async Task PluginStartsIsReadyAndStops()
    {
        var plugin = TestMachine.CreatePlugin();
        var info = plugin.GetAgentPluginInfo();

        plugin.OnStartPlugin();
        // Readiness is queried after OnStartPlugin and before OnStopPlugin, while the plug-in is
        // running.
        var state = await ((IInitializationNotificationSupport)plugin).GetCurrentInitializationStateAsync();
        plugin.OnStopPlugin();

        Assert.Equal("Common Platform Services Plugin", info.PluginName);
        Assert.Equal(CommonPlatformServicesInfo.Guid, info.PluginGuid);
        Assert.True(info.PluginEnabled);
        Assert.Equal(InitializationState.Ready, state);
    }

    [Fact]
    public void SupportedInterfacesAreTheMachinesTransports()
    {
        var supported = TestMachine.CreatePlugin().GetSupportedInterfaces();

        // The arrays are compared element by element, so order matters; Arm64 expects only
        // InboundCall and OsCimWmi.
        Assert.Equal(TestMachine.Expect<SupportedDataRetrievalInterface[]>(
            [A3Wmi, A3SwSmi, InboundCall, EcMmio, WmiEcRam, OsCimWmi, Msr, CpuMmio], [InboundCall, OsCimWmi]), supported);
    }

    [Fact]
    public void OnlyTheOsAndCpuInterfacesAreSupportedOffTorritixSystems()
    {
        // Runs on a temporary machine copy whose registry.txt names another vendor; caches are
        // cleared afterwards.
        TestMachine.WithChanged("registry.txt", text => text.Replace("Torritix Inc.", "Other Corp."), _ =>
        {
            var supported = TestMachine.CreatePlugin().GetSupportedInterfaces();

            Assert.Equal(TestMachine.Expect<SupportedDataRetrievalInterface[]>([OsCimWmi, Msr, CpuMmio], [OsCimWmi]), supported);
        });
    }
}
