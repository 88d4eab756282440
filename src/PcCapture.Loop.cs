using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace StationShip;

public sealed partial class PcCapture
{
    const int SmCxScreen = 0, SmCyScreen = 1;     // GetSystemMetrics: the main screen's size
    const int Halftone = 4;                        // SetStretchBltMode: averaged when shrinking
    const uint SrcCopy = 0x00CC0020, CaptureBlt = 0x40000000;
    const uint RenderFullContent = 2;              // PrintWindow: also what the GPU draws

    // The capture thread. One 32-bit DIB of W x H, bottom row first as the texture wants it, in a
    // memory DC. Each pass shrinks the main screen (or the window, drawn by PrintWindow into a
    // bitmap of its own size) into it, copies the bits to _back with the alpha made opaque, and
    // hands them over in _front. Any failure, a missing user32/gdi32 too, ends up in Error.
    void Loop()
    {
        nint screen = 0, mem = 0, dib = 0, old = 0, win = 0, winBmp = 0, winOld = 0;
        int bw = 0, bh = 0;
        try
        {
            screen = GetDC(0);
            if (screen == 0) throw new InvalidOperationException("GetDC gave no screen");
            mem = CreateCompatibleDC(screen);
            var bi = new BITMAPINFO { biSize = 40, biWidth = W, biHeight = H, biPlanes = 1, biBitCount = 32 };
            dib = CreateDIBSection(mem, ref bi, 0, out nint bits, 0, 0);
            if (dib == 0 || bits == 0) throw new InvalidOperationException($"CreateDIBSection {W}x{H} failed");
            old = SelectObject(mem, dib);
            SetStretchBltMode(mem, Halftone);
            if (Window != 0) win = CreateCompatibleDC(screen);
            var clock = new Stopwatch();
            while (!_stop)
            {
                clock.Restart();
                bool drawn;
                if (Window == 0)
                {
                    drawn = StretchBlt(mem, 0, 0, W, H, screen, 0, 0, GetSystemMetrics(SmCxScreen), GetSystemMetrics(SmCyScreen), SrcCopy | CaptureBlt);
                    if (!drawn) throw new InvalidOperationException($"StretchBlt of the screen failed ({Marshal.GetLastWin32Error()})");
                }
                else
                {
                    if (!IsWindow(Window)) throw new InvalidOperationException("the window was closed");
                    // A minimised window draws nothing: no picture until it is back.
                    RECT r = default;
                    drawn = !IsIconic(Window) && GetWindowRect(Window, out r) && r.Right > r.Left && r.Bottom > r.Top;
                    if (drawn)
                    {
                        int ww = r.Right - r.Left, wh = r.Bottom - r.Top;
                        if (ww != bw || wh != bh)
                        {
                            if (winBmp != 0) { SelectObject(win, winOld); DeleteObject(winBmp); }
                            winBmp = CreateCompatibleBitmap(screen, ww, wh);
                            winOld = SelectObject(win, winBmp);
                            bw = ww; bh = wh;
                        }
                        if (!PrintWindow(Window, win, RenderFullContent)) throw new InvalidOperationException($"PrintWindow failed ({Marshal.GetLastWin32Error()})");
                        if (!StretchBlt(mem, 0, 0, W, H, win, 0, 0, bw, bh, SrcCopy)) throw new InvalidOperationException($"StretchBlt of the window failed ({Marshal.GetLastWin32Error()})");
                    }
                }
                if (drawn)
                {
                    GdiFlush();
                    Marshal.Copy(bits, _back, 0, _back.Length);
                    // GDI leaves the fourth byte at 0.
                    for (int i = 3; i < _back.Length; i += 4) _back[i] = 255;
                    lock (_lock)
                    {
                        Buffer.BlockCopy(_back, 0, _front, 0, _back.Length);
                        _fresh = true;
                    }
                    Frames++;
                    LastMs = clock.Elapsed.TotalMilliseconds;
                }
                // The rest of the frame's share of a second is slept, at least 1 ms.
                Thread.Sleep(Math.Max(1, (int)(1000f / Fps - clock.Elapsed.TotalMilliseconds)));
            }
        }
        catch (Exception e) { Error = $"{e.GetType().Name}: {e.Message}"; }
        finally
        {
            // Each handle is freed only if it was made, and a throw here is not the game's problem.
            try
            {
                if (winBmp != 0) { SelectObject(win, winOld); DeleteObject(winBmp); }
                if (win != 0) DeleteDC(win);
                if (old != 0) SelectObject(mem, old);
                if (dib != 0) DeleteObject(dib);
                if (mem != 0) DeleteDC(mem);
                if (screen != 0) ReleaseDC(0, screen);
            }
            catch { }
        }
    }
}
