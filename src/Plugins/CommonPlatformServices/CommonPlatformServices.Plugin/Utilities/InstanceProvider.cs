/*
 * Asks a linked list of data-retrieval handlers for instances and returns whatever the first
 * node's handler yields from Execute. It starts either at the head of the full list or at a single
 * handler chosen by interface. Failures are logged and become an empty list, but when the
 * constructor flag is set, a DtpException is left to reach the caller.
 */
using System.Runtime.Versioning;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Helpers;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;

[SupportedOSPlatform("windows")]
public class InstanceProvider
{
    private readonly LinkedList<BaseDataRetrieveRequestHandler> _handlers;
    private readonly DebugEx _debugEx;
    private readonly IDtpLog? _log;
    private readonly bool _ignoreDtpExWhileGetInstance;

    public LinkedList<BaseDataRetrieveRequestHandler> Handlers => _handlers;

    public InstanceProvider(LinkedList<BaseDataRetrieveRequestHandler> handlers, IDtpLog? log,
        bool ignoreDtpExWhileGetInstance = false)
    {
        _log = log;
        _debugEx = new DebugEx(_log);

        _handlers = handlers;
        _ignoreDtpExWhileGetInstance = ignoreDtpExWhileGetInstance;
    }

    public List<object?> GetInstances(
        SupportedDataRetrievalInterface designatedInterface = SupportedDataRetrievalInterface.None)
    {
        try
        {
            // With a designated interface, only the first matching handler goes into a fresh
            // one-node list, so that node has no neighbours. If nothing matches,
            // NotImplementedException is thrown and the catch below logs it.
            var handlers = designatedInterface switch
            {
                SupportedDataRetrievalInterface.None => _handlers,
                _ => new LinkedList<BaseDataRetrieveRequestHandler>(
                        new List<BaseDataRetrieveRequestHandler>
                        {
                            _handlers.Where(h => h._intf == designatedInterface).FirstOrDefault() ??
                            throw new NotImplementedException(
                                $"{designatedInterface} is not in the handler's retrieval method lists")
                        })
            };

            // If the handler list is empty, First is null, so the Value access throws and the
            // method returns an empty list.
            var h = handlers.First;

            return h.Value.Execute(h, null, nameof(GetInstances));
        }
        catch (Exception ex) when (_ignoreDtpExWhileGetInstance is false || ex is not DtpException) // DTPEx already logged, don't duplicate
        {
            _log?.Error("Unable to enumerate instances");
            if (designatedInterface != SupportedDataRetrievalInterface.None)
            {
                _log?.Error($"By interface {designatedInterface}");
            }

            _log?.Debug($"{nameof(GetInstances)} - Unexpected error: \"{ex.ToString()}\".");
        }

        return new List<object?>();
    }
}
