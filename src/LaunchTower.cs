using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppUltEvents;
using MelonLoader;
using UnityEngine;

namespace StationShip;

/// <summary>
/// One launch tower: the crane that loads a ship into the stand, the clamps and the crew arm, the
/// sign and the machine sounds, and three buttons (LAUNCH TOWER, LOAD, ABORT) for the ship it
/// serves. The run itself is the ship's: it drives the rig with TowerPath poses, and the tower
/// only keeps who holds it.
/// </summary>
internal sealed class LaunchTower : INetThing
{
    const int SignW = 192, SignH = 64;
    static readonly Color32 Amber = new Color32(255, 190, 70, 255);
    static readonly Color32 White = new Color32(228, 240, 250, 255);
    static readonly Color32 Green = new Color32(90, 255, 150, 255);

    public readonly Transform Root;
    public TowerRig Rig { get; }
    /// <summary>The ship in a run on this tower, or null.</summary>
    public Station Holder { get; private set; }

    readonly float _born = Time.time;
    readonly AudioSource _crane, _stand, _hookClank, _clampClank;
    readonly Canvas _sign;
    readonly List<TriggerEvents3D> _entries = new List<TriggerEvents3D>();
    string _big = "", _small = "", _music = "";
    bool _dirty;

    public LaunchTower(Transform root)
    {
        Root = root;
        Life.StayAwake(root);
        Rig = new TowerRig(root);
        _crane = Sound("SndCrane");
        _stand = Sound("SndStand");
        _hookClank = Sound("SndHook");
        _clampClank = Sound("SndClamp");
        // Without its sign the tower still works; the ship's own screens say the same.
        try { _sign = new Canvas(World.Deep(root, "ModOverlay_Sign"), SignW, SignH, blank: true); }
        catch (Exception e) { MelonLogger.Warning("[StationShip] tower sign: " + e.Message); }
        GateButtons();
        Home();
        Show("LAUNCH TOWER READY", "PARK THE SHIP ON THE PAD");
        Draw();
        ArkBus.Line("tower spawned: " + ArkNet.Entity(root));
        // Added to the bus last, as a ship is: only a finished tower gets a name.
        ArkBus.Add(this);
    }

    public Transform RootT => Root;
    public ushort Uid { get; set; }
    public int Type => 1;
    public float Born => _born;
    public bool Disposed { get; private set; }
    public bool Gone => Root == null || !Root.gameObject.activeInHierarchy;

    // Machine sounds follow the menu's percent; 40 % until the prefs are read.
    static float Machine => StationMod.PrefMachine != null ? Mathf.Clamp01(StationMod.PrefMachine.Value / 100f) : 0.4f;

    public void Update()
    {
        // A ship torn down mid-run never lets go by itself: the tower parks and waits for the next.
        if (Holder != null && Holder.Disposed)
        {
            ArkBus.Line($"tower {Uid}: its ship went away during a run, parking the crane");
            Holder = null;
            Silence();
            Home();
            Show("LAUNCH TOWER READY", "PARK THE SHIP ON THE PAD");
        }
        if (_dirty) Draw();
    }

    public void Dispose()
    {
        if (Disposed) return;
        Disposed = true;
        ArkBus.Remove(this);
        Holder = null;
        try { Silence(); } catch (Exception e) { MelonLogger.Warning("[StationShip] tower sounds teardown: " + e.Message); }
        try { _sign?.Dispose(); } catch (Exception e) { MelonLogger.Warning("[StationShip] tower sign teardown: " + e.Message); }
        ArkBus.Line($"tower {Uid} ended");
    }

    // ---------------------------------------------------------------- the run

    public void Hold(Station s)
    {
        if (Holder != s) ArkBus.Log($"tower {Uid}: held by ship {s.Uid}");
        Holder = s;
    }

    // Only the holder lets go; any other ship's release is nothing.
    public void Release(Station s)
    {
        if (Holder != s) return;
        Holder = null;
        ArkBus.Log($"tower {Uid}: let go by ship {s.Uid}");
    }

