// Stands in for the mod loader and the game: the player's eyes on a screen. Reads the words a
// canvas shows, from the pixels of the texture on its renderer, by the mod's own 5x7 font (Glyphs).
// Text at scale 1 only; marks that aren't letters read as '?'.
using System.Collections.Generic;
using System.Text;
using StationShip;
using UnityEngine;

namespace StationShipHost
{
    public static class ScreenText
    {
        public static string Read(Transform part)
        {
            MeshRenderer r = part.GetComponent<MeshRenderer>();
            Texture2D tex = r != null && r.material != null ? r.material.mainTexture as Texture2D : null;
            if (tex == null) return "(" + part.name + " shows nothing)";
            int w = tex.width, h = tex.height;
            Color32[] px = tex.GetPixels32();
            // The background is the commonest colour; anything else is ink.
            var count = new Dictionary<int, int>();
            foreach (Color32 c in px) { int k = Key(c); count.TryGetValue(k, out int n); count[k] = n + 1; }
            int bg = 0, most = -1;
            foreach (var kv in count) if (kv.Value > most) { most = kv.Value; bg = kv.Key; }
            bool Ink(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && Key(px[y * w + x]) != bg;
            var glyph = new Dictionary<string, char>();
            foreach (var kv in Glyphs.Rows) glyph.TryAdd(kv.Value.Replace(" ", ""), kv.Key);

            var lines = new List<string>();
            // Bands of inked rows, top down; each is a line of text (7 rows at most).
            for (int y = h - 1; y >= 0;)
            {
                if (!RowInk(y)) { y--; continue; }
                int top = y;
                while (y >= 0 && RowInk(y)) y--;
                int band = top - y;
                // Runs of inked columns with 6 blank ones or more between them (a space) are read
                // each on its own: a label and its value needn't be on one grid.
                var line = new StringBuilder();
                for (int x = 0; x < w;)
                {
                    if (!ColInk(x, top, y)) { x++; continue; }
                    int minX = x, maxX = x, gap = 0;
                    for (; x < w && gap < 6; x++)
                        if (ColInk(x, top, y)) { maxX = x; gap = 0; } else gap++;
                    string best = null; int bestBad = int.MaxValue;
                    // The glyphs' top row and left column may be blank: try each fit, keep the
                    // one with the fewest cells that are no glyph.
                    for (int t = top; t <= top + System.Math.Max(0, 7 - band); t++)
                        for (int x0 = minX - 4; x0 <= minX; x0++)
                        {
                            var sb = new StringBuilder();
                            int bad = 0;
                            for (int cx = x0; cx <= maxX; cx += 6)
                            {
                                var bits = new StringBuilder(35);
                                bool any = false;
                                for (int row = 0; row < 7; row++)
                                    for (int col = 0; col < 5; col++) { bool on = Ink(cx + col, t - row); any |= on; bits.Append(on ? '1' : '0'); }
                                if (!any) { sb.Append(' '); continue; }
                                if (glyph.TryGetValue(bits.ToString(), out char ch)) sb.Append(ch);
                                else { sb.Append('?'); bad++; }
                            }
                            if (bad < bestBad) { bestBad = bad; best = sb.ToString(); }
                        }
                    line.Append(' ', System.Math.Max(line.Length > 0 ? 1 : 0, minX / 6 - line.Length)).Append(best.Trim());
                }
                lines.Add(line.ToString().TrimEnd());
            }
            return lines.Count == 0 ? "(" + part.name + " is blank)" : string.Join("\n", lines);

            bool ColInk(int x, int top, int bottom)
            {
                for (int yy = top; yy > bottom; yy--) if (Ink(x, yy)) return true;
                return false;
            }

            bool RowInk(int y)
            {
                for (int x = 0; x < w; x++) if (Ink(x, y)) return true;
                return false;
            }
        }

        static int Key(Color32 c) => c.r << 24 | c.g << 16 | c.b << 8 | c.a;
    }
}
