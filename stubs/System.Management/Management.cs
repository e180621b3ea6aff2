// Stand-in for System.Management off Windows: WMI classes, instances and methods of the simulated machine.
using System.Collections;
using Torritix.Stubs;

namespace System.Management
{
    public class ManagementException(string message) : Exception(message)
    {
    }

    /// <summary>A set of named properties: a WMI object, or the parameters of a method.</summary>
    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object?> Properties = new(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get => Properties.TryGetValue(propertyName, out var value) ? value! : throw new ManagementException("Not found");
            set => Properties[propertyName] = value;
        }

        public void Dispose() { }

        public override string ToString() => string.Join(", ", Properties.Select(p => $"{p.Key}={WmiValue.Format(p.Value)}"));
    }

    public class ManagementPath(string path)
    {
        public override string ToString() => path;
    }

    /// <summary>An instance of a WMI class; its methods are answered by the class's provider.</summary>
    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string namespacePath, string className)
        {
            NamespacePath = namespacePath;
            ClassName = className;
        }

        internal string NamespacePath { get; }
        internal string ClassName { get; }

        public ManagementPath Path => new($@"\\.\{NamespacePath}:{ClassName}");

        /// <summary>
        /// The method name is ignored, and the returned object starts empty and accepts any
        /// property name. The real class returns the method's declared in-parameters and rejects
        /// undeclared names.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName) => new();

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject? inParameters, object? options)
        {
            var outParameters = Providers.Invoke(this, methodName, inParameters ?? new());
            Machine.Trace("WMI", $@"{NamespacePath}:{ClassName}.{methodName}({inParameters})", outParameters.ToString());
            return outParameters;
        }
    }

    public class ManagementObjectCollection(IEnumerable<ManagementObject> objects) : IEnumerable, IDisposable
    {
        public IEnumerator GetEnumerator() => objects.GetEnumerator();
        public void Dispose() { }
    }

    public class ManagementScope(string path)
    {
        internal string Path { get; } = path;
    }

    public class SelectQuery(string queryString)
    {
        internal string QueryString { get; } = queryString;
    }

    /// <summary>Runs WQL of the form SELECT properties FROM Class [WHERE Property='value'].</summary>
    public class ManagementObjectSearcher(ManagementScope scope, SelectQuery query) : IDisposable
    {
        public ManagementObjectCollection Get()
        {
            // Only one quoted equality condition is accepted; other WQL throws here but is
            // accepted by real WMI. The select list is ignored, so all properties come back.
            var match = System.Text.RegularExpressions.Regex.Match(query.QueryString,
                @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'((?:[^'\\]|\\.)*)')?\s*$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }
            var instances = WmiRepository.GetInstances(scope.Path, match.Groups[1].Value);
            if (match.Groups[2].Success)
            {
                var value = System.Text.RegularExpressions.Regex.Replace(match.Groups[3].Value, @"\\(.)", "$1");
                instances = instances.Where(i => i.Properties.TryGetValue(match.Groups[2].Value, out var v) && string.Equals(v?.ToString(), value, StringComparison.OrdinalIgnoreCase));
            }
            return new(instances.ToList());
        }

        public void Dispose() { }
    }

    /// <summary>A WMI class given as "namespace:Class".</summary>
    public class ManagementClass(string path) : IDisposable
    {
        public ManagementObjectCollection GetInstances()
        {
            var separator = path.LastIndexOf(':');
            return new(WmiRepository.GetInstances(path[..separator], path[(separator + 1)..]).ToList());
        }

        public void Dispose() { }
    }
}
