using UnityEngine;

namespace StationShip;

/// <summary>
/// Flies the ship through its phases on Clock, which only Step advances. Climb, Side and Cross end
/// in Hold, Descend in Parked, and Brake in Hold or a landing.
/// </summary>
public sealed class ShipSim
{
    public const float ClimbSeconds = 35f;
    public const float AccelLimit = 3.0f;
    public const float BrakeAccel = 2.5f;
    public const float DefaultHeight = 480f;
    /// <summary>
    /// Land scales by this: 480 m takes ClimbSeconds, 240 m takes 17.5 s.
    /// </summary>
    public const float ReferenceHeight = 480f;
    public const float MinTime = 12f;
    public const float SideReach = 150f;
    public const float SideSeconds = 19f;

    Vector3 _home;
    ShipPath _path;
    bool _landAfterBrake;
    bool _sideReturn;           // SIDE comes back over the same track by itself
    Vector3 _sideBack;
    float _brakeStart, _brakeTime;
    Vector3 _brakeFrom, _brakeVel;

    public ShipPhase Phase { get; private set; }
    public Vector3 Home => _home;
    public Vector3 Pos { get; private set; }
    public Vector3 Vel { get; private set; }
    public Vector3 Accel { get; private set; }
    public float Clock { get; private set; }
    public float Top { get; private set; }      // the cruising height
    public bool Moving => Phase != ShipPhase.Parked && Phase != ShipPhase.Hold;
    public float Height => Pos.y - _home.y;     // above the crane's own ground
    public bool Arrived { get; private set; }
    public ShipPhase ArrivedFrom { get; private set; }

    public void Reset(Vector3 home)
    {
        _home = home; Pos = home; Vel = Vector3.zero; Accel = Vector3.zero;
        Phase = ShipPhase.Parked; Clock = 0f; Top = 0f; _landAfterBrake = _sideReturn = false; Arrived = false;
    }

    // Leave the pad for `height` above the ground and go up. Refused unless she is parked.
    public bool Launch(float height)
    {
        if (Phase != ShipPhase.Parked) return false;
        Top = height;
        // ShipPath.Make can lengthen the time. 480 m needs at least about 33.2 s under AccelLimit,
        // so 35 s stands.
        _path = ShipPath.Make(Pos, _home + Vector3.up * height, Clock, ClimbSeconds, AccelLimit);
        Phase = ShipPhase.Climb;
        return true;
    }

    // Flown by hand, one frame.
    public void ManualStep(Vector3 pos, Vector3 vel) { Pos = pos; Vel = vel; }

    // Take over the host's phase, pose and home as they stand.
    public void Mirror(ShipPhase phase, Vector3 pos, Vector3 vel, Vector3 home)
    {
        // Clock, path and brake data stay as they were; Play sets them from a segment.
        Phase = phase; Pos = pos; Vel = vel; _home = home; Arrived = false;
    }

    // What is being flown NOW - a small value the sender relays.
    public ShipSeg Seg => Phase switch
    {
        ShipPhase.Brake => new ShipSeg { Kind = 2, From = _brakeFrom, Vel = _brakeVel, Start = _brakeStart, Time = _brakeTime },
        ShipPhase.Climb or ShipPhase.Descend or ShipPhase.Side or ShipPhase.Cross =>
            new ShipSeg { Kind = 1, From = _path.From, To = _path.To, Start = _path.Start, Time = _path.Time, Ramp = _path.Ramp, Top = _path.Top },
        _ => default
    };

    // Take up a relayed segment at `clock` and place the ship where that segment puts her.
    public void Play(ShipPhase phase, ShipSeg s, float clock, Vector3 home)
    {
        // Clock is taken from the relay so that later Steps continue the same curve.
        Phase = phase; _home = home; Arrived = false; Clock = clock;
        if (s.Kind == 1)
        {
            var p = new ShipPath { From = s.From, To = s.To, Start = s.Start, Time = s.Time, Ramp = s.Ramp, Top = s.Top };
            _path = p;
            Pos = p.Pos(clock); Vel = p.Vel(clock);
        }
        else if (s.Kind == 2)
        {
            // The brake curve is the one Step uses. Time is clamped to its span, and Max guards a
            // zero time. Other kinds change the phase only.
            _brakeFrom = s.From; _brakeVel = s.Vel; _brakeStart = s.Start; _brakeTime = s.Time;
            float t = Mathf.Clamp(clock - s.Start, 0f, s.Time);
            float w = Mathf.PI / Mathf.Max(s.Time, 0.0001f);
            Pos = s.From + s.Vel * (t + Mathf.Sin(w * t) / w) / 2f;
            Vel = s.Vel * (1f + Mathf.Cos(w * t)) / 2f;
        }
    }

