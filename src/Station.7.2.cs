/*
 * Runs the escape pod's player side: its status screens and belting the local player into a pod
 * seat. PodScreens picks two panel lines and a sign from the pod phase, checks at most five times
 * a second, and redraws only when the joined text changes. BoardPod and PodStrap seat the player
 * and make their colliders pass through the pod's solid parts, recording each ignored pair so that
 * PodUnstrap and PodUnIgnore can switch them back on. _podStrapped marks the belted seat, and
 * PodBeltsOff releases it only while docked and only when neither boarding nor a return asked for
 * it.
 */
using System;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using Physics = UnityEngine.Physics;

namespace StationShip;

// The escape pods: the panel, the seats, the belt.

internal sealed partial class Station : INetThing
{
    // The pod's panel and the sign beside it, redrawn only when their text changes.
    void PodScreens()
    {
        // The panel is checked at most every 0.2 s, and only while the player's head exists.
        if (Time.time < _podNextDraw) return;
        _podNextDraw = Time.time + 0.2f;
        if (!Player.Head) return;
        float t = PodT;
        string line0, line1, signText;
        Color32 lineColor, signFace;
        string key;
        switch (_podPhase)
        {
            case PodPhase.Sealing:
                // Once past AirOutClose and before 5 s the panel reads TUNNEL AWAY. The countdown
                // rounds up, so 2.3 s left shows 3, and it never goes below 0.
                line0 = t < AirOutClose ? "SEALING" : t < 5f ? "TUNNEL AWAY" : "RELEASE";
                line1 = "LAUNCH IN " + Mathf.Max(0, Mathf.CeilToInt(PodSep - t));
                lineColor = Amber; signText = "POD LAUNCHING"; signFace = Amber;
                break;
            case PodPhase.Away:
                {
                    // Altitude is the pod's height above the path's ground, floored at zero, and
                    // reads 0 when there is no path.
                    float alt = _podPath != null ? Mathf.Max(0f, _pod.Pod.position.y - _podPath.Ground) : 0f;
                    line0 = _podPath != null && _podPath.ChuteAt >= 0f && t >= _podPath.ChuteAt ? "CHUTE OUT"
                            : PodPath.Burning(t) ? "THRUSTERS" : "AWAY";
                    line1 = "ALT " + alt.ToString("F0") + " M";
                    lineColor = Green; signText = "NO POD"; signFace = Red;
                    break;
                }
            case PodPhase.Landed:
                line0 = "LANDED";
                line1 = _podHatchOpen ? "HATCH OPEN" : "HATCH SHUT";
                lineColor = Green; signText = "NO POD"; signFace = Red;
                break;
            case PodPhase.Return:
                {
                    // The ETA counts down to the return's Total plus PodRedock. APPROACH shows
                    // once both the hatch time and the flight time have passed.
                    float eta = _podReturn != null ? _podReturn.Total + PodRedock - t : 0f;
                    line0 = t < PodHatchSecs ? "SEALING"
                            : _podReturn != null && t >= PodHatchSecs + _podReturn.Fly ? "APPROACH" : "RETURNING";
                    line1 = "DOCK IN " + Mathf.Max(0, Mathf.CeilToInt(eta)) + " S";
                    lineColor = Amber; signText = "POD RETURNING"; signFace = Amber;
                    break;
                }
            case PodPhase.Redock:
                line0 = "DOCKING"; line1 = "STAND CLEAR";
                lineColor = Amber; signText = "POD DOCKING"; signFace = Amber;
                break;
            default:
                // While a run is under way the docked pod is unavailable, and the second line
                // reads ON THE TOWER until _podRefusedUntil passes.
                if (_run != RunState.None)
                {
                    line0 = "NOT AVAILABLE";
                    line1 = Time.time < _podRefusedUntil ? "ON THE TOWER" : "TOWER LAUNCH";
                    lineColor = Amber; signText = "POD DOCKED"; signFace = Green;
                }
                else
                {
                    line0 = "DOCKED";
                    line1 = _podHatchOpen ? "HATCH OPEN" : "HATCH SHUT";
                    lineColor = Green; signText = "POD DOCKED"; signFace = Green;
                }
                break;
        }
        // The three strings joined form the change key, so identical text skips both draws.
        key = line0 + line1 + signText;
        if (key == _podDrawn) return;
        _podDrawn = key;
        if (_pod.Panel != null) Draw(_pod.Panel, line0, 2, lineColor, line1, AirWhite);
        if (_pod.Sign != null) Draw(_pod.Sign, signText, 2, signFace, "", signFace);
    }

