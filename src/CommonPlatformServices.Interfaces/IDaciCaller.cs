using System.Management;
using System.Runtime.InteropServices;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces
{
    public enum DaciErrorCodeEnum
    {
        NoError = 0,
        ErrorProcessingLibraryCall = -1
    }

    public enum DaCbArgAttributeEnum : uint
    {
        DaCbArgAttrMemPtr = 1
    }

    /// <summary>
    /// The DACI call structure: class and selector, arguments, results, and how the arguments are passed.
    /// In a buffer, the call's data follows the structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DaCallStandardInterface
    {
        public ushort Class;
        public ushort Selector;
        public uint cbArg1;
        public uint cbArg2;
        public uint cbArg3;
        public uint cbArg4;
        public DaciErrorCodeEnum cbRes1;
        public uint cbRes2;
        public uint cbRes3;
        public uint cbRes4;
        public DaCbArgAttributeEnum ArgAttrib;
    }

    /// <summary>
    /// The DACI WMI instance that executes the calls.
    /// </summary>
    public class WmiDescriptor
    {
        public ManagementObject Instance { get; }

        public WmiDescriptor(ManagementObject instance)
        {
            Instance = instance;
        }
    }

    /// <summary>
    /// Executes DACI calls through WMI.
    /// </summary>
    public interface IDaciCaller
    {
        WmiDescriptor Initialize();
        byte[] BuildBuffer(WmiDescriptor wmi, DaCallStandardInterface standardInterface);
        byte[] BuildBuffer(WmiDescriptor wmi, DaCallStandardInterface standardInterface, byte[] inputData);
        bool ExecDACommand(WmiDescriptor wmi, ref byte[] buffer);
    }

    /// <summary>
    /// A DACI function that a caller supplies: it builds the call from its parameters and reads its result.
    /// </summary>
    public interface IBaseDaciFunction
    {
        DaCallStandardInterface StandardInterface { get; }
        void SetParameters(IBaseDaciParameters parameters);
        IBaseDaciResult GetResult(DaCallStandardInterface result);
    }

    public interface IBaseDaciParameters
    {
    }

    public interface IBaseDaciResult
    {
    }

    public class PasswordInfo
    {
        public byte MinLength { get; init; }
        public byte MaxLength { get; init; }
    }
}
