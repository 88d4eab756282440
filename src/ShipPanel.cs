using System;
using System.Collections.Generic;
using UnityEngine;

namespace StationShip;

/// <summary>
/// Software framebuffer for the ship's panels: a Color32 buffer that is
/// cleared, drawn into and repainted per frame.
/// </summary>
internal sealed class PixelPage
{
    public readonly int W, H;
    public readonly Color32[] Px;

    /// <summary>
    /// Pixels are row-major, index y × W + x.
    /// </summary>
    public PixelPage(int w, int h) { W = w; H = h; Px = new Color32[w * h]; }

    public void Clear() => Array.Clear(Px, 0, Px.Length);

    public void Dot(int x, int y, Color32 c)
    {
        // Out-of-page dots are dropped silently, so every shape may run past the edges.
        if (x < 0 || y < 0 || x >= W || y >= H) return;
        Px[y * W + x] = c;
    }

    /// <summary>
    /// This is a (2r + 1) square, so r = 1 gives 3 × 3.
    /// </summary>
    public void Box(int x, int y, int r, Color32 c)
    {
        for (var j = -r; j <= r; j++)
            for (var k = -r; k <= r; k++)
                Dot(x + k, y + j, c);
    }

    public void Fill(int x, int y, int w, int h, Color32 c)
    {
        for (var j = 0; j < h; j++)
            for (var k = 0; k < w; k++)
                Dot(x + k, y + j, c);
    }

    /// <summary>
    /// Both edges are inclusive, so the outline covers w + 1 by h + 1 pixels.
    /// </summary>
    public void Frame(int x, int y, int w, int h, Color32 c)
    {
        Line(x, y, x + w, y, c);
        Line(x, y + h, x + w, y + h, c);
        Line(x, y, x, y + h, c);
        Line(x + w, y, x + w, y + h, c);
    }

    /// <summary>Bresenham, integer only, no soft edges.</summary>
    public void Line(int x0, int y0, int x1, int y1, Color32 c)
    {
        var dx = Mathf.Abs(x1 - x0);
        var dy = -Mathf.Abs(y1 - y0);
        var sx = x0 < x1 ? 1 : -1;
        var sy = y0 < y1 ? 1 : -1;
        var e = dx + dy;
        // Lines longer than 2000 steps stop early. Both end points are drawn.
        for (var guard = 0; guard < 2000; guard++)
        {
            Dot(x0, y0, c);
            if (x0 == x1 && y0 == y1) break;
            var e2 = 2 * e;
            if (e2 >= dy) { e += dy; x0 += sx; }
            if (e2 <= dx) { e += dx; y0 += sy; }
        }
    }

    /// <summary>
    /// Ring draws separate dots, not lines, so a large r with few steps leaves gaps.
    /// </summary>
    public void Ring(int x, int y, int r, Color32 c, int steps = 64)
    {
        for (var i = 0; i < steps; i++)
        {
            var a = i * 2f * Mathf.PI / steps;
            Dot(x + Mathf.RoundToInt(r * Mathf.Cos(a)), y + Mathf.RoundToInt(r * Mathf.Sin(a)), c);
        }
    }

    /// <summary>
    /// y is the glyph's top row. Lower rows go to smaller y, and each bit becomes a scale × scale
    /// block.
    /// </summary>
    public void Text(string s, int x, int y, Color32 c, int scale = 1)
    {
        foreach (var raw in s.ToUpperInvariant())
        {
            if (Glyphs.Rows.TryGetValue(raw, out var rows))
                for (var row = 0; row < 7; row++)
                    for (var col = 0; col < 5; col++)
                        if (rows[row * 5 + col] == '1')
                            for (var a = 0; a < scale; a++)
                                for (var b = 0; b < scale; b++)
                                    Dot(x + col * scale + a, y - row * scale - b, c);
            // Each glyph advances 6 × scale: 5 columns plus a 1 column gap. Characters without a
            // glyph still advance, which leaves a blank.
            x += 6 * scale;
        }
    }

    public void TextRight(string s, int right, int y, Color32 c, int scale = 1)
        => Text(s, right - s.Length * 6 * scale + scale, y, c, scale);