    // Belts the player into a pod seat: the one given, or else the nearest free one.
    bool PodStrap(Seat pick = null)
    {
        var rig = Player.RigManager;
        if (_pod == null || rig == null || rig.physicsRig == null) return false;
        // Being already pod-belted counts as success with nothing moved, and a lock belt is undone
        // first.
        if (_podStrapped != null) return true;
        if (_strapped != null) Unstrap();                            // the lock belt is not this one

        var at = rig.physicsRig.rbFeet.position;
        Seat seat = pick;
        float best = float.MaxValue;
        // Without a pick, the nearest seat with no rig that SeatTakenByOther does not reject wins,
        // compared by squared distance from the feet.
        if (pick == null)                                            // a manual click picks by proximity
            foreach (var s in _pod.Seats)
            {
                if (s == null || s.rigManager != null) continue;
                if (SeatTakenByOther(s)) continue;
                var d = (s.transform.position - at).sqrMagnitude;
                if (d < best) { best = d; seat = s; }
            }
        if (seat == null)
        {
            MelonLogger.Msg("[StationShip] escape pod: both seats taken, riding standing (held in place all the same)");
            return false;
        }

        try
        {
            // Collisions with the pod are switched off before seating. A failed teleport still
            // goes on to IngressRig, and success is judged only by whether the seat now holds this
            // rig.
            seat.blockUnseatAction = true;
            PodIgnore(rig);

            bool teleported = false;
            try { teleported = seat.TeleportRigToSeat(rig); }
            catch (Exception e) { MelonLogger.Warning("[StationShip] pod TeleportRigToSeat: " + e.Message); }
            seat.IngressRig(rig);
            ButtonGate.Settle("belted into a pod seat", 0.6f);

            bool ok = seat.rigManager == rig;
            _podStrapped = ok ? seat : null;
            _pinOn = false; _pinHave = false;
            // The pin state is reset, and _pinFrom is set 0.4 s ahead.
            _pinFrom = Time.time + 0.4f;
            MelonLogger.Msg($"[StationShip] escape pod: belted in {seat.transform.parent.name}, " +
                            $"teleport {teleported}, ok {ok}");
            if (!ok)                                                 // refused: clear the flag we set
            {
                // A refused seating restores collisions and the unseat action, leaving
                // _podStrapped null.
                PodUnIgnore();
                seat.blockUnseatAction = false;
            }
        }
        catch (Exception e)
        {
            MelonLogger.Warning("[StationShip] escape pod: couldn't belt in: " + e.Message);
        }
        return _podStrapped != null;
    }

    // A docked pod lets go of a belt that boarding did not ask for.
    void PodBeltsOff()
    {
        // Only a Docked pod releases a belt, and only one that neither boarding nor a return set
        // up.
        if (_pod == null || _podPhase != PodPhase.Docked ||
            _podStrapped == null || _podBoarded || _podFromReturn) return;
        PodUnstrap();
    }

    // Out of the pod seat: the seat lets the rig go and the pod is solid to it again.
    void PodUnstrap()
    {
        var seat = _podStrapped;
        // State is cleared before the seat is touched, so a failing EgressRig still leaves the
        // player unbelted here and collisions restored.
        _podStrapped = null;
        _podBoarded = false;
        _pinOn = false; _pinHave = false;
        if (seat == null) return;
        seat.blockUnseatAction = false;
        var rig = Player.RigManager;
        try
        {
            if (rig != null && seat.rigManager == rig) seat.EgressRig(true);
        }
        catch (Exception e)
        {
            MelonLogger.Warning("[StationShip] pod EgressRig: " + e.Message);
        }
        ButtonGate.Settle("out of a pod seat", 0.6f);
        PodUnIgnore();
        MelonLogger.Msg("[StationShip] escape pod: belt released");
    }

