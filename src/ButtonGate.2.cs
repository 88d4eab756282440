/*
 * Gates every ship button so a press gives one action, whether it comes from a physics trigger or
 * from a VR fingertip. A Harmony prefix on TriggerEvents3D.OnTriggerEnter sends each trigger of a
 * registered button through Fire. Fire applies a per-button refire gap and sends keypad and Btn_MV
 * buttons to their Station. It then checks the thing's own rules, debounces, and in a lobby hands
 * the press to ArkBus instead of running it locally. TipStep is the fingertip path: it picks the
 * single nearest armed cap, refuses covered or carried touches, calls Fire, then invokes the
 * trigger itself with ArkBus.Applying raised so Prefix lets it through. Add fills Gates and ByCap,
 * Settle opens a window in which touches only arm buttons, and a second prefix asks ArkBus whether
 * each UltEventHolder.Invoke may run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppUltEvents;
using MelonLoader;
using UnityEngine;

namespace StationShip
{
    internal static class ButtonGate
    {
        // A press cannot arrive twice in one beat. A button may act once every
        // 0.45 s, a button whose second press is another action (open/close,
        // the pods) once every 0.7 s, a num-key every 0.35 s.
        public const float RefireGap = 0.45f;
        public const float SlowRefireGap = 0.7f;
        public const float KeyRefireGap = 0.35f;

        // The farthest a fingertip may move in one frame and still count as a press.
        public const float MaxTipStep = 0.08f;

        /// <summary>
        /// Time.time before which fingertip touches only arm buttons; Settle only ever moves it
        /// later.
        /// </summary>
        private static float _quietUntil;

        // Every button of every station, trigger pointer -> entry.
        private static readonly Dictionary<nint, Entry> Gates = new Dictionary<nint, Entry>();

        // The same buttons by their cap pointer.
        private static readonly Dictionary<nint, Entry> ByCap = new Dictionary<nint, Entry>();

        // Entries whose part is gone, removed after each fingertip pass.
        private static readonly List<nint> Dead = new List<nint>();

        /// <summary>
        /// Per-button state shared by the trigger path and the fingertip path. Cap, Box, Cover and
        /// CoverHome are filled by Fingertip.Resolve, which Add does not call for knobs.
        /// </summary>
        internal sealed class Entry
        {
            public INetThing Thing;
            public Transform Part;
            public Transform Root;
            public string Name;
            public bool Knob;
            public bool Local;
            public bool Outside;
            public int Index;
            public float NextLog;
            public float NextPress;
            public int Quiet;
            public string Key;
            public TriggerEvents3D Te;
            public Collider TeCol;
            public Transform Cap;
            public Transform Cover;
            public BoxCollider Box;
            public Quaternion CoverHome;
            /// <summary>
            /// True once a fingertip has touched the cap; the button cannot be pressed by a
            /// fingertip again until the tip moves beyond TouchOut.
            /// </summary>
            public bool TipIn;
            public Vector3 PrevL;
            public Vector3 PrevR;
            /// <summary>
            /// -1 means not a keypad key; Fire treats any value of 0 or more as a key, using
            /// KeyRefireGap and Station.KeyPress.
            /// </summary>
            public int Keypad = -1;
            /// <summary>
            /// Starts 10 s in the past so the first press clears every gap, and FiredAgo reports
            /// about 10 s for a button that never fired.
            /// </summary>
            public float LastFire = -10f;
            /// <summary>
            /// Starts at a frame that can never be the previous one, so the first sighting of a tip
            /// always measures as an unbounded jump.
            /// </summary>
            public int SeenFrame = -10;
        }

        // Pauses fingertip presses for a while: a touch in that time only arms
        // the button, it does not press it.
        public static void Settle(string why, float secs = 0.6f)
        {
            // Max keeps a shorter Settle from cutting a longer pause short: with a pause until
            // 10.0 s, a 0.1 s Settle at 9.8 s still leaves 10.0.
            _quietUntil = Mathf.Max(_quietUntil, Time.time + secs);
            MelonLogger.Msg("[StationShip] buttons: fingertip presses paused for " + secs.ToString("F1")
                + " s (" + why + ")");
        }

        /// <summary>
        /// Seconds since the button with this cap last fired, or 99 when the cap is null or
        /// unregistered, which is longer than any refire gap.
        /// </summary>
        public static float FiredAgo(Transform cap)
        {
            Entry e;
            return cap != null && ByCap.TryGetValue(cap.Pointer, out e)
                ? Time.time - e.LastFire : 99f;
        }

        /// <summary>
        /// Registering the same trigger again replaces its entry. If Resolve throws, the button
        /// still works through triggers but gets no ByCap entry.
        /// </summary>
        public static Entry Add(INetThing thing, TriggerEvents3D t, Transform part,
            string name, bool knob, bool local, int index)
        {
            var e = new Entry {
                Thing = thing, Root = thing.RootT, Part = part, Name = name,
                Knob = knob, Local = local, Index = index,
                Te = t, TeCol = t.GetComponent<Collider>()
            };
            if (!knob)
            {
                try
                {
                    Fingertip.Resolve(e);
                    // Keyed by the resolved cap, which is the Part itself when it has no "Cap"
                    // child.
                    if (e.Cap != null) ByCap[e.Cap.Pointer] = e;
                }
                catch { }
            }
            return Gates[t.Pointer] = e;
        }

        /// <summary>
        /// An exception stops the remaining patching and is logged as a warning in place of the
        /// ready message.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            try
            {
                harmony.Patch(AccessTools.Method(typeof(TriggerEvents3D), "OnTriggerEnter"),
                    prefix: new HarmonyMethod(typeof(ButtonGate), nameof(Prefix)));
                harmony.Patch(AccessTools.Method(typeof(UltEventHolder), "Invoke"),
                    prefix: new HarmonyMethod(typeof(ButtonGate), nameof(HolderPrefix)));
                MelonLogger.Msg("[StationShip] button gate ready");
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[StationShip] button gate is off: " + e.Message);
            }
        }

        // -------- the trigger prefix --------

        public static bool Prefix(TriggerEvents3D __instance, Collider __0)
        {
            try
            {
                // Raised while TipStep or the bus delivers a press that already went through Fire;
                // running Fire again would find it inside the refire gap and drop it.
                if (ArkBus.Applying > 0) return true;          // our own delivery
                Entry e;
                if (!Gates.TryGetValue(__instance.Pointer, out e)) return true;  // not a ship button
                // The button's thing is disposed or gone from World: it is handed to World.Heal
                // and the trigger is blocked.
                if (e.Thing.Disposed || !World.Has(e.Thing))
                {
                    World.Heal(e.Root, "a button found it missing");
                    return false;
                }
                // && short-circuits, so Fire, and the LastFire stamp it makes, runs only for
                // touches the thing accepts.
                return e.Thing.Touched(e, __0) && Fire(e);
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[StationShip] button gate: " + e.Message);
                return false;  // never let an exception pass: the press just does not happen
            }
        }

        // One press per entry per gap, whatever path produced it.
        private static bool Fire(Entry e)
        {
            // A keypad key always gets 0.35 s. A non-key named like "Btn_POD2" or "Btn_OPEN/CLOSE"
            // gets 0.7 s, and any other button gets 0.45 s.
            float gap = e.Keypad >= 0 ? KeyRefireGap
                : SlowGap(e.Name) ? SlowRefireGap : RefireGap;
            // With a 0.45 s gap, a press at 5.00 s followed by one at 5.30 s logs "300 ms" and is
            // refused; LastFire stays 5.00, so the gap counts from the first press.
            if (Time.time - e.LastFire < gap)
            {
                MelonLogger.Msg("[StationShip] " + e.Name + ": second press "
                    + ((Time.time - e.LastFire) * 1000).ToString("F0")
                    + " ms after the first, ignored (one press = one action)");
                return false;
            }
            // Stamped before the later checks, so a press refused below still starts a gap.
            e.LastFire = Time.time;

            // Keypad and Btn_MV presses end here with their Station's answer: they skip MayPress,
            // MayNow, the debounce and lobby forwarding.
            if (e.Keypad >= 0)
            {
                Station st = e.Thing as Station;
                return st != null && st.KeyPress(e);
            }

            if (e.Name.StartsWith("Btn_MV"))
            {
                Station st = e.Thing as Station;
                return st != null && st.MoviePress(e);
            }

            if (!e.Thing.MayPress(e)) return false;

            Station stn = e.Thing as Station;
            if (stn != null)
            {
                if (e.Outside) stn.NoteOutsidePress();
                if (!stn.MayNow(e)) return false;
            }

            // Local buttons run at once: no debounce, no NoteInput and no lobby forwarding.
            if (e.Local) return true;
            // A second, time-based filter kept in NextPress: 0.12 s for knobs, 0.3 s for other
            // buttons.
            if (!NetRules.Debounce(ref e.NextPress, Time.time, e.Knob ? 0.12f : 0.3f)) return false;

            e.Thing.NoteInput();

            // In a lobby the press goes to ArkBus and the local trigger is blocked.
            if (ArkNet.InLobby)
            {
                ArkBus.Press(e.Thing, e.Index, e.Name);
                return false;                        // the host applies it to everyone
            }
            return true;
        }

        // The buttons whose second press is a different action: open/close and the pods.
        public static bool SlowGap(string name)
        {
            // An exact match for open/close; any name starting with Btn_POD counts as a pod.
            return name == "Btn_OPEN/CLOSE" || name.StartsWith("Btn_POD");
        }

        // Of every button of this station within 10 cm, the one whose cap is
        // nearest the fingertip.
        public static bool NearestTo(Entry me, Vector3 p)
        {
            // False when another non-knob button of the same thing has its cap centre within 10 cm
            // (0.01 is 0.1 squared) and is more than 2 mm nearer by ToCap. Me at 5 mm and another
            // at 4 mm: 4 is not below 3, so me stays nearest.
            float mine = Fingertip.ToCap(me, p);
            foreach (var o in Gates.Values)
                if (o != me && !o.Knob && o.Thing == me.Thing && o.Cap != null)
                    if ((o.Cap.position - p).sqrMagnitude < 0.01f
                        && Fingertip.ToCap(o, p) < mine - 0.002f)
                        return false;
            return true;
        }

        // -------- the fingertip --------
        public static void TipStep()
        {
            Vector3 tl, tr;
            // Nothing registered or hands not found: no pass at all.
            if (Gates.Count == 0 || !Fingertip.Tips(out tl, out tr)) return;
            var head = BoneLib.Player.Head;
            if (head == null) return;
            var hp = head.position;

            Entry best = null;
            var bestD = float.MaxValue;
            var bestLeft = false;
            var frame = Time.frameCount;
            var quiet = Time.time < _quietUntil;
            // Dead entries are only collected during the loop; Gates cannot be changed while it is
            // being enumerated.
            Dead.Clear();
            foreach (var kv in Gates)
            {
                var e = kv.Value;
                if (e.Knob) continue;
                if (e.Part == null || e.Thing.Disposed) { Dead.Add(kv.Key); continue; }
                if (e.Cap == null) continue;
                var c = e.Cap.position;
                // Caps more than 3 m from the head (9 is 3 squared) are skipped and disarmed.
                if ((c - hp).sqrMagnitude > 3f * 3f) { e.TipIn = false; continue; }
                if (!e.Part.gameObject.activeInHierarchy) { e.TipIn = false; continue; }

                var l = c - tl; var r = c - tr;
                // 0.04 is 0.2 squared: only tips within 20 cm of the cap centre get the exact
                // ToCap distance; others count as infinitely far.
                var wantL = l.sqrMagnitude < 0.04f; var wantR = r.sqrMagnitude < 0.04f;
                var dl = wantL ? Fingertip.ToCap(e, tl) : float.MaxValue;
                var dr = wantR ? Fingertip.ToCap(e, tr) : float.MaxValue;
                var d = Mathf.Min(dl, dr);
                var bag = false;
                if (wantL | wantR)
                {
                    // the tips in the part's local frame this frame: a tip that
                    // jumps too far in one frame was carried, not pressed
                    var ll = e.Part.InverseTransformPoint(tl);
                    var lr = e.Part.InverseTransformPoint(tr);
                    // The jump test runs only on the frame a fresh touch begins, for the nearer
                    // tip.
                    if (d < Fingertip.TouchIn && !e.TipIn)
                    {
                        var useL = dl <= dr;
                        var now = useL ? ll : lr;
                        var prev = useL ? e.PrevL : e.PrevR;
                        // A jump is only measured if the part was seen the frame before; otherwise
                        // it is MaxValue, which is the "more than 20 cm" case in the log. A 3 cm
                        // step passes, a 12 cm step is taken as carried.
                        var jump = e.SeenFrame == frame - 1
                            ? e.Part.TransformVector(now - prev).magnitude : float.MaxValue;
                        if (jump > MaxTipStep)
                        {
                            bag = true;
                            MelonLogger.Msg("[StationShip] ignored: " + e.Name
                                + ": the " + (useL ? "left" : "right") + " fingertip arrived "
                                + (jump > 10 ? "from more than 20 cm away" : (jump * 100).ToString("F0") + " cm")
                                + " in one frame (carried by a teleport or a seat, not a press)");
                        }
                    }
                    // Recorded only while a tip is within 20 cm, so leaving and returning breaks
                    // the frame chain.
                    e.PrevL = ll; e.PrevR = lr; e.SeenFrame = frame;
                }
                // Hysteresis: touched below 1 cm, armed again only beyond 2.5 cm, so a tip
                // hovering between the two cannot press again.
                if (e.TipIn)
                {
                    if (d > Fingertip.TouchOut) e.TipIn = false;        // pulled away: armed again
                }
                else if (d < Fingertip.TouchIn && quiet | bag) e.TipIn = true;  // touched, but not pressed
                else if (d < Fingertip.TouchIn && d < bestD)
                {
                    // Among armed caps touched this frame, the nearest one across every station
                    // wins.
                    bestD = d; best = e; bestLeft = dl <= dr;
                }
            }
            // Dead entries leave Gates only; ByCap is not changed here.
            foreach (var k in Dead) Gates.Remove(k);

            // One candidate is enough: a press is not a chord.
            if (best == null) return;

            // Disarmed before the cover and Fire checks, so a refused touch is not retried every
            // frame until the fingertip pulls away.
            best.TipIn = true;
            if (Fingertip.Covered(best))
            {
                MelonLogger.Msg("[StationShip] " + best.Name + " touched, but its cover "
                    + best.Cover.name + " is down: lift the cover first");
                var st = best.Thing as Station;
                // Substring(4) drops the four-character prefix, so Btn_OPEN/CLOSE shows as
                // OPEN/CLOSE.
                if (st != null) st.RefuseHere(best, "LIFT COVER", "THEN PRESS " + best.Name.Substring(4));
                return;
            }
            try
            {
                if (best.Thing.Disposed || !World.Has(best.Thing)) return;
                MelonLogger.Msg("[StationShip] " + best.Name + " pressed by "
                    + (bestLeft ? "LeftHand" : "RightHand") + " index fingertip ("
                    + (bestD * 100).ToString("F1") + " cm)");
                if (!Fire(best)) return;
                // our own delivery: the trigger prefix lets it through
                ArkBus.Applying++;
                try { best.Te.OnTriggerEnter(best.TeCol); }
                finally { ArkBus.Applying--; }
            }
            catch (Exception e) { MelonLogger.Warning("[StationShip] fingertip press: " + e.Message); }
        }

        // Every UltEventHolder.Invoke asks the bus whether it may run.
        public static bool HolderPrefix(UltEventHolder __instance)
        {
            try
            {
                // ArkBus.SendOut decides; if anything throws, Invoke runs as normal.
                return ArkBus.SendOut(__instance.Pointer);
            }
            catch { return true; }
        }
    }
}
