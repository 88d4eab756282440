using System.Collections.Generic;
using UnityEngine;

namespace StationShip;

public struct Footprint
{
    public Vector3 Centre;
    public float Yaw;
    public float HalfX, HalfZ;

    // The vertical extent; two footprints only overlap when these ranges come within the gap.
    public float Low, High;
    public static Footprint At(Vector3 centre, float yaw, float halfX, float halfZ, float low, float high) =>
        new() { Centre = centre, Yaw = yaw, HalfX = halfX, HalfZ = halfZ, Low = low, High = high };

    /// <summary>
    /// Moving the centre from y 10 to 14 shifts Low 0 and High 26 to 4 and 30.
    /// </summary>
    public Footprint MovedTo(Vector3 c)
    {
        var f = this;                       // heights ride with the ship, so the overlap
        float lift = c.y - Centre.y;        // measures the same gap as the plane test
        f.Centre = c; f.Low += lift; f.High += lift;
        return f;
    }
}

public static class ShipSpace
{
    public const float Gap = 3f;        // clear air between two shipways
    public const int Rings = 8;         // how far it looks for that air
    public const float DefaultHalfX = 9f, DefaultHalfZ = 24f;
    public const float DefaultHeight = 26f;

    // How many shipways one station may carry, kept between the lowest and the highest.
    public const int MaxShipsDefault = 2;
    public const int MaxShipsLowest = 1;
    public const int MaxShipsHighest = 8;
    /// <summary>
    /// 0 becomes 1 and 12 becomes 8. With max 2 and two already here, OverLimit is true.
    /// </summary>
    public static int ClampMax(int v) => v < MaxShipsLowest ? MaxShipsLowest
                                       : v > MaxShipsHighest ? MaxShipsHighest : v;
    // True when ANOTHER one would put the count past it.
    public static bool OverLimit(int alreadyHere, int max) => alreadyHere >= ClampMax(max);

    // Level with the ground - only the heading counts.
    public static float YawOf(Quaternion r)
    {
        var f = r * Vector3.forward;
        // When forward is nearly vertical, with horizontal length under 0.1, the heading is read
        // from the local down or up axis instead, so a pitched ship still gets a yaw.
        if (f.x * f.x + f.z * f.z < 0.01f) f = r * (f.y > 0f ? Vector3.down : Vector3.up);
        return Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
    }
    public static Quaternion Upright(Quaternion r) => Quaternion.Euler(0f, YawOf(r), 0f);

    // The two axes of a footprint yawed by `yaw` - all the separating-axis test needs.
    static void Sides(float yaw, out float ax, out float az, out float sx, out float sz)
    {
        float r = yaw * Mathf.Deg2Rad;
        ax = Mathf.Sin(r); az = Mathf.Cos(r);   // the flight axis (0, 0, 1) turned by yaw
        sx = Mathf.Cos(r); sz = -Mathf.Sin(r);  // the side axis  (1, 0, 0) turned by yaw
    }

    // How far the footprint reaches along (dx, dz), measured from its centre.
    static float Reach(Footprint f, float dx, float dz)
    {
        Sides(f.Yaw, out float ax, out float az, out float sx, out float sz);
        // The half extents projected onto a unit direction. At yaw 0 along (1, 0) this is HalfX, 9
        // by default.
        return Mathf.Abs(sx * dx + sz * dz) * f.HalfX + Mathf.Abs(ax * dx + az * dz) * f.HalfZ;
    }

    // True when the two boxes are closer than `gap` apart - judged along all four of their own
    // edges, so shipways at any angle are judged right.
    public static bool Overlap(Footprint a, Footprint b, float gap)
    {
        // The height ranges are checked first, and the gap applies vertically as well.
        if (a.High + gap <= b.Low || b.High + gap <= a.Low) return false;   // not even the height
        float dx = b.Centre.x - a.Centre.x, dz = b.Centre.z - a.Centre.z;
        Sides(a.Yaw, out float ax, out float az, out float sx, out float sz);
        Sides(b.Yaw, out float bx, out float bz, out float cx, out float cz);
        // Separating-axis test: two edge axes from each box. Any axis that separates them means no
        // overlap. A negative gap only reports boxes pressed into each other by more than its
        // size.
        float[] axes = { ax, az, sx, sz, bx, bz, cx, cz };
        for (int i = 0; i < axes.Length; i += 2)
        {
            float x = axes[i], z = axes[i + 1];
            // Two default ships at yaw 0, side by side along x, need 9 + 9 + 3 = 21 between
            // centres. At 21 they are clear; at 20 they overlap.
            if (Mathf.Abs(dx * x + dz * z) >= Reach(a, x, z) + Reach(b, x, z) + gap) return false;
        }
        return true;
    }

