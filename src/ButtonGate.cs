namespace StationShip;

/* === SRC/StationShip/ButtonGate.cs === */
using System;
using System.Collections.Generic;
using Il2CppUltEvents;
using MelonLoader;
using UnityEngine;

/* Every button in the game is driven by a TriggerEvents3D on the button's cap.
 * When something enters its collider, the game's own OnTriggerEnter runs the
 * UnityEvent. This class sits in front of that event: it works out which station
 * owns the button, whether this station currently has power/owner right (maybe
 * through the network), and only then lets the original press through. */
internal static class ButtonGate
{
    /* How long one press has to be separated from the last one to count as a new press.
     * A capsule resting on a cap can make the trigger fire several times in a row; this
     * is what stops "hold to open" from pulsing. */
    public const float RefireGap = 0.45f;
    /* The horizontal buttons (open/close, pods) get a longer gap: pressing one again
     * this soon does not give a second action. */
    public const float SlowRefireGap = 0.7f;
    /* Keypad keys: one press per touch. */
    public const float KeyRefireGap = 0.35f;
    /* Thumb pad: a touch separated by anything longer is a new press. */
    public const float PadRefireGap = 0.15f;
    /* A fingertip moving more than this between two frames was not pressing the button,
     * it was the platform under it: a teleport or a seat move carried the hand in and out
     * of the pad. */
    public const float MaxTipStep = 0.08f;
    /// <summary>
    /// Time until which a fingertip arriving inside a pad is taken as resting rather than pressing.
    /// </summary>
    private static float _quietUntil;
    /* After a vehicle jump or grab: while this runs, a fingertip already inside a pad
     * is taken as resting there and waits for a new touch. */
    public static void Settle(string why, float secs = 0.6f)
    {
        // Max keeps a longer pause already running: a 0.2 s Settle during a 0.6 s pause does not
        // cut it short.
        _quietUntil = Mathf.Max(_quietUntil, Time.time + secs);
        MelonLogger.Msg($"[StationShip] buttons: fingertip presses paused for {secs:F1} s ({why})");
    }

    /* Seconds since the button on this cap last fired; 99 when the cap is unknown. */
    public static float FiredAgo(Transform cap) =>
        cap != null && ByCap.TryGetValue(cap.Pointer, out var e) ? Time.time - e.LastFire : 99f;

    internal sealed class Entry
    {
        public INetThing Thing;
        public Transform Part;
        public Transform Root;
        public string Name;
        public bool Knob;
        public bool Local;
        public bool Outside;
        /// <summary>
        /// -1 means not a keypad key; Fire tests Keypad &gt;= 0 to pick the key gap and KeyPress.
        /// </summary>
        public int Keypad = -1;
        public int Index;
        public float NextLog;
        public float NextPress;
        public int Quiet;
        public string Key;
        /* Fingertip service: the cap's own TriggerEvents3D and its collider, resolved
         * once per cap and kept, so the per-frame step is cheap. */
        public TriggerEvents3D Te;
        public Collider TeCol;
        public Transform Cap;
        public Transform Cover;
        public BoxCollider Box;
        public Quaternion CoverHome;
        public bool TipIn;
        public Vector3 PrevL;
        public Vector3 PrevR;
        /// <summary>
        /// -10 means no reading from the previous frame, so the first arrival on a cap counts as
        /// carried in, not as a press.
        /// </summary>
        public int SeenFrame = -10;
        /// <summary>
        /// -10 lets the first press pass any gap, since every gap is under one second.
        /// </summary>
        public float LastFire = -10f;
        public bool LeftHand;
    }

    /* Keyed by the trigger event (for modded buttons, by the part). */
    private static readonly Dictionary<IntPtr, Entry> Gates = new();
    /* Keyed by the cap. */
    private static readonly Dictionary<IntPtr, Entry> ByCap = new();

    /* A removed station leaves dead entries; they are cleaned up here. */
    private static readonly List<IntPtr> Dead = new();

