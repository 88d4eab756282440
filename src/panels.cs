/*
 * Renders the cabin monitor pages onto a PixelPage from one PanelData snapshot. It has three
 * public entry points: DrawLive (radar plus hull hologram), DrawOrbit (altitude and flight
 * readouts) and DrawRight (weapon, target and mission log blocks), and each clears the page before
 * drawing. Layouts use fixed pixel coordinates, and successive rows are placed by subtracting from
 * y. Radar places every contact through Blip, and the hologram helpers share projection settings
 * through a PanelData_holo struct passed by ref. Sample builds a filled PanelData so the pages can
 * be previewed without live input.
 */
using UnityEngine;

namespace StationShip
{
    /// <summary>Draws the cabin monitors: radar, hull hologram, orbit, weapon status, target info
    /// and mission log.</summary>
    internal static class Panels
    {
        // monitor colours
        static readonly Color32 Cyan = new Color32(95, 215, 255, 255);
        static readonly Color32 Dim = new Color32(46, 120, 170, 255);
        static readonly Color32 Label = new Color32(135, 195, 240, 255);
        static readonly Color32 Faint = new Color32(24, 66, 100, 255);
        static readonly Color32 White = new Color32(228, 240, 250, 255);
        static readonly Color32 Green = new Color32(90, 255, 150, 255);
        static readonly Color32 Amber = new Color32(255, 190, 70, 255);
        static readonly Color32 Red = new Color32(255, 70, 60, 255);
        static readonly Color32 Yellow = new Color32(255, 235, 90, 255);
        static readonly Color32 Flame = new Color32(255, 150, 50, 255);
        static readonly Color32 DarkRed = new Color32(110, 28, 26, 255);
        static readonly string[] YieldNames = { "SMALL", "MED", "LARGE", "HUGE" };

        /// <summary>
        /// W is the width every full-width fill uses; TopH, BarH and RightH match the pages whose
        /// headers start at 299, 137 and 439 (DrawLive, DrawOrbit, DrawRight).
        /// </summary>
        public const int W = 160;
        public const int TopH = 300;
        public const int BarH = 140;
        public const int RightH = 440;
        /// <summary>
        /// LogBlock can still stop earlier than this once its row position falls below 48.
        /// </summary>
        public const int LogLines = 16;    // most log lines shown

        /// <summary>
        /// Draws a 12-pixel band whose top edge is at top, with the title set 2 pixels below that
        /// edge.
        /// </summary>
        static void Header(PixelPage p, string title, int top)
        {
            p.Fill(0, top - 11, W, 12, Faint);
            p.Text(title, 5, top - 2, Cyan);
        }

        // ----- live screen

        /// <summary>Radar and hull hologram.</summary>
        public static void DrawLive(PixelPage p, PanelData d)
        {
            // Clearing first means nothing from the previous frame survives; Radar fills the upper
            // part and Hologram the part under its header at 141.
            p.Clear();
            Radar(p, d);
            Hologram(p, d);
        }

