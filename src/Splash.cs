namespace CylaRen;

using System.Runtime.InteropServices;

// Instant native startup splash rendered on its own thread via direct
// GDI calls (no WinForms form construction), so startup shows something
// within the first frames, before the real forms are built.
internal static class Splash
{
    private static nint _hwnd;
    private static int _closeRequested;
    /// <summary>
    /// Held in a field so the delegate stays reachable. Native code keeps only a function pointer,
    /// and a collected delegate would break message dispatch.
    /// </summary>
    private static WndProc _proc = null!;
    private static nint _bg, _border, _accent, _font, _fontSmall;

    /// <summary>
    /// Blocks at most 500 ms for the window to be created, then returns regardless.
    /// </summary>
    public static void Show()
    {
        var ready = new ManualResetEventSlim();
        var t = new Thread(() =>
        {
            // Any failure releases the waiter early instead of holding startup for the full
            // timeout.
            try { Run(ready); }
            catch { ready.Set(); }
        })
        { IsBackground = true, Name = "splash" };
        // A background thread, so a splash left open does not keep the process alive.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait(500);
    }

    /// <summary>
    /// Posts rather than destroying directly, because only the creating thread may destroy a
    /// window. Before creation the request is kept, and the window closes itself once it exists.
    /// </summary>
    public static void Close()
    {
        Interlocked.Exchange(ref _closeRequested, 1);
        if (_hwnd != nint.Zero)
        {
            PostMessageW(_hwnd, 0x0010, nint.Zero, nint.Zero); // WM_CLOSE
        }
    }

    private static void Run(ManualResetEventSlim ready)
    {
        _bg = CreateSolidBrush(0x28160D); // #0D1628 dark navy (COLORREF = BGR)
        _border = CreatePen(0, 1, 0x64402E); // subtle border
        _accent = CreateSolidBrush(0xFF8C2F); // #2F8CFF azure accent
        // A negative height selects by character height. 800 is extra-bold, 1 is DEFAULT_CHARSET
        // and 5 is CLEARTYPE_QUALITY.
        _font = CreateFontW(-28, 0, 0, 0, 800, 0, 0, 0, 1, 0, 0, 5, 0, "Segoe UI");
        _fontSmall = CreateFontW(-14, 0, 0, 0, 400, 0, 0, 0, 1, 0, 0, 5, 0, "Segoe UI");
        _proc = Proc;

        var wc = new WNDCLASS
        {
            lpfnWndProc = _proc,
            hInstance = GetModuleHandleW(nint.Zero),
            lpszClassName = "FensaRoSplash",
            hCursor = nint.Zero,
        };
        RegisterClassW(ref wc);

        int w = 340, h = 120;
        // Centred on the primary screen (SM_CXSCREEN, SM_CYSCREEN). A 1920-wide screen gives x =
        // (1920 - 340) / 2 = 790.
        int sx = (GetSystemMetrics(0) - w) / 2, sy = (GetSystemMetrics(1) - h) / 2;
        // 0x88 is WS_EX_TOPMOST | WS_EX_TOOLWINDOW: on top, with no taskbar button. 0x9000_0000 is
        // WS_POPUP | WS_VISIBLE: no caption or frame.
        _hwnd = CreateWindowExW(0x88, "FensaRoSplash", "FensaRo", 0x9000_0000,
            sx, sy, w, h, nint.Zero, nint.Zero, wc.hInstance, nint.Zero);

        // Signalled before the null check so a failed create never leaves Show waiting.
        ready.Set();
        if (_hwnd == nint.Zero) return;

        // Round the window, then pump messages until closed.
        SetWindowRgn(_hwnd, CreateRoundRectRgn(0, 0, w + 1, h + 1, 24, 24), true);
        // Close ran while the window was still being created: it saw no window to post to.
        if (Volatile.Read(ref _closeRequested) != 0) PostMessageW(_hwnd, 0x0010, nint.Zero, nint.Zero); // WM_CLOSE
        // GetMessage returns 0 on WM_QUIT and -1 on error; both end the loop and the thread.
        while (GetMessageW(out var msg, nint.Zero, 0, 0) > 0)
        {
            TranslateMessage(ref msg);
            DispatchMessageW(ref msg);
        }
    }

