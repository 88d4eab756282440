/*
 * Paints two fixed-size panels onto a PixelPage: a narrow status column and a wide desktop scene.
 * Each Draw call repaints its whole panel from the arguments alone, so nothing carries over
 * between calls, and clock only drives animation: a moving band on the status panel and turning
 * hexagons on the desktop. CardBox, Bar and Fit are shared helpers for outlined boxes, 4-pixel
 * bars and text cut to fit its box.
 */
using UnityEngine;

namespace StationShip;

// Draws the Ark's two panels, the little one by the door and the big one on the bridge.
static class PcPanels
{
    static readonly Color32 Bg = new(8, 14, 30, 255);
    static readonly Color32 Card = new(18, 34, 70, 255);
    static readonly Color32 Edge = new(60, 120, 230, 255);
    static readonly Color32 Cyan = new(95, 215, 255, 255);
    static readonly Color32 White = new(228, 240, 250, 255);
    static readonly Color32 Dim = new(110, 150, 200, 255);
    static readonly Color32 Green = new(90, 255, 150, 255);
    static readonly Color32 Amber = new(255, 190, 70, 255);
    static readonly Color32 Red = new(255, 70, 60, 255);

    /// <summary>
    /// Every position in the Draw methods is hard-coded for these sizes, so changing them means
    /// moving each element by hand.
    /// </summary>
    public const int SW = 72, SH = 240; // by the door
    public const int MW = 320, MH = 180; // the wall

    static void CardBox(PixelPage p, int x, int y, int w, int h)
    {
        p.Fill(x, y, w, h, Card);
        // The outline is given one pixel less than the fill in each direction, the same pattern
        // the warning banner uses.
        p.Frame(x, y, w - 1, h - 1, Edge);
    }

    static void Bar(PixelPage p, int x, int y, int w, float u, Color32 c)
    {
        p.Fill(x, y, w, 4, new Color32(10, 20, 40, 255));
        // The dark track always spans w; the coloured part is w*u rounded after clamping u to
        // 0..1, so w=58 with cpu 60 gives 35 pixels, and readings over 100 fill the bar.
        p.Fill(x, y, Mathf.RoundToInt(w * Mathf.Clamp01(u)), 4, c);
    }

    // The little panel: the clock, the PC's temperatures and fans, the ship and the lights.
    public static void DrawStatus(PixelPage p, string time, string date, float cpu, float gpu,
        int rpm, string ship, float alt, string lights, float clock)
    {
        p.Fill(0, 0, SW, SH, Bg);
        // Slow scan line running down the panel.
        int scan = (SH - 1) - (int)Mathf.Repeat(clock * 30f, SH + 40) + 20;
        // Up to 18 rows just below scan are tinted (181..198 in that example), clipped to the
        // panel, so the band is partly or wholly off the panel near the ends of its cycle.
        for (int d = Mathf.Max(0, scan - 18); d < Mathf.Min(SH, scan); d++)
            p.Fill(0, d, SW, 1, new Color32(14, 26, 56, 255));

        // Elements are placed by counting down from SH, so the first card drawn has the highest y
        // and each later card sits lower.
        p.TextMid("ARK-OS", SW / 2, SH - 4, Cyan);
        CardBox(p, 3, SH - 54, SW - 6, 38);
        p.TextMid(time, SW / 2, SH - 20, White, 2);
        p.TextMid(date, SW / 2, SH - 41, Dim);

        CardBox(p, 3, SH - 86, SW - 6, 28);
        p.Text("CPU", 7, SH - 62, Dim);
        // The reading and its bar turn amber above 75 for the CPU and above 80 for the GPU, with
        // 100 degrees filling the bar.
        p.TextRight($"{cpu:F0}C", SW - 6, SH - 62, cpu > 75 ? Amber : White);
        Bar(p, 7, SH - 80, SW - 14, cpu / 100f, cpu > 75 ? Amber : Green);

        CardBox(p, 3, SH - 118, SW - 6, 28);
        p.Text("GPU", 7, SH - 94, Dim);
        p.TextRight($"{gpu:F0}C", SW - 6, SH - 94, gpu > 80 ? Amber : White);
        Bar(p, 7, SH - 112, SW - 14, gpu / 100f, gpu > 80 ? Amber : Green);

        CardBox(p, 3, SH - 144, SW - 6, 22);
        p.Text("FANS", 7, SH - 126, Dim);
        p.TextRight($"{rpm}", SW - 6, SH - 136, White);

        CardBox(p, 3, SH - 194, SW - 6, 46);
        p.Text("SHIP", 7, SH - 152, Dim);
        // Only the exact strings PARKED and HOLDING are green; any other state is amber.
        p.TextMid(Fit(ship, 11), SW / 2, SH - 164,
            ship == "PARKED" || ship == "HOLDING" ? Green : Amber);
        p.TextMid(Fit($"{alt:F0} M", 11), SW / 2, SH - 176, White);

        CardBox(p, 3, SH - 234, SW - 6, 36);
        p.Text("RGB", 7, SH - 202, Dim);
        p.TextMid(Fit(lights, 11), SW / 2, SH - 216, Cyan);
    }

