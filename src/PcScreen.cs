/*
 * Turns the chosen PC screen mode into one shared texture that callers fetch through Frame. Set
 * and Restart only tear the capture down; the next Frame call starts it again with the current
 * Mode, Hwnd, Quality and Fps. Each Unity frame, Frame takes a new picture from PcCapture into a
 * pinned buffer, uploads it, and decides whether the picture is healthy, returning null while
 * there is no picture yet or it has gone stale. Stop frees the pin, the texture and the buffer
 * together.
 */
using System.Runtime.InteropServices;
using MelonLoader;
using UnityEngine;

namespace StationShip;

// The PC screen: off, the whole desktop, or one window, chosen in BoneMenu. The capture runs on
// its own thread (PcCapture) and each new picture is copied into one texture that every screen
// asking for it in the same frame shares.
static class PcScreen
{
    public enum Kind
    {
        Off,
        Desktop,
        Window,
    }

    public static Kind Mode = Kind.Off;
    public static nint Hwnd = nint.Zero;

    // quality is the size of the captured picture, framerate how often the capture thread runs
    public static readonly (string Name, int W, int H)[] Qualities =
        [("LOW", 854, 480), ("MEDIUM", 1280, 720), ("HIGH", 1920, 1080)];

    public static readonly int[] FpsSteps = [10, 15, 20, 30];

    /// <summary>
    /// With no saved setting the index defaults to 1 (MEDIUM, 1280x720 and 15 fps); out-of-range
    /// saved values are clamped to the nearest entry.
    /// </summary>
    public static int Quality => Mathf.Clamp(StationMod.PrefPcQuality?.Value ?? 1, 0, Qualities.Length - 1);
    public static int Fps => FpsSteps[Mathf.Clamp(StationMod.PrefPcFps?.Value ?? 1, 0, FpsSteps.Length - 1)];

    /// <summary>
    /// Starts at -1 so the first Frame call never matches Time.frameCount and always does the full
    /// update.
    /// </summary>
    static int _frame = -1;
    static string _problem = "", _said = "";

    public static string Problem => _problem;

    public static string Word => Mode switch
    {
        Kind.Desktop => "DESKTOP", Kind.Window => "WINDOW", _ => "OFF",
    };

    public static void Set(Kind mode, nint hwnd)
    {
        Mode = mode;
        Hwnd = hwnd;
        // Stopping here means the next Frame call starts a fresh capture with the new mode and
        // window.
        Stop($"changed in BoneMenu");
        MelonLogger.Msg($"[StationShip] PC SCREEN: {(mode == Kind.Desktop ? "the whole desktop" : mode == Kind.Window ? "one window" : "off")} " +
            $"({Qualities[Quality].Name} {Qualities[Quality].W}x{Qualities[Quality].H}, {Fps} fps). It stays on this PC: nothing is sent to anyone");
    }

    // Quality or framerate changed: the capture thread has to restart at the new size
    public static void Restart()
    {
        // Start reads Quality and Fps, so stopping is enough: the next Frame call rebuilds buffer,
        // texture and capture at the new settings.
        if (Mode != Kind.Off) Stop("quality or fps changed");
    }

