/*
 * Shows progress on the window's taskbar button through the shell's ITaskbarList3 COM interface,
 * and can flash the button through FlashWindowEx. The COM object is created on the first Set and
 * then cached. Every call swallows exceptions, so a failure never reaches the caller.
 */
using System.Runtime.InteropServices;

namespace CylaRen;

// taskbar button progress over plain COM - WinForms has no TaskbarItemInfo
internal static partial class TaskbarProgress
{
    public enum State { None = 0, Indeterminate = 1, Normal = 2, Error = 4, Paused = 8 }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

    private struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    private static ITaskbarList3? _list;
    /// <summary>
    /// After one failed creation or HrInit, this stays true for the whole process and Set never
    /// tries again.
    /// </summary>
    private static bool _failed;

    private static ITaskbarList3? List()
    {
        if (_list != null || _failed) return _list;
        try { _list = (ITaskbarList3)new TaskbarInstance(); _list.HrInit(); }
        catch { _failed = true; _list = null; }
        return _list;
    }

    public static void Set(IntPtr hwnd, State state, float fraction = 0)
    {
        try
        {
            var t = List();
            if (t == null || hwnd == IntPtr.Zero) return;
            t.SetProgressState(hwnd, state);
            // Only states that draw a bar get a value. The fraction is clamped and scaled to
            // thousandths, so 0.4567 becomes 456 of 1000.
            if (state == State.Normal || state == State.Error || state == State.Paused)
                t.SetProgressValue(hwnd, (ulong)(Math.Clamp(fraction, 0f, 1f) * 1000), 1000);
        }
        catch { }
    }

    // flashes the taskbar button until the window comes to the foreground
    public static void Flash(IntPtr hwnd)
    {
        try
        {
            var info = new FLASHWINFO { hwnd = hwnd, dwFlags = 0x0F, uCount = uint.MaxValue }; // all + timernofg
            info.cbSize = (uint)Marshal.SizeOf(info);
            FlashWindowEx(ref info);
        }
        catch { }
    }

    /// <summary>
    /// COM calls map to vtable slots by declaration order. The methods inherited from ITaskbarList
    /// and ITaskbarList2 must stay listed in this order, ahead of the two progress methods.
    /// </summary>
    [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        void HrInit();
        void AddTab(IntPtr hwnd);
        void DeleteTab(IntPtr hwnd);
        void ActivateTab(IntPtr hwnd);
        void SetActiveAlt(IntPtr hwnd);
        void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fFullscreen);
        void SetProgressValue(IntPtr hwnd, ulong ullCompleted, ulong ullTotal);
        void SetProgressState(IntPtr hwnd, State state);
    }
}
