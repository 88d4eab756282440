/*
 * Links the ship's keypads to a code lock and shows its results on the pad screens and lamps.
 * Setup gathers each pad's parts and gives their renderers their own materials, which dispose
 * later puts back. Typed codes go to the host's lock object, either directly or over the network,
 * and the answer comes back as a KeyResult. Every access check reads a mirrored copy of the lock
 * state (_kLocked, _kNeeds, _kReady, _kOwner, _kAccess). On the host, KeyMirror fills it from
 * _lock; on clients, KeyStateIn fills it from the host's broadcast. KeyHost settles the owner and
 * settings, drops players who left and rebroadcasts.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using MelonLoader;
using UnityEngine;

namespace StationShip
{
  // The keypads on the ship keep a code lock. The owner's code and lock choices come from the mod config; while the lock is on, only
  // the owner (unless the owner needs the code too) and the players who typed the code may use the locked controls. Wrong codes count
  // down the tries and then lock that player out of the keypads for a while; a tripped trap sounds the alarm on that keypad.
  // In a lobby the host keeps the real lock: a client's keypad sends the typed code to the host (KeyTry), the host answers (KeyAnswer),
  // the owner sends their settings (KeySet), and the host shares the lock state and access list with everyone.
  internal sealed partial class Station
  {
    // Runs every frame: the top camera renders at up to 30 fps, otherwise the seat camera (or the chase camera when
    // the Pip view is 1) at up to 15 fps, and only while the lit panel is shown. While a world port's shot is live
    // the seat cameras stay off.
    private void CameraBeat()
    {
      // When the lit panel is hidden, topOn and sitterOn stay false, so the code below switches
      // every camera off.
      bool on = _lit.activeInHierarchy;
      bool topOn = false;
      bool sitterOn = false;
      if (on)
      {
        PoseCamera();
        float now = Time.unscaledTime;
        // Each render moves the schedule ahead by one interval, and Max stops it from lagging
        // behind. With _nextTop 10.0 and now 10.5, the next slot is max(10.033, 10.5) = 10.5, so
        // there is no burst of catch-up frames. Because of the else-if, the top camera wins and
        // the two never render in the same frame.
        if (now >= _nextTop) { _nextTop = Mathf.Max(_nextTop + 1f / 30f, now); topOn = true; }
        else if (now >= _nextPip) { _nextPip = Mathf.Max(_nextPip + 1f / 15f, now); sitterOn = true; }
      }
      // The enabled flags are written only when they change.
      if (_camTop.enabled != topOn) _camTop.enabled = topOn;
      int pip = _a.GetInteger("Pip");
      // A live port shot overrides the seat schedule even when a seat frame is due.
      if (_podCamLive) sitterOn = false;
      bool wantTgt = sitterOn && pip != 1;
      bool wantChase = sitterOn && pip == 1;
      if (_camTgt.enabled != wantTgt) _camTgt.enabled = wantTgt;
      if (_camChase.enabled != wantChase) _camChase.enabled = wantChase;
    }

    private static byte Me => ArkBus.Me;

    /// <summary>
    /// This reads the mirrored fields, not _lock, so a client decides from the host's last shared
    /// state.
    /// </summary>
    private bool MyAccess => KeyLock.Allowed(_kLocked, _kOwner, _kNeeds, _kAccess, Me);

    private bool MyLockout => Time.time < _kMyOutUntil;

    private void KeySetup()
    {
      // Own records the renderer with its shared material before reading r.material, which in
      // Unity gives the renderer its own copy. KeyDispose uses these records to restore the shared
      // material and destroy the copy.
      Material Own(Renderer r)
      {
        _kpRestore.Add((r, r.sharedMaterial));
        return r.material;
      }
      try
      {
        // Keypads are numbered 0 to 2, and a missing root skips that number. The local Find
        // captures root, so it searches only inside this pad.
        for (int n = 0; n < 3; n++)
        {
          Transform root = World.Deep(Root, "Keypad" + n);
          GameObject Find(string name)
          {
            Transform t = World.Deep(root, name);
            return t != null ? t.gameObject : null;
          }
          if (root == null) continue;
          var pad = new Pad { N = n, Root = root };
          Transform overlay = World.Deep(Root, "ModOverlay_Kp" + n);
          // Keypad 0 gets a wider screen than the others (236 against 192).
          if (overlay != null) pad.Screen = new Canvas(overlay, n == 0 ? 236 : 192, 100, true);
          Transform rgb = World.Deep(Root, "KpRgb" + n);
          if (rgb != null)
          {
            var lamps = new List<(int, Renderer)>();
            foreach (MeshRenderer mr in rgb.GetComponentsInChildren<MeshRenderer>(true))
            {
              // Lamps are named "Rgb" plus a number, and the part after three characters is parsed
              // ("Rgb12" gives 12). Names whose suffix is not a number are skipped. Sorting makes
              // pad.Rgb follow the numbers rather than the hierarchy order.
              if (mr.name.StartsWith("Rgb") && int.TryParse(mr.name.Substring(3), out int i))
                lamps.Add((i, mr));
            }
            lamps.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            foreach (var (_, r) in lamps) pad.Rgb.Add(Own(r));
          }
          if (n == 0)
          {
            // The post lamps belong only to keypad 0 and come after its numbered lamps, in
            // hierarchy order.
            Transform post = World.Deep(Root, "KpRgbPost");
            if (post != null)
            {
              foreach (MeshRenderer mr in post.GetComponentsInChildren<MeshRenderer>(true))
                pad.Rgb.Add(Own(mr));
            }
          }
          foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
          {
            if (mr.name == "KeyFace")
            {
              // The key's label is its grandparent's name after the first seven characters, so
              // "Btn_KP_ENT" gives "ENT"; a name of seven characters or fewer gives "?". A
              // repeated label overwrites KeyMat, but both caps stay in Caps.
              Transform key = mr.transform.parent.parent;
              string label = key.name.Length > 7 ? key.name.Substring(7) : "?";
              Material mat = Own(mr);
              pad.KeyMat[label] = mat;
              pad.Caps.Add((mr.transform.parent, label));
            }
            else if (mr.name == "KpBar") pad.Bar = Own(mr);
            else if (mr.name == "KpSlot0") pad.Slot0 = Own(mr);
            else if (mr.name == "KpSlot1") pad.Slot1 = Own(mr);
            else if (mr.name == "KpMain") pad.Main = Own(mr);
          }
          if (n == 0 && _outsidePanelT != null)
          {
            foreach (MeshRenderer mr in _outsidePanelT.GetComponentsInChildren<MeshRenderer>(true))
            {
              // Big faces on the outside panel light up with keypad 0, except those whose
              // grandparent's name contains ABORT.
              if (mr.name == "BigFace" && !mr.transform.parent.parent.name.Contains("ABORT"))
                pad.Faces.Add(Own(mr));
            }
          }
          pad.Ok = Find("");
          pad.Bad = Find("");
          pad.Alarm = Find("SndKpAlarm");
          pad.Beep = Find("");
          _pads.Add(pad);
        }
        // In a lobby the owner is unknown (-1) until KeyHost finds it; a solo player owns the ship
        // and gets their settings at once.
        _lock.Owner = ArkNet.InLobby ? -1 : Me;
        if (_lock.Owner == Me)
          _lock.Settings(StationMod.PrefShipCode.Value, StationMod.PrefLockOnSpawn.Value, StationMod.PrefOwnerNeedsCode.Value, StationMod.Trap);
        // Mirroring here makes MyAccess valid right after setup.
        KeyMirror();
        foreach (Pad pad in _pads) ShockSetup(pad);
        MelonLogger.Msg($"[StationShip] keypad lock: {_pads.Count} keypads, {(_lock.Locked ? "locked" : "lock off")} at spawn, owner {(_lock.Owner >= 0 ? "player " + _lock.Owner : "not known yet")}");
      }
      catch (Exception ex)
      {
        // If an exception is thrown, the pads already added stay in _pads.
        MelonLogger.Warning("[StationShip] keypads not found or incomplete, the lock stays as it is: " + ex.Message);
      }
    }

    private void KeyDispose()
    {
      foreach (Pad pad in _pads) pad.Screen?.Dispose();
      // Screens are disposed first, then each renderer gets its recorded material back.
      foreach (var (r, original) in _kpRestore)
      {
        try
        {
          if (r != null)
          {
            Material own = r.sharedMaterial;
            r.sharedMaterial = original;
            // Only a copy made by Own is destroyed. If the renderer already shows the original,
            // nothing is freed. The empty catch lets the remaining renderers still be restored.
            if (own != null && own != original) UnityEngine.Object.Destroy(own);
          }
        }
        catch { }
      }
      _kpRestore.Clear();
      _pads.Clear();
    }

    private void KeyMirror()
    {
      _kLocked = _lock.Locked;
      // A sealed lock counts as "needs code" as well, so the owner must type the code even when
      // the owner-needs-code setting is off.
      _kNeeds = _lock.OwnerNeedsCode || _lock.Sealed;
      _kReady = _lock.Ready;
      _kOwner = _lock.Owner;
      _kAccess.Clear();
      // The set is copied, so later changes to _lock show only after the next KeyMirror.
      foreach (byte b in _lock.Access) _kAccess.Add(b);
    }

    public bool MayLocal(string name, bool outside, bool tower = false)
    {
      // A control the lock does not cover passes with no access check. A refusal shows the
      // throttled denial on the nearest pad.
      if (!KeyLock.LockedButton(name, outside) || MyAccess) return true;
      KeyDeniedHere(name);
      return false;
    }

    public bool MayPress(ButtonGate.Entry e) => MayLocal(e.Name, e.Outside);

    public bool MaySend(string name)
    {
      if (!KeyLock.LockedSend(name) || MyAccess) return true;
      KeyDeniedHere(name);
      return false;
    }

    // index >= 0: a button entry; -1: a send; -2: an ask; anything else: a button by name
    public bool HostMay(int index, string name, byte who)
    {
      bool locked;
      if (index >= 0)
      {
        // An index out of range or a null entry is allowed rather than refused.
        if (index >= _entries.Count || _entries[index] == null) return true;
        Transform t = _entries[index].transform;
        string button = t.parent.name;
        // Keypad buttons are never gated, so a player without access can still type the code.
        if (button.StartsWith("Btn_KP")) return true;
        // A button counts as outside when it sits under the outside panel.
        locked = KeyLock.LockedButton(button, _outsidePanelT != null && t.IsChildOf(_outsidePanelT));
        name = button;
      }
      else if (index == -1) locked = KeyLock.LockedSend(name);
      else if (index == -2) locked = KeyLock.LockedAsk(name);
      else locked = KeyLock.LockedButton(name, false);
      // The host checks the real lock (_lock.Has), not the mirror.
      if (!locked || _lock.Has(who)) return true;
      KeyDenyTo(who, name);
      return false;
    }

    private void KeyDenyTo(byte who, string what)
    {
      ArkBus.Line($"KEYPAD: player {who} may not use {what}: no access");
      if (who == Me)
      {
        KeyDeniedHere(what);
        return;
      }
      // Denials sent to one player are throttled to one per 0.8 s, while the log line above is
      // written every time.
      if (_kDenyTo.TryGetValue(who, out float until) && Time.time < until) return;
      _kDenyTo[who] = Time.time + 0.8f;
      // Index -1 makes the client show the denial on its nearest pad.
      ArkNet.SendTo(who, new ArkWire
      {
        Kind = ArkKind.KeyAnswer,
        Uid = Uid,
        Who = who,
        Index = -1,
        Flags = (uint)KeyResult.Denied,
        Nums = new float[2]
      });
    }

    private void KeyDeniedHere(string what)
    {
      // One 0.8 s throttle covers every local denial, whatever the control.
      if (Time.time < _kNextDeny) return;
      _kNextDeny = Time.time + 0.8f;
      Pad pad = NearestPad();
      if (pad != null)
      {
        // The seconds left are rounded up, so 4.2 s shows as 5 S.
        PadMsg(pad, "LOCKED", MyLockout ? $"LOCKED OUT {Mathf.CeilToInt(_kMyOutUntil - Time.time)} S" : "ENTER CODE ON A KEYPAD", KRed, 2.5f);
        pad.RedUntil = Time.time + 1.2f;
        Sound(pad.Bad);
      }
      World.Notify("Ship locked: enter the code on a keypad");
      MelonLogger.Msg("[StationShip] KEYPAD: " + what + " needs access");
    }

    public void NoteOutsidePress()
    {
      _outsidePressAt = Time.time;
    }

    private Pad OutsidePad() => _pads.Find(x => x.N == 0);

    public bool MayNow(ButtonGate.Entry e)
    {
      if (e.Name == "Btn_OPEN/CLOSE" && !_doorFree.activeSelf)
      {
        // The reason is picked in priority order: tower run, launch countdown, landing, flying,
        // then busy doors.
        string why = _run != default(Run) ? "TOWER LAUNCH RUNNING"
          : _pending == Go.Launch ? "LAUNCH COUNTDOWN"
          : _pending == Go.Land ? "SHIP IS LANDING"
          : !Parked ? "WHILE FLYING"
          : "DOORS ARE BUSY";
        // The big word follows the door's current state: an open door cannot close, a closed one
        // cannot open.
        RefuseHere(e, Door("Open") ? "CAN'T CLOSE" : "CAN'T OPEN", why);
        return false;
      }
      return true;
    }

    public void RefuseHere(ButtonGate.Entry e, string big, string small)
    {
      MelonLogger.Msg($"[StationShip] {e.Name}: {big} - {small}");
      if (Time.time < _nextRefuse) return;
      _nextRefuse = Time.time + 0.8f;
      // Refusals from outside buttons go to keypad 0 if it exists; otherwise they go to the
      // nearest pad.
      Pad pad = (e.Outside ? OutsidePad() : null) ?? NearestPad();
      if (pad != null)
      {
        PadMsg(pad, big, small, KAmber, 3f);
        pad.RedUntil = Time.time + 0.8f;
        Sound(pad.Bad);
      }
    }

    private void SayOutside(string line)
    {
      // A line shows only within 1.5 s of an outside press. Up to 18 characters it becomes the
      // heading. A longer line goes under "SHIP SAYS", cut to 38 characters, so a 50-character
      // line shows its first 38.
      if (Time.time - _outsidePressAt > 1.5f || string.IsNullOrEmpty(line)) return;
      Pad pad = OutsidePad();
      if (pad == null) return;
      bool fits = line.Length <= 18;
      PadMsg(pad, fits ? line : "SHIP SAYS", fits ? "" : line.Length > 38 ? line.Substring(0, 38) : line, KAmber, 3f);
    }

    private Pad NearestPad()
    {
      Pad best = null;
      float bestDist = float.MaxValue;
      // Distance is measured from the player's head, or from the hull if there is no head. Squared
      // distance keeps the same order without a square root.
      Vector3 from = BoneLib.Player.Head != null ? BoneLib.Player.Head.position : Hull.position;
      foreach (Pad pad in _pads)
      {
        // Inactive pads are skipped, so the result is null when no pad is active.
        if (pad.Root == null || !pad.Root.gameObject.activeInHierarchy) continue;
        float d = (pad.Root.position - from).sqrMagnitude;
        if (d < bestDist)
        {
          bestDist = d;
          best = pad;
        }
      }
      return best;
    }

    public bool KeyPress(ButtonGate.Entry e)
    {
      // A repeat within 0.35 s on the same entry returns false. A keypad number with no matching
      // pad returns true and does nothing.
      if (!NetRules.Debounce(ref e.NextPress, Time.time, 0.35f)) return false;
      Pad pad = _pads.Find(x => x.N == e.Keypad);
      if (pad == null) return true;
      NoteInput();
      KeyHandle(pad, e.Key);
      return true;
    }

    private void KeyHandle(Pad p, string key)
    {
      // The key flashes for 0.15 s whatever the press leads to.
      p.KeyFlash[key] = Time.time + 0.15f;
      if (key == "CLR")
      {
        p.Typed = "";
        p.MsgUntil = 0f;
        p.Drawn = "";
        return;
      }
      // LOCK is handled before the lockout check, so a player with access can lock even while
      // locked out. The request goes to the host through Ask, and the message shows at once
      // without waiting for an answer.
      if (key == "LOCK")
      {
        if (!MyAccess)
        {
          KeyDeniedHere("LOCK");
          return;
        }
        Ask("KeyLock", 0f, 0f, 0f, 0f, 0f);
        PadMsg(p, "SHIP LOCKED", "CODE NEEDED", KRed, 2f);
        return;
      }
      // During a lockout, digits and ENT both throw away the typed code.
      if (MyLockout)
      {
        PadMsg(p, "LOCKED OUT", $"WAIT {Mathf.CeilToInt(_kMyOutUntil - Time.time)} S", KRed, 1.5f);
        Sound(p.Bad);
        p.Typed = "";
        return;
      }
      if (key == "ENT")
      {
        // A short code stays typed, so the player can finish it.
        if (p.Typed.Length != 4)
        {
          PadMsg(p, "4 DIGITS", "THEN ENT", KAmber, 1.5f);
          Sound(p.Bad);
          return;
        }
        string code = p.Typed;
        p.Typed = "";
        KeySubmit(p, code);
        return;
      }
      // A fifth digit or any unknown key is ignored, though Drawn is still cleared below.
      if (key.Length == 1 && key[0] >= '0' && key[0] <= '9' && p.Typed.Length < 4)
      {
        p.Typed += key;
        p.MsgUntil = 0f;
      }
      p.Drawn = "";
    }

    private void KeySubmit(Pad p, string code)
    {
      // The host checks its own code directly against the lock.
      if (Boss)
      {
        KeyResult r = _lock.Check(Me, code, Time.time);
        KeyHostResult(Me, p.N, r);
        return;
      }
      // A client needs the ship's Uid and a known host id before it can send a code.
      if (Uid == 0 || ArkBus.Core.OwnerId < 0)
      {
        PadMsg(p, "NO LINK", "TRY AGAIN", KAmber, 2f);
        return;
      }
      ArkBus.Core.ToOwner(new ArkWire { Kind = ArkKind.KeyTry, Uid = Uid, Index = p.N, Text = code });
      PadMsg(p, "CHECKING", "", KAmber, 3f);
      ArkBus.Log($"keypad {p.N}: a code went to player {ArkBus.Core.OwnerId} to check");
    }

    private void KeyHostResult(byte who, int pad, KeyResult r)
    {
      // The wait and the tries left are read after Check, so they reflect this attempt.
      float wait = _lock.LockedOutFor(who, Time.time);
      int left = _lock.TriesLeft(who);
      ArkBus.Line($"KEYPAD: player {who} at keypad {pad}: {r}{(r == KeyResult.Wrong ? $", {left} tries left" : "")}");
      // A trip raises the alarm and a grant shares the new access list at once, for the host as
      // well as for clients.
      if (r == KeyResult.Tripped) KeyAlarm(pad, who, _lock.Trap);
      if (r == KeyResult.Granted) KeyShare(true);
      if (who == Me)
      {
        KeyResultHere(pad, r, left, wait);
        return;
      }
      ArkNet.SendTo(who, new ArkWire
      {
        Kind = ArkKind.KeyAnswer,
        Uid = Uid,
        Who = who,
        Index = pad,
        Flags = (uint)r,
        Nums = new float[] { left, wait }
      });
    }

    private void KeyResultHere(int pad, KeyResult r, float left, float wait)
    {
      // A negative pad number (as in denials) falls back to the nearest pad.
      Pad p = pad >= 0 ? _pads.Find(x => x.N == pad) : NearestPad();
      if (p == null) return;
      switch (r)
      {
        case KeyResult.Granted:
        case KeyResult.AlreadyIn:
          PadMsg(p, "ACCESS GRANTED", "WELCOME " + MyName(), KGreen, 3f);
          p.GreenUntil = Time.time + 2.5f;
          Sound(p.Ok);
          _kTries = 3;
          World.Notify("Access granted: the ship's controls are yours to use");
          break;
        case KeyResult.Wrong:
          // The tries count comes from the host's tally for this player.
          _kTries = Mathf.RoundToInt(left);
          PadMsg(p, "ACCESS DENIED", $"{_kTries} {(_kTries == 1 ? "TRY" : "TRIES")} LEFT", KRed, 2.5f);
          p.RedUntil = Time.time + 1.2f;
          Sound(p.Bad);
          break;
        case KeyResult.LockedOut:
        case KeyResult.Tripped:
          if (r == KeyResult.Tripped) p.IntruderUntil = Time.time + 30f;
          // The wait lasts at least 1 s, and a zero wait falls back to 30 s: a wait of 12 gives
          // 12, 0 gives 30 and 0.4 gives 1.
          _kMyOutUntil = Time.time + Mathf.Max(1f, wait > 0f ? wait : 30f);
          _kTries = 3;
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

    private string MyName()
    {
      if (!ArkNet.InLobby) return "CAPTAIN";
      string name = ArkNet.PlayerName(Me).ToUpperInvariant();
      // Lobby names are upper-cased and cut to 14 characters to fit the pad.
      return name.Length <= 14 ? name : name.Substring(0, 14);
    }

    public void KeyNet(byte from, ArkWire w)
    {
      switch (w.Kind)
      {
        case ArkKind.KeyTry:
          // Only the host checks codes; `from` is the sender's id.
          if (!Boss) return;
          KeyHostResult(from, w.Index, _lock.Check(from, w.Text, Time.time));
          return;
        case ArkKind.KeySet:
          // Settings are accepted only from the recorded owner.
          if (!Boss || from != _lock.Owner) return;
          bool wasReady = _lock.Ready;
          // Bit 0 is lock on spawn, bit 1 is owner needs code, and bits 2–3 are the trap mode, as
          // KeySendSettings packs them. For example, flags 13 (binary 1101) means locked, owner
          // needs no code, mode 3.
          _lock.Settings(w.Text, (w.Flags & 1u) != 0u, (w.Flags & 2u) != 0u, (ShockMode)((w.Flags >> 2) & 3u));
          ArkBus.Line($"KEYPAD: the owner's lock settings arrived ({(wasReady ? "changed" : "first")}): {(_lock.Locked ? "locked" : "lock off")}, owner needs code {_lock.OwnerNeedsCode}");
          KeyShare(true);
          return;
        case ArkKind.KeyAnswer:
          // Missing numbers read as 0.
          KeyResultHere(w.Index, (KeyResult)w.Flags,
            w.Nums != null && w.Nums.Length != 0 ? w.Nums[0] : 0f,
            w.Nums != null && w.Nums.Length > 1 ? w.Nums[1] : 0f);
          return;
      }
    }

    /// <summary>
    /// Clients only refresh the mirror. The host broadcasts when forced, when flags or access
    /// change, or at most every 5 s otherwise.
    /// </summary>
    private void KeyShare(bool now = false)
    {
      KeyMirror();
      if (!ArkNet.InLobby || !Boss || Uid == 0) return;
      // The access list is joined into a comma string so that changes can be spotted by a string
      // compare.
      string access = string.Join(",", _lock.Access);
      bool changed = _lock.Flags != _kSentFlags || access != _kSentAccess;
      if (!now && !changed && Time.time < _kNextShare) return;
      _kNextShare = Time.time + 5f;
      _kSentFlags = _lock.Flags;
      _kSentAccess = access;
      // Nums holds the network time, then the owner, then one entry per access id; KeyStateIn
      // reads the owner from index 1 and ids from index 2.
      var nums = new List<float> { ArkBus.NetNow, _lock.Owner };
      foreach (byte b in _lock.Access) nums.Add(b);
      ArkNet.SendWire(new ArkWire { Kind = ArkKind.Event, Uid = Uid, Index = 9, Flags = _lock.Flags, Nums = nums.ToArray() }, true);
    }

    private void KeyStateIn(ArkWire w)
    {
      // A message with fewer than two numbers has no owner and is ignored.
      if (w.Nums == null || w.Nums.Length < 2) return;
      // The old access is kept so that losing it can be reported to the player.
      bool had = MyAccess;
      _kLocked = (w.Flags & 1u) != 0u;
      _kNeeds = (w.Flags & 2u) != 0u;
      _kReady = (w.Flags & 4u) != 0u;
      _kOwner = (int)w.Nums[1];
      _kAccess.Clear();
      for (int i = 2; i < w.Nums.Length; i++) _kAccess.Add((byte)w.Nums[i]);
      if (had && !MyAccess)
      {
        Pad pad = NearestPad();
        if (pad != null) PadMsg(pad, "LOCKED", "ACCESS REMOVED", KRed, 2.5f);
        World.Notify("Your access to this ship was removed");
      }
      foreach (Pad pad in _pads) pad.Drawn = "";
    }

    private void KeyAlarm(int pad, byte who, ShockMode mode)
    {
      ArkBus.Line($"KEYPAD: SHOCK TRAP at keypad {pad} on player {who}: {mode}");
      KeyAlarmHere(pad, who, mode);
      if (ArkNet.InLobby && Boss && Uid != 0)
        ArkNet.SendWire(new ArkWire { Kind = ArkKind.Event, Uid = Uid, Index = 10, Who = who, Flags = (uint)Mathf.Max(0, pad) | ((uint)mode << 4) }, true);
    }

    private void KeyAlarmHere(int pad, byte who, ShockMode mode)
    {
      Pad p = _pads.Find(x => x.N == pad);
      if (p == null) return;
      // The alarm and the intruder display last 6 s.
      p.AlarmUntil = Time.time + 6f;
      p.IntruderUntil = Time.time + 6f;
      if (p.Alarm != null && !p.Alarm.activeSelf) p.Alarm.SetActive(true);
      p.Drawn = "";
      // The default ShockMode means alarm only, with no shock.
      if (mode != default(ShockMode)) ShockStart(p, who, mode);
    }

    private void KeyHost()
    {
      // Offline, the local player always owns the ship, and the prefs apply once while the lock is
      // not ready.
      if (!ArkNet.InLobby)
      {
        if (_lock.Owner != Me)
        {
          _lock.Owner = Me;
          if (!_lock.Ready)
            _lock.Settings(StationMod.PrefShipCode.Value, StationMod.PrefLockOnSpawn.Value, StationMod.PrefOwnerNeedsCode.Value, StationMod.Trap);
          KeyMirror();
        }
        return;
      }
      if (Boss)
      {
        // The owner lookup runs every 0.5 s and tries the entity's owner first. After 6 s from
        // _born it falls back to the core owner id, or to the host itself.
        if (_lock.Owner < 0 && Time.time >= _kNextOwner)
        {
          _kNextOwner = Time.time + 0.5f;
          int spawner = ArkNet.EntityOwner(Root);
          if (spawner >= 0) _lock.Owner = spawner;
          else if (Time.time - _born > 6f) _lock.Owner = ArkBus.Core.OwnerId >= 0 ? ArkBus.Core.OwnerId : Me;
          if (_lock.Owner >= 0)
          {
            ArkBus.Line($"KEYPAD: ship {Uid} was spawned by player {_lock.Owner}{(spawner < 0 ? " (Fusion didn't say: the host counts as the owner)" : "")}");
            KeyShare(true);
          }
        }
        if (_lock.Owner == Me && !_lock.Ready)
        {
          _lock.Settings(StationMod.PrefShipCode.Value, StationMod.PrefLockOnSpawn.Value, StationMod.PrefOwnerNeedsCode.Value, StationMod.Trap);
          KeyShare(true);
        }
        // If the owner sends no settings within 16 s of _born, the host's own prefs are used
        // instead.
        if (_lock.Owner >= 0 && !_lock.Ready && Time.time - _born > 16f)
        {
          _lock.Settings(StationMod.PrefShipCode.Value, StationMod.PrefLockOnSpawn.Value, StationMod.PrefOwnerNeedsCode.Value, StationMod.Trap);
          ArkBus.Line($"KEYPAD: no settings from player {_lock.Owner}: the host's code and choices are used");
          KeyShare(true);
        }
        // Once a second, players no longer present lose access. An empty player list removes no
        // one. The ids are collected first so that _lock.Access is not changed while it is being
        // enumerated.
        if (Time.time >= _kNextLeft)
        {
          _kNextLeft = Time.time + 1f;
          List<byte> present = ArkNet.PlayerIds();
          if (present.Count > 0)
          {
            var gone = new List<byte>();
            foreach (byte b in _lock.Access)
              if (!present.Contains(b)) gone.Add(b);
            foreach (byte b in gone)
            {
              _lock.Left(b);
              ArkBus.Line($"KEYPAD: player {b} left: their access is gone");
            }
          }
        }
        // This regular call sends only on change or after the 5 s interval.
        KeyShare(false);
        return;
      }
      // A client owner resends its settings every 3 s until the host reports the lock ready.
      if (_kOwner == Me && !_kReady && Uid != 0 && Time.time >= _kNextSet)
      {
        _kNextSet = Time.time + 3f;
        KeySendSettings();
      }
    }

    public void KeySendSettings()
    {
      // The packing matches the KeySet decoding in KeyNet.
      uint flags = (uint)((StationMod.PrefLockOnSpawn.Value ? 1 : 0) | (StationMod.PrefOwnerNeedsCode.Value ? 2 : 0)) | ((uint)StationMod.Trap << 2);
      if (Boss)
      {
        if (_lock.Owner == Me)
        {
          _lock.Settings(StationMod.PrefShipCode.Value, (flags & 1u) != 0u, (flags & 2u) != 0u, StationMod.Trap);
          KeyShare(true);
        }
        return;
      }
      if (_kOwner != Me) return;
      // The code is passed through KeyLock.Clean before it is sent.
      ArkBus.Core.ToOwner(new ArkWire { Kind = ArkKind.KeySet, Uid = Uid, Text = KeyLock.Clean(StationMod.PrefShipCode.Value), Flags = flags });
      ArkBus.Log($"sent my lock settings for ship {Uid} to player {ArkBus.Core.OwnerId}");
    }

    private void KeyAsk(string what, float[] n, byte who)
    {
      // N returns -1 for a missing number, which the range check below rejects.
      float N(int i) => n == null || i >= n.Length ? -1f : n[i];
      bool isOwner = who == _lock.Owner;
      switch (what)
      {
        case "KeyLock":
          // The owner or any player on the access list may lock the ship.
          if (!isOwner && !_lock.Has(who))
          {
            KeyDenyTo(who, "LOCK");
            return;
          }
          _lock.Lock();
          KeyShare(true);
          NotifyAll("Ship locked" + (ArkNet.InLobby ? " by " + ArkNet.PlayerName(who) : "") + ": everyone needs the code now, the owner too");
          Say("SHIP LOCKED");
          ArkBus.Line($"KEYPAD: LOCK by player {who}: sealed, access list empty, owner {_lock.Owner} needs the code until they type it");
          return;
        case "KeyUnlock":
          if (!isOwner)
          {
            KeyDenyTo(who, "Unlock my ship");
            return;
          }
          _lock.Unlock();
          KeyShare(true);
          NotifyAll("Ship unlocked by its owner: everyone may use it");
          Say("SHIP UNLOCKED");
          return;
        case "KeyRemove":
          if (!isOwner)
          {
            KeyDenyTo(who, "remove access");
            return;
          }
          int id = Mathf.RoundToInt(N(0));
          // The id must lie between 0 and 255 before the byte cast, and it is shared only if
          // Remove reports a change.
          if (id >= 0 && id < 256 && _lock.Remove((byte)id))
          {
            KeyShare(true);
            ArkBus.Line($"KEYPAD: the owner removed player {id}'s access");
          }
          return;
      }
    }

    public List<(byte, string)> AccessList()
    {
      var list = new List<(byte, string)>();
      // The list comes from the mirror, with names looked up at call time.
      foreach (byte b in _kAccess) list.Add((b, ArkNet.PlayerName(b)));
      return list;
    }

    public bool IOwnIt => _kOwner == Me;

    public string LockWord
    {
      get
      {
        if (_kLocked) return MyAccess ? "LOCKED, YOU HAVE ACCESS" : "LOCKED";
        return "LOCK OFF";
      }
    }
  }
}