    // Hold still at `pos`, with home and cruising height taken from it.
    public void HoldAt(Vector3 pos, Vector3 home)
    {
        _home = home; Pos = pos; Vel = Vector3.zero; Accel = Vector3.zero;
        // The cruising height is derived from the height above home.
        Top = pos.y - home.y; Arrived = false;
        _landAfterBrake = _sideReturn = false;
        Phase = ShipPhase.Hold;
    }

    public void SetHome(Vector3 home) => _home = home;

    // Back to the pad. From a hover it is a climb down; from a slow one it brakes first.
    public bool Land()
    {
        // Already down or already heading down: refused.
        if (Phase == ShipPhase.Parked || Phase == ShipPhase.Descend || Phase == ShipPhase.Cross) return false;
        if (Phase == ShipPhase.Brake) { _landAfterBrake = true; return true; }
        // Climb and Side brake first; the brake's end calls Land again from Hold.
        if (Moving) { BeginBrake(then: true); return true; }

        var over = new Vector3(_home.x, Pos.y, _home.z);
        // More than 1 m off the spot above the pad means Cross first; Finish then calls Land again
        // to descend.
        bool sideways = Vector3.Distance(Pos, over) > 1f;
        var dest = sideways ? over : _home;
        // Away from above the pad she first crosses over it at her height, then comes down.
        // The time scales with the distance, never under MinTime.
        float t = Mathf.Max(MinTime, ClimbSeconds * Vector3.Distance(Pos, dest) / ReferenceHeight);
        _path = ShipPath.Make(Pos, dest, Clock, t, AccelLimit);
        Phase = sideways ? ShipPhase.Cross : ShipPhase.Descend;
        return true;
    }

    // Stop where she is, and hold.
    public bool Stop()
    {
        if (!Moving) return false;
        // Stopping during a brake cancels any landing queued after it.
        if (Phase == ShipPhase.Brake) { _landAfterBrake = false; return true; }
        BeginBrake(then: false);
        return true;
    }

    // Sideways from a hover, and back again by herself.
    public bool Side(Vector3 direction)
    {
        if (Phase != ShipPhase.Hold) return false;
        _sideBack = Pos;
        _sideReturn = true;
        // A zero direction gives a path of no length that still lasts SideSeconds.
        _path = ShipPath.Make(Pos, Pos + direction.normalized * SideReach, Clock, SideSeconds, AccelLimit);
        Phase = ShipPhase.Side;
        return true;
    }

    void BeginBrake(bool then)
    {
        _landAfterBrake = then; _sideReturn = false;
        _brakeFrom = Pos; _brakeVel = Vel; _brakeStart = Clock;
        // T = πv / (2·BrakeAccel) makes the peak deceleration exactly BrakeAccel. At 10 m/s that
        // is 6.28 s, covering v·T/2 = 31.4 m. The 0.05 floor keeps w finite.
        _brakeTime = Mathf.Max(0.05f, Mathf.PI * Vel.magnitude / (2f * BrakeAccel));
        Phase = ShipPhase.Brake;
    }

    // Advance the ship by dt (already scaled by the round's clock). Returns the new position.
    public Vector3 Step(float dt)
    {
        // Arrived is true only for the Step that finishes a leg.
        Arrived = false;
        Clock += dt;
        var prev = Vel;
        switch (Phase)
        {
            case ShipPhase.Climb or ShipPhase.Side or ShipPhase.Descend or ShipPhase.Cross:
                Pos = _path.Pos(Clock); Vel = _path.Vel(Clock);
                if (Clock >= _path.End) Finish();
                break;
            case ShipPhase.Brake:
                float t = Mathf.Min(Clock - _brakeStart, _brakeTime);
                float w = Mathf.PI / _brakeTime;
                Pos = _brakeFrom + _brakeVel * (t + Mathf.Sin(w * t) / w) / 2f;
                Vel = _brakeVel * (1f + Mathf.Cos(w * t)) / 2f;
                if (Clock - _brakeStart >= _brakeTime) Finish();
                break;
        }
        // A finite difference; prev is captured before the phase moves the velocity.
        Accel = dt > 0f ? (Vel - prev) / dt : Vector3.zero;
        return Pos;
    }

