/*
 * Runs the ship's door keypads and sets up its movie corner. A code typed on a pad is checked
 * against the lock: on the host (Boss) this happens at once, and elsewhere the code goes to the
 * lobby owner as a KeyTry. The verdict comes back through KeyHostResult and is either shown
 * locally or sent as a KeyAnswer, which KeyNet hands to KeyResultHere. The host holds the real
 * _lock and broadcasts its flags, owner and access list in KeyShare, and each other player
 * rebuilds its mirror fields (_kLocked, _kOwner, _kAccess) in KeyStateIn. KeyStep runs KeyHost,
 * reads hand touches on button caps, advances shocks, and redraws screens and lights on timers
 * while the player is near. MovieSetup finds the movie corner's player, audio, overlays and
 * edge-light materials, and MovieDispose puts them back.
 */
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Audio;
using BoneLib;

namespace StationShip;

/// <summary>Le pave a code des portes: saisie, verdict du serveur, affichage, lumieres,
/// et le coin cinema.</summary>
internal sealed partial class Station
{
    /// <summary>La saisie faite sur un pave. Le serveur regle le jeu: le verrou est le sien.</summary>
    void KeySubmit(Pad p, string code)
    {
        // The host checks the code against its own _lock using Time.time and passes the verdict
        // straight to KeyHostResult with this pad's number.
        if (Boss)
        {
            var r = _lock.Check(Me, code, Time.time);
            KeyHostResult(Me, p.N, r);
            return;
        }
        // A Uid of 0 or a negative owner id leaves nowhere to send the code, so the pad shows NO
        // LINK for two seconds and nothing is sent.
        if (Uid == 0 || ArkBus.Core.OwnerId < 0)
        { PadMsg(p, "NO LINK", "TRY AGAIN", KAmber, 2f); return; }
        // The pad number travels in Index so the answer can find the same pad. CHECKING lasts
        // three seconds, unless the answer's PadMsg overwrites it sooner.
        ArkBus.Core.ToOwner(new ArkWire { Kind = ArkKind.KeyTry, Uid = Uid, Index = p.N, Text = code });
        PadMsg(p, "CHECKING", "", KAmber, 3f);
        ArkBus.Log($"keypad {p.N}: a code went to player {ArkBus.Core.OwnerId} to check");
    }

    /// <summary>Le verdict du serveur: chez lui il s'affiche tout de suite, aux autres
    /// joueurs il est envoye.</summary>
    void KeyHostResult(byte who, int pad, KeyResult r)
    {
        // The lockout wait and tries left are read after Check has run, so they already include
        // this attempt.
        float wait = _lock.LockedOutFor(who, Time.time);
        int left = _lock.TriesLeft(who);
        ArkBus.Line($"KEYPAD: player {who} at keypad {pad}: {r}{(r == KeyResult.Wrong ? $", {left} tries left" : "")}");
        // A grant forces a share right away, so other players see the new access without waiting
        // for the five-second throttle in KeyShare.
        if (r == KeyResult.Tripped) KeyAlarm(pad, who, _lock.Trap);
        if (r == KeyResult.Granted) KeyShare(now: true);
        // Other players get a KeyAnswer sent to them alone: the result goes in Flags, and Nums
        // holds tries left, then wait, in the order KeyNet unpacks them.
        if (who == Me) { KeyResultHere(pad, r, left, wait); return; }
        ArkNet.SendTo(who, new ArkWire { Kind = ArkKind.KeyAnswer, Uid = Uid, Who = who, Index = pad, Flags = (byte)r, Nums = new[] { left, wait } });
    }

