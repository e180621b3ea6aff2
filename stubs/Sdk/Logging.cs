// Stand-in for the agent SDK's logging: every line goes to stderr.
namespace Torritix.GalveVex.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        IDtpLog Trace(string message);
        IDtpLog Debug(string message);
        IDtpLog Debug(Exception exception, string? message = null);
        IDtpLog Info(string message);
        IDtpLog Error(string message);
    }

    public sealed class DtpLog : IDtpLog
    {
        private readonly string _id;

        private DtpLog(string id)
        {
            _id = id;
        }

        public static IDtpLog Create(string id) => new DtpLog(id);

        public IDtpLog Trace(string message) => Write("TRACE", message);
        public IDtpLog Debug(string message) => Write("DEBUG", message);
        public IDtpLog Debug(Exception exception, string? message = null) => Write("DEBUG", $"{message} {exception}".Trim());
        public IDtpLog Info(string message) => Write("INFO", message);
        public IDtpLog Error(string message) => Write("ERROR", message);

        private IDtpLog Write(string level, string message)
        {
            Console.Error.WriteLine($"{level} [{_id}] {message}");
            return this;
        }
    }
}

namespace Torritix.GalveVex.Sdk.Exceptions
{
    public class DtpException : Exception
    {
        public DtpException(string message) : base(message) { }
        public DtpException(string message, Exception inner) : base(message, inner) { }
    }
}
