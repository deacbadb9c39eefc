using System.Runtime.InteropServices;

namespace CylaRen;

// keeps the PC from idle sleep while alive; display sleep is still allowed
internal sealed class KeepAwake : IDisposable
{
    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    public KeepAwake()
    {
        // ES_CONTINUOUS keeps the flag set until changed; without it the call would only reset the
        // idle timer once.
        try { SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED); } catch { }
    }

    public void Dispose()
    {
        // The state belongs to the calling thread, so this must run on the thread that constructed
        // the object.
        try { SetThreadExecutionState(ES_CONTINUOUS); } catch { }
    }
}