    void KeyResultHere(int pad, KeyResult r, float left, float wait)
    {
        // A negative pad index falls back to the pad nearest the player. If no pad is found, the
        // result is dropped.
        var p = pad >= 0 ? _pads.Find(x => x.N == pad) : NearestPad();
        if (p == null) return;
        switch (r)
        {
            case KeyResult.Granted:
            case KeyResult.AlreadyIn:
                // AlreadyIn shows the same grant screen, sound and green glow as a fresh grant.
                PadMsg(p, "ACCESS GRANTED", "WELCOME " + MyName(), KGreen, 3f);
                p.GreenUntil = Time.time + 2.5f;
                Sound(p.Ok);
                // Code bon: le compteur de tentatives se remet a zero tout de suite.
                _kTries = 3;
                World.Notify("Access granted: the ship's controls are yours to use");
                break;
            case KeyResult.Wrong:
                // Tries left arrives as a float, so it is rounded. With 1 left the pad reads "1
                // TRY LEFT", and with 2 it reads "2 TRIES LEFT".
                _kTries = Mathf.RoundToInt(left);
                PadMsg(p, "ACCESS DENIED", $"{_kTries} {(_kTries == 1 ? "TRY" : "TRIES")} LEFT", KRed, 2.5f);
                p.RedUntil = Time.time + 1.2f;
                Sound(p.Bad);
                break;
            case KeyResult.LockedOut:
            case KeyResult.Tripped:
                // Only a tripped trap turns on the intruder screen, for the full lockout length. A
                // plain lockout shows only the countdown.
                if (r == KeyResult.Tripped) p.IntruderUntil = Time.time + KeyLock.LockoutSecs;
                // A wait of 0 falls back to the lockout, and the result is never below one
                // second. For example, wait 0.4 gives 1 s.
                _kMyOutUntil = Time.time + Mathf.Max(1f, wait > 0f ? wait : KeyLock.LockoutSecs);
                _kTries = 3;
                // The shown seconds round up: with a wait of 12.3, _kMyOutUntil is now + 12.3 and
                // the pad reads "WAIT 13 S".
                PadMsg(p, "LOCKED OUT", $"WAIT {Mathf.CeilToInt(_kMyOutUntil - Time.time)} S", KRed, 3f);
                Sound(p.Bad);
                World.Notify("3 wrong codes: locked out for 30 seconds");
                break;
            case KeyResult.NotReady:
                PadMsg(p, "WAITING FOR", "THE OWNER", KAmber, 2.5f);
                Sound(p.Bad);
                break;
            case KeyResult.Denied:
                KeyDeniedHere("a control");
                break;
        }
    }

    /// <summary>
    /// Outside a lobby the name is always CAPTAIN. In a lobby it is upper-cased and cut to 14
    /// characters, so a 20-character name keeps its first 14.
    /// </summary>
    string MyName()
    {
        if (!ArkNet.InLobby) return "CAPTAIN";
        string n = ArkNet.PlayerName(Me).ToUpperInvariant();
        return n.Length > 14 ? n.Substring(0, 14) : n;
    }

    /// <summary>Ce que la porte fait quand un joueur lui apporte un code ou des reglages.</summary>
    public void KeyNet(byte from, ArkWire w)
    {
        switch (w.Kind)
        {
            case ArkKind.KeyTry:
                // Only the host answers a KeyTry. The sender's id, not a field of the wire, goes
                // to Check, so tries and lockouts are counted per sender.
                if (Boss) KeyHostResult(from, w.Index, _lock.Check(from, w.Text, Time.time));
                break;
            case ArkKind.KeySet:
                // Settings are taken only on the host, and only from the current lock owner. Flags
                // bit 0 is lock on spawn, bit 1 is owner needs code, and bits 2 and 3 are the
                // shock mode; for example, 11 means locked, code needed, mode 2.
                if (Boss && from == _lock.Owner)
                {
                    // first holds Ready from before the new settings apply. When it is true, the
                    // log says the settings changed rather than arrived for the first time.
                    bool first = _lock.Ready;
                    _lock.Settings(w.Text, (w.Flags & 1) != 0, (w.Flags & 2) != 0, (ShockMode)((w.Flags >> 2) & 3));
                    ArkBus.Line($"KEYPAD: the owner's lock settings arrived ({(first ? "changed" : "first")}): {(_lock.Locked ? "locked" : "lock off")}, owner needs code {_lock.OwnerNeedsCode}");
                    KeyShare(true);
                }
                break;
            case ArkKind.KeyAnswer:
                // A missing Nums entry becomes 0. KeyResultHere then shows 0 tries, or uses the
                // lockout length in place of a zero wait.
                KeyResultHere(w.Index, (KeyResult)w.Flags,
                    w.Nums != null && w.Nums.Length > 0 ? w.Nums[0] : 0f,
                    w.Nums != null && w.Nums.Length > 1 ? w.Nums[1] : 0f);
                break;
        }
    }

    /// <summary>Le serveur envoie la liste d'acces et le verrou a tout le monde.</summary>
    void KeyShare(bool now = false)
    {
        // KeyMirror runs before any of the early returns, so the local mirror stays current in
        // solo play and on players who are not the host.
        KeyMirror();
        if (!ArkNet.InLobby || !Boss || Uid == 0) return;
        string acc = string.Join(",", _lock.Access);
        // A change is found by comparing the lock flags and the comma-joined access list with the
        // copies kept from the last send.
        bool changed = _lock.Flags != _kSentFlags || acc != _kSentAccess;
        // Unless forced or changed, the state goes out at most once every five seconds.
        if (!now && !changed && Time.time < _kNextShare) return;
        _kNextShare = Time.time + 5f;
        _kSentFlags = _lock.Flags; _kSentAccess = acc;
        // Nums layout: index 0 is network time, index 1 the owner id, and each further entry one
        // player with access. KeyStateIn reads it from index 1 on.
        var nums = new List<float> { ArkBus.NetNow, _lock.Owner };
        foreach (byte id in _lock.Access) nums.Add(id);
        ArkNet.SendWire(new ArkWire { Kind = ArkKind.Event, Uid = Uid, Index = (int)KeyNetEv.State, Flags = _lock.Flags, Nums = nums.ToArray() }, true);
    }