    public static Entry Add(INetThing thing, TriggerEvents3D t, Transform part, string name, bool knob, bool local, int index)
    {
        var e = new Entry { Thing = thing, Root = thing.RootT, Part = part, Name = name, Knob = knob, Local = local, Index = index, Te = t, TeCol = t.GetComponent<Collider>() };
        // Knobs get no cap, so TipStep and NearestTo never consider them.
        if (!knob)
        {
            /* A cap that cannot be resolved right now is left without one; the failure
             * is ignored so the button itself still registers. */
            try
            {
                Fingertip.Resolve(e);
                if (e.Cap != null) ByCap[e.Cap.Pointer] = e;
            }
            catch { }
        }
        return Gates[t.Pointer] = e;
    }

    /* Our own entry on a part, for buttons the game does not have (modded
     * big buttons). */
    public static Entry AddMod(INetThing thing, Transform part, string name)
    {
        // Local with no trigger: Fire returns true without the network. Te stays null, so a
        // fingertip press ends after Fire and nothing is replayed.
        var e = new Entry { Thing = thing, Root = thing.RootT, Part = part, Name = name, Local = true, Index = -1 };
        Fingertip.Resolve(e);
        if (e.Cap != null) ByCap[e.Cap.Pointer] = e;
        return Gates[part.Pointer] = e;
    }

    public static void Install(HarmonyLib.Harmony harmony)
    {
        try
        {
            // If the second patch fails, the first stays installed and only the warning is logged.
            harmony.Patch(
                HarmonyLib.AccessTools.Method(typeof(TriggerEvents3D), "OnTriggerEnter"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(ButtonGate), nameof(Prefix)));
            harmony.Patch(
                HarmonyLib.AccessTools.Method(typeof(UltEventHolder), "Invoke"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(ButtonGate), nameof(HolderPrefix)));
            MelonLogger.Msg("[StationShip] button gate ready");
        }
        catch (Exception ex) { MelonLogger.Warning("[StationShip] button gate is off: " + ex.Message); }
    }

    /* The game's own trigger enter: presses we replay ourselves and unknown triggers
     * pass; a button whose station is gone heals the world and stops. */
    public static bool Prefix(TriggerEvents3D __instance, Collider __0)
    {
        try
        {
            // Applying is raised while TipStep replays a press it already passed through Fire;
            // letting it through here keeps it from being gated twice.
            if (ArkBus.Applying > 0 || !Gates.TryGetValue(__instance.Pointer, out var e)) return true;
            if (e.Thing.Disposed || !World.Has(e.Thing))
            {
                World.Heal(e.Root, "a button found it missing");
                return false;
            }
            if (!e.Thing.Touched(e, __0)) return false;
            return Fire(e);
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[StationShip] button gate: " + ex.Message);
            // A press that throws is swallowed rather than reaching the game.
            return false;
        }
    }

