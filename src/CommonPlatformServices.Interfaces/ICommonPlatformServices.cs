/*
 * Declares the plug-in's identity, the transports it can use and the services it offers to the
 * agent and other plug-ins. Device instances are nullable properties. Enumerations and lookups
 * take an optional SupportedDataRetrievalInterface, and its default None leaves the choice of
 * transport to the implementation. DACI calls come in a raw form built on DaCallStandardInterface
 * and a typed form built on IBaseDaciFunction.
 */
using System;
using System.Collections.Generic;
using Torritix.GalveVex.Sdk.Common.Identifiers;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces
{
    /// <summary>
    /// Identifies the Common Platform Services plug-in to the agent and to other plug-ins.
    /// </summary>
    public static class CommonPlatformServicesInfo
    {
        /// <summary>
        /// A fixed identifier: changing it makes the plug-in look like a different one to anything
        /// that finds it by this Guid.
        /// </summary>
        public static readonly Guid Guid = new("e61d6670-ae2c-4219-b2e8-d7aca45a8efe");
    }

    /// <summary>
    /// The data retrieval interfaces (transports) through which the plug-in reaches the hardware.
    /// </summary>
    public enum SupportedDataRetrievalInterface
    {
        /// <summary>
        /// The first member, value zero, and the default of the retrievalInterface parameters
        /// below.
        /// </summary>
        None,
        A3Wmi,
        A3SwSmi,
        InboundCall,
        EcMmio,
        WmiEcRam,
        OsCimWmi,
        Msr,
        CpuMmio
    }

    /// <summary>
    /// Raised for each SMI that the plug-in makes.
    /// </summary>
    public class SmiEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The services that the plug-in offers to the agent and to other plug-ins.
    /// </summary>
    public interface ICommonPlatformServices
    {
        /// <summary>
        /// SmiEventArgs carries no data, so handlers learn only that an SMI happened and who sent
        /// it.
        /// </summary>
        event EventHandler<SmiEventArgs>? SmiOccurred;

        IPaid? PaidInstance { get; }
        ISmBios? SmBiosInstance { get; }
        IBiosConfigAPI? BiosConfigInstance { get; }
        IControlVaultTelemetry? CVTelemetryBroadcom { get; }
        ICharger? ChargerInstance { get; }
        IAdaptor? AdaptorInstance { get; }
        ISEeprom? SEepromInstance { get; }
        ILcd? LcdInstance { get; }
        IBiosLog? BiosLogInstance { get; }
        IMisc? MiscInstance { get; }

        IMisc? MiscInstanceByInterface(SupportedDataRetrievalInterface designatedInterface);
        List<IBattery> EnumerateBatteries(SupportedDataRetrievalInterface retrievalInterface = SupportedDataRetrievalInterface.None);
        List<IFan> EnumerateFans(SupportedDataRetrievalInterface retrievalInterface = SupportedDataRetrievalInterface.None);
        /// <summary>
        /// Looks a fan up by the same ItemId that IFan exposes.
        /// </summary>
        IFan? GetFan(ItemId itemId, SupportedDataRetrievalInterface retrievalInterface = SupportedDataRetrievalInterface.None);
        List<IThermal> EnumerateThermals(SupportedDataRetrievalInterface retrievalInterface = SupportedDataRetrievalInterface.None);
        List<IBiosLogInstance> EnumerateBiosLogByEcMmio(BiosLogType type);
        List<IPrebootBiosIqSource> EnumeratePrebootBiosIqSources();
        /// <summary>
        /// Takes a command class and one sub-command, the same pieces MmioBuffer builds an EC MMIO
        /// request from.
        /// </summary>
        byte[] GetMmioBiosIqEvents(byte commandClass, byte subCommand);
        IEnumerable<SupportedDataRetrievalInterface> GetSupportedInterfaces();

        /// <summary>
        /// This overload also returns an output buffer and can send input data; the overload below
        /// takes only the structure and an optional password.
        /// </summary>
        DaCallStandardInterface CallDaci(DaCallStandardInterface standardInterface, out byte[] outputDataBuffer, in byte[]? inputDataBuffer = null, string? password = null);
        DaCallStandardInterface CallDaci(DaCallStandardInterface standardInterface, string? password = null);

        /// <summary>
        /// The new() constraint lets the call create the TFunction itself; the function describes
        /// the call through IBaseDaciFunction, and the answer comes back typed as TResult.
        /// </summary>
        TResult CallDaciFunction<TFunction, TResult>(IBaseDaciParameters? parameters, out byte[] outputBuffer, in byte[]? inputDataBuffer = null, string? password = null)
            where TFunction : class, IBaseDaciFunction, new()
            where TResult : class, IBaseDaciResult;
        TResult CallDaciFunction<TFunction, TResult>(IBaseDaciParameters? parameters, string? password = null)
            where TFunction : class, IBaseDaciFunction, new()
            where TResult : class, IBaseDaciResult;
        TResult CallDaciFunction<TFunction, TResult>(string? password = null)
            where TFunction : class, IBaseDaciFunction, new()
            where TResult : class, IBaseDaciResult;

        T GetTapp<T>() where T : class, ITappMarker;
        IIntelIpfClient GetIntelIpfClient(string config);
    }
}
