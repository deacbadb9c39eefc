using System.Runtime.InteropServices;

namespace CylaRen;

internal static partial class TaskbarProgress
{
    /// <summary>
    /// The shell's TaskbarList COM class; List() creates it and casts it to ITaskbarList3.
    /// </summary>
    [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090"), ClassInterface(ClassInterfaceType.None)]
    private class TaskbarInstance
    {
    }
}