    public void TextMid(string s, int mid, int y, Color32 c, int scale = 1)
        => Text(s, mid - (s.Length * 6 * scale - scale) / 2, y, c, scale);
}

/// <summary>
/// Everything the cockpit shows, captured from live data.
/// The panel engine draws from THIS, never from game objects, so the
/// renderer can be driven from the synthetic sample instead.
/// </summary>
internal sealed class PanelData
{
    // Orbit panel
    public float Alt, Speed, OrbitAlt = 480f;
    public string Flight = "PARKED";
    public string Door = "CLOSED", Mode = "AIM", Rate = "SLOW";
    public bool LegsOut = true;
    public float Spin;          // model rotation, radians
    public bool HullOpen;
    public bool Engines;

    // Radar
    public float RadarRange = 300f, Sweep;
    public bool HasTarget, HasBeacon;
    public Vector2 Target, Beacon;   // ship-relative, metres
    public float CrossSize;
    public readonly List<Vector2> Npcs = new List<Vector2>();
    public readonly List<Vector2> Players = new List<Vector2>();

    // Weapon / log panels
    public int Weapon, Yield;
    public float LaserCharge = 1f, Cooldown;
    public bool WarheadReady, Armed, BlinkOn = true, Locked;
    public float Distance, GroundH, BlastR;
    public int NpcsIn, PlayersIn;
    public float MissionSeconds;
    public int Hits;
    public readonly List<string> Log = new List<string>();
}

/// <summary>
/// Draws the panels. No fonts, no UI - Text() is our own 5x7 bitmap face
/// and every panel is integer pixels with no soft edge.
/// </summary>
internal static class Panels
{
    // Native layout.
    public const int W = 160;
    public const int TopH = 300;   // hologram + radar
    public const int BarH = 140;   // orbit panel
    public const int RightH = 440; // stacked right side
    public const int LogLines = 16;

    static readonly Color32 Cyan = new(95, 215, 255, 255);
    static readonly Color32 Dim = new(46, 120, 170, 255);
    static readonly Color32 Label = new(135, 195, 240, 255);
    static readonly Color32 Faint = new(24, 66, 100, 255);
    static readonly Color32 White = new(228, 240, 250, 255);
    static readonly Color32 Green = new(90, 255, 150, 255);
    static readonly Color32 Amber = new(255, 190, 70, 255);
    static readonly Color32 Red = new(255, 70, 60, 255);
    static readonly Color32 Yellow = new(255, 235, 90, 255);
    static readonly Color32 Flame = new(255, 150, 50, 255);
    static readonly Color32 DarkRed = new(110, 28, 26, 255);

    static void Header(PixelPage p, string title, int top)
    {
        // The band spans top - 11 to top, and the title's top row sits 2 px below the band's top.
        p.Fill(0, top - 11, W, 12, Faint);
        p.Text(title, 5, top - 2, Cyan);
    }

    // ---------------- QUIET MODES ----------------

    /// <summary>The live top panel: radar and hologram.</summary>
    public static void DrawLive(PixelPage p, PanelData d)
    {
        p.Clear();
        Radar(p, d);
        Hologram(p, d);
    }

    /// <summary>The wall alongside: the ship's own status first, then its
    /// crew, each marked by whether they are active.</summary>
    public static void DrawWall(PixelPage p, float alt, float range, float speed,
        bool fly, string set, string pad, string state,
        List<(string Text, bool Active)> players)
    {
        p.Clear();

        void Row(string label, string value, int y, Color32 c)
        {
            p.Text(label, 6, y, Label);
            p.TextRight(Fit(value, 7), 84, y, c);
        }
        // Rows 30 / 20 / 10 - 10 px apart.
        Row("ALT", $"{alt:F0} M", 30, Green);
        Row("RANGE", $"{range:F0} M", 20, White);
        Row("SPEED", $"{speed:F0} M/S", 10, White);

        // The fly-down readout, while it is down.
        if (fly)
        {
            p.Text(Fit("SET " + set, LogLines), 6, 66, Amber);
            p.Text(Fit(pad, LogLines), 6, 56, Amber);
            p.Text(Fit(state, LogLines), 6, 46, Amber);
        }

        // Then the crew, listed from the top down.
        if (players != null)
        {
            // Rows sit 10 px apart from y = 168 down to 88, so at most 9 crew lines are shown.
            var y = 168;
            foreach (var (text, active) in players)
            {
                p.Text(Fit(text, 36), 6, y, active ? Red : Green);
                y -= 10;
                if (y < 84) break;
            }
        }
    }