    /// <summary>The crane parked, the clamps open and the arm off.</summary>
    public void Home()
    {
        Rig.Apply(TowerPath.Rest, Root, Root.position, Root.position);
    }

    /// <summary>The crane and stand motors run while the pose says they move.</summary>
    public void Noises(TowerPose p, bool on)
    {
        float v = Machine;
        Loop(_crane, on && p.CraneMoving, 0.6f * v);
        Loop(_stand, on && p.ClampsMoving, 0.5f * v);
    }

    public void Silence()
    {
        if (_crane != null) _crane.Stop();
        if (_stand != null) _stand.Stop();
    }

    public void HookClank() { Clank(_hookClank, 0.9f); }
    public void ClampClank() { Clank(_clampClank, 1f); }

    static void Loop(AudioSource s, bool on, float volume)
    {
        if (s == null) return;
        if (!on) { if (s.isPlaying) s.Stop(); return; }
        s.volume = volume;
        // Started again whenever it ends, so the motor hums as long as it moves.
        if (!s.isPlaying) s.Play();
    }

    static void Clank(AudioSource s, float gain)
    {
        if (s != null && s.clip != null) s.PlayOneShot(s.clip, gain * Machine);
    }

    AudioSource Sound(string name)
    {
        Transform t = TowerRig.Find(Root, name);
        AudioSource s = t != null ? t.GetComponent<AudioSource>() : null;
        if (s == null) MelonLogger.Warning($"[StationShip] tower {Root.name} has no {name}: that sound stays quiet");
        return s;
    }

    // ---------------------------------------------------------------- the sign

    /// <summary>Two lines on the sign: the big one fits itself to the width, the small one under it.</summary>
    public void Show(string big, string small)
    {
        big = big ?? ""; small = small ?? "";
        if (big == _big && small == _small) return;
        _big = big; _small = small; _dirty = true;
    }

    /// <summary>What the nearest ship plays, on the sign's bottom line.</summary>
    public void Music(string word, int pct)
    {
        string m = string.IsNullOrEmpty(word) ? "" : $"MUSIC {Panels.Fit(word.ToUpperInvariant(), 12)} {pct}%";
        if (m == _music) return;
        _music = m; _dirty = true;
    }

    void Draw()
    {
        _dirty = false;
        if (_sign == null) return;
        _sign.Clear();
        // The big line takes the largest of three sizes it fits at: 6 px a character at size 1.
        int s = _big.Length * 18 <= SignW - 4 ? 3 : _big.Length * 12 <= SignW - 4 ? 2 : 1;
        Centre(_big, SignH - 6, Amber, s);
        Centre(_small, SignH - 6 - 7 * s - 6, White, 1);
        Centre(_music, 10, Green, 1);
        _sign.Show();
    }

    void Centre(string line, int y, Color32 c, int scale)
    {
        line = Panels.Fit(line, (SignW - 2) / (6 * scale));
        int w = line.Length * 6 * scale - scale;
        _sign.Text(line, (SignW - w) / 2, y, c, scale);
    }

    // ---------------------------------------------------------------- the buttons

    // Each button is a Btn_ part with a Contact trigger; the game's trigger fires the part's
    // Send_ holder (Send_TowerGo, Send_TowerLoad, Send_FlightAbort), which the bus turns into
    // RunSend here, alone at once, in a lobby once the host applied it.
    void GateButtons()
    {
        int n = 0;
        foreach (TriggerEvents3D te in Root.GetComponentsInChildren<TriggerEvents3D>(true))
        {
            Transform contact = te.transform;
            if (contact.name != "Contact" || contact.parent == null) continue;
            _entries.Add(te);
            // Local: the touch goes to the game, and the send it fires is what the lobby shares.
            var e = ButtonGate.Add(this, te, contact.parent, contact.parent.name, false, true, _entries.Count - 1);
            e.Outside = true;
            n++;
        }
        MelonLogger.Msg($"[StationShip] tower touch gate on {n} buttons");
    }