        static void Radar(PixelPage p, PanelData d)
        {
            Header(p, "RADAR", 299);
            p.TextRight($"{d.RadarRange:F0} M", 155, 297, Dim);

            // trace behind the sweep arm, fading as it lags
            for (int i = 16; i >= 0; i--)
            {
                // Each trace line lags the arm by a further 2.4 degrees, so the 17 lines cover
                // about 38 degrees behind Sweep.
                float a = d.Sweep - i * 2.4f * Mathf.Deg2Rad;
                // Brightness runs from 22 for the oldest line (i = 16) to 150 for the arm itself;
                // the loop draws oldest first so the bright arm lands on top.
                byte v = (byte)(150 - i * 8);
                // Sin feeds x and Cos feeds y, so an angle of 0 points straight along +y from the
                // radar centre (80, 214) with a 68-pixel reach.
                p.Line(80, 214, 80 + Mathf.RoundToInt(68 * Mathf.Sin(a)),
                    214 + Mathf.RoundToInt(68 * Mathf.Cos(a)), new Color32((byte)(v / 5), (byte)(v * 0.75f), v, 255));
            }
            // Integer division gives ring radii of 22, 45 and 68; only the outer ring uses Cyan.
            for (int i = 1; i <= 3; i++)
                p.Ring(80, 214, 68 * i / 3, i == 3 ? Cyan : Dim, i == 3 ? 180 : 96);
            // Cross-hair axes span the centre plus or minus 68 in each direction.
            p.Line(12, 214, 148, 214, Faint);
            p.Line(80, 146, 80, 282, Faint);

            if (d.HasTarget)
            {
                var (x, y, _) = Blip(d.Target, d);
                // Frame half-size is the target's CrossSize scaled like a blip, kept between 3 and
                // 68; with CrossSize 75 and a 300 m range it is 17.
                int s = Mathf.Clamp(Mathf.RoundToInt(d.CrossSize / d.RadarRange * 68), 3, 68);
                p.Frame(x - s, y - s, s * 2, s * 2, Dim);
                p.Line(x - 3, y, x + 3, y, Yellow);
                p.Line(x, y - 3, x, y + 3, Yellow);
            }
            // Hostiles are drawn only when they fall inside the scope; players and the beacon are
            // drawn even when pinned to the edge.
            foreach (var n in d.Npcs)
            {
                var (x, y, inside) = Blip(n, d);
                if (inside)
                {
                    p.Box(x, y, 1, Red);
                }
            }
            foreach (var q in d.Players)
            {
                var (x, y, _) = Blip(q, d);
                p.Box(x, y, 1, Green);
            }
            if (d.HasBeacon)
            {
                var (x, y, _) = Blip(d.Beacon, d);
                p.Box(x, y, 2, Yellow);
            }
            // Own-ship marker at the centre is drawn last so it sits over any blip there.
            p.Fill(79, 209, 3, 11, White);
            p.Line(77, 208, 83, 208, White);
        }

        /// <summary>
        /// Scales a world offset by 68 / RadarRange into scope pixels. With a 200 m range, (-90,
        /// 130) becomes (-30.6, 44.2), length about 54, so it is inside and lands at (49, 258).
        /// </summary>
        static (int X, int Y, bool Inside) Blip(Vector2 m, PanelData d)
        {
            var p = m / d.RadarRange * 68;
            // Offsets past 66 pixels are pulled back to radius 66 in the same direction and
            // reported as outside.
            if (p.magnitude > 66)
            {
                p = p.normalized * 66;
                return (80 + Mathf.RoundToInt(p.x), 214 + Mathf.RoundToInt(p.y), false);
            }
            return (80 + Mathf.RoundToInt(p.x), 214 + Mathf.RoundToInt(p.y), true);
        }

        /// <summary>
        /// Hull stations: zs gives each ring's position along the hull axis and rs its radius,
        /// pairwise by index.
        /// </summary>
        static readonly float[] zs = { -16.7f, -12.8f, -7f, -1.3f, 2.3f, 8f, 14.6f, 19f };
        static readonly float[] rs = { 4.6f, 4.9f, 4.9f, 5.6f, 5.6f, 4.9f, 4.9f, 3.8f };

        /// <summary>
        /// Rotates the point about the vertical axis by the spin (cs, sn), then maps it at 2.7
        /// pixels per unit around (80, 84), tilting depth into height by 0.34. At spin 0, (0, 0,
        /// 21.4) lands at (80, 104).
        /// </summary>
        static (int X, int Y) Hit(float x, float y, float z, float cs, float sn)
        {
            float ox = x * cs + z * sn;
            float oy = -x * sn + z * cs;
            return (80 + Mathf.RoundToInt(ox * 2.7f), 84 + Mathf.RoundToInt((y + oy * 0.34f) * 2.7f));
        }