    /* Each frame, every cap near the head is checked against both index fingertips:
     * a tip coming within 1 cm of a pad begins one press (TipIn), which ends once the
     * tip is more than 2.5 cm from the pad. */
    public static void TipStep()
    {
        if (Gates.Count == 0 || !Fingertip.Tips(out var a, out var b)) return;
        /* Only caps within reach of the player's head are watched. */
        var head = BoneLib.Player.Head;
        if (head == null) return;
        var p0 = head.position;
        Entry fired = null;
        var best = float.MaxValue;
        var bestL = false;
        var frame = Time.frameCount;
        /* While the carry is settling, a fingertip arriving inside a pad is taken as
         * resting there rather than pressing. */
        var settling = Time.time < _quietUntil;
        Dead.Clear();
        foreach (var kv in Gates)
        {
            var e = kv.Value;
            if (e.Knob) continue;
            if (e.Part == null || e.Thing.Disposed) { Dead.Add(kv.Key); continue; }
            if (e.Cap == null) continue;
            /* Outside the hand's reach a fingertip cannot be on this cap; checked
             * before the reads below. */
            if ((e.Cap.position - p0).sqrMagnitude > 9f) { e.TipIn = false; continue; }
            if (!e.Part.gameObject.activeInHierarchy) { e.TipIn = false; continue; }
            var capW = e.Cap.position;
            // 0.04 is 20 cm squared. Only within that radius is the exact distance to the pad
            // computed; otherwise d stays MaxValue and any press in progress ends.
            var onL = (capW - a).sqrMagnitude < 0.04f;
            var onR = (capW - b).sqrMagnitude < 0.04f;
            var dL = onL ? Fingertip.ToCap(e, a) : float.MaxValue;
            var dR = onR ? Fingertip.ToCap(e, b) : float.MaxValue;
            var d = Mathf.Min(dL, dR);
            var first = false;
            if (onL | onR)
            {
                var vL = e.Part.InverseTransformPoint(a);
                var vR = e.Part.InverseTransformPoint(b);
                if (d < 0.01f && !e.TipIn)
                {
                    // On a tie the left hand wins.
                    var left = dL <= dR;
                    var v = left ? vL : vR;
                    var prev = left ? e.PrevL : e.PrevR;
                    // Positions are kept in the part's local frame, so motion the hand shares with
                    // the part cancels out and only movement relative to the pad counts. Example:
                    // 9 cm relative in one frame is over 0.08 m and is taken as carried. A cap out
                    // of the 20 cm radius last frame gives MaxValue, so the tip must be seen
                    // nearby the frame before it can press.
                    var step = e.SeenFrame == frame - 1 ? e.Part.TransformVector(v - prev).magnitude : float.MaxValue;
                    /* A step this big was not a press: the platform carried the hand in or out
                     * of the pad. */
                    if (step > MaxTipStep)
                    {
                        first = true;
                        MelonLogger.Msg($"[StationShip] ignored: {e.Name}: the {(left ? "left" : "right")} fingertip arrived {(step > 10f ? "from more than 20 cm away" : $"{step * 100f:F0} cm")} in one frame (carried by a teleport or a seat, not a press)");
                    }
                }
                /* Both hands' readings are recorded every frame the cap is in reach. */
                e.PrevL = vL;
                e.PrevR = vR;
                e.SeenFrame = frame;
            }
            // Entering needs under 1 cm and leaving needs over 2.5 cm, so a tip wobbling around 1
            // cm does not press again.
            if (e.TipIn)
            {
                /* A press in progress ends once the tip is more than 2.5 cm from the pad. */
                if (d > 0.025f) e.TipIn = false;
            }
            /* A tip arriving while settling, or carried in by the platform, rests on the
             * cap without firing. */
            else if (d < 0.01f && (settling | first))
                e.TipIn = true;
            /* closest wins when more than one pad is under the same tip. */
            else if (d < 0.01f && d < best) { best = d; fired = e; bestL = dL <= dR; }
        }
        // Removal waits until after the loop because the dictionary cannot change while it is
        // enumerated.
        foreach (var k in Dead) Gates.Remove(k);
        if (fired == null) return;
        // Set before the cover check, so a touch on a covered button is refused once and not on
        // every frame.
        fired.TipIn = true;
        if (Fingertip.Covered(fired))
        {
            MelonLogger.Msg($"[StationShip] {fired.Name} touched, but its cover {fired.Cover.name} is down: lift the cover first");
            if (fired.Thing is Station covered)
                covered.RefuseHere(fired, $"LIFT COVER", $"THEN PRESS {fired.Name.Substring(4)}");
            return;
        }
        try
        {
            if (fired.Thing.Disposed || !World.Has(fired.Thing)) return;
            fired.LeftHand = bestL;
            /* A hand whose finger is busy elsewhere is rejected before the station
             * records a press. */
            if (fired.Thing is Station sbusy && sbusy.PadBusyHand(fired, bestL)) return;
            MelonLogger.Msg($"[StationShip] {fired.Name} pressed by {(bestL ? "LeftHand" : "RightHand")} index fingertip ({best * 100f:F1} cm)");
            // Only a press Fire lets through is replayed into the game's own trigger. The finally
            // keeps Applying balanced if the game throws.
            if (!Fire(fired) || fired.Te == null) return;
            ArkBus.Applying++;
            try { fired.Te.OnTriggerEnter(fired.TeCol); }
            finally { ArkBus.Applying--; }
        }
        catch (Exception ex) { MelonLogger.Warning("[StationShip] fingertip press: " + ex.Message); }
    }

