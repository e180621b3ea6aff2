/*
 * Wraps the native IPF node library behind IIntelIpfApi, so callers can be handed another
 * implementation. Each interface method passes its arguments unchanged to the matching export of
 * ipfnode.dll and returns that export's success flag. CreateClient writes out the client handle
 * that the destroy, node, query and schema calls take.
 */
using System.Runtime.InteropServices;
using System.Text;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Helpers;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    /// <summary>
    /// The Intel IPF node library's calls; each returns whether it succeeded and fills the error buffer when not.
    /// </summary>
    public interface IIntelIpfApi
    {
        bool CreateClient(string config, out nint clientHandle, StringBuilder error, int errorSize);
        bool DestroyClient(nint clientHandle);
        /// <summary>
        /// json and error are caller-owned buffers that the library fills; jsonSize and errorSize
        /// go to the library with them as their sizes.
        /// </summary>
        bool GetNode(string path, nint clientHandle, StringBuilder json, int jsonSize, StringBuilder error, int errorSize);
        bool QueryNode(string path, nint clientHandle, StringBuilder json, int jsonSize, StringBuilder error, int errorSize);
        bool GetSchema(string path, nint clientHandle, SchemaType schemaType, StringBuilder json, int jsonSize, StringBuilder error, int errorSize);
    }

    public class IntelIpfApiInvoker : IIntelIpfApi
    {
        /// <summary>
        /// One name serves both the signature check and every DllImport, so the file that is
        /// checked and the file that is bound carry the same name.
        /// </summary>
        private const string IpfLibrary = "ipfnode.dll";

        /// <summary>
        /// Binds to the IPF node library, after validating its signature when asked to.
        /// </summary>
        public IntelIpfApiInvoker(IDtpLog log, bool validateSignature)
        {
            // With validateSignature false the library is bound with no check; with it true the
            // check runs here, before any wrapper method of this instance can be called.
            if (validateSignature)
            {
                SignatureValidator.ValidateAnySignature(IpfLibrary);
            }
        }

        /// <summary>
        /// The runtime loads ipfnode.dll on the first call to one of these externs, not when the
        /// class is constructed.
        /// </summary>
        [DllImport(IpfLibrary)]
        private static extern bool IpfCreateClient(string config, out nint clientHandle, StringBuilder error, int errorSize);

        [DllImport(IpfLibrary)]
        private static extern bool IpfDestroyClient(nint clientHandle);

        [DllImport(IpfLibrary)]
        private static extern bool IpfGetNode(string path, nint clientHandle, StringBuilder json, int jsonSize, StringBuilder error, int errorSize);

        [DllImport(IpfLibrary)]
        private static extern bool IpfQueryNode(string path, nint clientHandle, StringBuilder json, int jsonSize, StringBuilder error, int errorSize);

        [DllImport(IpfLibrary)]
        private static extern bool IpfGetSchema(string path, nint clientHandle, SchemaType schemaType, StringBuilder json, int jsonSize, StringBuilder error, int errorSize);

        public bool CreateClient(string config, out nint clientHandle, StringBuilder error, int errorSize) =>
            IpfCreateClient(config, out clientHandle, error, errorSize);

        public bool DestroyClient(nint clientHandle) =>
            IpfDestroyClient(clientHandle);

        public bool GetNode(string path, nint clientHandle, StringBuilder json, int jsonSize, StringBuilder error, int errorSize) =>
            IpfGetNode(path, clientHandle, json, jsonSize, error, errorSize);

        public bool QueryNode(string path, nint clientHandle, StringBuilder json, int jsonSize, StringBuilder error, int errorSize) =>
            IpfQueryNode(path, clientHandle, json, jsonSize, error, errorSize);

        public bool GetSchema(string path, nint clientHandle, SchemaType schemaType, StringBuilder json, int jsonSize, StringBuilder error, int errorSize) =>
            IpfGetSchema(path, clientHandle, schemaType, json, jsonSize, error, errorSize);
    }
}