    void KeyStateIn(ArkWire w)
    {
        // A packet with fewer than two numbers has no owner in it and is ignored as a whole.
        if (w.Nums == null || w.Nums.Length < 2) return;
        // Access is read before the list is replaced, so losing access can be noticed and
        // announced once.
        bool had = MyAccess;
        _kLocked = (w.Flags & 1) != 0; _kNeeds = (w.Flags & 2) != 0; _kReady = (w.Flags & 4) != 0;
        _kOwner = (int)w.Nums[1];
        _kAccess.Clear();
        // The access list is rebuilt from scratch each time. A packet with only two numbers leaves
        // it empty.
        for (int i = 2; i < w.Nums.Length; i++) _kAccess.Add((byte)w.Nums[i]);
        if (had && !MyAccess)
        {
            var p = NearestPad();
            if (p != null) PadMsg(p, "LOCKED", "ACCESS REMOVED", KRed, 2.5f);
            World.Notify("Your access to this ship was removed");
        }
        // Les ecrans des paves se redessinent aussitot.
        foreach (var q in _pads) q.Drawn = "";
    }

    /// <summary>Le piege d'un pave se declenche: ici, et chez tous les joueurs si c'est le serveur.</summary>
    void KeyAlarm(int pad, byte who, ShockMode mode)
    {
        ArkBus.Line($"KEYPAD: SHOCK TRAP at keypad {pad} on player {who}: {mode}");
        KeyAlarmHere(pad, who, mode);
        // Flags holds the pad number (clamped to 0 or more) in its low four bits and the mode
        // above them: pad 2 with mode 1 gives 2 | 16 = 18.
        if (ArkNet.InLobby && Boss && Uid != 0)
            ArkNet.SendWire(new ArkWire { Kind = ArkKind.Event, Uid = Uid, Index = (int)KeyNetEv.Alarm, Who = who, Flags = (uint)Mathf.Max(0, pad) | ((uint)mode << 4) }, true);
    }

    void KeyAlarmHere(int pad, byte who, ShockMode mode)
    {
        // An unknown pad number is ignored. Clearing Drawn forces the screen to redraw with the
        // alarm.
        var p = _pads.Find(x => x.N == pad);
        if (p == null) return;
        p.AlarmUntil = Time.time + 6f;
        p.IntruderUntil = Time.time + 6f;
        if (p.Alarm != null && !p.Alarm.activeSelf) p.Alarm.SetActive(true);
        p.Drawn = "";
        // The default ShockMode starts no shock; the alarm and the intruder screen still run.
        if (mode != default(ShockMode)) ShockStart(p, who, mode);
    }