    void Finish()
    {
        Arrived = true;
        ArrivedFrom = Phase;
        Vel = Vector3.zero;
        if (Phase == ShipPhase.Brake)
        {
            Phase = ShipPhase.Hold;
            // Land from Hold starts Cross or Descend, so the trip goes on and Arrived is cleared.
            if (_landAfterBrake) { _landAfterBrake = false; Land(); Arrived = false; }
            return;
        }
        // Snap to the exact end of the path.
        Pos = _path.To;
        if (Phase == ShipPhase.Cross) { Phase = ShipPhase.Hold; Land(); Arrived = false; return; }
        if (Phase == ShipPhase.Side && _sideReturn)
        {
            _sideReturn = false;
            // Still in Side: the return leg flies the same track back. The cleared flag lets the
            // next Finish go to Hold.
            _path = ShipPath.Make(Pos, _sideBack, Clock, SideSeconds, AccelLimit);
            Arrived = false;
            return;
        }
        Phase = Phase == ShipPhase.Descend ? ShipPhase.Parked : ShipPhase.Hold;
    }
}

/// <summary>
/// Cosine ramp up for Ramp, a cruise at Top, then a mirrored ramp down. Each ramp takes 37.7% of
/// the time, the cruise 24.6%.
/// </summary>
public struct ShipPath
{
    public const float RampShare = 0.377f;              // the share of the time spent on each ramp
    public const float LimitMargin = 0.97f;             // stay a margin under the acceleration limit
    public Vector3 From, To;
    public float Start, Time;
    public float Ramp, Top;
    public float Length => Vector3.Distance(From, To);
    public float End => Start + Time;
    /// <summary>
    /// A zero-length path has no direction, so the ship stays at From.
    /// </summary>
    Vector3 Dir => Length > 0.0001f ? (To - From) / Length : Vector3.zero;

    public static ShipPath Make(Vector3 from, Vector3 to, float start, float seconds, float accelLimit)
    {
        float length = Vector3.Distance(from, to);
        // Solved from PeakAccel = πTop/(2Ramp) at 97% of the limit. 480 m at limit 3 gives about
        // 33.2 s.
        float minTime = Mathf.Sqrt(Mathf.PI * length / (2f * RampShare * (1f - RampShare) * accelLimit * LimitMargin));
        // The 0.01 floor keeps Top finite for a zero-length path.
        float t = Mathf.Max(seconds, minTime, 0.01f);
        // Each ramp covers Top·Ramp/2, so length = Top·(t − Ramp). For 480 m in 35 s: Ramp 13.2 s,
        // Top about 22 m/s.
        return new ShipPath { From = from, To = to, Start = start, Time = t, Ramp = RampShare * t, Top = length / (t * (1f - RampShare)) };
    }

    // Distance covered by time u into a ramp that starts from rest.
    float Ramped(float u) => Top / 2f * (u - Ramp / Mathf.PI * Mathf.Sin(Mathf.PI * u / Ramp));

    public float Distance(float clock)
    {
        float u = Mathf.Clamp(clock - Start, 0f, Time);
        if (u <= Ramp) return Ramped(u);
        if (u >= Time - Ramp) return Length - Ramped(Time - u);
        // Past the first ramp, which covered Top·Ramp/2.
        return Top * Ramp / 2f + Top * (u - Ramp);
    }

    public float SpeedAt(float clock)
    {
        float u = Mathf.Clamp(clock - Start, 0f, Time);
        if (u <= 0f || u >= Time) return 0f;
        if (u < Ramp) return Top * (1f - Mathf.Cos(Mathf.PI * u / Ramp)) / 2f;
        if (u > Time - Ramp) return Top * (1f - Mathf.Cos(Mathf.PI * (Time - u) / Ramp)) / 2f;
        return Top;
    }

