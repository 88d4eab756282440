using System.Collections.Generic;
using UnityEngine;

namespace StationShip;

/// <summary>The movie corner's one shared set of dials.
/// The clock is a position at a moment plus a rate, so pausing, jumping, seeking and scrubbing all rebase it, and everyone watching lands on the same frame.
/// One movie at a time and one clock: a new pick starts from the top everywhere.</summary>
public sealed class MovieState
{
    public string Id = "";
    public bool Playing;
    public bool ScreenOn = true;
    public float Volume = 0.8f;

    /// <summary>Where the clock stands, at time <see cref="At" />.</summary>
    public float Pos;

    /// <summary>
    /// The time Pos was taken at; Now runs forward from this at Rate.
    /// </summary>
    public float At;

    /// <summary>Seconds of movie per second while scrubbing (negative rewinds); 0 plays or holds.</summary>
    public float Scrub;

    /// <summary>Hold seconds under which a skip press is a tap (play/pause).</summary>
    public const float TapSecs = 0.45f;

    /// <summary>Seconds one jump skips.</summary>
    public const float JumpSecs = 30f;

    /// <summary>
    /// A scrub overrides play or pause: while scrubbing the clock moves at the scrub rate even when
    /// paused.
    /// </summary>
    public float Rate => Scrub != 0f ? Scrub : (Playing ? 1f : 0f);

    /// <summary>The clock at time <paramref name="t" />, kept inside the movie.</summary>
    public float Now(float t, float length = -1f)
    {
        // Example: Pos 100 at At 10, playing; at t 15 the clock reads 105. Scrubbing at -8 it
        // reads 60.
        var p = Pos + (t - At) * Rate;
        if (p < 0f) p = 0f;
        // A length of zero or less means unknown, and only the floor of zero is kept.
        if (length > 0f && p > length) p = length;
        return p;
    }

    /// <summary>
    /// Fixes the clock at the current reading, so a new rate or position starts from where it is
    /// now.
    /// </summary>
    private void Rebase(float t, float length) { Pos = Now(t, length); At = t; }

    /// <summary>A new movie: start from the top everywhere, now.</summary>
    public void Select(float t, string id)
    {
        Id = id ?? "";
        Pos = 0f;
        At = t;
        Scrub = 0f;
        // An empty id selects nothing and leaves the clock stopped.
        Playing = Id.Length > 0;
        ScreenOn = true;       // picking a movie turns the screen on
    }

    /// <summary>Pause or resume from where it is now.</summary>
    public void Toggle(float t, float length)
    {
        Rebase(t, length);
        Scrub = 0f;
        if (Id.Length == 0) return;
        if (!Playing && length > 0f && Pos >= length - 0.5f) Pos = 0f;   // at the end, play starts over
        Playing = !Playing;
        ScreenOn = true;
    }

    /// <summary>
    /// Jumps past either end stop at 0 or the length.
    /// </summary>
    public void Jump(float t, float d, float length) { Rebase(t, length); Pos = Clamp(Pos + d, length); }

    public void Seek(float t, float to, float length) { Rebase(t, length); Pos = Clamp(to, length); }

    /// <summary>The skip arrows while held: negative rewinds, 0 plays or holds, at most 8x either way.</summary>
    public void SetScrub(float t, float rate, float length)
    {
        Rebase(t, length);
        Scrub = Mathf.Clamp(rate, -8f, 8f);
    }

    /// <summary>How long a button has been held to the scrub rate: 0 for a tap, then 2x, 4x and 8x.</summary>
    public static float ScrubRate(float held)
    {
        if (held < TapSecs) return 0f;
        if (held < 1.5f) return 2f;
        if (held < 3f) return 4f;
        return 8f;
    }

    public void SetVolume(float v) => Volume = Mathf.Clamp01(v);

    public void ScreenToggle(float t, float length)
    {
        Rebase(t, length);
        Scrub = 0f;
        ScreenOn = !ScreenOn;
        if (!ScreenOn) Playing = false;   // every display is off: the clock stops too
    }

    /// <summary>True once the clock has run to the end while moving forward.</summary>
    public bool AtEnd(float t, float length) => length > 0f && Rate > 0f && Now(t, length) >= length - 0.05f;

    /// <summary>The movie ran out: stop it at the end.</summary>
    public void Ended(float length)
    {
        Pos = length;
        Playing = false;
        Scrub = 0f;
    }

    /// <summary>
    /// The floor at 0 always holds; the upper bound only when the length is known.
    /// </summary>
    private static float Clamp(float p, float length) => Mathf.Max(0f, length > 0f ? Mathf.Min(p, length) : p);

    /// <summary>"41:23", or "1:02:07" from an hour on.</summary>
    public static string Clock(float s)
    {
        // Negative times show as 0:00.
        var whole = System.Math.Max(0, (int)System.Math.Floor(s));
        if (whole < 3600) return $"{whole / 60}:{whole % 60:D2}";
        return $"{whole / 3600}:{whole / 60 % 60:D2}:{whole % 60:D2}";
    }

    /// <summary>The entry <paramref name="dir" /> steps on from <paramref name="cur" />, wrapping both ways; the first or last when it isn't in the list.</summary>
    public static string Step(IList<string> list, string cur, int dir)
    {
        if (list == null || list.Count == 0) return "";
        var i = -1;
        for (var k = 0; k < list.Count; k++)
            if (string.Equals(list[k], cur, System.StringComparison.OrdinalIgnoreCase)) { i = k; break; }
        if (i < 0) return list[dir >= 0 ? 0 : list.Count - 1];
        var n = list.Count;
        // The double modulo keeps the index positive when stepping back. Example: 5 entries, index
        // 0, step -1 gives 4.
        return list[((i + dir) % n + n) % n];
    }

    /// <summary>1 = playing, 2 = screen on.</summary>
    public uint Flags => (uint)((Playing ? 1 : 0) | (ScreenOn ? 2 : 0));
}