    /// <summary>Ce que chaque joueur sait de la porte. Seul, il en est le proprietaire. Le serveur
    /// trouve le proprietaire, applique les reglages et retire l'acces de qui est parti.</summary>
    void KeyHost()
    {
        // In solo play the local player becomes owner once. The preference settings are applied
        // only if the lock is not Ready yet.
        if (!ArkNet.InLobby)
        {
            if (_lock.Owner != Me)
            {
                _lock.Owner = Me;
                if (!_lock.Ready) _lock.Settings(StationMod.PrefShipCode.Value, StationMod.PrefLockOnSpawn.Value, StationMod.PrefOwnerNeedsCode.Value, StationMod.Trap);
                KeyMirror();
            }
            return;
        }
        if (Boss)
        {
            // Proprietaire = qui l'a pose, d'apres Fusion; sinon, passe six secondes,
            // le proprietaire du lobby ou le serveur lui-meme.
            if (_lock.Owner < 0 && Time.time >= _kNextOwner)
            {
                // While the owner is unknown, the entity owner is asked again every half second.
                _kNextOwner = Time.time + 0.5f;
                int o = ArkNet.EntityOwner(Root);
                if (o >= 0)
                    _lock.Owner = o;
                else if (Time.time - _born > 6f)
                    _lock.Owner = ArkBus.Core.OwnerId >= 0 ? ArkBus.Core.OwnerId : Me;
                // Once an owner is set, this block stops running, because _lock.Owner is no longer
                // negative.
                if (_lock.Owner >= 0)
                {
                    ArkBus.Line($"KEYPAD: ship {Uid} was spawned by player {_lock.Owner}" + (o < 0 ? " (Fusion didn't say: the host counts as the owner)" : ""));
                    KeyShare(true);
                }
            }
            // When the host is itself the owner, its own preferences apply at once instead of
            // waiting for a KeySet.
            if (_lock.Owner == Me && !_lock.Ready)
            { _lock.Settings(StationMod.PrefShipCode.Value, StationMod.PrefLockOnSpawn.Value, StationMod.PrefOwnerNeedsCode.Value, StationMod.Trap); KeyShare(true); }
            // Il a montre son numero mais n'a pas envoye ses reglages (ou les a perdus).
            if (_lock.Owner >= 0 && !_lock.Ready && Time.time - _born > 16f)
            {
                // Sixteen seconds after _born, an owner who has sent no settings gets the host's
                // preferences.
                _lock.Settings(StationMod.PrefShipCode.Value, StationMod.PrefLockOnSpawn.Value, StationMod.PrefOwnerNeedsCode.Value, StationMod.Trap);
                ArkBus.Line($"KEYPAD: no settings from player {_lock.Owner}: the host's code and choices are used");
                KeyShare(true);
            }
            // Qui a quitte la partie perd son acces.
            if (Time.time >= _kNextLeft)
            {
                // Once a second, anyone on the access list who is missing from the player list
                // loses access. An empty player list removes nobody.
                _kNextLeft = Time.time + 1f;
                var here = ArkNet.PlayerIds();
                if (here.Count > 0)
                {
                    // The ids are collected first and removed after the loop, so _lock.Access is
                    // not changed while it is being enumerated.
                    var gone = new List<byte>();
                    foreach (byte id in _lock.Access) if (!here.Contains(id)) gone.Add(id);
                    foreach (byte id in gone) { _lock.Left(id); ArkBus.Line($"KEYPAD: player {id} left: their access is gone"); }
                }
            }
            // The unforced share sends only on a change or after the five-second gap.
            KeyShare();
        }
        else if (_kOwner == Me && !_kReady && Uid != 0 && Time.time >= _kNextSet)
        {
            // An owner who is not the host resends settings every three seconds until the host's
            // state reports the lock as ready.
            _kNextSet = Time.time + 3f; KeySendSettings();
        }
    }

    /// <summary>Ses reglages pour la porte: appliques chez le serveur, sinon envoyes au serveur.</summary>
    public void KeySendSettings()
    {
        // Packing matches KeyNet's reading: lock on spawn with trap 1 and no owner code gives 1 |
        // (1 << 2) = 5.
        uint fl = (uint)((StationMod.PrefLockOnSpawn.Value ? 1 : 0) | (StationMod.PrefOwnerNeedsCode.Value ? 2 : 0)) | ((uint)StationMod.Trap << 2);
        if (Boss)
        {
            // On the host, settings apply only when it owns the lock; otherwise the call does
            // nothing.
            if (_lock.Owner == Me)
            { _lock.Settings(StationMod.PrefShipCode.Value, (fl & 1) != 0, (fl & 2) != 0, StationMod.Trap); KeyShare(true); }
            return;
        }
        if (_kOwner != Me) return;
        // The code is passed through KeyLock.Clean before sending, and the text goes as is.
        ArkBus.Core.ToOwner(new ArkWire { Kind = ArkKind.KeySet, Uid = Uid, Text = KeyLock.Clean(StationMod.PrefShipCode.Value), Flags = fl });
        ArkBus.Log($"sent my lock settings for ship {Uid} to player {ArkBus.Core.OwnerId}");
    }

    /// <summary>Le bouton LOCK ou UNLOCK, l'enlevement d'acces dans le panneau du proprietaire.</summary>
    void KeyAsk(string what, float[] n, byte who)
    {
        // A missing index gives -1, which the range check under KeyRemove rejects.
        float F(int i) => n != null && i < n.Length ? n[i] : -1f;
        bool own = who == _lock.Owner;
        if (what == "KeyLock")
        {
            // The owner or anyone on the access list may lock. Others get the denial message.
            if (!own && !_lock.Has(who)) { KeyDenyTo(who, "LOCK"); return; }
            _lock.Lock(); KeyShare(true);
            NotifyAll("Ship locked" + (ArkNet.InLobby ? " by " + ArkNet.PlayerName(who) : "") + ": everyone needs the code now, the owner too");
            Say("SHIP LOCKED"); ArkBus.Line($"KEYPAD: LOCK by player {who}: sealed, access list empty, owner {_lock.Owner} needs the code until they type it");
        }
        else if (what == "KeyUnlock")
        {
            // Unlocking and removing access are for the owner only.
            if (!own) { KeyDenyTo(who, "Unlock my ship"); return; }
            _lock.Unlock(); KeyShare(true);
            NotifyAll("Ship unlocked by its owner: everyone may use it"); Say("SHIP UNLOCKED");
        }
        else if (what == "KeyRemove")
        {
            if (!own) { KeyDenyTo(who, "remove access"); return; }
            int id = Mathf.RoundToInt(F(0));
            // The id must fit in a byte. If Remove reports nothing removed, no state is shared.
            if (id >= 0 && id < 256 && _lock.Remove((byte)id))
            { KeyShare(true); ArkBus.Line($"KEYPAD: the owner removed player {id}'s access"); }
        }
    }

