/*
 * Draws pixels on the CPU and shows them on an overlay quad. The constructor gives the quad's
 * renderer its own material copy carrying a new RGBA32 texture. Dot, Box, Fill, Line, Ring and
 * Text write Color32 values into the PixelPage's array, row-major at y*W+x, and nothing shows
 * until Show uploads them. Dispose puts the original material back and destroys the texture and
 * the copy; Black clears any render texture on its own.
 */
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace StationShip
{
    // A pixel screen: a texture filled from a PixelPage and shown on an
    // overlay's own copy of its material.
    internal sealed class Canvas
    {
        public readonly int W, H;
        public readonly PixelPage Page;
        private readonly Color32[] _px;   // the pixels the page draws into, reused every frame
        private readonly Il2CppStructArray<Color32> _native;       // the same pixels, uploaded: no array is made per frame
        private readonly Texture2D _tex;
        private readonly Material _mat;           // the copy of the overlay's material that carries ours
        /// <summary>
        /// The renderer's original material, kept so Dispose can restore it.
        /// </summary>
        private readonly Material _shared;
        private readonly MeshRenderer _r;

        public readonly GameObject Quad;

        public Canvas(Transform overlay, int w, int h, bool blank = false)
        {
            W = w; H = h;
            Page = new PixelPage(w, h);
            // The page's own array, so the PixelPage and these methods draw into the same pixels.
            _px = Page.Px;
            _native = new Il2CppStructArray<Color32>(w * h);
            _tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            _tex.filterMode = FilterMode.Bilinear;
            _tex.wrapMode = TextureWrapMode.Clamp;
            // Keeps Unity's unused-asset unloading from freeing the texture; only Dispose destroys
            // it.
            _tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Quad = overlay.gameObject;
            var r = overlay.GetComponent<MeshRenderer>();
            _r = r; _shared = r.sharedMaterial;
            _mat = r.material;                        // a copy
            _mat.SetTexture("_MainTex", _tex);
            if (blank) Show();                        // clear it before the overlay appears
            Quad.SetActive(true);
        }

        // Hands the renderer back its own material and frees ours.
        public void Dispose()
        {
            if (_r != null && _shared != null) _r.sharedMaterial = _shared;
            // The renderer points back at the shared material before the copy it used is
            // destroyed.
            if (_tex != null) Object.Destroy(_tex);
            if (_mat != null) Object.Destroy(_mat);
        }

        // Clears a render texture to black.
        public static void Black(RenderTexture rt)
        {
            if (rt == null) return;
            // The previously active target is restored so later rendering is not redirected into
            // rt.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = prev;
        }

        /// <summary>
        /// Sets every pixel to transparent black; it shows only after Show.
        /// </summary>
        public void Clear() { System.Array.Clear(_px, 0, _px.Length); }
        public void Show()
        {
            // Copies into the preallocated interop array, then uploads with Apply(false): the
            // texture has no mipmaps to rebuild.
            for (int i = 0; i < _px.Length; i++) _native[i] = _px[i];
            _tex.SetPixels32(_native);
            _tex.Apply(false);
        }
        public void Dot(int x, int y, Color32 c)
        {
            // Every shape goes through Dot, so anything drawn partly off-screen is clipped pixel
            // by pixel.
            if (x < 0 || y < 0 || x >= W || y >= H) return;
            _px[y * W + x] = c;
        }
        /// <summary>
        /// A filled square of side 2r+1 centred on (x,y): r 0 is one pixel, r 2 is 5 by 5.
        /// </summary>
        public void Box(int x, int y, int r, Color32 c)
        {
            for (int dy = -r; dy <= r; dy++)
                for (int dx = -r; dx <= r; dx++) Dot(x + dx, y + dy, c);
        }
        /// <summary>
        /// A w by h block whose corner is (x,y), growing toward larger x and y.
        /// </summary>
        public void Fill(int x, int y, int w, int h, Color32 c)
        {
            for (int yy = 0; yy < h; yy++)
                for (int xx = 0; xx < w; xx++) Dot(x + xx, y + yy, c);
        }
        /// <summary>
        /// Integer Bresenham. From (0,0) to (3,1) it plots (0,0), (1,0), (2,1), (3,1); the
        /// 2000-step cap bounds the loop.
        /// </summary>
        public void Line(int x0, int y0, int x1, int y1, Color32 c)
        {
            int dx = Mathf.Abs(x1 - x0), dy = -Mathf.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1, err = dx + dy;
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
        /// A dotted outline: 32 points 11.25 degrees apart, so a large radius leaves gaps between
        /// them.
        /// </summary>
        public void Ring(int x, int y, int r, Color32 c)
        {
            for (int i = 0; i < 32; i++)
            {
                float a = (float)i * Mathf.PI / 16f;
                Dot(x + Mathf.RoundToInt(r * Mathf.Cos(a)), y + Mathf.RoundToInt(r * Mathf.Sin(a)), c);
            }
        }
        // 5x7 glyphs, drawn downward from y.
        public void Text(string s, int x, int y, Color32 c, int scale = 1)
        {
            // Upper-casing lets lowercase input use the same glyph table.
            string u = s.ToUpperInvariant();
            for (int i = 0; i < u.Length; i++)
            {
                string row;
                // Each glyph row string holds 35 characters, 7 rows of 5 read row by row, where
                // '1' is lit; each lit cell becomes a scale by scale block, rows going toward
                // smaller y.
                if (Glyphs.Rows.TryGetValue(u[i], out row))
                    for (int rr = 0; rr < 7; rr++)
                        for (int cc = 0; cc < 5; cc++)
                            if (row[rr * 5 + cc] == '1')
                                for (int sy = 0; sy < scale; sy++)
                                    for (int sx = 0; sx < scale; sx++)
                                        Dot(x + cc * scale + sx, y - rr * scale - sy, c);
                // The advance is 6 cells, leaving one blank column; an unknown character leaves a
                // blank cell.
                x += 6 * scale;
            }
        }
    }
}
