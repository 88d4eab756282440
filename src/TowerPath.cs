using UnityEngine;

namespace StationShip;

/// <summary>
/// Everything the launch tower shows at one moment of a run, in the tower's own frame: where the
/// ship's hook point is and how it hangs, and where the crane, clamps and arm are.
/// </summary>
public struct TowerPose
{
    public Vector3 Pivot;       // the ship's hook point, 1.9 m ahead of the hull's middle
    public float Yaw, Pitch;    // degrees: heading against the tower, nose up from level
    public float Legs;          // the ship's legs: 0 out as on the ground, 1 folded away
    public Vector3 Hook;        // the hook block
    public bool Hooked;
    public bool CraneMoving;    // the jib, the trolley or the winch
    public float Clamps;        // 0 open, 1 shut round the ship
    public bool ClampsMoving;   // the stand's motors: the clamps and the arm
    public float Arm;           // the access arm: 0 swung off, 1 at the ship
}

/// <summary>
/// The crane run as a function of its clock: 0 is the ship on the pad where it stood, End is the
/// ship standing in the clamps with the crane parked again. Run backwards, it puts the ship back.
/// </summary>
public sealed class TowerPath
{
    public const float End = 240f;
    public const float TailReach = 24.9f;       // hook point to tail, along the hull
    public const float StandHeight = 27f;       // the hook point standing in the stand: the tail in the cradle
    public const float LiftHeight = 35f;        // the hook point while carried: the tail clear of the cradle
    public const float HookHigh = 62f;          // the hook travelling empty, over the ship's top
    public const float SlingRise = 22f;         // the hook block over the hook point while hooked: above the ship's back
    public const float StandYaw = 0f;           // standing, the back faces the mast and the belly the pad

    // Where the ship parks, and where its hook point stands in the stand (tower frame: the mast at
    // the origin, ground at 0, the pad ahead along z).
    public static readonly Vector3 Pad = new Vector3(0f, 0f, 56f);
    public static readonly Vector3 Stand = new Vector3(0f, StandHeight, 26f);
    // The crane parked: jib across the tower, away from the pad and the stand.
    public static readonly Vector3 HookHome = new Vector3(-24f, HookHigh, 0f);

    // The run's moments, in seconds of the run clock.
    const float Go = 8f, Over = 34f, Down = 46f, Catch = 48f, Lift = 51f, Up = 96f,
                LegsFrom = 84f, LegsTo = 110f, Swung = 150f, Set = 185f, Shut = 203f,
                ArmIn = 213f, Free = 215f, Raised = 224f;

    readonly Vector3 _pivot;
    readonly float _yaw;

    /// <summary>The heading in the stand, taken the short way round from the start.</summary>
    public float EndYaw { get; }

    public TowerPath(Vector3 pivot, float yaw)
    {
        _pivot = pivot;
        _yaw = yaw;
        EndYaw = yaw + Mathf.DeltaAngle(yaw, StandYaw);
    }

    /// <summary>The crane parked and the stand empty.</summary>
    public static TowerPose Rest => new TowerPose { Pivot = Stand, Hook = HookHome };