    /// <summary>La liste d'acces lisible: le numero et le nom de chaque joueur.</summary>
    public List<(byte id, string name)> AccessList()
    {
        // The list is built from the mirrored _kAccess, so it works on every player, not only the
        // host. Names come from ArkNet.PlayerName.
        var l = new List<(byte, string)>();
        foreach (byte id in _kAccess)
            l.Add((id, ArkNet.PlayerName(id)));
        return l;
    }

    public bool IOwnIt => _kOwner == Me;
    /// <summary>
    /// The wording comes from the mirror: an unlocked ship always reads LOCK OFF, whatever the
    /// access.
    /// </summary>
    public string LockWord => _kLocked ? (MyAccess ? "LOCKED, YOU HAVE ACCESS" : "LOCKED") : "LOCK OFF";

    // L'affichage: les ecrans et les lumieres des paves.
    // ---------------------------------------------------------------------------------------

    void KeyStep()
    {
        // With no pads, KeyHost does not run either.
        if (_pads.Count == 0) return;
        KeyHost();
        float now = Time.time;

        // L'alarme s'eteint au temps.
        foreach (var p in _pads)
            if (p.Alarm != null && p.Alarm.activeSelf && now > p.AlarmUntil) p.Alarm.SetActive(false);

        // ---- les boutons: une main qui touche la pointe d'un bouton.
        bool near = Player.Head != null && (Player.Head.position - Hull.position).sqrMagnitude < 70f * 70f;
        foreach (var p in _pads)
        {
            // Pad 2 takes touches only while PodCapsHeld and the other pads only while _frozen.
            // NextHand spaces out repeats, and no button reads while Fingertip.Known is set.
            if (!(p.N == 2 ? PodCapsHeld : _frozen) || now < p.NextHand || Fingertip.Known) continue;
            foreach (var (cap, caseLbl) in p.Caps)
            {
                if (cap == null) continue;
                Vector3 c = cap.position;
                // A hand counts as touching when it is within 0.025 of the cap tip, compared as
                // squared distances.
                bool on = HandNear(Player.LeftHand, c) || HandNear(Player.RightHand, c);
                if (!on) continue;
                p.NextHand = now + ButtonGate.KeyRefireGap;
                if (p.Beep != null) Sound(p.Beep);
                KeyHandle(p, caseLbl);
                // At most one button per pad is handled in each pass.
                break;
            }
        }

        // Shocks advance for every pad, even when the player is far away. The near test also
        // counts the pod body, or the hull when there is no pod.
        foreach (var p in _pads) ShockStep(p, now);
        if (!near && _pads.Count > 0 && Player.Head != null && (Player.Head.position - (_pod != null ? _pod.Body.position : Hull.position)).sqrMagnitude <= 70f * 70f) near = true;
        if (!near) return;

        if (now >= _kNextDraw)
        {
            // Screens redraw at most every 0.1 s. PadDraw then skips any screen whose key has not
            // changed.
            _kNextDraw = now + 0.1f;
            foreach (var p in _pads) PadDraw(p);
        }
        if (now >= _kNextLight)
        {
            // Lights update at most 30 times a second.
            _kNextLight = now + 1f / 30f;
            foreach (var p in _pads) PadLights(p, now);
        }
    }

    /// <summary>Une main du joueur pres de la pointe d'un bouton.</summary>
    static bool HandNear(Il2CppSLZ.Marrow.Hand h, Vector3 at)
        => h != null && (h.transform.position - at).sqrMagnitude < 0.025f * 0.025f;

    void PadMsg(Pad p, string a, string b, Color32 c, float secs)
    {
        // Clearing Drawn forces the next PadDraw to rebuild the screen with the message.
        p.Msg = a; p.Msg2 = b; p.MsgColor = c; p.MsgUntil = Time.time + secs; p.Drawn = "";
    }

