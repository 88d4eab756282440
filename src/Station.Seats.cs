/*
 * Lets the local player sit down in, and stand up from, the ship's and the pod's seats by holding
 * B, and keeps a lobby-wide map of which player holds which seat. SitStep runs the whole flow each
 * time it is called: it reports the player's own seat, lets the host prune and share the map, then
 * runs either the stand-up hold for a seated player or the sit-down hold for the seat being looked
 * at. _bHeld, _bAt, _bTarget and _bNeedRelease carry a hold from one call to the next, and Hint
 * draws its progress ring. Clients send their seat to the host, which records it in _seatTaken
 * through SeatAsk and broadcasts it with SeatShare; SeatIn rebuilds the map from that broadcast.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace StationShip;

internal sealed partial class Station : INetThing
{
    private bool Parked => Sim.Phase == ShipPhase.Parked;
    public FishTank Fish => _fishTank;
    /// <summary>
    /// Counts as gone both when Root no longer exists and when it is merely inactive in the
    /// hierarchy.
    /// </summary>
    public bool Gone => Root == null || !Root.gameObject.activeInHierarchy;
    public bool Moving => Sim.Moving || _flying;
    // Aboard and under way.
    public bool Riding => (Sim.Moving || _flying) && Aboard();
    public bool Mine { get; private set; }

    /// <summary>
    /// Seats are keyed by their parent's name, and this only applies in a lobby; a seat recorded
    /// under this player's own id (Me) is not treated as taken.
    /// </summary>
    private bool SeatTakenByOther(Seat s) =>
        ArkNet.InLobby && s != null && s.transform.parent != null
        && _seatTaken.TryGetValue(s.transform.parent.name, out var who) && who != Me;

    // -------------------------------------------------------------- sitting
    private void SitDispose()
    {
        _sitHint?.Dispose();
        if (_sitHintGo != null) UnityEngine.Object.Destroy(_sitHintGo);
        _sitHint = null; _sitHintGo = null;
    }
    private void SitStep()
    {
        SeatReport();
        if (Boss) SeatHostChores();
        var rig = Player.RigManager; var head = Player.Head;
        if (rig == null || rig.physicsRig == null || head == null) { Hint(null); return; }
        // Squared distances avoid a square root: within 40 m of the hull or 10 m of the pod;
        // farther away the hint is hidden and nothing else runs.
        bool near = (head.position - Hull.position).sqrMagnitude < 40f * 40f
            || (_pod != null && (head.position - _pod.Pod.position).sqrMagnitude < 10f * 10f);
        if (!near) { Hint(null); return; }
        bool b = false;
        // A controller call that throws counts as B not pressed.
        try { b = Player.RightController != null && Player.RightController.GetBButton(); } catch { }
        // A ship seat takes precedence over a pod seat if both are somehow set.
        var strapped = _strapped ?? _podStrapped;
        // Sat down: hold B = stand up. The seatbelt, or the pod pin once the
        // little ship has launched, outranks the hold.
        if (strapped != null)
        {
            // Letting go resets the hold and clears the latch, so the next press starts a fresh
            // count.
            if (!b) { _bHeld = false; _bNeedRelease = false; Hint(null); return; }
            if (_bNeedRelease) { Hint(null); return; }   // stop it standing you right back up
            if (!_bHeld) { _bHeld = true; _bAt = Time.time; }
            // A ship seat is locked while belts are on and not freed; a pod seat is locked while
            // the pod flies or is in its pin phase.
            bool buckled = (_strapped != null && _belts && !_beltFree)
                        || (_podStrapped != null && (PodFlying || PodPinPhase()));
            // The board floats 0.55 m in front of the face and 0.12 m below eye level.
            var hintAt = head.position + head.forward * 0.55f - Vector3.up * 0.12f;
            if (buckled) { Hint(hintAt, "SEATBELT", "SIGN IS ON", -1f); return; }
            // Fraction of SitHold elapsed since the press began: halfway through SitHold gives
            // 0.5, half the ring.
            float pu = (Time.time - _bAt) / SitHold;
            Hint(hintAt, "HOLD B", "TO STAND", pu);
            // The latch stops the same continued press from immediately starting a sit on whatever
            // seat is in view.
            if (pu >= 1f) { _bNeedRelease = true; StandUp(strapped); Hint(null); }
            return;
        }
        var seat = LookedSeat(head, rig);
        // Holding B with no seat in view sets the latch, so sweeping the view onto a seat
        // mid-press cannot start a sit; only releasing B clears it.
        if (seat == null) { if (!b) { _bHeld = false; _bNeedRelease = false; } else _bNeedRelease = true; Hint(null); return; }
        var anchor = seat.transform.parent.position + seat.transform.parent.up * 0.55f;
        // Released mid-way (or before the icon came): wait for the press to end.
        if (_bNeedRelease) { if (!b) _bNeedRelease = false; Hint(anchor, "HOLD B", "TO SIT"); return; }
        if (!b) { _bHeld = false; Hint(anchor, "HOLD B", "TO SIT"); return; }
        // Turning to a different seat while holding restarts the timer for that seat.
        if (!_bHeld || _bTarget != seat) { _bHeld = true; _bAt = Time.time; _bTarget = seat; }
        float p = (Time.time - _bAt) / SitHold;
        Hint(anchor, "HOLD B", "TO SIT", p);
        if (p >= 1f) { _bNeedRelease = true; SitDown(seat, rig); Hint(null); }
    }
    private Seat LookedSeat(Transform head, RigManager rig)
    {
        // Keeps the candidate with the lowest score, ang + 6·d. A seat 1 m away at 10° scores 16
        // and beats one 0.5 m away at 15°, which scores 18.
        Seat best = null; float bs = float.MaxValue;
        void Try(Seat s, bool pod)
        {
            if (s == null || s.transform.parent == null) return;
            if (!SitSeatName(s.transform.parent.name)) return;
            // A seat with a rigManager already has someone in it.
            if (!s.gameObject.activeInHierarchy || s.rigManager != null) return;
            if (SeatTakenByOther(s)) return;
            // Pod seats are only offered while the pod is docked or landed.
            if (pod && _podPhase != PodPhase.Docked && _podPhase != PodPhase.Landed) return;
            var to = s.transform.parent.position - head.position;
            float d = to.magnitude; if (d > 2f /*m*/) return;
            float ang = Vector3.Angle(head.forward, to); if (ang > 28f) return;
            float score = ang + d * 6f;  // looking at it, and close
            if (score < bs) { bs = score; best = s; }
        }
        if (_seats != null) foreach (var s in _seats) Try(s, false);
        if (_pod != null && _pod.Seats != null) foreach (var s in _pod.Seats) Try(s, true);
        return best;
    }
    private bool IsPodSeat(Seat s)
    {
        if (_pod == null || _pod.Seats == null || s == null) return false;
        // Compares the native object pointers, so two managed wrappers around the same seat still
        // match.
        foreach (var o in _pod.Seats) if (o != null && o.Pointer == s.Pointer) return true;
        return false;
    }
    private void SitDown(Seat seat, RigManager rig)
    {
        string nm = seat.transform.parent.name;
        // Leaves the other kind of seat first, so at most one strap is held.
        if (IsPodSeat(seat))
        {
            if (_strapped != null) Unstrap();
            if (PodStrap(seat)) _podBoarded = true;
        }
        else
        {
            if (_podStrapped != null) PodUnstrap();
            Strap(rig, seat);
            // _sitChoice is set only when Strap actually took this seat.
            if (_strapped != null && _strapped.Pointer == seat.Pointer) _sitChoice = true;
        }
        bool ok = (_strapped ?? _podStrapped) != null;
        MelonLogger.Msg($"[StationShip] SIT: {(ok ? $"you sat down on {nm} (hold B to stand)" : $"couldn't sit on {nm}")}");
        // A little buzz in the hand so you know the seat took you.
        try { Player.RightController?.HapticAction(0f, 0.08f, 60f, 0.4f); } catch { }
    }
    private void StandUp(Seat seat)
    {
        var rig = Player.RigManager;
        var sp = seat.transform.parent;
        bool pod = IsPodSeat(seat);
        string nm = sp.name;
        // Unstrap runs before the teleport, so the rig is free to move.
        if (pod) PodUnstrap(); else Unstrap();
        try
        {
            // In front of the seat, the way you were facing; if the seat carries
            // a Stand marker (the bunk), at that marker instead.
            var up = pod ? Vector3.up : HullT.up;
            var fwd = Vector3.ProjectOnPlane(sp.forward, up);
            // If the seat faces straight along up, its projected forward is near zero, so its own
            // up axis gives the direction instead.
            if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.ProjectOnPlane(sp.up, up);
            fwd.Normalize();
            // Default spot is 0.75 m in front; the surface guess of 0.5 m below is used if the
            // raycast hits nothing.
            Vector3 p = sp.position + fwd * 0.75f, surface = p - up * 0.5f;
            var stand = sp.Find("Stand");
            if (stand != null) { p = stand.position + up * 0.4f; surface = stand.position; }
            // Find the actual deck below that spot.
            if (Physics.Raycast(new Ray(p + up * 0.3f, -up), out var hit, 2.5f, ~0, QueryTriggerInteraction.Ignore))
                surface = hit.point;
            // Lands 5 cm above the surface found.
            rig.Teleport(surface + up * 0.05f, true);
            ButtonGate.Settle("stood up from a seat");
            MelonLogger.Msg($"[StationShip] SIT: you stood up from {nm}, placed {(surface - sp.position).magnitude:F2} m {(stand != null ? "beside" : "in front of")} it");
        }
        catch (Exception e) { MelonLogger.Warning("[StationShip] SIT: stand up: " + e.Message); }
        try { Player.RightController?.HapticAction(0f, 0.08f, 60f, 0.4f); } catch { }
    }
    // Hold-B hint: a small board with a ring that fills while B is held, drawn
    // into a copy of the ship's own overlay plane.
    private void Hint(Vector3? at, string a = "", string b = "", float p = 0f)
    {
        if (at == null)
        {
            // Hiding keeps the object for reuse rather than destroying it; SitDispose does that.
            if (_sitHintGo != null && _sitHintGo.activeSelf) _sitHintGo.SetActive(false);
            return;
        }
        if (_sitHintGo == null)
        {
            // Clones an existing overlay so the hint shares its material and plane; if neither is
            // found, no hint appears.
            var src = World.Deep(Root, "ModOverlay_Juke") ?? World.Deep(Root, "ModOverlay_PodSign");
            if (src == null) return;
            _sitHintGo = UnityEngine.Object.Instantiate(src.gameObject);
            _sitHintGo.name = "SitHint";
            _sitHintGo.transform.SetParent(null, false);
            // Children are destroyed from the end so the indices still to visit stay valid.
            for (int i = _sitHintGo.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_sitHintGo.transform.GetChild(i).gameObject);
            // Sized to the 160×56 canvas.
            _sitHintGo.transform.localScale = new Vector3(0.27f, 0.095f, 1f);
            _sitHint = new Canvas(_sitHintGo.transform, 160, 56, blank: true);
            _sitDrawn = "";
        }
        if (!_sitHintGo.activeSelf) _sitHintGo.SetActive(true);
        var head = Player.Head;
        _sitHintGo.transform.position = at.Value;
        if (head != null)
            _sitHintGo.transform.rotation = Quaternion.LookRotation(at.Value - head.position, Vector3.up);
        // The ring has 40 steps: p = 0.51 gives 20. A negative p, the seatbelt sign, gives -1.
        int filled = p < 0 ? -1 : Mathf.Clamp(Mathf.FloorToInt(p * 40f), 0, 40);
        string key = a + b + filled;
        // The board is redrawn only when the text or the step count changes.
        if (key == _sitDrawn) return;
        _sitDrawn = key;
        var pg = _sitHint.Page;
        _sitHint.Clear();
        var board = new Color32(8, 10, 14, 205);
        var rimc = new Color32(50, 60, 72, 255);
        var lit = p < 0 ? new Color32(255, 80, 70, 255)   // seatbelt = stop sign
                : filled >= 40 ? new Color32(80, 255, 130, 255) : new Color32(90, 220, 255, 255);
        // Fills everything but a 2-pixel border of the 160×56 page.
        for (int y = 2; y < 54; y++) for (int x = 2; x < 158; x++)
            pg.Px[y * 160 + x] = board;
        for (int y = 4; y < 52; y++) for (int x = 4; x < 52; x++)
        {
            // Ring centred at (28, 28), between radius 15 and 22 pixels.
            float dx = x + 0.5f - 28f, dy = y + 0.5f - 28f, r = Mathf.Sqrt(dx * dx + dy * dy);
            if (r < 15f || r > 22f) continue;
            // Angle as a fraction of a turn, 0 along +y; a pixel is lit once frac ≤ filled/40, or
            // always when the seatbelt sign shows.
            float frac = Mathf.Repeat(Mathf.Atan2(dx, dy) / (Mathf.PI * 2f), 1f);
            pg.Px[y * 160 + x] = p < 0 ? lit : (frac <= filled / 40f ? lit : rimc);
        }
        pg.Text("B", 23, 32, p < 0 ? lit : new Color32(230, 238, 250, 255), 1);
        pg.Text(a, 58, 44, new Color32(230, 238, 250, 255), 2);
        pg.Text(b, 58, 22, lit, 2);
        _sitHint.Show();
    }

    private void SeatReport()
    {
        var seat = _strapped ?? _podStrapped;
        string nm = seat != null && seat.transform.parent != null ? seat.transform.parent.name : "";
        // Sends only on change; an empty name means standing.
        if (nm == _seatSent) return;
        _seatSent = nm;
        if (!ArkNet.InLobby) return;
        // The host records its own seat directly instead of asking itself.
        if (Boss) { SeatAsk(new[] { nm.Length > 0 ? 1f : 0f }, nm, Me); return; }
        if (Uid != 0) ArkBus.Core.Ask(Uid, "Seat",
            new[] { nm.Length > 0 ? 1f : 0f, 0f, 0f, 0f, 0f }, nm);
    }
    private void SeatAsk(float[] n, string text, byte who)
    {
        var mine = new List<string>();
        // Each player's old entry is cleared first, so a player holds at most one seat.
        foreach (var kv in _seatTaken) if (kv.Value == who) mine.Add(kv.Key);
        foreach (var k in mine) _seatTaken.Remove(k);
        if (n != null && n.Length >= 1 && n[0] > 0.5f && !string.IsNullOrEmpty(text))
        {
            // On a clash, the first claimant keeps the seat and the clash is only logged.
            if (_seatTaken.TryGetValue(text, out var other) && other != who)
                ArkBus.Line($"SEAT: player {who} also says {text}, which is player {other}'s");
            else _seatTaken[text] = who;
        }
        ArkBus.Line($"SEAT: player {who} {((n != null && n.Length >= 1 && n[0] > 0.5f) ? "sits on " + text : "stood up")}");
        SeatShare(true);
    }
    private void SeatHostChores()
    {
        if (!ArkNet.InLobby) return;
        // Every 2 s, entries whose player id is not in the lobby are dropped; an empty id list
        // skips the prune.
        if (Time.time >= _seatNextClean && _seatTaken.Count > 0)
        {
            _seatNextClean = Time.time + 2f;
            var ids = ArkNet.PlayerIds();
            if (ids.Count > 0)
            {
                var drop = new List<string>();
                foreach (var kv in _seatTaken) if (!ids.Contains(kv.Value)) drop.Add(kv.Key);
                foreach (var d in drop) _seatTaken.Remove(d);
                if (drop.Count > 0) SeatShare(true);
            }
        }
        SeatShare(false);
    }
    private void SeatShare(bool now = false)
    {
        if (!ArkNet.InLobby || !Boss || Uid == 0) return;
        if (!now && Time.time < _seatNextShare) return;
        // Forced shares also push the next periodic share 10 s out.
        _seatNextShare = Time.time + 10f;
        var parts = new List<string>();
        foreach (var kv in _seatTaken) parts.Add(kv.Key + "=" + kv.Value);
        var w = new ArkWire { Kind = ArkKind.Event, Uid = Uid, Index = SeatNetEv,
                              Text = string.Join(";", parts), Nums = new[] { 0f } };
        ArkNet.SendWire(w, now);
    }
    private void SeatIn(ArkWire w)
    {
        // Replaces the whole map; pairs with no '=', an '=' first, or an id that is not a byte are
        // skipped.
        _seatTaken.Clear();
        foreach (var pair in (w.Text ?? "").Split(';'))
        {
            int e = pair.IndexOf('=');
            if (e > 0 && byte.TryParse(pair.Substring(e + 1), out var who))
                _seatTaken[pair.Substring(0, e)] = who;
        }
    }

    /// <summary>
    /// State checks animator layer 0; Door checks _doorLayer.
    /// </summary>
    private bool State(string n) => _a.GetCurrentAnimatorStateInfo(0).IsName(n);
    private bool Door(string n) => _a.GetCurrentAnimatorStateInfo(_doorLayer).IsName(n);
}
