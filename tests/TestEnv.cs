using System.Reflection;
using System.Runtime.CompilerServices;

namespace CylaRen.Tests;

internal static class TestEnv
{
    /// <summary>
    /// Runs before any launcher type is touched: the per-user files (accounts, the Defender list)
    /// go to a folder of this run, never the user's own.
    /// </summary>
    [ModuleInitializer]
    internal static void Isolate() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fensaro-tests", Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>A click as the control itself raises it.</summary>
    public static void Click(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, [EventArgs.Empty]);
}