    /// <summary>The data panel: label/value rows, a volume bar and, in flight, the pad and speed lines.</summary>
    public static void DrawData(PixelPage p, List<(string Label, string Value, Color32 C)> rows,
        int vol, string padLine, string speedLine)
    {
        p.Clear();
        var y = 96;
        foreach (var (label, value, c) in rows)
        {
            p.Text(Fit(label, 9), 8, y, White);
            p.Text(Fit(value, 13), 66, y, c);
            y -= 12;
        }
        // The volume slider - a drawn bar.
        p.Frame(150, y + 12, 56, 7, White);
        // The inner width is 54 × vol / 100 in integer maths, so 50 gives 27 px.
        p.Fill(151, y + 13, 54 * Mathf.Clamp(vol, 0, 100) / 100, 6, Green);

        // speedLine is shown only when padLine is non-empty.
        if (padLine.Length > 0)
        {
            p.Text(Fit(padLine, 33), 8, 15, Amber);
            p.Text(Fit(speedLine, 33), 8, 7, Amber);
        }
    }

    // ---------------- 1. RADAR ----------------

    static (int X, int Y, bool InRange) Map(Vector2 m, PanelData d)
    {
        // RadarRange metres map to 68 px from the centre (80, 214). For example, 150 m at a 300 m
        // range gives 34 px, so x = 114. Anything past 66 px is pinned to a 66 px rim and reported
        // as out of range.
        var v = m / d.RadarRange * 68f;
        if (v.magnitude > 66f)
        {
            v = v.normalized * 66f; // pinned to the rim, arrow still true
            return (80 + Mathf.RoundToInt(v.x), 214 + Mathf.RoundToInt(v.y), false);
        }
        return (80 + Mathf.RoundToInt(v.x), 214 + Mathf.RoundToInt(v.y), true);
    }

    static void Radar(PixelPage p, PanelData d)
    {
        Header(p, "RADAR", 299);
        p.TextRight($"{d.RadarRange:F0} M", W - 5, 297, Dim);

        // sweep: a bright leader with a fading trail behind it
        for (var t = 16; t >= 0; t--)
        {
            var a = d.Sweep - t * 2.4f * Mathf.Deg2Rad;
            var fade = (byte)(150 - t * 8);
            var c = new Color32((byte)(fade / 5), (byte)(fade * 0.75f), (byte)fade, 255);
            var r = 68f;
            // Sweep 0 points along +Y, and a growing Sweep turns the leader toward +X.
            var x1 = 80 + Mathf.RoundToInt(r * Mathf.Sin(a));
            var y1 = 214 + Mathf.RoundToInt(r * Mathf.Cos(a));
            p.Line(80, 214, x1, y1, c);
        }
        for (var i = 1; i <= 3; i++) p.Ring(80, 214, 68 * i / 3, i == 3 ? Cyan : Dim, i == 3 ? 180 : 96);
        p.Line(12, 214, 148, 214, Faint);
        p.Line(80, 146, 80, 282, Faint);

        // target crosshair
        if (d.HasTarget)
        {
            var (x, y, _) = Map(d.Target, d);
            // The crosshair box uses the same metres-to-pixels scale as Map. A CrossSize of 75 at
            // 300 m gives 17 px, clamped to 3..68.
            var s = Mathf.Clamp(Mathf.RoundToInt(d.CrossSize / d.RadarRange * 68f), 3, 68);
            p.Frame(x - s, y - s, s * 2, s * 2, Dim);
            p.Line(x - 3, y, x + 3, y, Yellow);
            p.Line(x, y - 3, x, y + 3, Yellow);
        }
        foreach (var n in d.Npcs)
        {
            var (x, y, inRange) = Map(n, d);
            // Out-of-range NPCs are skipped, while players, the target and the beacon stay pinned
            // to the rim.
            if (inRange) p.Box(x, y, 1, Red);
        }
        foreach (var pl in d.Players)
        {
            var (x, y, _) = Map(pl, d);
            p.Box(x, y, 1, Green);
        }
        if (d.HasBeacon)
        {
            var (x, y, _) = Map(d.Beacon, d);
            p.Box(x, y, 2, Yellow);
        }

        // the ship at the centre, always
        p.Fill(79, 209, 3, 11, White);
        p.Line(77, 208, 83, 208, White);
    }

