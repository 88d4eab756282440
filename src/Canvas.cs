namespace StationShip;

/* === SRC/StationShip/Canvas.cs === */
using System;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

/* The screen is drawn on a quad's material. Pixels are set on an ordinary Texture2D
 * with Clear + SetPixels32 + Apply. */
internal sealed class Canvas
{
    public readonly int W, H;
    public readonly PixelPage Page;
    /// <summary>
    /// The same array as Page.Px, so drawing through the page shows up on the next Show.
    /// </summary>
    private readonly Color32[] _px;
    private readonly Il2CppStructArray<Color32> _native;
    private readonly Texture2D _tex;
    private readonly Material _mat;
    private readonly Material _shared;
    private readonly MeshRenderer _r;
    public readonly GameObject Quad;
    public Canvas(Transform overlay, int w, int h, bool blank = false)
    {
        W = w; H = h;
        /* The pixels live in a PixelPage. */
        Page = new PixelPage(w, h);
        _px = Page.Px;
        // Allocated once and reused on every Show, so uploading a frame allocates nothing.
        _native = new Il2CppStructArray<Color32>(w * h);
        _tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        _tex.filterMode = FilterMode.Bilinear; _tex.wrapMode = TextureWrapMode.Clamp;
        // Keeps the texture from being dropped when unused assets are unloaded.
        _tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Quad = overlay.gameObject;
        var r = overlay.GetComponent<MeshRenderer>();
        _r = r;
        // Captured before .material, which gives the renderer its own copy; Dispose puts this
        // shared one back.
        _shared = r.sharedMaterial;
        _mat = r.material;
        _mat.SetTexture("_MainTex", _tex);
        // Uploads the all-zero pixels: transparent black.
        if (blank) Show();
        Quad.SetActive(true);
    }
    /* Put the renderer back on its own asset before the texture and material are
     * destroyed. */
    public void Dispose()
    {
        if (_r != null && _shared != null) _r.sharedMaterial = _shared;
        if (_tex != null) UnityEngine.Object.Destroy(_tex);
        if (_mat != null) UnityEngine.Object.Destroy(_mat);
    }
    /* Fill a render texture with black. */
    public static void Black(RenderTexture rt)
    {
        if (rt == null) return;
        // The previously active target is restored so other rendering is not redirected.
        var prev = RenderTexture.active;
        RenderTexture.active = rt;
        GL.Clear(true, true, Color.black);
        RenderTexture.active = prev;
    }
    public void Clear() { Array.Clear(_px, 0, _px.Length); }
    public void Show()
    {
        /* element-wise assignment: Texture2D.SetPixels32 takes the Il2Cpp array */
        for (var i = 0; i < _px.Length; i++) _native[i] = _px[i];
        _tex.SetPixels32(_native);
        // false: the texture has no mip levels to rebuild.
        _tex.Apply(false);
    }
    /// <summary>
    /// Pixels off the canvas are dropped, so shapes may run over the edges. Rows are stored
    /// bottom-up, so y grows upward.
    /// </summary>
    public void Dot(int x, int y, Color32 c) { if (x >= 0 && y >= 0 && x < W && y < H) _px[y * W + x] = c; }
    /// <summary>
    /// A filled square of side 2r+1: r = 2 gives 5x5.
    /// </summary>
    public void Box(int x, int y, int r, Color32 c)
    {
        for (var dy = -r; dy <= r; dy++)
            for (var dx = -r; dx <= r; dx++) Dot(x + dx, y + dy, c);
    }
    public void Fill(int x, int y, int w, int h, Color32 c)
    {
        for (var yy = 0; yy < h; yy++)
            for (var xx = 0; xx < w; xx++) Dot(x + xx, y + yy, c);
    }
    public void Line(int x0, int y0, int x1, int y1, Color32 c)
    {
        var dx = Mathf.Abs(x1 - x0); var dy = -Mathf.Abs(y1 - y0);
        var sx = x0 < x1 ? 1 : -1; var sy = y0 < y1 ? 1 : -1; var err = dx + dy;
        // At most 2000 pixels are plotted; a longer line stops short.
        for (var guard = 0; guard < 2000; guard++)
        {
            Dot(x0, y0, c);
            if (x0 == x1 && y0 == y1) break;
            var e2 = 2 * err;
            if (e2 >= dy) { err += dy; x0 += sx; }
            if (e2 <= dx) { err += dx; y0 += sy; }
        }
    }
    public void Ring(int x, int y, int r, Color32 c)
    {
        // Only 32 points, so larger rings have gaps: r = 10 gives about 63 pixels of
        // circumference.
        for (var i = 0; i < 32; i++)
        {
            var a = i * Mathf.PI * 2f / 32f;
            Dot(x + Mathf.RoundToInt(r * Mathf.Cos(a)), y + Mathf.RoundToInt(r * Mathf.Sin(a)), c);
        }
    }
    public void Text(string s, int x, int y, Color32 c, int scale = 1)
    {
        // Glyphs are keyed by upper case; a character without a glyph leaves a blank cell but
        // still advances.
        var u = s.ToUpperInvariant();
        for (var ci = 0; ci < u.Length; ci++)
        {
            var ch = u[ci];
            if (Glyphs.Rows.TryGetValue(ch, out var rows))
            {
                for (var row = 0; row < 7; row++)
                    for (var col = 0; col < 5; col++)
                        if (rows[row * 5 + col] == '1')
                            for (var sy = 0; sy < scale; sy++)
                                for (var sx = 0; sx < scale; sx++)
                                    Dot(x + col * scale + sx, y - row * scale - sy, c);
            }
            // 5 glyph columns plus 1 column of spacing: at scale 2, 12 px per character.
            x += 6 * scale;
        }
    }
}