    void PadDraw(Pad p)
    {
        if (p.Screen == null) return;
        float now = Time.time;
        bool mine = MyAccess;
        bool msg = now < p.MsgUntil;
        // The lockout seconds round up, so 0.2 s left still shows 1.
        int outSec = MyLockout ? Mathf.CeilToInt(_kMyOutUntil - now) : 0;
        bool intruder = now < p.IntruderUntil;
        // The flash cycle is 0.4 s long, and the first 60% of it counts as on.
        bool flash = (now * 2.5f) % 1f < 0.6f;
        // The key joins every input the screen shows. When it matches the last one, the texture is
        // left untouched.
        string key = $"{mine}{msg}{p.Msg}{p.Msg2}{p.Typed}{outSec}{_kLocked}{_kTries}{ArkNet.InLobby}{intruder}{intruder && flash}";
        if (key == p.Drawn) return;
        p.Drawn = key;

        var pg = p.Screen.Page;
        int W = p.Screen.W, H = p.Screen.H;
        p.Screen.Clear();
        Color32 acc = mine ? KGreen : KRed;
        pg.Fill(4, H - 12, 7, 6, acc);                    // pastille, vert = acces
        pg.Frame(5, H - 6, 4, 4, acc);
        pg.Text("MERIDIAN ARK", 16, H - 4, KDim, 1);

        // Etat reseau: quatre barres.
        if (ArkNet.InLobby)
            for (int i = 0; i < 4; i++)
                pg.Fill(W - 26 + i * 5, H - 12, 3, 3 + i * 2, ArkBus.Core.OwnerId >= 0 ? KDim : KRed);
        else
            pg.TextRight("SOLO", W - 4, H - 4, KDim, 1);
        pg.Line(2, H - 16, W - 3, H - 16, KDim);

        // Le message temporaire passe devant l'invite.
        string main, sub; Color32 mcol; int scale;
        // Order of priority: intruder, then temporary message, then lockout countdown, then
        // typing, then the access state.
        if (intruder) { main = flash ? "INTRUDER ALERT" : ""; sub = outSec > 0 ? $"LOCKED OUT {outSec} S" : "SECURITY ALERT"; mcol = KRed; scale = 2; }
        else if (msg) { main = p.Msg; sub = p.Msg2; mcol = p.MsgColor; scale = main.Length > 9 ? 2 : 3; }
        else if (outSec > 0) { main = "LOCKED OUT"; sub = $"WAIT {outSec} S"; mcol = KRed; scale = 2; }
        else if (p.Typed.Length > 0) { main = "ENTER CODE"; sub = ""; mcol = KWhite; scale = 2; }
        else if (mine) { main = "UNLOCKED"; sub = _kLocked ? "YOU HAVE ACCESS" : "LOCK IS OFF"; mcol = KGreen; scale = 3; }
        else { main = "LOCKED"; sub = "ENTER CODE"; mcol = KRed; scale = 3; }
        // Deux mots trop grands debordent: sur deux lignes centrees.
        if (scale == 2 && main.Length * 12 > W - 6 && main.Contains(" "))
        {
            // Too-wide two-word text is split at its first space. For example, INTRUDER ALERT puts
            // INTRUDER on one line and ALERT on the next, with the sub-line lower.
            int at = main.IndexOf(' ');
            pg.TextMid(main.Substring(0, at), W / 2, H - 22, mcol, 2);
            pg.TextMid(main.Substring(at + 1), W / 2, H - 40, mcol, 2);
            if (sub.Length > 0) pg.TextMid(sub, W / 2, H - 62, KWhite, 1);
        }
        else
        {
            pg.TextMid(main, W / 2, H - 24, mcol, scale);
            // The sub-line sits 7 × scale + 6 pixels under the main line, which is 27 pixels at
            // scale 3.
            if (sub.Length > 0) pg.TextMid(sub, W / 2, H - 24 - 7 * scale - 6, KWhite, 1);
        }

        if (!intruder)
        {
            // Les quatre cases suivent ce que le joueur a deja tape.
            if (p.Typed.Length > 0 || (!msg && outSec == 0 && !mine))
            {
                var boxes = new System.Text.StringBuilder();
                // Two typed digits draw as "* * _ _".
                for (int i = 0; i < 4; i++) boxes.Append(i < p.Typed.Length ? '*' : '_').Append(i < 3 ? " " : "");
                pg.TextMid(boxes.ToString(), W / 2, 28, p.Typed.Length > 0 ? KWhite : KDim, 2);
            }
        }

        // En bas: le nombre de tentatives restantes.
        string foot = mine ? (_kLocked ? "LOCK: PRESS LOCK" : "") : (MyLockout ? "ALARM" : $"{_kTries} TRIES LEFT");
        // Without access the footer shows ALARM during a lockout and the tries count otherwise.
        // With access it shows a lock hint only while locked.
        pg.Text(foot, 4, 10, KDim, 1);
        // Seul le proprietaire se reconnait.
        if (_kOwner >= 0 && _kOwner == Me)
            pg.TextRight("OWNER", W - 4, 10, KDim, 1);
        p.Screen.Show();
    }