    // ---------------- 2. HOLOGRAM ----------------

    static void Hologram(PixelPage p, PanelData d)
    {
        Header(p, "MERIDIAN ARK", 141);

        // The hull as revolved rings, slowly turning, projected at an angle
        // so it reads as a 3D model. Lines between rings only where they
        // are not open doors.
        float sn = Mathf.Sin(d.Spin), cs = Mathf.Cos(d.Spin);
        (int X, int Y) Iso(float x, float y, float z)
        {
            // The model is yawed by Spin about its vertical axis. Depth then tilts up at 0.34, and
            // 2.7 px per unit is applied about (80, 84).
            var xr = x * cs + z * sn;      // yaw
            var yr = -x * sn + z * cs;
            return (80 + Mathf.RoundToInt(xr * 2.7f),
                    84 + Mathf.RoundToInt((y + yr * 0.34f) * 2.7f));
        }

        const int Segs = 16;
        var rings = new[] { -16.7f, -12.8f, -7f, -1.3f, 2.3f, 8f, 14.6f, 19f };
        var radii = new[] { 4.6f, 4.9f, 4.9f, 5.6f, 5.6f, 4.9f, 4.9f, 3.8f };
        Vector3 At(int ring, int a)
        {
            var ang = a * Mathf.PI * 2f / Segs;
            return new Vector3(radii[ring] * Mathf.Cos(ang), radii[ring] * Mathf.Sin(ang), rings[ring]);
        }

        // which faces of each ring are an open door (by index)
        bool Door(int ring, int a)
        {
            if (!d.HullOpen) return false;
            var inDoor = rings[ring] > -12.5f && rings[ring] < -1.5f
                      || rings[ring] > 2.5f && rings[ring] < 14.5f;
            // With the hull open, faces 12 to 15 and 0 to 4 (9 of the 16) are door faces, but only
            // on rings whose z lies inside one of the two door bands. On all other rings every
            // face is solid.
            return inDoor && a >= Segs - 4 || inDoor && a <= 4 && a >= 0;
        }

        void Wire(Vector3 p0, Vector3 p1, Color32 c)
        {
            var (x0, y0) = Iso(p0.x, p0.y, p0.z);
            var (x1, y1) = Iso(p1.x, p1.y, p1.z);
            p.Line(x0, y0, x1, y1, c);
        }

        for (var r = 0; r < rings.Length; r++)
            for (var a = 0; a < Segs; a++)
            {
                // A rim segment is dropped only when both of its end faces are door faces. a + 1
                // is passed unwrapped, and 16 still passes the a >= Segs - 4 test, so it counts as
                // a door face just as face 0 does.
                if (!Door(r, a) || !Door(r, a + 1))
                    Wire(At(r, a), At(r, (a + 1) % Segs), r == 3 || r == 4 ? Cyan : Dim);
                if (r + 1 < rings.Length && a % 4 == 0 && !Door(r, a) && !Door(r + 1, a))
                    Wire(At(r, a), At(r + 1, a), Dim);
            }

        // cab: a nose point ahead of the last ring, struts down the hull
        Wire(new Vector3(0, 0, 21.4f), At(7, 0), Dim);
        Wire(new Vector3(0, 0, 21.4f), At(7, 4), Dim);
        Wire(new Vector3(0, 0, 21.4f), At(7, 8), Dim);
        Wire(new Vector3(0, 0, 21.4f), At(7, 12), Dim);

        // the engines: two round mouths at the stern - the whole
        // PAIR is the thruster. Dim rim when idle, fire out of the
        // mouths when under power.
        foreach (var ox in new[] { -2.2f, 2.2f })
        {
            var mouth = new Vector3(ox, 0, -21.4f);
            Vector3 Rim(float cs) => mouth + new Vector3(2.0f * Mathf.Cos(cs), 2.0f * Mathf.Sin(cs), 0);
            var cab = new Vector3(ox, 0, rings[0]);
            for (var i = 0; i < 8; i++)
            {
                var a0 = i * Mathf.PI / 4f;
                var a1 = (i + 1) * Mathf.PI / 4f;
                Wire(Rim(a0), Rim(a1), d.Engines ? Flame : Dim);
                if (i % 2 == 0) Wire(Rim(a0), cab, d.Engines ? Amber : Dim);
            }
            if (d.Engines)
                for (var i = 0; i < 6; i++)
                {
                    // With a non-negative Spin, flames reach 4 to 8 units aft and shift as Spin
                    // changes. At Spin 0.75, (int)30 % 5 = 0 for i = 0, giving z = -4.
                    var z = -4f - ((i * 3 + (int)(d.Spin * 40)) % 5);
                    Wire(mouth, mouth + new Vector3(
                        Mathf.Cos(i) * 0.9f, Mathf.Sin(i) * 0.9f, z), i % 2 == 0 ? Flame : Yellow);
                }
        }

        // landing gear
        foreach (var (sx, sz) in new[] { (-4.7f, -14f), (4.7f, -14f), (-4.7f, 16.5f), (4.7f, 16.5f) })
        {
            var root = new Vector3(sx * 0.75f, -3.5f, sz);
            var foot = d.LegsOut ? new Vector3(sx * 1.35f, -5.9f, sz) : new Vector3(sx * 0.9f, -4.4f, sz);
            Wire(root, foot, d.LegsOut ? Green : Dim);
        }

        // Callouts along the bottom strip, cleared first.
        p.Fill(0, 0, W, 21, new Color32(0, 0, 0, 0)); // transparent, not painted
        p.Text("HULL", 5, 16, Label);
        p.Text(d.Door, 32, 16, d.Door == "CLOSED" ? Green : Amber);
        p.Text("LEGS", 96, 16, Label);
        p.Text(d.LegsOut ? "OUT" : "IN", 124, 16, d.LegsOut ? Green : Label);
    }

