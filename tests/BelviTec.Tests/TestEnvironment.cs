using System.Runtime.CompilerServices;
using Xunit;

// The program keeps its database, settings and licence in process-wide singletons: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelviTec.Tests;

/// <summary>
/// Points the program's ApplicationData (XDG_CONFIG_HOME on Linux) and Documents at a temporary
/// folder before any settings, licence or database class is touched, so no test reads or writes
/// the real user's data.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "belvitec-tests-" + Guid.NewGuid().ToString("N"));

    public static string AppDataDir => Path.Combine(Root, "config", "BelviTec");

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("HOME", Root);
    }
}
