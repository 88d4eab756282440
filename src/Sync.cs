using System.Collections.Generic;
using UnityEngine;

namespace StationShip;

public sealed class SeqClock
{
    public float Value;
    float _rate, _err;

    /// <summary>
    /// The host clock as it stands now: clock 10 stamped at hostTime 100, rate 2, read at hostNow
    /// 100.5 gives 11. It jumps there on a snap or when more than a second off; otherwise the gap
    /// is kept for Step to work off.
    /// </summary>
    public void Set(float clock, float hostTime, float rate, float hostNow, bool snap)
    {
        float want = clock + (hostNow - hostTime) * rate;
        _rate = rate;
        if (snap || Mathf.Abs(want - Value) > 1f)
        {
            Value = want;
            _err = 0f;
        }
        else _err = want - Value;
    }

    // Advance locally between packets; the remaining error is worked off at no more than a
    // quarter of the elapsed time per step.
    public float Step(float dt)
    {
        // An error of 0.5 at dt 0.02 is worked off by 0.005 a step, so it is gone after 100 steps,
        // about two seconds.
        float fix = Mathf.Clamp(_err, -dt / 4f, dt / 4f);
        _err -= fix;
        Value += dt * _rate + fix;
        return Value;
    }
}

public sealed class PoseBuffer
{
    public struct Sample
    {
        public float T;
        public Vector3 Pos;
        public Quaternion Rot;
        public Vector3 Vel;
    }

    readonly List<Sample> _s = new();

    public int Count => _s.Count;

    public void Clear() => _s.Clear();

    public void Add(float t, Vector3 pos, Quaternion rot, Vector3 vel)
    {
        if (_s.Count > 0 && t <= _s[_s.Count - 1].T) return;  // drop repeated or out-of-order samples
        _s.Add(new Sample { T = t, Pos = pos, Rot = rot, Vel = vel });
        // At most 30 samples are kept; the oldest is dropped first.
        if (_s.Count > 30) _s.RemoveAt(0);
    }

    public bool At(float t, out Vector3 pos, out Quaternion rot, out Vector3 vel)
    {
        pos = Vector3.zero; rot = Quaternion.identity; vel = Vector3.zero;
        if (_s.Count == 0) return false;
        var n = _s[_s.Count - 1];
        if (t >= n.T)  // past the newest sample - dead reckon, but only briefly
        {
            // Dead reckoning is capped at a quarter second past the newest sample; after that the
            // pose holds.
            float over = Mathf.Min(t - n.T, 0.25f);
            pos = n.Pos + n.Vel * over; rot = n.Rot; vel = n.Vel;
            return true;
        }
        // Walk from newest to oldest and take the first pair whose older sample is at or before t.
        for (int i = _s.Count - 1; i > 0; i--)
        {
            var a = _s[i - 1]; var b = _s[i];
            if (t >= a.T)
            {
                float u = (t - a.T) / Mathf.Max(b.T - a.T, 0.0001f);
                pos = Vector3.Lerp(a.Pos, b.Pos, u); rot = Quaternion.Slerp(a.Rot, b.Rot, u);
                vel = Vector3.Lerp(a.Vel, b.Vel, u); return true;
            }
        }
        // Before the oldest sample the oldest pose is held.
        pos = _s[0].Pos; rot = _s[0].Rot; vel = _s[0].Vel; return true;
    }
}

public sealed class ShipFollower
{
    // The host's run clock, followed locally and glided toward each packet instead of stepping.
    // It snaps on the first packet, on a new run, or when it is more than a second off.
    public readonly SeqClock RunClock = new();

    // The ship's own clock, followed at rate one; it snaps when the segment being flown changes.
    public readonly SeqClock SimClock = new();
    public readonly PoseBuffer Poses = new();
    public ShipState? S;
    public int Older;
    ushort _seq;

    public bool Accept(ShipState s, float hostNow)
    {
        // Packets that NetRules.Newer does not rank above the last accepted one are only counted.
        if (S != null && !NetRules.Newer(s.Seq, _seq)) { Older++; return false; }
        // Both flags compare against the previous state, so they must be worked out before S is
        // replaced.
        bool newRun = S == null || S.Run != s.Run;
        // A changed kind or start time means a new segment, which snaps SimClock instead of
        // gliding it.
        bool newSegment = S == null || S.Seg.Kind != s.Seg.Kind || S.Seg.Start != s.Seg.Start;
        _seq = s.Seq; S = s;
        RunClock.Set(s.Clock, s.HostTime, s.RunRate, hostNow, newRun);
        SimClock.Set(s.SimClock, s.HostTime, 1f, hostNow, newSegment);
        return true;
    }

    public void Pose(float hostTime, Vector3 pos, Quaternion rot, Vector3 vel) => Poses.Add(hostTime, pos, rot, vel);
}
