using System;
using System.Text;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    /// <summary>
    /// Client responsible for initializing, cleaning up, and querying the Intel IPF Node Library API
    /// </summary>
    public class IntelIpfClient : IIntelIpfClient
    {
        /// <summary>
        /// Capacity of each result buffer. The same value is passed to the native call as the size
        /// it may write, so the two must stay equal.
        /// </summary>
        private const int MaxJsonSize = 65536;
        /// <summary>
        /// Capacity of each error buffer. It is passed with the buffer as its writable size, like
        /// MaxJsonSize.
        /// </summary>
        private const int MaxErrorMessageSize = 1024;

        private readonly IIntelIpfApi _api;
        private readonly nint _clientHandle;

        /// <summary>
        /// Initializes a new instance of the <see cref="IntelIpfClient"/> class,
        /// binds to the unmanaged library interface, and creates the IPF client
        /// </summary>
        /// <param name="log">DTP logger</param>
        /// <param name="config">IPF client configuration</param>
        /// <exception cref="Exception">Thrown if the client does not successfully initialize</exception>
        public IntelIpfClient(IDtpLog log, string config)
        {
            // Initialize IPF client
            StringBuilder error = new(MaxErrorMessageSize);

            _api = new IntelIpfApiInvoker(log, false);

            // Throwing on failure keeps a client with an unusable handle from reaching the caller.
            if (!_api.CreateClient(config, out _clientHandle, error, MaxErrorMessageSize))
            {
                throw new Exception($"failed to create IPF client: {error}");
            }

            // A successful CreateClient can still yield a zero handle. Every later call passes
            // this handle, so it is rejected here instead of failing on first use.
            if (_clientHandle == nint.Zero)
            {
                throw new Exception($"invalid handle returned from IPF: {_clientHandle}");
            }
        }

        /// <inheritdoc />
        public string GetNode(string path)
        {
            StringBuilder strbuf = new(MaxJsonSize);
            StringBuilder errbuf = new(MaxErrorMessageSize);

            if (!_api.GetNode(path, _clientHandle, strbuf, MaxJsonSize, errbuf, MaxErrorMessageSize))
            {
                throw new Exception($"failed to get node from IPF: {errbuf}");
            }

            // The returned text is bounded by the MaxJsonSize capacity given to the native call.
            return strbuf.ToString();
        }

        /// <inheritdoc />
        public string QueryNode(string path)
        {
            StringBuilder strbuf = new(MaxJsonSize);
            StringBuilder errbuf = new(MaxErrorMessageSize);

            if (!_api.QueryNode(path, _clientHandle, strbuf, MaxJsonSize, errbuf, MaxErrorMessageSize))
            {
                throw new Exception($"failed to query node from IPF: {errbuf}");
            }

            return strbuf.ToString();
        }

        /// <inheritdoc />
        public string GetSchema(string path, SchemaType schemaType)
        {
            StringBuilder strbuf = new(MaxJsonSize);
            StringBuilder errbuf = new(MaxErrorMessageSize);

            if (!_api.GetSchema(path, _clientHandle, schemaType, strbuf, MaxJsonSize, errbuf, MaxErrorMessageSize))
            {
                throw new Exception($"failed to get schema from IPF: {errbuf}");
            }

            return strbuf.ToString();
        }

        /// <summary>
        /// Destroys the IPF client
        /// </summary>
        public void Dispose()
        {
            // GetNode, QueryNode and GetSchema must not be called after this, since they all pass
            // the destroyed handle.
            _api.DestroyClient(_clientHandle);
        }
    }
}
