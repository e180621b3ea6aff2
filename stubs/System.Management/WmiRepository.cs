// Stand-in: the WMI repository of the simulated machine, read from its wmi.txt.
// "[namespace:Class]" starts an instance of the class; "Name[:type] = value" lines give its properties.
// Types: string (default), uint8, uint16, uint32, uint64, sint32, boolean, uint8[] (hex bytes), string[] (values split by |).
using System.Globalization;
using Torritix.Stubs;

namespace System.Management
{
    internal static class WmiRepository
    {
        private static string? _machine;
        private static List<ManagementObject> _instances = [];

        /// <summary>The instances of the class; ManagementException when the namespace has no such class.</summary>
        public static IEnumerable<ManagementObject> GetInstances(string namespacePath, string className)
        {
            lock (typeof(WmiRepository))
            {
                if (_machine != Machine.Directory)
                {
                    _machine = Machine.Directory;
                    _instances = Load().ToList();
                }
                var ns = Normalize(namespacePath);
                var found = _instances.Where(i => Normalize(i.NamespacePath) == ns && i.ClassName.Equals(className, StringComparison.OrdinalIgnoreCase)).ToList();
                // A class with no instances throws here. Real WMI returns an empty collection for
                // a class that exists but has no instances.
                return found.Count > 0 ? found : throw new ManagementException($"Invalid class {namespacePath}:{className}");
            }
        }

        private static string Normalize(string namespacePath) => namespacePath.Replace('/', '\\').TrimStart('\\').ToLowerInvariant();

        private static IEnumerable<ManagementObject> Load()
        {
            ManagementObject? current = null;
            foreach (var line in Machine.Lines("wmi.txt"))
            {
                if (line.StartsWith('['))
                {
                    if (current != null)
                    {
                        yield return current;
                    }
                    var path = line.Trim('[', ']');
                    var separator = path.LastIndexOf(':');
                    current = new ManagementObject(path[..separator], path[(separator + 1)..]);
                    continue;
                }
                var (name, type) = (line[..line.IndexOf('=')].Trim(), "string");
                if (name.Contains(':'))
                {
                    (name, type) = (name[..name.IndexOf(':')], name[(name.IndexOf(':') + 1)..]);
                }
                current!.Properties[name] = WmiValue.Parse(type, line[(line.IndexOf('=') + 1)..].Trim());
            }
            if (current != null)
            {
                yield return current;
            }
        }
    }

    internal static class WmiValue
    {
        public static object? Parse(string type, string text) => type switch
        {
            "uint8" => byte.Parse(text, CultureInfo.InvariantCulture),
            "uint16" => ushort.Parse(text, CultureInfo.InvariantCulture),
            "uint32" => uint.Parse(text, CultureInfo.InvariantCulture),
            "uint64" => ulong.Parse(text, CultureInfo.InvariantCulture),
            "sint32" => int.Parse(text, CultureInfo.InvariantCulture),
            "boolean" => bool.Parse(text),
            "uint8[]" => Convert.FromHexString(text.Replace(" ", "")),
            "string[]" => text.Split('|'),
            "string" => text,
            _ => throw new ManagementException($"Unknown property type {type}")
        };

        /// <summary>Converts a value to the type of the property it replaces.</summary>
        public static object? ConvertTo(object? current, string text) =>
            current == null ? text : Convert.ChangeType(text, current.GetType(), CultureInfo.InvariantCulture);

        public static string Format(object? value) => value switch
        {
            byte[] bytes => Convert.ToHexString(bytes),
            uint[] words => string.Join(" ", words.Select(w => w.ToString("X8"))),
            string[] strings => string.Join("|", strings),
            _ => value?.ToString() ?? "null"
        };
    }
}