    // True when `me` comes within the gap of any of the others.
    public static bool Blocked(Footprint me, IList<Footprint> others, float gap)
    {
        foreach (var o in others) if (Overlap(me, o, gap)) return true;
        return false;
    }

    // The nearest spot on the rings around the ship - measured in the ship's own axes, stepped by
    // its own footprint - whose whole footprint is clear of the others by the gap, nearest first.
    public static bool FindSpot(Footprint me, IList<Footprint> others,
        System.Func<Vector3, bool>? canStand, out Vector3 at)
    {
        at = me.Centre;
        Sides(me.Yaw, out float ax, out float az, out float sx, out float sz);
        // By default the steps are 10.5 and 25.5. Eight rings reach 84 sideways and 204 along the
        // ship, with 8 × r spots on ring r, 288 in all.
        float stepX = me.HalfX + 1.5f;
        float stepZ = me.HalfZ + 1.5f;
        var cand = new List<Vector3>();
        for (int r = 1; r <= Rings; r++)
            for (int i = -r; i <= r; i++)
                for (int j = -r; j <= r; j++)
                {
                    // Only the border of each square ring is kept; inner cells belong to earlier
                    // rings.
                    if (System.Math.Max(System.Math.Abs(i), System.Math.Abs(j)) != r) continue;
                    // i steps along the ship's side axis and j along its flight axis. The two sums
                    // are the world x and z offsets.
                    float dx = sx * i * stepX + ax * j * stepZ;
                    float dz = sz * i * stepX + az * j * stepZ;
                    // Candidates keep the ship's own height.
                    cand.Add(new Vector3(me.Centre.x + dx, me.Centre.y, me.Centre.z + dz));
                }
        // List.Sort is not stable, so ring order does not decide between spots at the same
        // distance.
        cand.Sort((p, q) => (p - me.Centre).sqrMagnitude.CompareTo((q - me.Centre).sqrMagnitude));
        // A spot must clear the others by the gap, with its heights moved along, and pass canStand
        // when one is given.
        foreach (var c in cand)
            if (!Blocked(me.MovedTo(c), others, Gap) && (canStand == null || canStand(c)))
            { at = c; return true; }
        // With no clear spot, at stays at the ship's own centre.
        return false;
    }

    public static SpawnVerdict Decide(int alreadyHere, int max, Footprint me, IList<Footprint> others, System.Func<Vector3, bool>? canStand, out Vector3 at)
    {
        at = me.Centre;
        // The count limit is checked first, so TooMany wins even when the ship would fit.
        if (OverLimit(alreadyHere, max)) return SpawnVerdict.TooMany;
        if (!Blocked(me, others, Gap)) return SpawnVerdict.Stay;
        return FindSpot(me, others, canStand, out at) ? SpawnVerdict.Move : SpawnVerdict.NoRoom;
    }

    // Every ship that is pressed into another by more than a quarter metre.
    public static bool[] Jammed(IList<Footprint> all)
    {
        var o = new bool[all.Count];
        for (int i = 0; i < all.Count; i++)
            for (int j = i + 1; j < all.Count; j++)
                if (Overlap(all[i], all[j], -0.25f)) { o[i] = true; o[j] = true; }
        return o;
    }

    // The ships that should glide out of a jam: a still ship whose every overlap is with another
    // still ship that is older than it. A ship already flying is never moved.
    public static bool[] Movers(IList<Footprint> all, IList<bool> still, IList<float> born)
    {
        var fly = new bool[all.Count];
        for (int i = 0; i < all.Count; i++)
        {
            if (!still[i]) continue;     // a ship already FLYING
            bool any = false, ok = true;     // is not waiting for anything
            for (int j = 0; j < all.Count && ok; j++)
            {
                if (j == i || !Overlap(all[i], all[j], -0.25f)) continue;
                any = true;
                // j ranks ahead when born earlier, or born at the same time with a lower index. Of
                // two equal births only the later index moves, never both.
                bool older = born[j] < born[i] || (born[j] == born[i] && j < i);
                if (!still[j] || !older) ok = false;
            }
            // A ship that overlaps nothing is not a mover.
            fly[i] = any && ok;
        }
        return fly;
    }

    public static bool GlideStep(ref Vector3 pos, Vector3 to, float dt)
    {
        var to2 = new Vector3(to.x, pos.y, to.z);        // level travel - never down into the ground
        pos = Vector3.MoveTowards(pos, to2, GlideSpeed * dt);
        // Arrival means within 0.01 m. At GlideSpeed a 21 m move takes 10.5 s.
        return (pos - to2).sqrMagnitude < 0.0001f;
    }

    public const float GlideSpeed = 2f;
}