    /* Shared press gate: presses landing closer together than the gap are ignored.
     * Returns true when the press should go to the game now. */
    private static bool Fire(Entry e)
    {
        // Keypad keys 0.35 s; other non-pad buttons 0.7 s for open/close and pods, else 0.45 s;
        // pads ask their station, 0.7 s without one.
        var gap = e.Keypad >= 0 ? KeyRefireGap
                : !e.Name.StartsWith("Btn_FP_") ? (SlowGap(e.Name) ? SlowRefireGap : RefireGap)
                : e.Thing is Station padOwner ? padOwner.PadGap(e) : SlowRefireGap;
        if (Time.time - e.LastFire < gap)
        {
            MelonLogger.Msg($"[StationShip] {e.Name}: second press {(Time.time - e.LastFire) * 1000f:F0} ms after the first, ignored (one press = one action)");
            return false;
        }
        // Stamped before the permission checks, so a refused press still starts the gap.
        e.LastFire = Time.time;
        if (e.Name.StartsWith("Btn_FP_"))
        {
            return e.Thing is Station o && o.PadPress(e);
        }
        if (e.Keypad >= 0)
        {
            return e.Thing is Station o && o.KeyPress(e);
        }
        if (e.Name.StartsWith("Btn_MV"))
            return e.Thing is Station m && m.MoviePress(e);
        if (!e.Thing.MayPress(e)) return false;
        if (e.Thing is Station reachOwner)
        {
            if (e.Outside) reachOwner.NoteOutsidePress();
            if (!reachOwner.MayNow(e)) return false;
        }
        // Local buttons skip the debounce and the network and go straight to the game.
        if (e.Local) return true;
        /* Press debounce, its own cooldown for knobs. */
        if (!NetRules.Debounce(ref e.NextPress, Time.time, e.Knob ? 0.12f : 0.3f))
        {
            return false;
        }
        e.Thing.NoteInput();
        /* Only in a lobby are the buttons bridged: offline the game drives them on its own.
         * In a lobby the press is sent here and the game's copy of it is held back. */
        if (!ArkNet.InLobby) return true;
        ArkBus.Press(e.Thing, e.Index, e.Name);
        // False holds back the game's copy; the press comes back through ArkBus.
        return false;
    }

    /* Buttons that use the slower refire gap. */
    public static bool SlowGap(string name) =>
        name == "Btn_OPEN/CLOSE" || name.StartsWith("Btn_POD");

    /* False when another cap of the same station is near the point and closer to it. */
    public static bool NearestTo(Entry me, Vector3 p)
    {
        var d = Fingertip.ToCap(me, p);
        foreach (var o in Gates.Values)
        {
            if (o == me || o.Knob || o.Thing != me.Thing || o.Cap == null) continue;
            // 0.01 is 10 cm squared. The other cap must be more than 2 mm closer, so two caps
            // within 2 mm of each other both count as nearest.
            if ((o.Cap.position - p).sqrMagnitude < 0.01f && Fingertip.ToCap(o, p) < d - 0.002f) return false;
        }
        return true;
    }

    public static bool HolderPrefix(UltEventHolder __instance)
    {
        // If SendOut throws, the original Invoke runs.
        try { return ArkBus.SendOut(__instance.Pointer); }
        catch { return true; }
    }
}