        static void Rib(Vector3 a, Vector3 b, Color32 c, ref PanelData_holo holo)
        {
            var pa = Hit(a.x, a.y, a.z, holo.cs, holo.sn);
            var pb = Hit(b.x, b.y, b.z, holo.cs, holo.sn);
            holo.p.Line(pa.X, pa.Y, pb.X, pb.Y, c);
        }

        /// <summary>
        /// Bundles the page, data, spin sine and cosine and ring tables so Gap, Ring and Rib read
        /// one shared value.
        /// </summary>
        struct PanelData_holo
        {
            public PixelPage p;
            public PanelData d;
            public float cs, sn;
            public float[] zs, rs;
        }

        /// <summary>
        /// True when a ring point belongs to the opening; with HullOpen false no point is ever
        /// gapped.
        /// </summary>
        static bool Gap(int ring, int a, ref PanelData_holo h)
        {
            if (!h.d.HullOpen)
            {
                return false;
            }
            // Against the zs table only rings 2 (z -7) and 5 (z 8) fall in these bands.
            bool belt = (h.zs[ring] > -12.5f && h.zs[ring] < -1.5f) || (h.zs[ring] > 2.5f && h.zs[ring] < 14.5f);
            // Spokes 12 to 15 and 0 to 4 are the nine points from 270 through 0 to 90 degrees, the
            // half of the ring with non-negative x.
            return (belt && a >= 12) || (belt && a <= 4 && a >= 0);
        }

        static Vector3 Ring(int ring, int a, ref PanelData_holo h)
        {
            // Sixteen spokes per ring, 22.5 degrees apart.
            float ang = a * 2 * Mathf.PI / 16;
            return new Vector3(h.rs[ring] * Mathf.Cos(ang), h.rs[ring] * Mathf.Sin(ang), h.zs[ring]);
        }

        static void Hologram(PixelPage p, PanelData d)
        {
            Header(p, "MERIDIAN ARK", 141);
            var h = new PanelData_holo { p = p, d = d, sn = Mathf.Sin(d.Spin), cs = Mathf.Cos(d.Spin), zs = zs, rs = rs };

            // barrel rings and ribs, with a gap where the hull is open
            for (int r = 0; r < zs.Length; r++)
            {
                for (int a = 0; a < 16; a++)
                {
                    int b = (a + 1) % 16;
                    // A ring segment is dropped only when both ends are gapped, so the segments
                    // bordering the opening stay drawn.
                    if (!Gap(r, a, ref h) || !Gap(r, b, ref h))
                    {
                        // Rings 3 and 4, the widest at radius 5.6, are highlighted.
                        Rib(Ring(r, a, ref h), Ring(r, b, ref h), (r == 3 || r == 4) ? Cyan : Dim, ref h);
                    }

                    // Lengthwise ribs run on every fourth spoke to the next ring and are dropped
                    // if either end is gapped.
                    if (r + 1 < zs.Length && a % 4 == 0 && !Gap(r, a, ref h) && !Gap(r + 1, a, ref h))
                    {
                        Rib(Ring(r, a, ref h), Ring(r + 1, a, ref h), Dim, ref h);
                    }
                }
            }
            // Four lines from the nose point to spokes 0, 4, 8 and 12 of the last ring.
            Rib(new Vector3(0, 0, 21.4f), Ring(7, 0, ref h), Dim, ref h);
            Rib(new Vector3(0, 0, 21.4f), Ring(7, 4, ref h), Dim, ref h);
            Rib(new Vector3(0, 0, 21.4f), Ring(7, 8, ref h), Dim, ref h);
            Rib(new Vector3(0, 0, 21.4f), Ring(7, 12, ref h), Dim, ref h);

            // two engines, flaring while they run
            foreach (float ox in new[] { -2.2f, 2.2f })
            {
                var mouth = new Vector3(ox, 0, -21.4f);
                // Rim points lie on a circle of radius 2 around the engine mouth, in eight
                // 45-degree steps.
                Vector3 Rim(float th) => mouth + new Vector3(2f * Mathf.Cos(th), 2f * Mathf.Sin(th), 0);
                var nozzle = new Vector3(ox, 0, -16.7f);
                for (int a = 0; a < 8; a++)
                {
                    float t0 = a * Mathf.PI / 4;
                    float t1 = (a + 1) * Mathf.PI / 4;
                    Rib(Rim(t0), Rim(t1), d.Engines ? Flame : Dim, ref h);
                    if (a % 2 == 0)
                    {
                        // Every other rim point gets a line to the nozzle, four per engine.
                        Rib(Rim(t0), nozzle, d.Engines ? Amber : Dim, ref h);
                    }
                }
                if (d.Engines)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        // Flame lengths vary with Spin: at Spin 0.75 the term is 30, so for i = 1
                        // the tip reaches 4 + (33 % 5) = 7 units behind the mouth.
                        Rib(mouth, mouth + new Vector3(Mathf.Cos(i) * 0.9f,
                            Mathf.Sin(i) * 0.9f, -4f - ((i * 3 + (int)(d.Spin * 40)) % 5)),
                            i % 2 == 0 ? Flame : Yellow, ref h);
                    }
                }
            }

