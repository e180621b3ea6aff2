using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;

using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    /// <summary>
    /// Implements the Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces.ILcd interface methods.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class LcdProxy : BaseProxy, ILcd
    {
        /// <inheritdoc />
        public LcdProxy(IDataRetrieverMethodsSet methodSet, LinkedListNode<BaseDataRetrieveRequestHandler> handlers)
            : base(new()
            {
                WmiInstance = new A3CallerLcd(methodSet.WmiCaller),
                SwSmiInstance = new A3CallerLcd(methodSet.SwSmiCaller)
            }, handlers)
        { }

        #region ILcd Specific

        /// <inheritdoc />
        public ushort RetrievePanelId()
            => (ushort)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First();

        /// <inheritdoc />
        public ushort RetrieveMaxLcdBrightnessLevel()
            => (ushort)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First();

        /// <inheritdoc />
        public ushort RetrieveLcdCurrentBrightnessLevel()
            => (ushort)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First();

        /// <inheritdoc />
        public void SetLcdCurrentBrightnessLevel(ushort brightnessLevel)
            => Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name, brightnessLevel);

        /// <inheritdoc />
        public LidSwitchState GetLcdLidCurrentState()
            => (LidSwitchState)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First();

        /// <inheritdoc />
        public void StartPanelSelfTest()
            => Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name);

        /// <inheritdoc />
        public void StopPanelSelfTest()
            => Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name);

        /// <inheritdoc />
        public InverterLampStatus ReadInverterLampStatus()
            => (InverterLampStatus)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First();

        /// <inheritdoc />
        public InverterType ReadInverterType()
            => (InverterType)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First();

        /// <inheritdoc />
        public InverterMode RetrieveInverterMode()
            => (InverterMode)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First();

        /// <inheritdoc />
        public void SetInverterMode(InverterMode inverterMode)
            => Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name, inverterMode);

        /// <inheritdoc />
        public FaultStatusFlag RetrieveInverterFaultStatus()
            => (FaultStatusFlag)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First();

        /// <inheritdoc />
        public InverterVendorId RetrieveInverterVendorId()
            => (InverterVendorId)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First();

        /// <inheritdoc />
        public ushort RetrieveInverterALSBrightness()
            => (ushort)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First();

        /// <inheritdoc />
        public InverterALSLimit RetrieveInverterALSLowLimit()
            => (InverterALSLimit)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First();

        /// <inheritdoc />
        public void SetInverterALSLowLimit(ushort limit)
            => Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name, limit);

        /// <inheritdoc />
        public InverterALSLimit RetrieveInverterALSHighLimit()
            => (InverterALSLimit)Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name).First();

        /// <inheritdoc />
        public void SetInverterALSHighLimit(ushort limit)
            => Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name, limit);

        /// <inheritdoc />
        public void LampControl(ushort value)
            => Handlers.Value.Execute(Handlers, Instances, MethodBase.GetCurrentMethod().Name, value);

        #endregion
    }
}
