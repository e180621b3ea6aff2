using System.Runtime.InteropServices;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

// The simulated machine is one per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Tests;

/// <summary>
/// The simulated machine the tests run on (CPS_MACHINE: x64 by default, or arm64), and copies of it with a file changed.
/// </summary>
internal static class TestMachine
{
    public static readonly IDtpLog Log = DtpLog.Create("Test");

    /// <summary>
    /// Read once at load, so WithChanged can restore the original machine after pointing the
    /// environment at a copy.
    /// </summary>
    private static readonly string? Name = Environment.GetEnvironmentVariable("CPS_MACHINE");

    public static bool IsArm => Name == "arm64";

    /// <summary>The value the x64 machine's files give, or the Arm64 machine's.</summary>
    public static T Expect<T>(T x64, T arm64) => IsArm ? arm64 : x64;

    public static CommonPlatformServices CreatePlugin() => new(new Agent());

    /// <summary>
    /// Runs on a copy of the machine whose file is changed by the edit; the plug-in's caches are emptied after it.
    /// The test gets the copy's folder.
    /// </summary>
    public static void WithChanged(string file, Func<string, string> edit, Action<string> test)
    {
        // An unset or empty CPS_MACHINE means the x64 machine.
        var source = Path.Combine(AppContext.BaseDirectory, "machine", string.IsNullOrEmpty(Name) ? "x64" : Name);
        var copy = Directory.CreateTempSubdirectory("cps-machine-").FullName;
        foreach (var path in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(copy, Path.GetRelativePath(source, path));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(path, target);
        }
        var changed = Path.Combine(copy, file);
        // A file the machine lacks is created from the edit of an empty string.
        File.WriteAllText(changed, edit(File.Exists(changed) ? File.ReadAllText(changed) : ""));
        try
        {
            // Inside try so that the environment, the caches and the copy are restored even when
            // the test fails.
            SetMachine(copy);
            test(copy);
        }
        finally
        {
            SetMachine(Name);
            // Values cached from the copy would otherwise answer later tests.
            CpsCache.Clear();
            Directory.Delete(copy, true);
        }
    }

    /// <summary>
    /// Sets CPS_MACHINE for the managed stand-ins and for the native ones, which read the process environment.
    /// </summary>
    private static void SetMachine(string? machine)
    {
        Environment.SetEnvironmentVariable("CPS_MACHINE", machine);
        // .NET on Unix keeps its own copy of the environment, so native code sees the change only
        // through libc's setenv and unsetenv.
        _ = machine == null ? unsetenv("CPS_MACHINE") : setenv("CPS_MACHINE", machine, 1);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [DllImport("libc")]
    private static extern int unsetenv(string name);

    private sealed class Agent : IAgent
    {
    }
}
