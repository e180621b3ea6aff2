using System;
using System.Collections.Generic;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    /// <summary>
    /// Finds the fans that answer the A3 fan state request.
    /// </summary>
    public class A3FanRequestHandler : A3RequestHandler
    {
        private const byte CurrentStateRequest = 0;

        public A3FanRequestHandler(IDataRetrieverMethodsSet methods, Object methodInstance, IDtpLog log, SupportedDataRetrievalInterface intf) : base(methods, methodInstance, log, intf)
        {
        }

        /// <summary>
        /// A3 numbers the fans from 0, in the order of <see cref="FanType"/>; the first index that answers 0xFFFF ends them.
        /// </summary>
        public override List<Object> GetInstances(LinkedListNode<BaseDataRetrieveRequestHandler> handler)
        {
            var fans = new List<Object>();
            for (int index = 0; index < Enum.GetValues<FanType>().Length; index++)
            {
                if (((IA3Caller)RetrieverInstance).SendA3CmdRetVal(CurrentStateRequest, (byte)index, 0) == 0xFFFF)
                {
                    break;
                }
                var type = (FanType)index;
                fans.Add(new FanProxy(index, type, $"{type} Fan", $"{type} Fan{index}", _methodsSet, handler, _log));
            }

            _log?.Debug($"Got total {fans.Count} fans from A3 {_intf}.");
            return fans;
        }
    }

    /// <summary>
    /// Finds the thermal sensors that answer the A3 temperature request.
    /// </summary>
    public class A3ThermalRequestHandler : A3RequestHandler
    {
        public A3ThermalRequestHandler(IDataRetrieverMethodsSet methods, Object methodInstance, IDtpLog log, SupportedDataRetrievalInterface intf) : base(methods, methodInstance, log, intf)
        {
        }

        /// <summary>
        /// A3 numbers the sensors from 0, in the order of <see cref="ThermalType"/>; the first invalid index ends them.
        /// </summary>
        public override List<Object> GetInstances(LinkedListNode<BaseDataRetrieveRequestHandler> handler)
        {
            var thermals = new List<Object>();
            for (int index = 0; index < Enum.GetValues<ThermalType>().Length; index++)
            {
                var type = (ThermalType)index;
                if (new A3CallerThermal(index, type, $"{type} Sensor", (IA3Caller)RetrieverInstance, _log).GetCurrentTemperatureReading() == null)
                {
                    break;
                }
                thermals.Add(new ThermalProxy(index, type, $"{type} Sensor", _methodsSet, handler, _log));
            }

            _log?.Debug($"Got total {thermals.Count} thermal sensors from A3 {_intf}.");
            return thermals;
        }
    }

    /// <summary>
    /// Gives the PAID diagnostics through A3.
    /// </summary>
    public class A3PaidRequestHandler : A3RequestHandler
    {
        public A3PaidRequestHandler(IDataRetrieverMethodsSet methods, Object methodInstance, IDtpLog log, SupportedDataRetrievalInterface intf) : base(methods, methodInstance, log, intf)
        {
        }

        public override List<Object> GetInstances(LinkedListNode<BaseDataRetrieveRequestHandler> handler) => [new PaidProxy(_methodsSet, handler, _log)];
    }

    /// <summary>
    /// Gives the charger through A3.
    /// </summary>
    public class A3ChargerRequestHandler : A3RequestHandler
    {
        public A3ChargerRequestHandler(IDataRetrieverMethodsSet methods, Object methodInstance, IDtpLog log, SupportedDataRetrievalInterface intf) : base(methods, methodInstance, log, intf)
        {
        }

        public override List<Object> GetInstances(LinkedListNode<BaseDataRetrieveRequestHandler> handler) => [new ChargerProxy(_methodsSet, handler)];
    }

    /// <summary>
    /// Gives the SEEPROM through A3.
    /// </summary>
    public class A3SEepromRequestHandler : A3RequestHandler
    {
        public A3SEepromRequestHandler(IDataRetrieverMethodsSet methods, Object methodInstance, IDtpLog log, SupportedDataRetrievalInterface intf) : base(methods, methodInstance, log, intf)
        {
        }

        public override List<Object> GetInstances(LinkedListNode<BaseDataRetrieveRequestHandler> handler) => [new SEepromProxy(_methodsSet, handler, _log)];
    }

    /// <summary>
    /// Gives the LCD panel through A3.
    /// </summary>
    public class A3LcdRequestHandler : A3RequestHandler
    {
        public A3LcdRequestHandler(IDataRetrieverMethodsSet methods, Object methodInstance, IDtpLog log, SupportedDataRetrievalInterface intf) : base(methods, methodInstance, log, intf)
        {
        }

        public override List<Object> GetInstances(LinkedListNode<BaseDataRetrieveRequestHandler> handler) => [new LcdProxy(_methodsSet, handler)];
    }

    /// <summary>
    /// Gives the BIOS log through A3.
    /// </summary>
    public class A3BiosLogRequestHandler : A3RequestHandler
    {
        public A3BiosLogRequestHandler(IDataRetrieverMethodsSet methods, Object methodInstance, IDtpLog log, SupportedDataRetrievalInterface intf) : base(methods, methodInstance, log, intf)
        {
        }

        public override List<Object> GetInstances(LinkedListNode<BaseDataRetrieveRequestHandler> handler) => [new BiosLogProxy(_methodsSet, handler, _log)];
    }

    /// <summary>
    /// Gives the miscellaneous BIOS services through A3.
    /// </summary>
    public class A3MiscRequestHandler : A3RequestHandler
    {
        public A3MiscRequestHandler(IDataRetrieverMethodsSet methods, Object methodInstance, IDtpLog log, SupportedDataRetrievalInterface intf) : base(methods, methodInstance, log, intf)
        {
        }

        public override List<Object> GetInstances(LinkedListNode<BaseDataRetrieveRequestHandler> handler) => [new MiscProxy(_methodsSet, handler, _log)];
    }
}
