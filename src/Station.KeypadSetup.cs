/*
 * Guards the ship's controls with a keypad code lock and drives up to three keypads. KeySetup
 * builds a Pad per keypad found, owning a copy of each material it colours. It applies preference
 * settings when this player owns the ship and copies the lock state into the _k fields through
 * KeyMirror. MayLocal, MaySend and MayPress judge this player from those copies, while HostMay
 * judges other players' requests against _lock and refuses through KeyDenyTo. KeyPress debounces
 * presses into KeyHandle, which collects four digits for KeySubmit. Refusals show on a pad at most
 * every 0.8 s, and KeyDispose restores the materials.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using MelonLoader;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace StationShip;

internal sealed partial class Station
{
    private static byte Me => ArkBus.Me;
    /// <summary>
    /// Reads the _k copies, so it reflects _lock as of the last KeyMirror call.
    /// </summary>
    private bool MyAccess => KeyLock.Allowed(_kLocked, _kOwner, _kNeeds, _kAccess, Me);
    private bool MyLockout => Time.time < _kMyOutUntil;

    private void KeySetup()
    {
        Material Own(Renderer z)
        {
            // The original sharedMaterial must be read before material, because after that first
            // access the renderer's sharedMaterial is the new copy; KeyDispose restores from these
            // pairs.
            _kpRestore.Add((z, z.sharedMaterial));
            return z.material;
        }
        // A failure stops setup where it is, and pads already added stay in _pads.
        try
        {
            // Keypads 0 to 2 are looked up by name and a missing one is skipped, so _pads can be
            // shorter and is searched by N, not by position.
            for (var n = 0; n < 3; n++)
            {
                var root = World.Deep(Root, "Keypad" + n.ToString());
                if (root == null) { continue; }
                GameObject G(string s)
                {
                    var t = World.Deep(root, s);
                    return t != null ? t.gameObject : null;
                }
                var p = new Pad { N = n, Root = root };

                var ov = World.Deep(Root, "ModOverlay_Kp" + n.ToString());
                if (ov != null) { p.Screen = new Canvas(ov, n == 0 ? 236 : 192, 100, true); }

                var rgb = World.Deep(Root, "KpRgb" + n.ToString());
                if (rgb != null)
                {
                    var found = new List<(int, Renderer)>();
                    foreach (var r in rgb.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        int idx;
                        // Only children named Rgb followed by a number count. They are sorted by
                        // that number, so Rgb2 comes before Rgb10 whatever the hierarchy order.
                        if (r.name.StartsWith("Rgb") && int.TryParse(r.name.Substring(3), out idx)) { found.Add((idx, r)); }
                    }
                    found.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                    foreach (var (_, r) in found) { p.Rgb.Add(Own(r)); }
                }
                if (n == 0)
                {
                    var post = World.Deep(Root, "KpRgbPost");
                    // Pad 0 also colours the KpRgbPost renderers, after the numbered ones.
                    if (post != null) { foreach (var r in post.GetComponentsInChildren<MeshRenderer>(true)) { p.Rgb.Add(Own(r)); } }
                }

                foreach (var r in root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (r.name == "KeyFace")
                    {
                        var b = r.transform.parent.parent;
                        // The key name is the grandparent's name from its eighth character on, so
                        // "Btn_KP_ENT" gives "ENT"; a name of seven or fewer characters gives "?".
                        // A duplicate name keeps the last material in KeyMat but both caps in
                        // Caps.
                        var e = b.name.Length > 7 ? b.name.Substring(7) : "?";
                        p.KeyMat[e] = Own(r);
                        p.Caps.Add((r.transform.parent, e));
                    }
                    else if (r.name == "KpBar") { p.Bar = Own(r); }
                    else if (r.name == "KpSlot0") { p.Slot0 = Own(r); }
                    else if (r.name == "KpSlot1") { p.Slot1 = Own(r); }
                    else if (r.name == "KpMain") { p.Main = Own(r); }
                }
                if (n == 0 && _outsidePanelT != null)
                {
                    foreach (var r in _outsidePanelT.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        // Pad 0 also lights the outside panel's BigFace keys, except those under a
                        // grandparent whose name contains ABORT.
                        if (r.name == "BigFace" && !r.transform.parent.parent.name.Contains("ABORT")) { p.Faces.Add(Own(r)); }
                    }
                }
                p.Ok = G("SndKpOk");
                p.Bad = G("SndKpBad");
                p.Alarm = G("SndKpAlarm");
                p.Beep = G("SndKpBeep");
                _pads.Add(p);
            }
            // Outside a lobby this player is the owner; in a lobby the owner starts at -1. Only
            // the owner applies the preference code and lock settings.
            _lock.Owner = !ArkNet.InLobby ? Me : -1;
            if (_lock.Owner == Me) { _lock.Settings(StationMod.PrefShipCode.Value, StationMod.PrefLockOnSpawn.Value, StationMod.PrefOwnerNeedsCode.Value, StationMod.Trap); }
            // Mirroring runs after the settings, so MyAccess sees them.
            KeyMirror();
            foreach (var p in _pads) { ShockSetup(p); }
            MelonLogger.Msg($"[StationShip] keypad lock: {_pads.Count} keypads, {(_lock.Locked ? "locked" : "lock off")} at spawn, owner {(_lock.Owner >= 0 ? "player " + _lock.Owner : "not known yet")}");
        }
        catch (Exception e) { MelonLogger.Warning("[StationShip] keypads not found or incomplete, the lock stays as it is: " + e.Message); }
    }

    private void KeyDispose()
    {
        foreach (var p in _pads) { p.Screen?.Dispose(); }
        // Each recorded renderer gets its original material back and its copy destroyed; errors
        // are ignored per renderer.
        foreach (var (r, orig) in _kpRestore)
        {
            try { if (r != null) { var ours = r.sharedMaterial; r.sharedMaterial = orig; if (ours != null && ours != orig) { UnityEngine.Object.Destroy(ours); } } } catch { }
        }
        _kpRestore.Clear();
        _pads.Clear();
    }

    private void KeyMirror()
    {
        _kLocked = _lock.Locked;
        // _kNeeds is true when the owner must also enter the code or the lock is sealed.
        _kNeeds = _lock.OwnerNeedsCode || _lock.Sealed;
        _kReady = _lock.Ready;
        _kOwner = _lock.Owner;
        // _kAccess is cleared before copying, so players removed from _lock.Access drop out.
        _kAccess.Clear();
        foreach (var b in _lock.Access) { _kAccess.Add(b); }
    }

    public bool MayLocal(string name, bool outside, bool tower = false)
    {
        // Allowed when KeyLock does not lock this button on this side or this player has access;
        // otherwise the refusal is shown here and false is returned.
        if (!KeyLock.LockedButton(name, outside) || MyAccess) { return true; }
        KeyDeniedHere(name);
        return false;
    }

    public bool MayPress(ButtonGate.Entry e) => MayLocal(e.Name, e.Outside);

    public bool MaySend(string name)
    {
        if (!KeyLock.LockedSend(name) || MyAccess) { return true; }
        KeyDeniedHere(name);
        return false;
    }

    public bool HostMay(int index, string name, byte who)
    {
        bool locked;
        // Entries at index 0 or above are named by their parent transform, and an out-of-range or
        // null entry is allowed. -1 checks a send, -2 an ask, and anything lower an inside button.
        if (index >= 0)
        {
            if (index >= _entries.Count || _entries[index] == null) { return true; }
            var t = _entries[index].transform;
            var button = t.parent.name;
            // Keypad buttons are always allowed, so a code can still be typed on a locked ship.
            if (button.StartsWith("Btn_KP")) { return true; }
            locked = KeyLock.LockedButton(button, _outsidePanelT != null && t.IsChildOf(_outsidePanelT));
            name = button;
        }
        else if (index == -1) { locked = KeyLock.LockedSend(name); }
        else if (index == -2) { locked = KeyLock.LockedAsk(name); }
        else { locked = KeyLock.LockedButton(name, false); }
        // The host checks _lock.Has directly, not the mirrored copies.
        if (!locked || _lock.Has(who)) { return true; }
        KeyDenyTo(who, name);
        return false;
    }

    private void KeyDenyTo(byte who, string what)
    {
        ArkBus.Line($"KEYPAD: player {who} may not use {what}: no access");
        if (who == Me) { KeyDeniedHere(what); return; }
        // Refusals are sent to another player at most once every 0.8 s per player; the line above
        // still logs each one.
        if (_kDenyTo.TryGetValue(who, out var earlier) && Time.time < earlier) { return; }
        _kDenyTo[who] = Time.time + 0.8f;
        ArkNet.SendTo(who, new ArkWire { Kind = ArkKind.KeyAnswer, Uid = Uid, Who = who, Index = -1, Flags = 5u, Nums = new float[2] });
    }

    private void KeyDeniedHere(string what)
    {
        // One 0.8 s gap covers all buttons. The remaining lockout is rounded up, so 2.1 s left
        // shows as 3 S.
        if (Time.time < _kNextDeny) { return; }
        _kNextDeny = Time.time + 0.8f;
        var p = NearestPad();
        if (p != null)
        {
            PadMsg(p, "LOCKED", MyLockout ? $"LOCKED OUT {Mathf.CeilToInt(_kMyOutUntil - Time.time)} S" : "ENTER CODE ON A KEYPAD", KRed, 2.5f);
            p.RedUntil = Time.time + 1.2f;
            Sound(p.Bad);
        }
        // The popup and log still happen when no pad is active.
        World.Notify("Ship locked: enter the code on a keypad");
        MelonLogger.Msg("[StationShip] KEYPAD: " + what + " needs access");
    }

    public void NoteOutsidePress() => _outsidePressAt = Time.time;

    private Pad OutsidePad() => _pads.Find(x => x.N == 0);

    public bool MayNow(ButtonGate.Entry e)
    {
        // The door button is refused while _doorFree is inactive. The small line names the first
        // matching reason: tower run, countdown, landing, not parked, or else busy doors.
        if (e.Name == "Btn_OPEN/CLOSE" && !_doorFree.activeSelf)
        {
            var small = _run != Run.None ? "TOWER LAUNCH RUNNING" : (_pending == Go.Launch ? "LAUNCH COUNTDOWN" : (_pending == Go.Land ? "SHIP IS LANDING" : (!Parked ? "WHILE FLYING" : "DOORS ARE BUSY")));
            RefuseHere(e, Door("Open") ? "CAN'T CLOSE" : "CAN'T OPEN", small);
            return false;
        }
        return true;
    }

    public void RefuseHere(ButtonGate.Entry e, string big, string small)
    {
        MelonLogger.Msg($"[StationShip] {e.Name}: {big} - {small}");
        // The log records every refusal, but the pad message and sound share one 0.8 s gap.
        if (Time.time < _nextRefuse) { return; }
        _nextRefuse = Time.time + 0.8f;
        // An outside press shows on pad 0 when it exists, and on the nearest pad otherwise.
        var p = e.Outside ? (OutsidePad() ?? NearestPad()) : NearestPad();
        if (p != null) { PadMsg(p, big, small, KAmber, 3f); p.RedUntil = Time.time + 0.8f; Sound(p.Bad); }
    }

    private void SayOutside(string line)
    {
        // Echoes to pad 0 only within 1.5 s of an outside press.
        if (Time.time - _outsidePressAt > 1.5f || string.IsNullOrEmpty(line)) { return; }
        var p = OutsidePad();
        if (p == null) { return; }
        // Up to 18 characters fit the big line. A longer line shows SHIP SAYS, with its first 38
        // characters below, so a 25-character line appears whole in the small line.
        var fits = line.Length <= 18;
        PadMsg(p, fits ? line : "SHIP SAYS", fits ? "" : (line.Length > 38 ? line.Substring(0, 38) : line), KAmber, 3f);
    }

    private Pad NearestPad()
    {
        Pad best = null;
        var bd = float.MaxValue;
        // Distances are measured from the head, or from the hull when there is no head. Inactive
        // pads are skipped, and null means no pad is active.
        var head = BoneLib.Player.Head != null ? BoneLib.Player.Head.position : Hull.position;
        foreach (var p in _pads)
        {
            if (p.Root == null || !p.Root.gameObject.activeInHierarchy) { continue; }
            var d = (p.Root.position - head).sqrMagnitude;
            if (d < bd) { bd = d; best = p; }
        }
        return best;
    }

    public bool KeyPress(ButtonGate.Entry e)
    {
        // A press inside the refire gap returns false and does nothing; a press for a keypad
        // number with no Pad returns true without effect.
        if (!NetRules.Debounce(ref e.NextPress, Time.time, ButtonGate.KeyRefireGap)) { return false; }
        var p = _pads.Find(x => x.N == e.Keypad);
        if (p == null) { return true; }
        NoteInput();
        KeyHandle(p, e.Key);
        return true;
    }

    private void KeyHandle(Pad p, string key)
    {
        p.KeyFlash[key] = Time.time + 0.15f;
        // CLR and LOCK come before the lockout check, so both still work while locked out; LOCK
        // still needs access.
        if (key == "CLR") { p.Typed = ""; p.MsgUntil = 0f; p.Drawn = ""; return; }
        if (key == "LOCK")
        {
            if (!MyAccess) { KeyDeniedHere("LOCK"); return; }
            Ask("KeyLock", 0, 0, 0, 0, 0);
            PadMsg(p, "SHIP LOCKED", "CODE NEEDED", KRed, 2f);
            return;
        }
        // A lockout discards whatever was typed.
        if (MyLockout) { PadMsg(p, "LOCKED OUT", $"WAIT {Mathf.CeilToInt(_kMyOutUntil - Time.time)} S", KRed, 1.5f); Sound(p.Bad); p.Typed = ""; return; }
        if (key == "ENT")
        {
            // ENT needs exactly four digits, and the typed code is cleared before KeySubmit runs.
            if (p.Typed.Length != 4) { PadMsg(p, "4 DIGITS", "THEN ENT", KAmber, 1.5f); Sound(p.Bad); return; }
            var code = p.Typed;
            p.Typed = "";
            KeySubmit(p, code);
            return;
        }
        // Digits are appended only up to four, so a fifth is ignored; a digit also cancels any
        // shown message.
        if (key.Length == 1 && key[0] >= '0' && key[0] <= '9' && p.Typed.Length < 4) { p.Typed += key; p.MsgUntil = 0f; }
        p.Drawn = "";
    }
}
