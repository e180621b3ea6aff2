using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    /// <summary>
    /// The transports' instances of one device, one per retrieval interface.
    /// </summary>
    public class DataRetrieverInstanceSet
    {
        public object? WmiInstance { get; set; }
        public object? SwSmiInstance { get; set; }
        public object? BiosIntfInstance { get; set; }
        public object? ECMmioInstance { get; set; }
        public object? EcRamAccessInstance { get; set; }
        public object? OsApiInstance { get; set; }
    }

    /// <summary>
    /// The transports the plug-in was built with.
    /// </summary>
    public class DataRetrieverMethodsSet : IDataRetrieverMethodsSet
    {
        public IA3Caller WmiCaller { get; set; } = null!;
        public IA3Caller SwSmiCaller { get; set; } = null!;
        public IA3Caller BiosIntfCaller { get; set; } = null!;
        public IEcRamAccess EcRamAccessor { get; set; } = null!;
        public IOsApiCaller OsApiCaller { get; set; } = null!;
        public IMmioCaller EcMmioCaller { get; set; } = null!;
    }

    /// <summary>
    /// A node of the chain of transports. A node finds the devices its transport can reach, and runs a device's
    /// method on its transport's instance; a node that cannot answer hands the call on to the next node.
    /// </summary>
    public abstract class BaseDataRetrieveRequestHandler
    {
        public readonly SupportedDataRetrievalInterface _intf;
        protected readonly IDataRetrieverMethodsSet _methodsSet;
        protected readonly IDtpLog _log;

        /// <summary>
        /// The transport this node reaches the hardware with.
        /// </summary>
        protected object RetrieverInstance { get; }

        protected BaseDataRetrieveRequestHandler(IDataRetrieverMethodsSet methods, object methodInstance, IDtpLog log, SupportedDataRetrievalInterface intf)
        {
            _methodsSet = methods;
            RetrieverInstance = methodInstance;
            _log = log;
            _intf = intf;
        }

        /// <summary>
        /// Finds the devices this node's transport reaches, each as a proxy that starts its calls at this node.
        /// </summary>
        public abstract List<object> GetInstances(LinkedListNode<BaseDataRetrieveRequestHandler> handler);

        /// <summary>
        /// Runs functionName: GetInstances, or a device method on this node's instance of retrieverInstances.
        /// </summary>
        public abstract List<object> Execute(LinkedListNode<BaseDataRetrieveRequestHandler> handler, DataRetrieverInstanceSet retrieverInstances, string functionName, params object[] parameters);

        protected static void ValidateExecuteParameters(LinkedListNode<BaseDataRetrieveRequestHandler> handler, DataRetrieverInstanceSet retrieverInstances, string functionName, object[] parameters)
        {
            ArgumentNullException.ThrowIfNull(handler);
            ArgumentException.ThrowIfNullOrEmpty(functionName);
            ArgumentNullException.ThrowIfNull(parameters);
        }

        /// <summary>
        /// Runs functionName on the instance, and hands the call on to the next node when this node has no instance,
        /// finds no device, or its instance answers null (from a method that returns a value), NotImplementedException
        /// or NotSupportedException. The last node's answer, null included, reaches the caller.
        /// </summary>
        protected List<object> ExecuteMethod(LinkedListNode<BaseDataRetrieveRequestHandler> handler, DataRetrieverInstanceSet retrieverInstances, object? retrievalInstance, string functionName, params object[] parameters)
        {
            var next = handler.Next;
            if (functionName == nameof(GetInstances))
            {
                try
                {
                    var instances = GetInstances(handler);
                    if (instances?.Count > 0 || next == null)
                    {
                        return instances ?? [];
                    }
                    _log?.Debug($"{_intf}: no device found");
                }
                catch (Exception ex) when (next != null)
                {
                    _log?.Debug($"{_intf}: {nameof(GetInstances)} failed: {ex.Message}");
                }
                return next.Value.Execute(next, retrieverInstances, functionName, parameters);
            }

            var method = retrievalInstance == null ? null : FindMethod(retrievalInstance.GetType(), functionName, parameters.Length);
            if (method != null)
            {
                try
                {
                    var result = method.Invoke(retrievalInstance, parameters);
                    if (result != null || method.ReturnType == typeof(void) || next == null)
                    {
                        return [result!];
                    }
                    _log?.Debug($"{_intf}: {functionName} answered null");
                }
                catch (TargetInvocationException ex) when (ex.InnerException is NotImplementedException or NotSupportedException && next != null)
                {
                    _log?.Debug($"{_intf}: {functionName} is not available: {ex.InnerException.Message}");
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
            }
            else if (next == null)
            {
                throw new NotImplementedException($"{functionName} is not available through {_intf}");
            }

            return next!.Value.Execute(next, retrieverInstances, functionName, parameters);
        }

        /// <summary>
        /// A public method of the type, else a default member of one of its interfaces, of that name and argument count.
        /// </summary>
        private static MethodInfo? FindMethod(Type type, string name, int argumentCount)
        {
            bool Matches(MethodInfo m) => m.Name == name && m.GetParameters().Length == argumentCount;
            return type.GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(Matches)
                ?? type.GetInterfaces().SelectMany(i => i.GetMethods()).FirstOrDefault(m => !m.IsAbstract && Matches(m));
        }
    }
}