    /// <summary>
    /// The hue wraps into [0, 1) and uses saturation 0.85. k scales the colour and can push it
    /// above 1.
    /// </summary>
    static Color Hue(float h, float k) => Color.HSVToRGB(Mathf.Repeat(h, 1f), 0.85f, 1f) * k;

    void PadLights(Pad p, float now)
    {
        // Light modes: 0 is a slowly cycling rainbow, 1 is green or red for access, 2 uses speaker
        // colours, and 3 is near-dark.
        int mode = Mathf.Clamp(StationMod.PrefPanelLights.Value, 0, 3);
        bool access = MyAccess;
        Color? state;

        // Base captures state, which is set on the lines below before Base is first called. A
        // non-null state overrides every mode.
        Color Base(int l, int n) => state ?? mode switch
        {
            0 => Hue(now * 0.07f + (float)l / Mathf.Max(1, n), 1.45f),
            1 => access ? new Color(0.2f, 1.2f, 0.35f) : new Color(1.2f, 0.1f, 0.07f),
            2 => SpeakerColor(l) * 1.2f,
            _ => new Color(0.03f, 0.03f, 0.035f),
        };

        bool locked = MyLockout;
        state = null;
        // Lockout, alarm or intruder blinks hard red with a 1.25 s period. After that comes the
        // red pulse from a wrong code, then the green pulse from a grant.
        if (locked || now < p.AlarmUntil || now < p.IntruderUntil)
            state = now * 0.8f % 1f < 0.5f ? new Color(1, 0.08f, 0.05f) : new Color(0.12f, 0.01f, 0.01f);
        else if (now < p.RedUntil)
            state = new Color(1, 0.08f, 0.05f) * (0.55f + 0.45f * Mathf.Abs(Mathf.Sin(now * 12f)));
        else if (now < p.GreenUntil)
            state = new Color(0.25f, 1.7f, 0.45f) * (0.65f + 0.35f * Mathf.Sin(now * 9f));

        // Bandeau: allume dans tous les modes.
        for (int c = 0; c < p.Rgb.Count; c++) p.Rgb[c]?.SetColor(KpColor, Base(c, p.Rgb.Count));
        // When no state is active, keys and faces take a fixed colour for each mode.
        Color value = state ?? (mode == 1 ? (access ? new Color(0.3f, 1.3f, 0.45f) : new Color(1.2f, 0.25f, 0.2f))
            : mode == 3 ? new Color(0.45f, 0.5f, 1f) : mode == 2 ? Color.Lerp(SpeakerColor(0), Color.white, 0.5f)
            : new Color(1f, 0.9f, 0.75f));
        // Une touche qui vient d'etre pressee brille plus fort.
        foreach (var kv in p.KeyMat)
        {
            // A key still inside its KeyFlash time glows near-white; other keys use the shared
            // colour.
            bool flashed = p.KeyFlash.TryGetValue(kv.Key, out float until) && now < until;
            kv.Value?.SetColor(KpColor, flashed ? new Color(2.2f, 2.2f, 2.2f) : value);
        }
        foreach (var m in p.Faces) m?.SetColor(KpColor, value);
        p.Bar?.SetColor(KpColor, Base(p.Rgb.Count / 2, p.Rgb.Count));

        // The main light turns green with access, and otherwise follows the strip colour a third
        // of the way along.
        p.Main?.SetColor(KpColor, state ?? (access ? new Color(0.25f, 1f, 0.45f) : Base(p.Rgb.Count / 3, p.Rgb.Count)));
        // Slot0 blinks yellow, about three times a second, while a code is being typed.
        p.Slot0?.SetColor(KpColor, p.Typed.Length > 0 ? (now * 3f % 1f < 0.5f ? new Color(1f, 0.85f, 0.1f) : new Color(0.2f, 0.1f, 0.02f))
            : new Color(0.15f, 0.12f, 0.05f));     // veille: jaune legerement teinte
        p.Slot1?.SetColor(KpColor, access ? new Color(0.2f, 1.5f, 0.4f) : new Color(0.07f, 0.1f, 1.2f));   // diode d'entree
    }