    public static Texture2D? Frame()
    {
        // Once per frame however many screens ask
        if (Time.frameCount == _frame) return _problem.Length == 0 && _lastFrameAt > 0 ? _tex : null;
        _frame = Time.frameCount;

        if (Mode == Kind.Off)
        {
            if (_cap != null) Stop("turned off");
            _problem = "";
            return null;
        }

        try
        {
            if (_cap == null) Start();
            // Start may throw before _cap is set, but that lands in the catch below; this guard
            // returns null if _cap is still missing.
            if (_cap == null) return null;

            if (_cap.TakeFrame(_buf!)) // the capture itself is on its own thread
            {
                // The pinned address of _buf is passed, so Unity reads the bytes TakeFrame just
                // wrote; BGRA32 at w*h*4 bytes matches the buffer size exactly.
                _tex!.LoadRawTextureData(_pin.AddrOfPinnedObject(), _buf!.Length);
                _tex.Apply(false); // no mipmaps
                _lastFrameAt = Time.unscaledTime;
            }
            // The first matching reason wins: a capture error, no picture within 3 s of starting,
            // or no new picture for over 3 s; otherwise the problem clears.
            if (_cap.Error.Length > 0) Fail(_cap.Error);
            else if (_lastFrameAt <= 0 && Time.unscaledTime - _startedAt > 3f) Fail("no picture from Windows after 3 s");
            else if (_lastFrameAt > 0 && Time.unscaledTime - _lastFrameAt > 3f) Fail("the picture stopped coming");
            else _problem = "";

            if (Time.unscaledTime >= _nextReport)
            {
                _nextReport = Time.unscaledTime + 10;
                long frames = _cap.Frames;
                // The frame count is a difference over the last 10 s, so 150 new frames logs as
                // 15.0/s.
                MelonLogger.Msg($"[StationShip] PC SCREEN: {frames - _reported} frames in the last 10 s ({(frames - _reported) / 10f:F1}/s, {_cap.LastMs:F0} ms each on its own thread){(_problem.Length > 0 ? ", " + _problem : "")}");
                _reported = frames;
            }
            return _problem.Length == 0 && _lastFrameAt > 0 ? _tex : null;
        }
        catch (System.Exception e)
        {
            Fail($"{e.GetType().Name}: {e.Message}");
            Stop("an error");
            // Mode is forced off, so later calls return null without retrying until Set chooses a
            // mode again.
            Mode = Kind.Off;
            return null;
        }
    }

    static void Fail(string why)
    {
        _problem = why;
        // Each reason is logged once; the same reason repeating stays quiet until a different one
        // appears or Start resets _said.
        if (why != _said)
        {
            _said = why;
            MelonLogger.Warning("[StationShip] PC SCREEN UNAVAILABLE: " + why);
        }
    }

    static void Start()
    {
        var (_, w, h) = Qualities[Quality];
        _buf = new byte[w * h * 4];
        // Pinning keeps the array in place so AddrOfPinnedObject stays valid for every upload
        // until Stop frees it.
        _pin = GCHandle.Alloc(_buf, GCHandleType.Pinned);
        _tex = new Texture2D(w, h, TextureFormat.BGRA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.DontUnloadUnusedAsset,
        };
        // For the whole desktop 0 is passed instead of a window handle.
        _cap = new PcCapture(Mode == Kind.Window ? Hwnd : 0, w, h, Fps);
        _cap.Start();
        _startedAt = Time.unscaledTime;
        _lastFrameAt = -1;
        _nextReport = Time.unscaledTime + 10;
        // A new PcCapture counts Frames from 0, so the rate report starts from 0 too.
        _reported = 0;
        _problem = "";
        _said = "";
        MelonLogger.Msg($"[StationShip] PC SCREEN: capture started, {w}x{h} at {Fps} fps");
    }

    public static void Stop(string why)
    {
        // Does nothing when no capture exists, so Restart and Set can call it whatever the state.
        if (_cap == null) return;
        try { _cap.Dispose(); } catch { }
        _cap = null;
        if (_pin.IsAllocated) _pin.Free();
        if (_tex != null) { Object.Destroy(_tex); _tex = null; }
        _buf = null;
        // Reset so cached calls in the same Unity frame return null instead of the destroyed
        // texture.
        _lastFrameAt = -1;
        MelonLogger.Msg($"[StationShip] PC SCREEN: capture stopped ({why})");
    }

    static PcCapture? _cap;
    static Texture2D? _tex;
    static byte[]? _buf;
    static GCHandle _pin;
    static float _startedAt, _lastFrameAt, _nextReport;
    static long _reported;
}
