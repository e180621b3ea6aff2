using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Tests;

/// <summary>
/// The chain of transports: a node that cannot answer hands the call on to the next.
/// </summary>
public class ChainTests
{
    [Fact]
    public void AMemberTheFirstTransportLacksIsAnsweredByTheOsNode()
    {
        // EnumerateBatteries without a designated interface runs the whole chain, so GetStatus is
        // answered by the OS node further down when the first transport lacks it.
        var battery = TestMachine.CreatePlugin().EnumerateBatteries()[0];

        Assert.Equal("OK", battery.GetStatus());
    }

    [Fact]
    public void ANodeWithoutInstanceHandsOn()
    {
        // Only the SW SMI node gets an instance below, so the A3 WMI node has nothing to call and
        // must hand GetId on rather than fail.
        var methods = new DataRetrieverMethodsSet { SwSmiCaller = new A3CallerSwSmi(TestMachine.Log) };
        var chain = new LinkedList<BaseDataRetrieveRequestHandler>(
        [
            new A3AdaptorRequestHandler(methods, methods.WmiCaller, TestMachine.Log, SupportedDataRetrievalInterface.A3Wmi),
            new A3AdaptorRequestHandler(methods, methods.SwSmiCaller, TestMachine.Log, SupportedDataRetrievalInterface.A3SwSmi)
        ]);
        var instances = new DataRetrieverInstanceSet { SwSmiInstance = new A3CallerAdaptor(methods.SwSmiCaller) };

        if (TestMachine.IsArm)
        {
            // Arm64 has no A3 services, so the node that is handed the call throws.
            Assert.Throws<NotSupportedException>(() => chain.First!.Value.Execute(chain.First, instances, "GetId"));
            return;
        }
        // 0x82 (130) is the answer smi.txt gives for ah=24 bh=00, the same id DeviceTests reads
        // from the charger.
        Assert.Equal((ushort)0x82, chain.First!.Value.Execute(chain.First, instances, "GetId").Single());
    }

    [Fact]
    public void ADesignatedInterfaceUsesItsNodeOnlyAndItsFailureReachesTheCaller()
    {
        var plugin = TestMachine.CreatePlugin();

        // Designating OsCimWmi confines every call to that node, so an unimplemented member throws
        // instead of being handed on.
        var osBattery = plugin.EnumerateBatteries(SupportedDataRetrievalInterface.OsCimWmi)[0];

        Assert.Throws<NotImplementedException>(() => osBattery.GetTemperature());
        Assert.Equal(TestMachine.Expect(28, 3008), plugin.EnumerateBatteries()[0].GetTemperature());
    }

    [Fact]
    public void InstancesComeFromTheNextNodeWhenANodeFindsNoDevice()
    {
        // the x64 EC MMIO does not count the sensors on this copy; the Arm64 machine has no EC at all
        TestMachine.WithChanged("ecmmio.txt", text => text.Replace("03 02 => 00 03", ""), _ =>
        {
            var thermals = TestMachine.CreatePlugin().EnumerateThermals();

            // The EC entry that counts the sensors is gone, yet three are still found: the next
            // node supplies them.
            Assert.Equal(3, thermals.Count);
            Assert.Equal(TestMachine.Expect(46, 41), thermals[0].GetCurrentTemperatureReading()!.Value.Temperature);
        });
    }

    [Fact]
    public void ANullAnswerIsHandedOnAndTheLastNodesNullReachesTheCaller()
    {
        // without its WMI class the A3 WMI node answers null, and the SW SMI node reads the table; on Arm64 BIOSINTF answers
        TestMachine.WithChanged("wmi.txt", text => text.Replace("[root\\dcim\\sysman\\diagnostics:LegacyDiags]\nName = LegacyDiags\n", ""), _ =>
        {
            var fans = TestMachine.CreatePlugin().EnumerateFans();

            Assert.Equal(TestMachine.Expect(5000, 4500), fans[0].GetNominalSpeed(FanState.High));
            // The last node answers null for Off, and that null reaches the caller as it is.
            Assert.Null(fans[1].GetNominalSpeed(FanState.Off));
        });
    }
}
