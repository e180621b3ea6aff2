// Stand-in for the agent SDK's common helpers: disposables and the WMI query helpers.
using System.Collections;
using System.Management;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

namespace Torritix.GalveVex.Sdk.Common
{
    /// <summary>Runs its action when disposed.</summary>
    public sealed class Disposable : IDisposable
    {
        private readonly Action _action;
        private readonly IDtpLog? _log;

        public Disposable(Action action, IDtpLog? log = null)
        {
            _action = action;
            _log = log;
        }

        public void Dispose()
        {
            try
            {
                _action();
            }
            catch (Exception ex) when (_log != null)
            {
                _log.Debug(ex);
            }
        }
    }

    /// <summary>A list of items that disposes each of them when disposed.</summary>
    public sealed class DisposableEnumerable<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> _items;

        public DisposableEnumerable(IEnumerable<T>? items)
        {
            _items = items?.ToList() ?? [];
        }

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
            foreach (var item in _items.OfType<IDisposable>())
            {
                item.Dispose();
            }
        }
    }

    public interface IManagementObjectHelper : IDisposable
    {
    }

    /// <summary>Gets the instances of a WMI class.</summary>
    public class SmarterWmiHelper(string namespacePath, string classPath)
    {
        public DisposableEnumerable<ManagementObject> Get()
        {
            using var searcher = new ManagementObjectSearcher(new ManagementScope(namespacePath), new SelectQuery($"SELECT * FROM {classPath}"));
            return new(searcher.Get().OfType<ManagementObject>());
        }
    }

    /// <summary>Gets the instances of a WMI class, each behind <see cref="IManagementObjectHelper"/>.</summary>
    public class SmarterWmiHelper2(string namespacePath, string classPath)
    {
        public DisposableEnumerable<IManagementObjectHelper> Get() =>
            new(new SmarterWmiHelper(namespacePath, classPath).Get().Select(o => (IManagementObjectHelper)new ManagementObjectHelper(o)));

        private sealed class ManagementObjectHelper(ManagementObject managementObject) : IManagementObjectHelper
        {
            public void Dispose() => managementObject.Dispose();
        }
    }
}

namespace Torritix.GalveVex.Sdk.Common.Utilities.Extensions
{
    public static class Extensions
    {
        /// <summary>Raises the event, each handler on its own, so a failing handler does not stop the others.</summary>
        public static void SafeInvoke<T>(this EventHandler<T>? handler, object? sender, T args)
        {
            foreach (var single in handler?.GetInvocationList().Cast<EventHandler<T>>() ?? [])
            {
                try
                {
                    single(sender, args);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Event handler failed: {ex.Message}");
                }
            }
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }
}

namespace Torritix.GalveVex.Sdk.Common.Utilities.Helpers
{
    public class DebugEx(IDtpLog? log)
    {
        protected IDtpLog? Log { get; } = log;
    }

    public abstract class DebugExProperty
    {
    }

    public static class SignatureValidator
    {
        /// <summary>Throws unless the file exists and is a library (a relative path is taken from the program's folder).</summary>
        public static void ValidateAnySignature(string path)
        {
            var full = Path.Combine(AppContext.BaseDirectory, path);
            using var file = File.OpenRead(full);
            var magic = new byte[4];
            if (file.Read(magic) != 4 || !(magic is [0x7F, (byte)'E', (byte)'L', (byte)'F'] || magic is [(byte)'M', (byte)'Z', _, _]))
            {
                throw new InvalidDataException($"{full} is not a signed library");
            }
        }
    }
}

namespace Torritix.GalveVex.Sdk.Common.Identifiers
{
    /// <summary>Identifies an item (a fan, a device) by name.</summary>
    public readonly record struct ItemId(string Value)
    {
        public static implicit operator ItemId(string value) => new(value);
        public override string ToString() => Value;
    }
}
