using System.Management;
using Torritix.GalveVex.Sdk.Common;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces
{
    /// <summary>
    /// Reads the embedded controller's RAM.
    /// </summary>
    public interface IEcRamAccess
    {
        /// <summary>
        /// Reads length bytes of EC RAM from the offset.
        /// </summary>
        byte[] ReadEcRam(ushort offset, byte length);
    }

    /// <summary>
    /// Queries the operating system's WMI classes.
    /// </summary>
    public interface IOsApiCaller
    {
        DisposableEnumerable<ManagementObject> MakeOsWmiQuery(string namespacePath, string className);
    }

    /// <summary>
    /// Reads the CPU's memory mapped registers (MCHBAR offsets).
    /// </summary>
    public interface ICpuMmioCaller
    {
        int ReadCpuMmio32(int offset);
        long ReadCpuMmio64(int offset);
    }

    /// <summary>
    /// Reaches the CPU's model specific registers.
    /// </summary>
    public interface IMsrCaller
    {
    }

    /// <summary>
    /// The transports the plug-in was built with, handed to the handlers and the proxies.
    /// </summary>
    public interface IDataRetrieverMethodsSet
    {
        IA3Caller WmiCaller { get; }
        IA3Caller SwSmiCaller { get; }
        IA3Caller BiosIntfCaller { get; }
        IEcRamAccess EcRamAccessor { get; }
        IOsApiCaller OsApiCaller { get; }
        IMmioCaller EcMmioCaller { get; }
    }
}
