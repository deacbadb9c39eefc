using System.Runtime.InteropServices;

namespace CylaRen;

internal static class Program
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindow(string? cls, string title);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint h, int cmd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint h);
    // A background process may not take the focus on its own. Without this
    // the window only comes to the front once the taskbar button is pressed
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(uint pid);
    [DllImport("user32.dll")] private static extern bool PostMessageW(nint h, uint m, nint w, nint l);

    [STAThread]
    private static void Main()
    {
        // Shows the antivirus help dialog on its own for testing
        if (Environment.GetCommandLineArgs().Length > 1 && Environment.GetCommandLineArgs()[1] == "--avtest")
        { ApplicationConfiguration.Initialize(); AntivirusHelp.Show(null, "MSK.exe", AppContext.BaseDirectory.TrimEnd('\\'), () => false); return; }

        // Local, so only one signed in user account is checked since each has its own desktop
        using var mutex = new Mutex(true, @"Local\FensaRo.Launcher", out var created);
        // The mutex already existed, so another copy in this session may hold it.
        if (!created)
        {
            // Wait for the other copy, it might be in the middle of shutting down
            var free = false;
            try { free = mutex.WaitOne(TimeSpan.FromSeconds(4)); }
            catch (AbandonedMutexException) { free = true; }
            // The other copy is still running after 4 seconds. Bring it forward and exit.
            if (!free)
            {
                // Finds the window by its exact title, so this must match the main form's title.
                var current = FindWindow(null, "FensaRo Launcher");
                if (current != nint.Zero)
                {
                    GetWindowThreadProcessId(current, out var pid);
                    AllowSetForegroundWindow(pid);
                    // Posted without waiting, so a hung copy cannot block this one.
                    PostMessageW(current, MainForm.ShowMeMessage, nint.Zero, nint.Zero);
                    // A minimised window is restored before it is brought forward.
                    if (IsIconic(current)) ShowWindow(current, 9);
                    SetForegroundWindow(current);
                }
                return;
            }
        }
        Splash.Show();
        ApplicationConfiguration.Initialize();
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        // The using keeps the mutex held until Run returns, so later copies find it taken.
        Application.Run(new MainForm());
    }
}