    public bool Touched(ButtonGate.Entry e, Collider who)
    {
        Vector3 at = e.Part.position;
        float near = Mathf.Min(Station.Dist(Player.LeftHand, at), Station.Dist(Player.RightHand, at));
        // Another player's hand nearer than either of ours: the touch is theirs.
        if (ArkNet.InLobby)
            foreach (Vector3 other in FusionPlayers.Hands())
                if ((other - at).magnitude < near) return false;
        bool ok;
        // With fingertips known, only the nearer index fingertip on this very cap counts.
        if (Fingertip.Tips(out Vector3 l, out Vector3 r))
        {
            float dl = Fingertip.ToCap(e, l), dr = Fingertip.ToCap(e, r);
            ok = !e.TipIn && Mathf.Min(dl, dr) < Fingertip.PressReach && !Fingertip.Covered(e) && ButtonGate.NearestTo(e, dl <= dr ? l : r);
        }
        else
        {
            ok = TouchRule.Button(near, who != null && who.transform.IsChildOf(e.Part),
                who != null && (Station.OfHand(Player.LeftHand, who) || Station.OfHand(Player.RightHand, who)), false);
        }
        if (!ok && Time.time >= e.NextLog)
        {
            e.NextLog = Time.time + 2f;
            MelonLogger.Msg($"[StationShip] ignored: tower {e.Name} touched by {(who != null ? who.name : "nothing")} (nearest hand {near:F2} m)");
        }
        return ok;
    }

    // The tower's buttons drive a ship: that ship's lock says who may press them.
    public bool MayPress(ButtonGate.Entry e)
    {
        Station s = World.ShipOfTower(this);
        return s == null || s.MayLocal(e.Name, true, true);
    }

    public bool MaySend(string name)
    {
        Station s = World.ShipOfTower(this);
        return s == null || s.MaySend(name);
    }

    public bool HostMay(int index, string name, byte who)
    {
        // A button of the tower's own list is judged by its name, as a button inside the ship is.
        Station s = World.ShipOfTower(this);
        return s == null || s.HostMay(index >= 0 ? -3 : index, name, who);
    }

    // The tower keeps no press clock: its sends come only from a press.
    public void NoteInput() { }

    /// <summary>A tower send, applied: the boss hands it to the ship; other machines see the run in its state.</summary>
    public void RunSend(string name, byte who)
    {
        if (!ArkBus.Boss) return;
        ArkBus.Line($"tower {Uid}: {name} pressed by player {who}");
        World.TowerButton(this, name);
    }

    public void RunEntry(int index, byte who)
    {
        if (index < 0 || index >= _entries.Count) { ArkBus.Log($"ignored tower button {index}: this tower has {_entries.Count}"); return; }
        ArkBus.Applying++;
        try { _entries[index].OnTriggerEnter(_entries[index].GetComponent<Collider>()); }
        catch (Exception ex) { MelonLogger.Warning("[StationShip] NET: tower button failed: " + ex.Message); }
        finally { ArkBus.Applying--; }
    }

    // ---------------------------------------------------------------- the lobby

    // The sign is all a tower has to tell: a late joiner gets it from the host.
    public void SendSnapshot(byte who)
    {
        ArkNet.SendWire(new ArkWire { Kind = ArkKind.Snapshot, Uid = Uid, Who = who, Text = _big, Text2 = _small }, true);
    }

    public void NetIn(ArkWire w)
    {
        if (w.Kind == ArkKind.Snapshot && !ArkBus.Boss && w.Who == ArkBus.Me) Show(w.Text, w.Text2);
    }

    public void KeyNet(byte from, ArkWire w)
    {
        ArkBus.Log($"tower {Uid}: no keypad here, {w.Kind} from player {from} ignored");
    }
}
