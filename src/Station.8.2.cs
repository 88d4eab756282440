/*
 * Lets the local player sit in or stand up from the ship's seats and, when present, the pod's
 * seats by holding B for one second, and keeps a lobby-wide map of which player holds which seat.
 * SitStep runs each step: it reports the local seat, lets the Boss clean and share the map, finds
 * a looked-at seat, draws a progress ring through Hint, and calls SitDown or StandUp when a hold
 * completes. _seatTaken maps a seat's parent name to a player byte; SeatAsk edits it, SeatShare
 * sends it as one event, and SeatIn rebuilds it from that text.
 */
using System;
using UnityEngine;
using MelonLoader;
using BoneLib;
using Il2CppSLZ.Marrow;

namespace StationShip;

internal sealed partial class Station : INetThing
{
    bool Parked => Sim.Phase == ShipPhase.Parked;
    /// <summary>
    /// Checks the current state on animator layer 0, while Door below checks the layer in
    /// _doorLayer.
    /// </summary>
    bool State(string n) => _a.GetCurrentAnimatorStateInfo(0).IsName(n);
    bool Door(string n) => _a.GetCurrentAnimatorStateInfo(_doorLayer).IsName(n);
    public FishTank Fish => _fishTank;
    public bool Gone => Root == null || !Root.gameObject.activeInHierarchy;
    public bool Moving => Sim.Moving || _flying;
    public bool Mine { get; private set; }

    public bool Riding => (Sim.Moving || _flying) && Aboard();

// -------------------------------------------------------------------------
// Sitting down (and getting up) in the ship's seats and, while a pod is
// here, the pod's own seats: look at a free seat and hold B to sit, hold B
// again to stand (not while the seatbelt sign is on).

    /// <summary>Another player in the lobby is in this seat.</summary>
    bool SeatTakenByOther(Seat s)
    {
        // Seats are keyed by their parent's name, so a seat without a parent, or any seat outside
        // a lobby, never counts as taken.
        if (!ArkNet.InLobby || s == null || s.transform.parent == null) return false;
        return _seatTaken.TryGetValue(s.transform.parent.name, out var byWho) && byWho != Me;
    }
    void SeatReport()
    {
        var sit = _strapped ?? _podStrapped;
        // An empty string means not seated; a report goes out only when this differs from the last
        // one in _seatSent.
        var now = sit != null && sit.transform.parent != null ? sit.transform.parent.name : "";
        if (now == _seatSent) return;
        _seatSent = now;
        if (!ArkNet.InLobby) return;
        // The Boss applies its own report directly, while others send "Seat" with 1 for sitting or
        // 0 for standing and the seat name; with Uid 0 nothing is sent.
        if (Boss) SeatAsk(new float[] { now.Length > 0 ? 1 : 0 }, now, Me);
        else if (Uid != 0)
            ArkBus.Core.Ask(Uid, "Seat", new float[] { now.Length > 0 ? 1 : 0, 0, 0,0,0 }, now);
    }
    void SeatAsk(float[] n, string text, byte who)
    {
        var mine = new System.Collections.Generic.List<string>();
        // Every entry of this player is dropped first, so a player holds at most one seat and a
        // standing report leaves them with none.
        foreach (var kv in _seatTaken) if (kv.Value == who) mine.Add(kv.Key);
        foreach (var k in mine) _seatTaken.Remove(k);     // last word of this player wins
        if (n != null && n.Length > 0 && n[0] > 0.5f && !string.IsNullOrEmpty(text))
        {
            // If another player already holds the seat, the first claim is kept and the clash is
            // only logged.
            if (_seatTaken.TryGetValue(text, out var was) && was != who)
                ArkBus.Line($"SEAT: player {who} also says {text}, which is player {was}'s");
            else _seatTaken[text] = who;
        }
        ArkBus.Line($"SEAT: player {who} {(n != null && n.Length > 0 && n[0] > 0.5f ? "sits on " + text : "stood up")}");
        SeatShare(true);
    }
    void SeatHostChores()
    {
        if (!ArkNet.InLobby) return;
        // Every 2 seconds, while the map is not empty, entries whose player byte is missing from
        // PlayerIds are dropped; an empty id list skips this rather than clearing every seat.
        if (Time.time >= _seatNextClean && _seatTaken.Count > 0)
        {
            _seatNextClean = Time.time + 2f;
            var here = ArkNet.PlayerIds();
            if (here.Count > 0)
            {
                var gone = new System.Collections.Generic.List<string>();
                foreach (var kv in _seatTaken) if (!here.Contains(kv.Value)) gone.Add(kv.Key);
                foreach (var k in gone) _seatTaken.Remove(k);
                if (gone.Count > 0) SeatShare(true);
            }
        }
        SeatShare();
    }
    void SeatShare(bool now = false)
    {
        // && binds tighter than ||, so a forced send ignores the 10-second timer, while the lobby,
        // Boss and Uid checks always apply.
        if (!ArkNet.InLobby || !Boss || Uid == 0 || !now && Time.time < _seatNextShare) return;
        _seatNextShare = Time.time + 10f;
        var list = new System.Collections.Generic.List<string>();
        // Each pair becomes "name=player", joined by ';', so two taken seats send text like
        // "SeatA=2;SeatB=5".
        foreach (var kv in _seatTaken) list.Add(kv.Key + "=" + kv.Value);
        ArkNet.SendWire(new ArkWire { Kind = ArkKind.Event, Uid = Uid, Index = SeatNetEv,
            Text = string.Join(";", list), Nums = new float[1] }, now);
    }
    void SeatIn(ArkWire w)
    {
        // The received text replaces the whole map; null text leaves it empty.
        _seatTaken.Clear();
        foreach (var item in (w.Text ?? "").Split(';'))
        {
            int i = item.IndexOf('=');
            // "Chair=3" stores Chair as 3, while items with no name before '=', or a value that is
            // not a byte, are skipped.
            if (i > 0 && byte.TryParse(item.Substring(i + 1), out var v)) _seatTaken[item.Substring(0, i)] = v;
        }
    }