    private static nint Proc(nint h, uint msg, nint w, nint l)
    {
        switch (msg)
        {
            case 0x000F: // WM_PAINT
                {
                    var dc = BeginPaint(h, out var ps);
                    GetClientRect(h, out var rc);
                    FillRect(dc, ref rc, _bg);
                    // The border pen plus NULL_BRUSH (stock object 5) makes RoundRect draw only
                    // the outline over the fill. Its 24px corners match the window region.
                    SelectObject(dc, _border);
                    // Border rounded rectangle
                    SelectObject(dc, GetStockObject(5));
                    RoundRect(dc, 0, 0, rc.R, rc.B, 24, 24);

                    // TRANSPARENT mode draws text without a background box over the navy fill.
                    SetBkMode(dc, 1);

                    // "Azure" + "MS" with different colors, proportionally centered
                    SelectObject(dc, _font);
                    GetTextExtentPoint32W(dc, "Azure", 5, out var sz1);
                    GetTextExtentPoint32W(dc, "MS", 2, out var sz2);
                    // Both words are measured in the title font and centred as one run. Widths of
                    // 70 and 40 in 340px give x = 115.
                    int titleX = (rc.R - sz1.cx - sz2.cx) / 2;

                    // "Azure" white #FFFFFF
                    var rc1 = new RECT { L = titleX, T = 22, R = titleX + sz1.cx + 4, B = 22 + sz1.cy };
                    SetTextColor(dc, 0xFFFFFF);
                    // 0x20 is DT_SINGLELINE. The rectangle gets 4px of slack past the measured
                    // width.
                    DrawTextW(dc, "Azure", -1, ref rc1, 0x20);

                    // "MS" sky #38BDF8
                    var rc2 = new RECT { L = titleX + sz1.cx, T = 22, R = titleX + sz1.cx + sz2.cx + 4, B = 22 + sz1.cy };
                    // The second word starts exactly at the first word's measured end, so the two
                    // read as one title.
                    SetTextColor(dc, 0xF8BD38);
                    DrawTextW(dc, "MS", -1, ref rc2, 0x20);

                    // Subtitle centered
                    SetTextColor(dc, 0xD0B09F);
                    SelectObject(dc, _fontSmall);
                    var rc3 = new RECT { L = 0, T = 68, R = rc.R, B = 90 };
                    // 0x21 adds DT_CENTER to DT_SINGLELINE.
                    DrawTextW(dc, "Starting the launcher…", -1, ref rc3, 0x21);

                    // Accent bar (60px wide, 3px tall) under subtitle
                    var accent = new RECT { L = (rc.R / 2) - 30, T = 98, R = (rc.R / 2) + 30, B = 101 };
                    FillRect(dc, ref accent, _accent);

                    EndPaint(h, ref ps);
                    return nint.Zero;
                }
            // Destroying here, on the splash thread, is what triggers WM_DESTROY.
            case 0x0010: // WM_CLOSE
                DestroyWindow(h);
                return nint.Zero;
            // Clearing _hwnd turns later Close calls into no-ops; the quit message ends the
            // GetMessage loop.
            case 0x0002: // WM_DESTROY
                _hwnd = nint.Zero;
                PostQuitMessage(0);
                return nint.Zero;
            default:
                return DefWindowProcW(h, msg, w, l);
        }
    }

    private delegate nint WndProc(nint h, uint msg, nint w, nint l);

    /// <summary>
    /// Field order must match native WNDCLASS, and the Unicode charset matches RegisterClassW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASS
    {
        public uint style;
        public WndProc lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public string lpszMenuName, lpszClassName;
    }

    private struct MSG
    {
        public nint h;
        public uint m;
        public nint w, l;
        public uint t;
        public int x, y;
    }

    /// <summary>
    /// BeginPaint writes the whole native structure, so the 32-byte tail is needed to match its
    /// size.
    /// </summary>
    private struct PAINTSTRUCT
    {
        public nint hdc;
        public int fErase;
        public RECT rc;
        public int a, b;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] r;
    }

    private struct RECT
    {
        public int L, T, R, B;
    }

    private struct SIZE
    {
        public int cx, cy;
    }

    #region Win32 interop
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClassW(ref WNDCLASS c);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowExW(uint ex, string cls, string title, uint style,
        int x, int y, int w, int h, nint p, nint menu, nint inst, nint param);

    [DllImport("user32.dll")] private static extern nint DefWindowProcW(nint h, uint m, nint w, nint l);

    [DllImport("user32.dll")] private static extern int GetMessageW(out MSG m, nint h, uint a, uint b);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG m);
    [DllImport("user32.dll")] private static extern nint DispatchMessageW(ref MSG m);
    [DllImport("user32.dll")] private static extern bool PostMessageW(nint h, uint m, nint w, nint l);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint h);
    [DllImport("user32.dll")] private static extern void PostQuitMessage(int c);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int i);
    [DllImport("user32.dll")] private static extern nint BeginPaint(nint h, out PAINTSTRUCT ps);
    [DllImport("user32.dll")] private static extern bool EndPaint(nint h, ref PAINTSTRUCT ps);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint h, out RECT r);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int DrawTextW(nint dc, string s, int n, ref RECT r, uint f);
    [DllImport("user32.dll")] private static extern int FillRect(nint dc, ref RECT r, nint br);
    [DllImport("user32.dll")] private static extern int FrameRect(nint dc, ref RECT r, nint br);

    [DllImport("gdi32.dll")] private static extern nint CreateSolidBrush(int rgb);
    [DllImport("gdi32.dll")] private static extern int SetTextColor(nint dc, int rgb);
    [DllImport("gdi32.dll")] private static extern int SetBkMode(nint dc, int m);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint o);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateFontW(int h, int w, int e, int o, int weight,
        uint i, uint u, uint s, uint cs, uint op, uint cp, uint q, uint pf, string face);
    [DllImport("gdi32.dll")] private static extern nint GetStockObject(int i);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetTextExtentPoint32W(nint dc, string s, int n, out SIZE sz);
    [DllImport("gdi32.dll")] private static extern nint CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h);
    [DllImport("gdi32.dll")] private static extern nint CreatePen(int style, int width, int rgb);
    [DllImport("gdi32.dll")] private static extern bool RoundRect(nint dc, int l, int t, int r, int b, int w, int h);

    [DllImport("user32.dll")] private static extern int SetWindowRgn(nint h, nint rgn, bool redraw);
    [DllImport("kernel32.dll")] private static extern nint GetModuleHandleW(nint n);
    #endregion
}