    void PodIgnore(RigManager rig)
    {
        // Clearing first drops pairs recorded for any earlier rig before the pairs for this rig
        // are set.
        PodUnIgnore();
        PodIgnoreRefresh("belted in", rig, true);
    }

    // The player's colliders pass through the pod's solid parts; pairs that came back on are turned off again.
    void PodIgnoreRefresh(string why, RigManager rig = null, bool quiet = false)
    {
        rig = rig ?? Player.RigManager;
        if (_pod == null || rig == null || rig.physicsRig == null) return;
        int bad = 0, good = 0;
        string badExample = null;
        try
        {
            // Each enabled, non-trigger player collider is paired with each pod solid, skipping
            // solids without a parent or under a parent named Cover_. A known pair is bad if the
            // engine no longer ignores it, and a new pair goes into the set for lookup and the
            // list for undoing. Both kinds then have IgnoreCollision set again.
            foreach (var mine in rig.physicsRig.GetComponentsInChildren<Collider>(false))
            {
                if (mine == null || mine.isTrigger || !mine.enabled) continue;
                foreach (var pod in _pod.Solid)
                {
                    if (pod == null || pod.transform.parent == null ||
                        pod.transform.parent.name.StartsWith("Cover_")) continue;   // gone covers
                    var key = (mine.Pointer, pod.Pointer);
                    if (_podIgnoredSet.Contains(key))
                    {
                        if (Physics.GetIgnoreCollision(mine, pod)) continue;
                        bad++;
                        badExample ??= $"{mine.name} / {pod.transform.parent.name}/{pod.name}";
                    }
                    else { _podIgnoredSet.Add(key); _podIgnored.Add((mine, pod)); good++; }
                    Physics.IgnoreCollision(mine, pod, true);
                }
            }
        }
        catch (Exception e)
        {
            // Warnings stop once the error counter has passed three.
            if (_podErrors++ < 3) MelonLogger.Warning("[StationShip] pod collisions: " + e.Message);
        }
        // Re-disabled pairs are reported first. Otherwise, a quiet call logs the total pairs, and
        // a loud call logs only newly added ones.
        if (bad > 0)
            MelonLogger.Warning($"[StationShip] escape pod: {bad} collision pairs between you and the pod " +
                                $"had come back on ({why}; e.g. {badExample}): turned off again");
        else if (!quiet && good > 0)
            MelonLogger.Msg($"[StationShip] escape pod: {good} more of your colliders set to pass through " +
                            $"the pod ({why})");
        else if (quiet)
            MelonLogger.Msg($"[StationShip] escape pod: you pass through the pod's solid parts while belted " +
                            $"({_podIgnored.Count} pairs)");
    }

    void PodUnIgnore()
    {
        // Null checks skip colliders destroyed since then, and their pairs are dropped along with
        // the rest.
        foreach (var (a, b) in _podIgnored)
            if (a != null && b != null) Physics.IgnoreCollision(a, b, false);
        _podIgnored.Clear();
        _podIgnoredSet.Clear();
    }

    // Board the seat nearest the player.
    public void BoardPod()
    {
        if (_pod == null) { World.Notify("This ship has no escape pod (pack older than 1.2.0)"); return; }
        if (_podPhase != PodPhase.Docked) { World.Notify("The escape pod isn't docked"); return; }
        // Boarding sets _podBoarded, so PodBeltsOff leaves this belt on while the pod is docked.
        if (PodStrap(null)) _podBoarded = true; else World.Notify("No free seat in the escape pod");
    }

    public void ReleasePodBelt()
    {
        // Nothing happens, and no message shows, when no pod belt is on.
        if (_podStrapped != null) { PodUnstrap(); World.Notify("Pod belt released"); }
    }
}