    public Vector3 Pos(float clock) => From + Dir * Distance(clock);
    public Vector3 Vel(float clock) => Dir * SpeedAt(clock);

    // The peak acceleration, midway through a ramp; Make keeps it under the limit.
    public float PeakAccel => Mathf.PI * Top / (2f * Ramp);
}

// Hand flight: how stick tilt and thumbstick become the velocity and turn rate a flown ship
// wants, at three rates.
public static class ManualFlight
{
    public const float StickLimitDeg = 24f;     // tilt for full deflection
    public const float Dead = 0.12f;            // stick dead zone
    public const float ThumbDead = 0.15f;       // thumbstick dead zone
    public const float TurnAccel = 7f;
    public const float TurnTop = 14f;
    public const float Floor = 30f;             // descent eases off toward this height
    public const float Climb = 0.6f;            // climb speed as a share of top speed
    public const float Follow = 1.4f;

    public static readonly string[] RateNames = { "SLOW", "MEDIUM", "FAST" };
    /// <summary>
    /// Used only for turning: SLOW turns at about 0.54 of TurnTop, FAST at the full 14.
    /// </summary>
    public static readonly float[] RateK = { 1f / 12f, 1f / 3f, 1f };
    /// <summary>
    /// Indexed by rate, so callers pass Rate(knob), which is 0 to 2.
    /// </summary>
    public static readonly float[] Accel = { 2.5f, 4f, 5f };

    public static int Rate(int knob) => Mathf.Clamp(knob, 0, 2);

    // Stick tilt against its rest pose, each axis scaled to full deflection, past the dead zone and squared.
    public static Vector2 Tilt(Quaternion rest, Quaternion now)
    {
        // The stick's back axis in its rest frame. x and y are the sines of the tilt, and full
        // deflection is sin 24°, about 0.41.
        var back = Quaternion.Inverse(rest) * now * Vector3.back;
        float full = Mathf.Sin(StickLimitDeg * Mathf.Deg2Rad);
        float Shape(float v)
        {
            v = Mathf.Clamp(v / full, -1f, 1f);
            // v 0.56 gives (0.56 − 0.12) / 0.88 = 0.5, squared to 0.25.
            float c = Mathf.Max(0f, (Mathf.Abs(v) - Dead) / (1f - Dead));
            return Mathf.Sign(v) * c * c;
        }
        return new Vector2(Shape(back.x), Shape(back.y));
    }

    public static Vector3 Want(Vector3 forward, Vector2 tilt, Vector2 thumb, float top, float alt, int rate)
    {
        var flat = Vector3.ProjectOnPlane(forward, Vector3.up).normalized;
        var side = Vector3.Cross(Vector3.up, flat);
        // A diagonal tilt cannot exceed top speed.
        tilt = Vector2.ClampMagnitude(tilt, 1f);
        var across = (flat * tilt.y + side * tilt.x) * top;
        float up = Mathf.Abs(thumb.y) > ThumbDead ? thumb.y * top * Climb : 0f;
        if (up < 0f)   // never faster down than she can stop above the floor
            up = Mathf.Max(up, -Mathf.Sqrt(2f * Accel[rate] * 0.8f * Mathf.Max(0f, alt - Floor)));
        return across + Vector3.up * up;
    }

    public static float WantYaw(Vector2 thumb, int rate) =>
        Mathf.Abs(thumb.x) > ThumbDead ? thumb.x * TurnTop * (0.5f + 0.5f * RateK[rate]) : 0f;

    public static void Step(ref Vector3 vel, ref float yawV, Vector3 want, float wantYaw, int rate, float dt)
    {
        // Closes about 75% of the gap per second, never by more than the rate's acceleration in
        // one step.
        vel += Vector3.ClampMagnitude((want - vel) * (1f - Mathf.Exp(-dt * Follow)), Accel[rate] * dt);
        // The turn rate changes by at most TurnAccel per second.
        yawV += Mathf.Clamp((wantYaw - yawV) * (1f - Mathf.Exp(-dt * 2f)), -TurnAccel * dt, TurnAccel * dt);
    }
}