/* The ship's motion over the last and the next frame step, for riders standing on it. */
public sealed class ShipCarry
{
    public const float JumpStep = 2.5f;
    public const float OwnSpeedMax = 8f;
    private Vector3 _pm;
    private Quaternion _rm = Quaternion.identity;
    private bool _have;
    /* The body's motion over the last and the next step, split into path and turn. */
    private Vector3 _p0, _moveNext, _moveLast, _qNext, _qLast, _tNext, _tLast;
    private float _wNext = 1f, _wLast = 1f;
    /* Time between the frames; before the first measured step a 72 Hz frame. */
    private float _dt = 1f / 72f;
    public float YawDeg { get; private set; }
    public bool Moving { get; private set; }
    public void Forget() { _have = false; Moving = false; YawDeg = 0f; }
    /* A step longer than JumpStep either way is a jump, not a carry: nothing moves. */
    public bool Step(Vector3 now, Quaternion nowRot, Vector3 next,
        Quaternion nextRot, float dt)
    {
        // On the first step after Forget, now is also taken as the previous pose, so there is no
        // last-step motion.
        var pPrev = _have ? _pm : now;
        var rPrev = _have ? _rm : nowRot;
        _pm = now;
        _rm = nowRot;
        _have = true;
        _p0 = now;
        _dt = dt;
        _moveNext = next - now;                 // motion ridden this frame step
        _moveLast = pPrev - now;                // motion ridden last step
        Turn(nextRot, nowRot, out _qNext, out _wNext, out _tNext);
        Turn(rPrev, nowRot, out _qLast, out _wLast, out _tLast);
        // 2.5 m within one frame in either step.
        if (_moveNext.sqrMagnitude > JumpStep * JumpStep
            || _moveLast.sqrMagnitude > JumpStep * JumpStep)
        {
            Moving = false;
            YawDeg = 0f;
            return false;
        }
        // Example: a pure 90 degree turn about Y gives qy = w = 0.7071, so 2 * 45 = 90 degrees.
        YawDeg = 2f * Mathf.Atan2(_qNext.y, _wNext) * Mathf.Rad2Deg;
        Moving = _moveNext.sqrMagnitude > 0f || _moveLast.sqrMagnitude > 0f
            || _qNext.sqrMagnitude > 0f || _qLast.sqrMagnitude > 0f;
        return Moving;
    }
    /* Turn from one rotation to another: its vector part, scalar part (bounded to half a
     * revolution) and rotation vector. */
    private static void Turn(Quaternion to, Quaternion from, out Vector3 q, out float w, out Vector3 t)
    {
        var d = to * Quaternion.Inverse(from);
        // Negating keeps w >= 0, so the turn is the short way round, at most 180 degrees.
        if (d.w < 0f) d = new Quaternion(-d.x, -d.y, -d.z, -d.w);
        q = new Vector3(d.x, d.y, d.z);
        w = d.w;
        var len = q.magnitude;
        // A near-zero vector part would divide by almost nothing below; it is treated as no turn.
        if (len < 3e-7f)
        {
            q = Vector3.zero;
            w = 1f;
            t = Vector3.zero;
            return;
        }
        // Axis times angle. Example: 90 degrees about Y gives len 0.7071, an angle of pi/2 and t =
        // (0, 1.571, 0).
        t = q * (2f * Mathf.Atan2(len, w) / len);
    }
    /* The turn's second-order part on a relative position. */
    private static Vector3 Swing(Vector3 q, float w, Vector3 rel)
    {
        // For a unit quaternion (w, q), this equals the rotated rel minus rel.
        var c = Vector3.Cross(q, rel);
        return 2f * (w * c + Vector3.Cross(q, c));
    }
    public Vector3 SpeedHere(Vector3 p) => (_moveNext + Vector3.Cross(_tNext, p - _p0)) / _dt;
    /* The velocity change the ship's motion gives a body at p moving at v, with an
     * optional drag share bounded to half a step. */
    public Vector3 SpeedChange(Vector3 p, Vector3 v, float drag = 0f)
    {
        var d = p - _p0;
        var rangeNext = _moveNext + Vector3.Cross(_tNext, d);
        var rangeLast = _moveLast + Vector3.Cross(_tLast, d - v * _dt - _moveLast);
        var change = (rangeNext + rangeLast) / _dt;
        var pVel = v + rangeLast / _dt;
        // Faster bodies than OwnSpeedMax get no turn correction.
        if (pVel.sqrMagnitude < OwnSpeedMax * OwnSpeedMax) change += Swing(_qNext, _wNext, pVel);
        if (drag > 0f)
        {
            // f is capped at 0.5, so the factor f/(1-f) is at most 1. Example: drag 10 at 1/72 s
            // gives f = 0.139 and a factor of 0.161.
            var f = Mathf.Min(drag * _dt, 0.5f);
            change += rangeNext / _dt * (f / (1f - f));
        }
        return change;
    }
    /* The body's turn rate over the last and this frame's step. */
    public Vector3 TurnChange => (_tNext + _tLast) / _dt;
    /* A point's share of the turn that the rotation vector alone does not carry. */
    public Vector3 Slip(Vector3 p)
    {
        var d = p - _p0;
        return Swing(_qNext, _wNext, d) - Vector3.Cross(_tNext, d);
    }
}