    // The big panel: the ship's state, the screen mode and the time over a wallpaper, with a
    // banner for note when there is one ("" for none).
    public static void DrawDesktop(PixelPage p, string time, string ship, float alt, float speed,
        string note, string mode, float clock)
    {
        // Wallpaper: a blue field with two hexagons turning over it
        for (int y = 0; y < MH; y++)
        {
            // Integer division brightens the rows step by step with y: y=0 gives k=10 and colour
            // (3,5,10), y=179 gives k=29 and (9,14,29).
            byte k = (byte)(10 + y / 9);
            p.Fill(0, y, MW, 1, new Color32((byte)(k / 3), (byte)(k / 2), k, 255));
        }
        int cx = 200, cy = 100;
        for (int ring = 0; ring < 2; ring++)
        {
            // Two hexagons of radius 44 and 32 about the same centre turn at 0.3 radians a second
            // in opposite directions, one corner every 60 degrees.
            float rad = ring == 0 ? 44 : 32;
            float a0 = clock * 0.3f * (ring == 0 ? 1 : -1);
            for (int i = 0; i < 6; i++)
            {
                float pa = a0 + i * Mathf.PI / 3;
                float pb = a0 + (i + 1) * Mathf.PI / 3;
                // Each edge is drawn three times at radius rad-1, rad and rad+1, giving a line
                // about three pixels thick.
                for (int w = -1; w <= 1; w++)
                    p.Line(cx + (int)((rad + w) * Mathf.Cos(pa)), cy + (int)((rad + w) * Mathf.Sin(pa)),
                        cx + (int)((rad + w) * Mathf.Cos(pb)), cy + (int)((rad + w) * Mathf.Sin(pb)),
                        new Color32(170, 230, 40, 255));
            }
        }
        // At y=44 the title sits clear of the outer hexagon, which reaches no lower than y=56.
        p.TextMid("MERIDIAN ARK", cx, cy - 56, new Color32(170, 230, 40, 255));

        // Status card
        p.Fill(10, 70, 120, 96, Card);
        p.Fill(10, 154, 120, 12, Edge);
        p.Text("SHIP STATUS", 14, 163, White);
        // Local helper: dim label at x=16, value cut to 10 characters and right-aligned to x=126,
        // just inside the card's right edge at 130.
        void Row(string a, string b, int y, Color32 col)
        {
            p.Text(a, 16, y, Dim);
            p.TextRight(Fit(b, 10), 126, y, col);
        }
        // Rows step down 12 pixels from 144 to 96, staying above the card's bottom at 70.
        Row("STATE", ship, 144, ship == "PARKED" || ship == "HOLDING" ? Green : Amber);
        Row("ALT", $"{alt:F0} M", 132, White);
        Row("SPEED", $"{speed:F1} M/S", 120, White);
        Row("SCREEN", mode, 108, Cyan);
        Row("TIME", time, 96, White);

        // Taskbar
        p.Fill(0, 0, MW, 14, new Color32(6, 10, 22, 255));
        p.Fill(4, 3, 8, 8, Cyan);
        // Four blocks at x=20, 34, 48 and 62, each 9 wide, to the right of the cyan square.
        for (int i = 0; i < 4; i++)
            p.Fill(20 + i * 14, 3, 9, 8, new Color32(40, 70, 120, 255));
        p.TextRight(time, MW - 4, 10, White);

        // Warning banner across the middle when there is something to say
        if (!string.IsNullOrEmpty(note))
        {
            // The banner covers x 40..280 and y 40..60, and the note is cut to 38 characters to
            // fit inside it.
            p.Fill(40, 40, MW - 80, 20, new Color32(90, 10, 10, 255));
            p.Frame(40, 40, MW - 81, 19, Red);
            p.TextMid(Fit(note, 38), MW / 2, 53, White);
        }
    }

    /// <summary>
    /// Null becomes empty and longer text is cut to its first n characters, so a 14-character state
    /// at n=10 keeps 10.
    /// </summary>
    static string Fit(string s, int n) => s == null ? "" : s.Length <= n ? s : s[..n];
}
