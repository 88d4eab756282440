/*
 * Captures the desktop or a single window into buffers of W by H pixels at four bytes each, with
 * the work running on a background thread that Start launches once. _front and _back are allocated
 * at the same size; _lock guards _front together with the _fresh flag, so a caller using either
 * TakeFrame overload gets each picture at most once and never a half-copied one. Dispose asks the
 * thread to stop and waits only briefly, and Windows lists the top-level windows a caller can
 * offer for capture.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace StationShip;

// Grabs the desktop or one window with GDI on a background thread. The newest picture waits in
// _front until TakeFrame copies it out, so the game never waits on Windows.
public sealed partial class PcCapture : IDisposable
{
    /// <summary>
    /// W and H fix the size of both buffers at W*H*4 bytes each, so 1280x720 gives 3,686,400 bytes
    /// per buffer.
    /// </summary>
    public readonly int W, H;
    public readonly nint Window;
    public readonly float Fps;

    readonly byte[] _front, _back;
    /// <summary>
    /// True while _front holds a picture no caller has taken yet; both TakeFrame overloads clear it
    /// under _lock.
    /// </summary>
    bool _fresh;
    bool _stop;
    Thread? _thread;
    readonly object _lock = new();

    [DllImport("user32.dll")] static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int i);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, nint lp);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] static extern bool IsWindow(nint h);
    [DllImport("user32.dll")] static extern bool IsIconic(nint h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(nint h, StringBuilder s, int n);
    [DllImport("user32.dll")] static extern int GetWindowTextLength(nint h);
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint h, out RECT r);
    [DllImport("user32.dll", SetLastError = true)] static extern bool PrintWindow(nint h, nint dc, uint flags);
    [DllImport("gdi32.dll")] static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] static extern nint CreateCompatibleBitmap(nint dc, int w, int h);
    [DllImport("gdi32.dll")] static extern nint CreateDIBSection(nint dc, ref BITMAPINFO bi, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] static extern nint SelectObject(nint dc, nint o);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint o);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] static extern int SetStretchBltMode(nint dc, int mode);
    [DllImport("gdi32.dll", SetLastError = true)] static extern bool StretchBlt(nint dst, int x, int y, int w, int h, nint src, int sx, int sy, int sw, int sh, uint rop);
    [DllImport("gdi32.dll")] static extern bool GdiFlush();

    public long Frames { get; private set; }
    public double LastMs { get; private set; }
    /// <summary>
    /// Becomes false as soon as Dispose sets _stop, before the thread has actually ended, and also
    /// if the thread has exited on its own.
    /// </summary>
    public bool Running => _thread != null && _thread.IsAlive && !_stop;
    public string Error { get; private set; } = "";

    public PcCapture(nint window, int w, int h, float fps)
    {
        Window = window;
        W = w;
        H = h;
        // Clamped to 1..60, so a requested 0 becomes 1 and 120 becomes 60.
        Fps = Math.Max(1f, Math.Min(60f, fps));
        _front = new byte[w * h * 4];
        _back = new byte[w * h * 4];
    }

    public void Start()
    {
        // A second Start while a thread exists does nothing, so one instance runs at most one
        // capture thread.
        if (_thread != null) return;
        // A background thread does not keep the process alive at exit, and below-normal priority
        // lets other threads run first when CPU time is short.
        _thread = new Thread(Loop)
        {
            IsBackground = true,
            Name = "MeridianArk PC screen",
            Priority = ThreadPriority.BelowNormal,
        };
        _thread.Start();
    }

    // Copies the newest picture out if there is one the caller has not had yet
    public bool TakeFrame(byte[] dst)
    {
        lock (_lock)
        {
            if (!_fresh) return false;
            // dst must hold at least W*H*4 bytes. The copy happens inside the lock, so _front
            // cannot change mid-copy, and a second call before a new picture arrives returns
            // false.
            Buffer.BlockCopy(_front, 0, dst, 0, _front.Length);
            _fresh = false;
            return true;
        }
    }

    public bool TakeFrame(nint dst)
    {
        lock (_lock)
        {
            if (!_fresh) return false;
            // Same as the array overload but into unmanaged memory; Marshal.Copy cannot check the
            // size here, so dst must point to at least W*H*4 writable bytes.
            Marshal.Copy(_front, 0, dst, _front.Length);
            _fresh = false;
            return true;
        }
    }

    public void Dispose()
    {
        _stop = true;
        // Waits at most 500 ms; a thread still running after that is left to finish on its own,
        // and any exception from Join is swallowed.
        try { _thread?.Join(500); } catch { }
        _thread = null;
    }

    // Visible, not minimised, titled windows big enough to be worth showing
    public static List<(nint, string)> Windows()
    {
        var list = new List<(nint, string)>();
        // EnumWindows calls the lambda once per top-level window and returns only after all of
        // them, so list is complete on return; returning true keeps the enumeration going.
        EnumWindows((h, _) =>
        {
            if (!IsWindowVisible(h) || IsIconic(h)) return true;
            int len = GetWindowTextLength(h);
            if (len == 0) return true;
            // One extra character of capacity leaves room for the terminating null GetWindowText
            // writes, so the whole title fits.
            var title = new StringBuilder(len + 1);
            GetWindowText(h, title, title.Capacity);
            GetWindowRect(h, out RECT r);
            // Windows under 200 pixels wide or 150 tall are skipped; a 180x400 tool window, for
            // example, is dropped.
            if (r.Right - r.Left < 200 || r.Bottom - r.Top < 150) return true;
            list.Add((h, title.ToString()));
            return true;
        }, nint.Zero);
        return list;
    }

    /// <summary>
    /// Fields follow the Win32 BITMAPINFOHEADER in order, then one int for the first colour-table
    /// entry; the struct's default sequential layout is what is marshalled, so fields must not be
    /// reordered.
    /// </summary>
    struct BITMAPINFO
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
        public int bmiColors;
    }

    delegate bool EnumProc(nint hwnd, nint lp);

    /// <summary>
    /// Right and Bottom lie just past the window, so Right - Left is the width in pixels.
    /// </summary>
    struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
