// Stand-in helper: finds the simulated machine's files for the stand-ins in stubs/.
// CPS_MACHINE names a machine folder under machine/ beside the program (default x64) or gives a path.
namespace Torritix.Stubs;

internal static class Machine
{
    public static string Directory
    {
        get
        {
            var name = Environment.GetEnvironmentVariable("CPS_MACHINE");
            if (string.IsNullOrEmpty(name))
            {
                name = "x64";
            }
            return name.Contains('/') ? Path.GetFullPath(name) : Path.Combine(AppContext.BaseDirectory, "machine", name);
        }
    }

    /// <summary>Lines of a machine file without blanks and # comments; none when the file is missing.</summary>
    public static IEnumerable<string> Lines(string file)
    {
        var path = Path.Combine(Directory, file);
        return File.Exists(path)
            ? File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#'))
            : [];
    }

    /// <summary>With CPS_TRACE=1 writes a device request and its answer to stderr.</summary>
    public static void Trace(string device, string request, string answer)
    {
        if (Environment.GetEnvironmentVariable("CPS_TRACE") == "1")
        {
            Console.Error.WriteLine($"[{device}] {request} => {answer}");
        }
    }
}
