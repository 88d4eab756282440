// Stand-in for Unity's Bounds: an axis-aligned box (centre and size); computed for real.
using System;

namespace UnityEngine
{
    /// <summary>
    /// An axis-aligned box from centre and size; unlike Unity's public IntersectRay(Ray), its ray
    /// test is internal and takes an origin and unit direction.
    /// </summary>
    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }

        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            return new Vector3(Mathf.Clamp(p.x, lo.x, hi.x), Mathf.Clamp(p.y, lo.y, hi.y), Mathf.Clamp(p.z, lo.z, hi.z));
        }

        // Slab test for a ray with a unit direction: the entry distance (0 when starting inside).
        internal bool IntersectRay(Vector3 o, Vector3 d, out float dist)
        {
            Vector3 lo = min, hi = max;
            float tIn = float.NegativeInfinity, tOut = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float l = i == 0 ? lo.x : i == 1 ? lo.y : lo.z, h = i == 0 ? hi.x : i == 1 ? hi.y : hi.z;
                if (MathF.Abs(di) < 1e-12f)
                {
                    if (oi < l || oi > h) { dist = 0f; return false; }
                    continue;
                }
                float t1 = (l - oi) / di, t2 = (h - oi) / di;
                float near = MathF.Min(t1, t2), far = MathF.Max(t1, t2);
                tIn = MathF.Max(tIn, near);
                tOut = MathF.Min(tOut, far);
            }
            dist = MathF.Max(0f, tIn);
            return tOut >= MathF.Max(tIn, 0f);
        }
    }
}