            // four legs, tucked when in
            foreach (var (lx, lz) in new[] { (-4.7f, -14f), (4.7f, -14f), (-4.7f, 16.5f), (4.7f, 16.5f) })
            {
                var hip = new Vector3(lx * 0.75f, -3.5f, lz);
                // With lx 4.7 the hip sits at x 3.525; the foot reaches x 6.345 when out and x
                // 4.23 when tucked.
                var foot = d.LegsOut ? new Vector3(lx * 1.35f, -5.9f, lz) : new Vector3(lx * 0.9f, -4.4f, lz);
                Rib(hip, foot, d.LegsOut ? Green : Dim, ref h);
            }

            // status row at the bottom
            p.Fill(0, 0, W, 21, default);
            p.Text("HULL", 5, 16, Label);
            // Only the exact text "CLOSED" shows green; any other door state shows amber.
            p.Text(d.Door, 32, 16, d.Door == "CLOSED" ? Green : Amber);
            p.Text("LEGS", 96, 16, Label);
            p.Text(d.LegsOut ? "OUT" : "IN", 124, 16, d.LegsOut ? Green : Label);
        }

        // ----- orbit

        public static void DrawOrbit(PixelPage p, PanelData d)
        {
            p.Clear();
            Header(p, "ORBIT", 137);
            // Flight states other than HOLDING and PARKED show amber.
            p.TextRight(d.Flight, 155, 135, d.Flight is "HOLDING" or "PARKED" ? Green : Amber);

            p.TextMid($"{d.Alt:F0} M", 80, 116, Green, 3);

            // altitude band, ground to orbit
            p.Fill(12, 80, 136, 7, Faint);
            p.Frame(12, 80, 136, 7, Dim);
            // Fraction of the way to orbit height, held between 0 and 1 so the marker stays on the
            // bar.
            float f = Mathf.Clamp01(d.Alt / d.OrbitAlt);
            // Alt 312 with OrbitAlt 480 gives 0.65, so the marker sits at x 100 and the filled
            // part is 88 wide.
            int px = 12 + Mathf.RoundToInt(f * 136);
            p.Fill(13, 81, px - 12, 6, Dim);
            for (int i = 0; i <= 4; i++)
            {
                // Five ticks at x 12, 46, 80, 114 and 148 split the bar into quarters.
                p.Line(12 + i * 136 / 4, 77, 12 + i * 136 / 4, 79, Dim);
            }
            p.Fill(px - 1, 77, 3, 13, Yellow);
            p.Text("GROUND", 12, 71, Label);
            p.TextRight("ORBIT", 148, 71, Label);

            p.Text("SPEED", 5, 54, Label);
            // Any speed above 0.1 m/s shows amber.
            p.TextRight($"{d.Speed:F1} M/S", 155, 56, d.Speed > 0.1f ? Amber : Green, 2);
            p.Text("STICK", 5, 30, Label);
            p.TextRight(d.Mode, 155, 32, d.Mode == "FLY" ? Amber : Green, 2);
            p.Text("KNOB", 5, 10, Label);
            p.TextRight(d.Rate, 155, 10, White, 2);
        }

        // ----- cabin monitors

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
            // Weapon 0 is the laser; any other value reads as WARHEAD here, though the WARHEAD row
            // below highlights only for 1.
            p.TextRight(d.Weapon == 0 ? "LASER" : "WARHEAD", 155, 437, White);

            p.Text("LASER", 5, 420, d.Weapon == 0 ? White : Label);
            int w = 104;
            // Charge 0.62 gives round(64.48) = 64 of the 104-pixel bar.
            int fill = Mathf.RoundToInt(Mathf.Clamp01(d.LaserCharge) * w);
            p.Frame(46, 413, w, 8, Dim);
            // A charge of 0.999 or more counts as full and turns the bar cyan.
            p.Fill(47, 414, fill - 1, 7, d.LaserCharge >= 0.999f ? Cyan : Amber);

            p.Text("WARHEAD", 5, 404, d.Weapon == 1 ? White : Label);
            p.Box(56, 401, 3, d.WarheadReady ? Green : DarkRed);
            p.Text(d.WarheadReady ? "READY" : "NOT READY", 66, 404, d.WarheadReady ? Green : Amber);

            p.Text("COOLDOWN", 5, 388, Label);
            // A zero or negative cooldown shows "--".
            p.TextRight(d.Cooldown > 0 ? $"{d.Cooldown:F1} S" : "--", 155, 388, d.Cooldown > 0 ? Amber : Label);

            if (d.Armed)
            {
                p.Frame(4, 340, 151, 36, Red);
                // The ARMED text appears only while BlinkOn is set, so it flashes as the caller
                // toggles that flag; the red frame stays.
                if (d.BlinkOn)
                {
                    p.TextMid("ARMED", 80, 372, Red, 4);
                }
            }
            else
            {
                p.TextMid("SAFE", 80, 372, Green, 4);
            }
            if (d.Locked)
            {
                p.TextMid("TARGET LOCKED", 80, 334, Yellow);
            }
        }

        static void TargetBlock(PixelPage p, PanelData d)
        {
            Header(p, "TARGET INFO", 322);
            int row = 306;
            // Local helper shares row with the method and moves it down 11 per call, giving rows
            // at 306, 295, 284, 273 and 262, with values right-aligned at x 90 to leave room for
            // the yield rings.
            void Row(string name, string value, Color32 c)
            {
                p.Text(name, 5, row, Label);
                p.TextRight(value, 90, row, c);
                row -= 11;
            }
            Row("DIST", $"{d.Distance:F0} M", White);
            Row("GROUND", $"{d.GroundH:F0} M", White);
            Row("BLAST R", $"{d.BlastR:F0} M", d.Weapon == 1 ? Amber : White);
            Row("HOSTILES", d.NpcsIn.ToString(), d.NpcsIn > 0 ? Red : Label);
            Row("PLAYERS", d.PlayersIn.ToString(), d.PlayersIn > 0 ? Green : Label);

            // blast radius at each yield, the selected one highlighted
            var radii = new[] { 7, 13, 21, 29 };
            // Unselected yields are drawn dim first, then the selected one in amber over them;
            // Yield indexes both radii and YieldNames, so it must be 0 to 3.
            for (int i = 0; i < radii.Length; i++)
            {
                if (i != d.Yield)
                {
                    p.Ring(126, 278, radii[i], Dim, 120);
                }
            }
            p.Ring(126, 278, radii[d.Yield], Amber, 240);
            p.Box(126, 278, 1, Yellow);
            p.TextMid(YieldNames[d.Yield], 126, 251, Amber);
        }

        static void LogBlock(PixelPage p, PanelData d)
        {
            Header(p, "MISSION LOG", 244);
            int y = 228;
            // Starts at the entry 16 back from the end, or at the first entry when the log is
            // shorter.
            for (int i = Mathf.Max(0, d.Log.Count - LogLines); i < d.Log.Count; i++)
            {
                bool newest = i == d.Log.Count - 1;
                string line = d.Log[i];
                // The newest line is green whatever it says; otherwise lines mentioning HOSTILE or
                // FIRED show amber.
                var c = newest ? Green : line.Contains("HOSTILE") || line.Contains("FIRED") ? Amber : White;
                if (line.Length > 25 && y > 58)
                {
                    // Breaks at the last space at or before index 25: "22:35 7 HOSTILES
                    // ELIMINATED" splits into "22:35 7 HOSTILES" and an indented "ELIMINATED".
                    int cut = line.LastIndexOf(' ', 25);
                    p.Text(line.Substring(0, cut), 5, y, c);
                    y -= 11;
                    p.Text(line.Substring(cut + 1), 41, y, c);
                }
                else
                {
                    // Below y 58 there is no room to wrap, so long lines are cut to 25 characters.
                    p.Text(line.Length > 25 ? line.Substring(0, 25) : line, 5, y, c);
                }
                y -= 11;
                // Stops once rows would reach the divider at y 42.
                if (y < 48)
                {
                    break;
                }
            }

            p.Fill(0, 42, W, 1, Dim);
            // 754 seconds prints as 12:34.
            int s = (int)d.MissionSeconds;
            p.Text("MISSION", 5, 37, Label);
            p.Text($"{s / 60:00}:{s % 60:00}", 5, 26, Cyan, 3);
            p.TextRight("HITS", 155, 37, Label);
            p.TextRight(d.Hits.ToString(), 155, 26, d.Hits > 0 ? Red : Cyan, 3);
        }

        // ----- demo

        /// <summary>Sample data for previewing the panels.</summary>
        public static PanelData Sample()
        {
            // Target and beacon share one point, so the beacon box sits inside the target frame.
            var d = new PanelData
            {
                Alt = 312, Speed = 11.6f, Flight = "HOLDING", Door = "CLOSED", Spin = 0.75f, Engines = true,
                Sweep = 1.1f, HasTarget = true, Target = new Vector2(-90, 130), HasBeacon = true,
                Beacon = new Vector2(-90, 130), CrossSize = 75, Weapon = 1, Yield = 2, LaserCharge = 0.62f,
                Cooldown = 6.4f, WarheadReady = false, Armed = true, Locked = true, Distance = 340, GroundH = 18,
                BlastR = 35, NpcsIn = 3, PlayersIn = 1, MissionSeconds = 754, Hits = 7,
            };
            d.Npcs.AddRange(new[]
            {
                new Vector2(-100, 120), new Vector2(-70, 150), new Vector2(-120, 140),
                new Vector2(160, -60), new Vector2(40, 220),
            });
            d.Players.AddRange(new[] { new Vector2(-40, 90), new Vector2(120, 70) });
            // Eleven entries fit under LogLines, so all show; the last one wraps.
            d.Log.AddRange(new[]
            {
                "22:29 LAUNCH", "22:30 HOLDING AT 480 M", "22:31 TARGET LOCKED", "22:31 LASER FIRED",
                "22:31 BROADCAST: WARNING", "22:32 3 HOSTILES ELIMINATED", "22:32 HAVE A NICE DAY.",
                "22:33 TALK: TRANSMITTING", "22:34 LZ SET", "22:34 WARHEAD RELEASED", "22:35 7 HOSTILES ELIMINATED",
            });
            return d;
        }
    }
}