    Seat LookedSeat(Transform head, RigManager rig)
    {
        // The lowest score wins; best stays null if no seat passes the filters.
        Seat best = null; float bs = float.MaxValue;
        void Try(Seat s, bool pod)
        {
            if (s == null || s.transform.parent == null || !SitSeatName(s.transform.parent.name)) return;
            if (!s.gameObject.activeInHierarchy || s.rigManager != null || SeatTakenByOther(s)) return;
            // Pod seats are offered only while the pod is parked or landed.
            if (pod && _podPhase != PodPhase.Parked && _podPhase != PodPhase.Landed) return;
            var to = s.transform.parent.position - head.position;
            float d = to.magnitude;
            // Only seats within 2 m of the head and 28 degrees of its forward direction qualify.
            if (d > 2f) return;
            float ang = Vector3.Angle(head.forward, to);
            if (ang > 28f) return;
            // Each metre weighs as much as 6 degrees: 10 degrees at 1 m scores 16 and beats 5
            // degrees at 2 m, which scores 17; on a tie the first seat tried stays.
            float sc = ang + d * 6f;
            if (sc < bs) { bs = sc; best = s; }
        }
        if (_seats != null) foreach (var s in _seats) Try(s, false);
        if (_pod != null && _pod.Seats != null) foreach (var s in _pod.Seats) Try(s, true);
        return best;
    }
    bool IsPodSeat(Seat s)
    {
        if (_pod == null || _pod.Seats == null || s == null) return false;
        foreach (var p in _pod.Seats)
            if (p != null && p.Pointer == s.Pointer) return true;
        return false;
    }
    void SitDown(Seat seat, RigManager rig)
    {
        var strap = seat.transform.parent.name;
        if (IsPodSeat(seat))
        {
            if (_strapped != null) Unstrap();   // can't be in both seats at once
            // _podBoarded is set only when PodStrap reports success.
            if (PodStrap(seat)) _podBoarded = true;
        }
        else
        {
            if (_podStrapped != null) PodUnstrap();
            Strap(rig, seat);
            // a ship seat you sat in by your own choice
            if (_strapped != null && _strapped.Pointer == seat.Pointer) _sitChoice = true;
        }
        // Success is judged by whether either strap is now set, not by which call ran.
        MelonLogger.Msg($"[StationShip] SIT: {((_strapped ?? _podStrapped) != null ? "you sat down on " + strap + " (hold B to stand)" : "couldn't sit on " + strap)}");
        try { Player.RightController?.HapticAction(0f,0.08f,60f,0.4f); } catch { }
    }
    void StandUp(Seat seat)
    {
        var rig = Player.RigManager;
        var chair = seat.transform.parent;
        bool pod = IsPodSeat(seat);
        var strap = chair.name;
        if (pod) PodUnstrap(); else Unstrap();
        // In FRONT of the chair (the side it faces), set down on the ground
        // found under that spot.
        try
        {
            // The pod uses world up, while ship seats use the hull's up as the floor normal.
            var floor = pod ? Vector3.up : HullT.up;
            var fwd = Vector3.ProjectOnPlane(chair.forward, floor);
            // If the chair faces straight along the floor normal, its up axis is used to pick a
            // forward direction instead.
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.ProjectOnPlane(chair.up, floor);
            fwd.Normalize();
            var to = chair.position + fwd * 0.75f;
            var land = to - floor * 0.5f;
            // The ray starts 0.3 m above a spot 0.75 m in front of the chair and reaches 2.5 m
            // down through all layers, ignoring triggers; on a miss the player lands 0.5 m below
            // that spot.
            if (Physics.Raycast(new Ray(to + floor * 0.3f, -floor), out var hit, 2.5f, ~0, QueryTriggerInteraction.Ignore))
                land = hit.point;
            rig.Teleport(land + floor * 0.05f, true);
            ButtonGate.Settle("stood up from a seat", 0.6f);
            MelonLogger.Msg($"[StationShip] SIT: you stood up from {strap}, placed {(land - chair.position).magnitude:F2} m in front of it");
        }
        catch (Exception e) { MelonLogger.Warning($"[StationShip] SIT: stand up: {e.Message}"); }
        try { Player.RightController?.HapticAction(0f,0.08f,60f,0.4f); } catch { }
    }

    /// <summary>The held-B ring at the given spot. Null hides it.</summary>
    void Hint(Vector3? at, string a = "", string b = "", float p = 0f)
    {
        if (at == null) { if (_sitHintGo != null && _sitHintGo.activeSelf) _sitHintGo.SetActive(false); return; }
        if (_sitHintGo == null)
        {
            // The ring is built by copying an overlay found under Root, stripping its children and
            // giving it its own canvas; if neither overlay exists, no ring is shown.
            var model = World.Deep(Root, "ModOverlay_Juke") ?? World.Deep(Root, "ModOverlay_PodSign");
            if (model == null) return;
            _sitHintGo = UnityEngine.Object.Instantiate(model.gameObject);
            _sitHintGo.name = "SitHint";
            _sitHintGo.transform.SetParent(null, false);
            for (int i = _sitHintGo.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_sitHintGo.transform.GetChild(i).gameObject);
            _sitHintGo.transform.localScale = new Vector3(0.27f, 0.095f, 1f);
            _sitHint = new Canvas(_sitHintGo.transform, 160, 56, true);
            _sitDrawn = "";
        }
        if (!_sitHintGo.activeSelf) _sitHintGo.SetActive(true);
        var head = Player.Head;
        _sitHintGo.transform.position = at.Value;
        if (head != null) _sitHintGo.transform.rotation = Quaternion.LookRotation(at.Value - head.position, Vector3.up);
        // p becomes a segment from 0 to 40, so p = 0.5 gives 20; a negative p gives -1, which
        // draws a full red ring.
        int seg = p < 0 ? -1 : Mathf.Clamp(Mathf.FloorToInt(p * 40), 0, 40);
        // Pixels are redrawn only when the text or segment changes, while position and rotation
        // still update every call.
        string key = a + b + seg;
        if (key == _sitDrawn) return;
        _sitDrawn = key;
        var page = _sitHint.Page;
        _sitHint.Clear();
        var bg = new Color32(8, 10, 14, 205);
        var dim = new Color32(50, 60, 72, 255);
        var bright = p < 0 ? new Color32(255, 80, 70, 255) : seg >= 40 ? new Color32(80, 255, 130, 255) : new Color32(90, 220, 255, 255);
        // The page is 160 pixels wide and stored row by row; the background leaves a 2-pixel
        // border.
        for (int yy = 2; yy < 54; yy++) for (int xx = 2; xx < 158; xx++) page.Px[yy * 160 + xx] = bg;
        for (int yy = 4; yy < 52; yy++) for (int xx = 4; xx < 52; xx++)
        {
            float dx = xx + 0.5f - 28, dy = yy + 0.5f - 28;
            float dist = Mathf.Sqrt(dx * dx + dy * dy);
            // The ring is centred at (28, 28) and fills the pixels between the distances MovieNear
            // and ShipHalf.
            if (dist < MovieNear || dist > ShipHalf) continue;
            // The angle becomes a fraction of a full turn from 0 to 1, and pixels up to seg/40 of
            // the turn are lit.
            float a2 = Mathf.Repeat(Mathf.Atan2(dx, dy) / (Mathf.PI * 2f), 1f);
            page.Px[yy * 160 + xx] = p < 0 ? bright : (a2 <= seg / 40f ? bright : dim);
        }
        page.Text("B", 23, 32, p < 0 ? bright : new Color32(230, 238, 250, 255), 1);
        page.Text(a, 58, 44, new Color32(230, 238, 250, 255), 2);
        page.Text(b, 58, 22, bright, 2);
        _sitHint.Show();
    }
    void SitStep()
    {
        SeatReport();
        if (Boss) SeatHostChores();
        var rig = Player.RigManager; var head = Player.Head;
        if (rig == null || rig.physicsRig == null || head == null)
        { Hint(null); return; }
        // The player counts as aboard within 40 m of the hull or 10 m of the pod; otherwise the
        // hint is hidden and nothing else runs.
        bool aboard = (head.position - Hull.position).sqrMagnitude < 40f * 40f;
        // The pod counts too: within 10 m of her.
        if (!aboard && _pod != null)
            aboard = (head.position - _pod.Pod.position).sqrMagnitude < 10f * 10f;
        if (!aboard) { Hint(null); return; }
        // B on the right controller.
        bool held = false;
        try { held = Player.RightController != null && Player.RightController.GetBButton(); } catch { }
        var sit = _strapped ?? _podStrapped;
        if (sit != null)
        {
            // In a seat: hold B to stand up.
            if (!held) { _bHeld = false; _bNeedRelease = false; Hint(null); return; }
            // After a completed sit or stand, B must be released before a new hold counts.
            if (_bNeedRelease) { Hint(null); return; }
            if (!_bHeld) { _bHeld = true; _bAt = Time.time; }
            // Standing is blocked in a ship seat while _belts is on and _beltFree is off, or in a
            // pod seat while PodFlying or PodPinPhase is true.
            bool tied = _strapped != null && _belts && !_beltFree
                || _podStrapped != null && (PodFlying || PodPinPhase());
            var origin = head.position + head.forward * AirOutOpen - Vector3.up * 0.12f;
            if (tied) { Hint(origin, "SEATBELT", "SIGN IS ON", -1); return; }
            // The hold time in seconds is the progress, so standing happens after one full second.
            float w = (Time.time - _bAt) / 1f;
            Hint(origin, "HOLD B", "TO STAND", w);
            if (w >= 1f) { _bNeedRelease = true; StandUp(sit); Hint(null); }
            return;
        }
        var seat = LookedSeat(head, rig);
        // Holding B while looking at no seat sets the release flag, so a hold begun elsewhere
        // cannot finish on a seat.
        if (seat == null) { if (!held) { _bHeld = false; _bNeedRelease = false; } else _bNeedRelease = true; Hint(null); return; }
        var at = seat.transform.parent.position + seat.transform.parent.up * AirOutOpen;
        if (_bNeedRelease) { if (!held) _bNeedRelease = false; Hint(at, "HOLD B", "TO SIT"); return; }
        if (!held) { _bHeld = false; Hint(at, "HOLD B", "TO SIT"); return; }
        // Looking at a different seat restarts the one-second timer.
        if (!_bHeld || _bTarget != seat) { _bHeld = true; _bAt = Time.time; _bTarget = seat; }
        float prog = (Time.time - _bAt) / 1f;
        Hint(at, "HOLD B", "TO SIT", prog);
        if (prog >= 1f) { _bNeedRelease = true; SitDown(seat, rig); Hint(null); }
    }
    void SitDispose()
    {
        // The canvas is disposed before its object is destroyed, and both are cleared so Hint can
        // build them again.
        _sitHint?.Dispose();
        if (_sitHintGo != null) UnityEngine.Object.Destroy(_sitHintGo);
        _sitHint = null; _sitHintGo = null;
    }
}