    // Cinema: l'ecran, le lecteur video, l'audio, le panneau et les lumieres du coin
    // cinema de la cabine, et l'ecran de la capsule de secours.
    void MovieSetup()
    {
        // Any exception from a missing part ends in the catch, which clears _vp so the corner
        // stays dark.
        try
        {
            _mvRoot = World.Deep(Root, "MovieCorner");
            // A ship without a movie corner just logs and returns.
            if (_mvRoot == null) { MelonLogger.Msg("[StationShip] no movie corner on this ship (a pack older than 1.4.0)"); return; }
            var vidT = World.Deep(_mvRoot, "MovieVideo");
            _vp = vidT != null ? vidT.GetComponent<UnityEngine.Video.VideoPlayer>() : null;
            _vidR = vidT != null ? vidT.GetComponent<MeshRenderer>() : null;
            var auD = World.Deep(_mvRoot, "MovieAudio");
            _mvAudio = auD != null ? auD.GetComponent<AudioSource>() : null;
            _mvScreen = World.Deep(_mvRoot, "MovieScreen");
            _mvPanelT = World.Deep(_mvRoot, "MoviePanel");
            var osd = World.Deep(_mvRoot, "ModOverlay_MovieOsd");
            // The on-screen strip canvas is created hidden.
            if (osd != null) { _mvOsd = new Canvas(osd, 320, 24, true); _mvOsd.Quad.SetActive(false); }
            var lcd = World.Deep(_mvRoot, "ModOverlay_MoviePanel");
            if (lcd != null) _mvPanel = new Canvas(lcd, 200, 40, true);
            var rgb = World.Deep(_mvRoot, "MovieRgb");
            if (rgb != null)
                foreach (var r in rgb.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // Each renderer's shared material is kept, and reading .material gives the
                    // renderer its own copy to tint. MovieDispose later swaps the shared material
                    // back and destroys that copy.
                    _mvRestore.Add((r, r.sharedMaterial));
                    _mvRgb.Add(r.material);
                }
            // The player, its renderer and the screen are required. Without any of them, the throw
            // lands in the catch.
            if (_vp == null || _vidR == null || _mvScreen == null) throw new System.Exception("video player or screen missing");
            // The video surface stays hidden until something turns it on.
            _vidR.enabled = false;
            // Position de base de l'audio, pour l'y remettre plus tard.
            if (_mvAudio != null) _mvAudioHome = _mvAudio.transform.localPosition;
            _mvAudioInPod = false;
            // L'ecran de la capsule de secours reste eteint jusqu'a usage.
            _pmScreen = World.Deep(Root, "PodMovieScreen");
            var pmvT = _pmScreen != null ? World.Deep(_pmScreen, "PodMovieVideo") : null;
            _pmVidR = pmvT != null ? pmvT.GetComponent<MeshRenderer>() : null;
            if (_pmVidR != null) _pmVidR.enabled = false;
            var osdp = _pmScreen != null ? World.Deep(_pmScreen, "ModOverlay_PodMovieOsd") : null;
            if (osdp != null)
            {
                _pmOsd = new Canvas(osdp, 320, 24, true);
                _pmOsd.Quad.SetActive(false);
            }
            // Strip 0 is the cabin overlay and strip 1 the pod overlay. Either may be null.
            _mvStrips[0] = _mvOsd; _mvStrips[1] = _pmOsd;
            // The movie list is read only if it is still empty.
            if (MovieFiles.Names.Count == 0) MovieFiles.Refresh();
            MelonLogger.Msg($"[StationShip] movie corner ready: {MovieFiles.Names.Count} movies in your folder, {_mvRgb.Count} edge lights, escape pod screen {(_pmVidR != null && _pmOsd != null ? "ready" : "not in this pack")}");
        }
        catch (System.Exception e)
        {
            _vp = null;
            MelonLogger.Warning("[StationShip] movie corner not found or incomplete, it stays dark: " + e.Message);
        }
    }

    void MovieDispose()
    {
        // Pausing sits in its own empty catch, so a failure there does not stop the rest of the
        // teardown.
        try { if (_vp != null) { _vp.Pause(); _vp.enabled = false; } } catch { }
        // Releases the jukebox hold if the movie corner took it.
        if (_mvHeldJuke) JukeHold(false);
        _mvOsd?.Dispose();
        _mvPanel?.Dispose();
        _pmOsd?.Dispose();
        _pmOsd = null; _mvStrips[0] = _mvStrips[1] = null;
        try
        {
            if (_pmVidR != null) _pmVidR.enabled = false;
            // L'audio reprend sa position de base.
            if (_mvAudio != null) { if (_mvAudioInPod) _mvAudio.transform.localPosition = _mvAudioHome; _mvAudio.spatialBlend = ScreenBlend; }
        }
        catch { }
        _mvWholeWas = false;
        _mvAudioInPod = false;
        // Each renderer gets its saved material back. The copy it was using is destroyed when it
        // differs from the saved one.
        foreach (var (r, m) in _mvRestore) try { if (r != null) { var t = r.sharedMaterial; r.sharedMaterial = m; if (t != null && t != m) UnityEngine.Object.Destroy(t); } } catch { }
        _mvRestore.Clear(); _mvRgb.Clear();
    }
}