    // ---------------- 3. ORBIT BAR ----------------

    public static void DrawOrbit(PixelPage p, PanelData d)
    {
        p.Clear();
        Header(p, "ORBIT", 137);

        p.TextRight(d.Flight, W - 5, 135, d.Flight == "HOLDING" || d.Flight == "PARKED" ? Green : Amber);

        // altitude - large
        p.TextMid($"{d.Alt:F0} M", 80, 116, Green, 3);

        // The gauge: GROUND at zero, ORBIT at the orbit height, and the
        // marker a vertical bar at the current altitude.
        const int bx = 12, bw = 136;
        p.Fill(bx, 80, bw, 7, Faint);
        p.Frame(bx, 80, bw, 7, Dim);
        // Altitude fills the gauge as a share of OrbitAlt. For example, 312 m of 480 m gives 0.65
        // × 136 ≈ 88 px, and anything above orbit stays at 136.
        var fillW = Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(d.Alt / d.OrbitAlt) * bw), 0, bw);
        p.Fill(bx + 1, 81, fillW, 6, Dim);
        // ticks 0 .. orbit
        for (var i = 0; i <= 4; i++)
        {
            var tx = bx + i * bw / 4;
            p.Line(tx, 77, tx, 79, Dim);
        }
        // the marker: a vertical bar on the gauge
        p.Fill(bx + fillW - 1, 77, 3, 13, Yellow);

        p.Text("GROUND", bx, 71, Label);
        p.TextRight("ORBIT", 148, 71, Label);

        // speed, mode and rate, with their values aligned right
        void Readout(string label, string value, int n, Color32 c, int y, int valueY, int scale)
        {
            p.Text(label, 5, y, Label);
            p.TextRight(Fit(value, n), W - 5, valueY, c, scale);
        }
        Readout("SPEED", $"{d.Speed:F0} M/S", 7, d.Speed > 0.1f ? Amber : Green, 56, 58, 2);
        Readout("MODE", d.Mode, 3, d.Mode == "FLY" ? Amber : Green, 34, 36, 2);
        Readout("SET", d.Rate, 18, White, 13, 13, 1);
    }

    /// <summary>
    /// Null becomes empty, and longer strings are cut to n characters.
    /// </summary>
    public static string Fit(string s, int n) => s == null ? "" : s.Length > n ? s[..n] : s;

    // ---------------- 4 + 5. STACKED RIGHT SIDE ----------------

    public static void DrawRight(PixelPage p, PanelData d)
    {
        p.Clear();
        WeaponBlock(p, d);
        TargetBlock(p, d);
        LogBlock(p, d);
    }

    static void WeaponBlock(PixelPage p, PanelData d)
    {
        Header(p, "WEAPON STATUS", 439);

        p.TextRight(d.Weapon == 0 ? "LASER" : "WARHEAD", 155, 437, White);

        // laser charge bar
        p.Text("LASER", 5, 420, d.Weapon == 0 ? White : Label);
        const int px = 50, pw = 104;
        var cw = Mathf.RoundToInt(Mathf.Clamp01(d.LaserCharge) * pw);
        p.Frame(px - 4, 413, pw, 8, Dim);
        // A charge of 0.62 gives cw = 64 and a 63 px fill inside the frame. At zero the width is
        // -1 and nothing is drawn. The 0.999 threshold lets a float that falls just short of 1
        // still read as full.
        p.Fill(px - 3, 414, cw - 1, 7, d.LaserCharge >= 0.999f ? Cyan : Amber);

        p.Text("WARHEAD", 5, 404, d.Weapon == 1 ? White : Label);
        p.Box(56, 401, 3, d.WarheadReady ? Green : DarkRed);
        p.Text(d.WarheadReady ? "READY" : "NOT READY",
            66, 404, d.WarheadReady ? Green : Amber);

        p.Text("COOLDOWN", 5, 388, Label);
        p.TextRight(d.Cooldown > 0f ? $"{d.Cooldown:F1} S" : "--", 155, 388,
            d.Cooldown > 0f ? Amber : Label);

        // the command state, big - RED and blinking when armed
        if (d.Armed)
        {
            p.Frame(4, 340, W - 9, 36, Red);
            // The blink comes from the caller toggling BlinkOn. The frame stays on while armed.
            if (d.BlinkOn) p.TextMid("ARMED", W / 2, 372, Red, 4);
        }
        else
        {
            p.TextMid("SAFE", W / 2, 372, Green, 4);
        }
        if (d.Locked) p.TextMid("TARGET LOCKED", W / 2, 334, Yellow);
    }

    static void TargetBlock(PixelPage p, PanelData d)
    {
        Header(p, "TARGET INFO", 322);

        // left: range, ground height, blast radius - a table, labels and
        // values aligned to its own margins
        var y = 306;
        void Row(string label, string value, Color32 c)
        {
            p.Text(label, 5, y, Label);
            p.TextRight(value, 90, y, c);
            y -= 11;
        }
        Row("DIST", $"{d.Distance:F0} M", White);
        Row("GROUND", $"{d.GroundH:F0} M", White);
        Row("BLAST R", $"{d.BlastR:F0} M", d.Weapon == 1 ? Amber : White);
        Row("HOSTILES", d.NpcsIn.ToString(), d.NpcsIn > 0 ? Red : Label);
        Row("PLAYERS", d.PlayersIn.ToString(), d.PlayersIn > 0 ? Green : Label);

        // right: yield - one ring per warhead yield, the selected one
        // highlighted
        var yR = new[] { 7, 13, 21, 29 }; // SMALL .. HUGE
        for (var i = 0; i < yR.Length; i++)
            if (i != d.Yield) p.Ring(126, 278, yR[i], Dim, 120);
        // The selected ring is redrawn over its dim copy with more dots. Yield must be 0..3 to
        // index yR and YieldNames.
        p.Ring(126, 278, yR[d.Yield], Amber, 240);
        p.Box(126, 278, 1, Yellow);
        p.TextMid(YieldNames[d.Yield], 126, 251, Amber);
    }

    static readonly string[] YieldNames = { "SMALL", "MED", "LARGE", "HUGE" };

    static void LogBlock(PixelPage p, PanelData d)
    {
        // Row pitch is 11 px, which leaves room under a line for a
        // WRAPPED long entry without two lines colliding.
        Header(p, "MISSION LOG", 244);
        var y = 228; // below the header band
        // Oldest at the top, the newest last and in green. Too long for one
        // line and it WRAPS within 25 chars, rather than cutting to fit.
        for (var i = Mathf.Max(0, d.Log.Count - LogLines); i < d.Log.Count; i++)
        {
            var last = i == d.Log.Count - 1;
            var line = d.Log[i];
            var c = last ? Green : line.Contains("HOSTILE") || line.Contains("FIRED") ? Amber : White;
            // Wrapping happens only while y > 58, so there is room for two rows above the stop at
            // 48. Further down, long entries are cut to 25 characters instead.
            if (line.Length > 25 && y > 58)
            {
                // The break is the last space at or before index 25. The remainder is indented to
                // x = 41 and is not cut.
                var cut = line.LastIndexOf(' ', 25);
                p.Text(line.Substring(0, cut), 5, y, c);
                y -= 11;
                p.Text(line.Substring(cut + 1), 41, y, c);
            }
            else p.Text(line.Length > 25 ? line.Substring(0, 25) : line, 5, y, c);
            y -= 11;
            if (y < 48) break;
        }

        p.Fill(0, 42, W, 1, Dim);

        // MISSION is the elapsed time, big and cyan; HITS is the count,
        // big, and red once there are any.
        var secs = (int)d.MissionSeconds;
        p.Text("MISSION", 5, 37, Label);
        // 754 s reads 12:34. Minutes do not wrap at 99.
        p.Text($"{secs / 60:00}:{secs % 60:00}", 5, 26, Cyan, 3);

        p.TextRight("HITS", W - 5, 37, Label);
        p.TextRight(d.Hits.ToString(), W - 5, 26, d.Hits > 0 ? Red : Cyan, 3);
    }

    /// <summary>Synthetic cockpit for previewing the panels.
    /// Numbers are plausible; nothing here is from the game.</summary>
    public static PanelData Sample() => new()
    {
        Weapon = 1, Yield = 2, LaserCharge = 0.62f, Cooldown = 6.4f,
        WarheadReady = false, Armed = true, BlinkOn = true, Locked = true,
        Distance = 340f, GroundH = 18f, BlastR = 35f,
        NpcsIn = 3, PlayersIn = 1, MissionSeconds = 754f, Hits = 7,
        Npcs = { new(-100, 120), new(-70, 150), new(-120, 140), new(160, -60), new(40, 220) },
        Players = { new(-40, 90), new(120, 70) },
        Log =
        {
            "22:29 LAUNCH", "22:30 HOLDING AT 480 M",
            "22:31 TARGET LOCKED", "22:31 LASER FIRED",
            "22:31 BROADCAST: WARNING", "22:32 3 HOSTILES ELIMINATED",
            "22:32 HAVE A NICE DAY.", "22:33 TALK: TRANSMITTING",
            "22:34 LZ SET", "22:34 WARHEAD RELEASED",
            "22:35 7 HOSTILES ELIMINATED",
        },
        Alt = 312, Speed = 11.6f, Spin = 0.75f, Engines = true,
        Flight = "HOLDING", Door = "CLOSED",
        Sweep = 1.1f, HasTarget = true, Target = new(-90, 130),
        HasBeacon = true, Beacon = new(-90, 130), CrossSize = 75,
    };
}