    public TowerPose At(float t)
    {
        t = Mathf.Clamp(t, 0f, End);
        var p = new TowerPose { Pivot = _pivot, Yaw = _yaw };
        var over = new Vector3(_pivot.x, HookHigh, _pivot.z);
        var on = _pivot + Vector3.up * SlingRise;
        var lifted = new Vector3(_pivot.x, LiftHeight + SlingRise, _pivot.z);
        var above = new Vector3(Stand.x, LiftHeight + SlingRise, Stand.z);
        var set = Stand + Vector3.up * SlingRise;
        var up = new Vector3(Stand.x, HookHigh, Stand.z);

        // The hook, leg by leg: out over the ship, down, up with it, across, into the stand,
        // then up and home.
        if (t < Go) p.Hook = HookHome;
        else if (t < Over) p.Hook = Swing(HookHome, over, Part(t, Go, Over));
        else if (t < Down) p.Hook = Vector3.Lerp(over, on, Part(t, Over, Down));
        else if (t < Lift) p.Hook = on;
        else if (t < Up) p.Hook = Vector3.Lerp(on, lifted, Part(t, Lift, Up));
        else if (t < Swung) p.Hook = Swing(lifted, above, Part(t, Up, Swung));
        else if (t < Set) p.Hook = Vector3.Lerp(above, set, Part(t, Swung, Set));
        else if (t < Free) p.Hook = set;
        else if (t < Raised) p.Hook = Vector3.Lerp(set, up, Part(t, Free, Raised));
        else p.Hook = Swing(up, HookHome, Part(t, Raised, End));

        p.Hooked = t >= Catch && t < Free;
        p.CraneMoving = (t >= Go && t < Down) || (t >= Lift && t < Set) || (t >= Free && t < End);
        // Hooked, the ship hangs under the block; let go, it stands where it was set.
        if (p.Hooked) p.Pivot = p.Hook - Vector3.up * SlingRise;
        else if (t >= Free) p.Pivot = Stand;

        // The tail drags on the pad until the nose is high enough for it to hang straight; by the
        // top of the lift it hangs straight whatever the pad's height.
        float rise = p.Pivot.y - _pivot.y;
        float drag = Mathf.Rad2Deg * (float)System.Math.Asin(Mathf.Clamp01(rise / TailReach));
        p.Pitch = Mathf.Max(drag, 90f * Part(t, 80f, Up));
        if (t >= Up) p.Yaw = Mathf.Lerp(_yaw, EndYaw, Part(t, Up, Swung));
        p.Legs = Part(t, LegsFrom, LegsTo);

        p.Clamps = Part(t, Set, Shut);
        p.Arm = Part(t, Shut, ArmIn);
        p.ClampsMoving = t >= Set && t < ArmIn;
        return p;
    }

    /// <summary>Smooth start and stop over 0..1.</summary>
    public static float Ease(float x) => Mathf.SmoothStep(0f, 1f, x);

    /// <summary>The hull's turn against the tower: heading, then nose up.</summary>
    public static Quaternion Turn(float yaw, float pitch)
    {
        return Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(-pitch, Vector3.right);
    }

    /// <summary>Nose up for the first tenth or so of the climb, then over, level by two thirds.</summary>
    public static float ClimbPitch(float done)
    {
        return 90f * (1f - Ease((Mathf.Clamp01(done) - 0.12f) / 0.55f));
    }

    /// <summary>Straight up from the stand, timed as the ship's own climb: 480 m in 35 s.</summary>
    public static ShipPath Climb(Vector3 from, float height)
    {
        height = Mathf.Max(0f, height);
        float seconds = Mathf.Max(ShipSim.MinTime, ShipSim.ClimbSeconds * height / ShipSim.ReferenceHeight);
        return ShipPath.Make(from, from + Vector3.up * height, 0f, seconds, ShipSim.AccelLimit);
    }

    // How far t is through a leg, eased: 0 before it, 1 after.
    static float Part(float t, float from, float to) => Ease((t - from) / (to - from));

    // Round the mast, as a crane moves: heading, reach and height each eased between the ends.
    static Vector3 Swing(Vector3 a, Vector3 b, float e)
    {
        float ra = new Vector2(a.x, a.z).magnitude, rb = new Vector2(b.x, b.z).magnitude;
        float ya = Mathf.Atan2(a.x, a.z) * Mathf.Rad2Deg, yb = Mathf.Atan2(b.x, b.z) * Mathf.Rad2Deg;
        float y = Mathf.LerpAngle(ya, yb, e) * Mathf.Deg2Rad, r = Mathf.Lerp(ra, rb, e);
        return new Vector3(Mathf.Sin(y) * r, Mathf.Lerp(a.y, b.y, e), Mathf.Cos(y) * r);
    }
}
