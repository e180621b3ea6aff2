// Stand-in for the agent SDK's plug-in contracts and the client framework's platform helpers.
using System.Runtime.InteropServices;
using Torritix.Stubs;

namespace Torritix.GalveVex.Sdk.Common.PluginInterfaces
{
    public interface IAgent
    {
    }

    public interface IAgentPlugin
    {
        AgentPluginInfo GetAgentPluginInfo();
        void OnStartPlugin();
        void OnStopPlugin();
    }

    public class AgentPluginInfo
    {
        public string PluginName { get; init; } = "";
        public Guid PluginGuid { get; init; }
        public string PluginVersion { get; init; } = "";
        public string PluginDescription { get; init; } = "";
        public bool PluginEnabled { get; init; }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute(string guid, string name) : Attribute
    {
        public Guid Guid { get; } = Guid.Parse(guid);
        public string Name { get; } = name;
        public string Version { get; set; } = "";
        public string Description { get; set; } = "";
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    public enum InitializationState
    {
        Ready
    }

    public class InitializationStateEventArgs(InitializationState state) : EventArgs
    {
        public InitializationState State { get; } = state;
    }

    public interface IInitializationNotificationSupport
    {
        event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;
        ValueTask<InitializationState> GetCurrentInitializationStateAsync();
    }
}

namespace Torritix.Client.Framework.Common
{
    /// <summary>The simulated machine's architecture (machine.txt: arch=x64|arm64).</summary>
    public static class OSArchitecture
    {
        public static Architecture GetOSArchitecture() =>
            Machine.Lines("machine.txt").Any(l => l.Equals("arch=arm64", StringComparison.OrdinalIgnoreCase))
                ? Architecture.Arm64
                : Architecture.X64;
    }

    /// <summary>The simulated machine's registry (registry.txt: key lines "[full key name]", then "name=value").</summary>
    public static class RegistryHelper
    {
        public static RegistryKeyHelper? OpenRegistryKeyFromFullName(string fullName)
        {
            var lines = Machine.Lines("registry.txt").SkipWhile(l => !l.Equals($"[{fullName}]", StringComparison.OrdinalIgnoreCase)).ToList();
            return lines.Count == 0
                ? null
                : new(lines.Skip(1).TakeWhile(l => !l.StartsWith('[')).Select(l => l.Split('=', 2)).ToDictionary(p => p[0].Trim(), p => p[1].Trim()));
        }
    }

    public sealed class RegistryKeyHelper(IReadOnlyDictionary<string, string> values) : IDisposable
    {
        public object? GetValue(string name) => values.GetValueOrDefault(name);
        public void Dispose() { }
    }
}
