/*
 * A fixed-size pixel buffer with drawing primitives: dots, squares, rectangles, lines, rings and
 * 5×7 bitmap text. Every shape is drawn through Dot, which clips to the page, so shapes may run
 * past the edges without error. Glyph rows are drawn toward smaller y.
 */
using System;
using UnityEngine;

namespace StationShip;

/// <summary>
/// A page of pixels, with no game in it.
/// </summary>
internal sealed class PixelPage
{
    public readonly int W, H;
    public readonly Color32[] Px;

    public PixelPage(int w, int h)
    {
        W = w; H = h;
        // Stored row by row, so pixel (x, y) sits at y*W + x; with W = 4, point (1, 2) is at index
        // 9.
        Px = new Color32[w * h];
    }

    public void Clear() => Array.Clear(Px, 0, Px.Length);

    public void Dot(int x, int y, Color32 c)
    {
        if (x < 0 || y < 0 || x >= W || y >= H) return;
        Px[y * W + x] = c;
    }

    /// <summary>
    /// r is a half-width, so r = 1 fills a 3×3 square centred on (x, y), and r = 0 draws one dot.
    /// </summary>
    public void Box(int x, int y, int r, Color32 c)
    {
        for (int dy = -r; dy <= r; dy++)
            for (int dx = -r; dx <= r; dx++)
                Dot(x + dx, y + dy, c);
    }

    public void Fill(int x, int y, int w, int h, Color32 c)
    {
        for (int j = 0; j < h; j++)
            for (int i = 0; i < w; i++)
                Dot(x + i, y + j, c);
    }

    /// <summary>
    /// Edges sit at x + w and y + h, so the outline covers w+1 by h+1 pixels, while Fill covers
    /// exactly w by h.
    /// </summary>
    public void Frame(int x, int y, int w, int h, Color32 c)
    {
        Line(x, y, x + w, y, c);
        Line(x, y + h, x + w, y + h, c);
        Line(x, y, x, y + h, c);
        Line(x + w, y, x + w, y + h, c);
    }

    /// <summary>
    /// Integer line with one running error term, drawing both endpoints. The 2000-step cap stops
    /// the loop even if (x1, y1) has not been reached.
    /// </summary>
    public void Line(int x0, int y0, int x1, int y1, Color32 c)
    {
        int dx = Mathf.Abs(x1 - x0), dy = -Mathf.Abs(y1 - y0);
        int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1;
        int err = dx + dy;
        for (int i = 0; i < 2000; i++)
        {
            Dot(x0, y0, c);
            if (x0 == x1 && y0 == y1) break;
            int e2 = 2 * err;
            if (e2 >= dy) { err += dy; x0 += sx; }
            if (e2 <= dx) { err += dx; y0 += sy; }
        }
    }

    /// <summary>
    /// Plots only `steps` separate points, so a large radius shows gaps between them.
    /// </summary>
    public void Ring(int x, int y, int r, Color32 c, int steps = 64)
    {
        for (int i = 0; i < steps; i++)
        {
            float a = i * Mathf.PI * 2f / steps;
            Dot(x + Mathf.RoundToInt(r * Mathf.Cos(a)), y + Mathf.RoundToInt(r * Mathf.Sin(a)), c);
        }
    }

    public void Text(string s, int x, int y, Color32 c, int scale = 1)
    {
        // Invariant, so the glyph lookup does not depend on the culture of
        // the machine.
        s = s.ToUpperInvariant();
        for (int ci = 0; ci < s.Length; ci++)
        {
            char ch = s[ci];
            if (Glyphs.Rows.TryGetValue(ch, out var rows))
            {
                for (int j = 0; j < 7; j++)
                    for (int i = 0; i < 5; i++)
                        if (rows[j * 5 + i] == '1')
                            for (int sy = 0; sy < scale; sy++)
                                for (int sx = 0; sx < scale; sx++)
                                    Dot(x + i * scale + sx, y - j * scale - sy, c);
            }
            // A character with no glyph still moves the cursor, leaving a blank cell.
            x += 6 * scale;   // 5 pixels plus one of spacing
        }
    }

    /// <summary>
    /// The last glyph's right column lands at right - 1, because the spacing after it is not
    /// counted.
    /// </summary>
    public void TextRight(string s, int right, int y, Color32 c, int scale = 1) =>
        Text(s, right - s.Length * 6 * scale + scale, y, c, scale);

    /// <summary>
    /// Text is s.Length*6*scale - scale wide; for "AB" at scale 1 that is 11, so it starts at mid -
    /// 5.
    /// </summary>
    public void TextMid(string s, int mid, int y, Color32 c, int scale = 1) =>
        Text(s, mid - ((s.Length * 6 * scale) - scale) / 2, y, c, scale);

}
