using System;
using System.Runtime.InteropServices;
using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.Video;

namespace StationShip
{
    internal sealed partial class Station : INetThing
    {
        void KeyStep()
        {
            if (_pads.Count == 0) return;
            KeyHost();
            float now = UnityEngine.Time.time;
            // drawing is skipped for a player far from the Ark
            bool near = BoneLib.Player.Head != null
                && (BoneLib.Player.Head.position - Hull.position).sqrMagnitude < 70f * 70f;
            foreach (var p in _pads)
            {
                // the alarm goes back off once it ends
                if (p.Alarm != null && p.Alarm.activeSelf && now > p.AlarmUntil) p.Alarm.SetActive(false);
                // the pod's pad listens while its caps are held, the others while frozen
                bool here = p.N == 2 ? PodCapsHeld : _frozen;
                // A pad waits 0.35 s after each press so one touch doesn't type several keys. It
                // also ignores hands while Fingertip.Known is set, so a finger and a hand can't
                // press the same key twice.
                if (!here || now < p.NextHand || Fingertip.Known) continue;
                foreach (var (cap, key) in p.Caps)
                {
                    if (cap == null) continue;
                    if (HandNear(BoneLib.Player.LeftHand, cap.position)
                        || HandNear(BoneLib.Player.RightHand, cap.position))
                    {
                        // The lockout timer is set before KeyHandle runs, so a key that re-enters
                        // or throws still can't repeat at once.
                        p.NextHand = now + 0.35f;
                        if (p.Beep != null) Sound(p.Beep); // beep on press
                        KeyHandle(p, key);
                        // Only one key is taken per pad per frame, the first cap found in Caps
                        // order.
                        break;
                    }
                }
            }
            foreach (var p in _pads) ShockStep(p, now);
            // far from both the Ark and the pod nothing is drawn; drawing
            // and lights run on their own clocks
            if (!near && _pads.Count > 0
                && (BoneLib.Player.Head == null
                    || (BoneLib.Player.Head.position - (_pod != null ? _pod.Body.position : Hull.position)).sqrMagnitude
                        > 70f * 70f)) return;
            // The screens redraw at most every 0.1 s and the lights every 1/30 s. Each runs on its
            // own clock, so a slow redraw never holds up the lights.
            if (now >= _kNextDraw)
            {
                _kNextDraw = now + 0.1f;
                foreach (var p in _pads) PadDraw(p);
            }
            if (now >= _kNextLight)
            {
                _kNextLight = now + 1f / 30f;
                foreach (var p in _pads) PadLights(p, now);
            }
        }

        static bool HandNear(Hand h, Vector3 at)
            => h != null && (h.transform.position - at).sqrMagnitude < 0.025f * 0.025f;

        /// <summary>One panel's message: "word" on top, its second line
        /// below, for the given seconds.</summary>
        void PadMsg(Pad p, string a, string b, Color32 c, float secs)
        {
            p.Msg = a;
            p.Msg2 = b;
            p.MsgColor = c;
            p.MsgUntil = UnityEngine.Time.time + secs;
            // Clearing the cached key makes the next PadDraw redraw, even when the new text
            // matches what the key last held.
            p.Drawn = "";
        }

        void PadDraw(Pad p)
        {
            if (p.Screen == null) return;
            float now = UnityEngine.Time.time;
            bool access = MyAccess;
            bool over = now < p.MsgUntil;
            // CeilToInt rounds the time left up, so 0.2 s left still shows 1 S and 0 only once the
            // lockout has ended.
            int wait = MyLockout ? Mathf.CeilToInt(_kMyOutUntil - now) : 0;
            bool alarm = now < p.IntruderUntil;
            // The flash runs at 2.5 Hz and is lit for 60% of each cycle: at now = 1.2 s, (3.0 % 1)
            // = 0 < 0.6, so it is lit.
            bool flash = (now * 2.5f) % 1f < 0.6f;
            // The key folds every input that changes the picture; when it equals the last one
            // drawn, the panel skips the redraw and upload. PadMsg clears Drawn so a new message
            // always redraws.
            string key = $"{access}{over}{p.Msg}{p.Msg2}{p.Typed}{wait}{_kLocked}{_kTries}"
                       + $"{ArkNet.InLobby}{alarm}{alarm && flash}";
            if (key == p.Drawn) return;
            p.Drawn = key;

            var pg = p.Screen.Page;
            int w = p.Screen.W, h = p.Screen.H;
            p.Screen.Clear();
            Color32 lamp = access ? KGreen : KRed;
            // lamp + lock, top left: green open, red shut
            pg.Fill(4, h - 12, 7, 6, lamp);
            pg.Frame(5, h - 6, 4, 4, lamp);
            pg.Text("MERIDIAN ARK", 16, h - 4, KDim, 1);
            if (ArkNet.InLobby)
            {
                // 4 bars, top right: dim while a host is known, red when not
                for (int b = 0; b < 4; b++)
                    pg.Fill(w - 26 + b * 5, h - 12, 3, 3 + b * 2,
                        ArkBus.Core.OwnerId >= 0 ? KDim : KRed);
            }
            else pg.TextRight("SOLO", w - 4, h - 4, KDim, 1);
            pg.Line(2, h - 16, w - 3, h - 16, KDim);

            // ---- the middle: there is always one clear thing to do here ----
            string big, small;
            Color32 bigc;
            int bigs;
            if (alarm)
            {
                big = flash ? "INTRUDER ALERT" : "";
                small = wait > 0 ? $"LOCKED OUT {wait} S" : "SECURITY ALERT";
                bigc = KRed;
                bigs = 2;
            }
            else if (over)
            {
                big = p.Msg;
                small = p.Msg2;
                bigc = p.MsgColor;
                // A scale 3 message that is longer than nine letters drops to scale 2, and may
                // then stack below.
                bigs = big.Length > 9 ? 2 : 3;
            }
            else if (wait > 0)
            {
                big = "LOCKED OUT";
                small = $"WAIT {wait} S";
                bigc = KRed;
                bigs = 2;
            }
            else if (p.Typed.Length > 0)
            {
                big = "ENTER CODE";
                small = "";
                bigc = KWhite;
                bigs = 2;
            }
            else if (access)
            {
                big = "UNLOCKED";
                small = _kLocked ? "YOU HAVE ACCESS" : "LOCK IS OFF";
                bigc = KGreen;
                bigs = 3;
            }
            else
            {
                big = "LOCKED";
                small = "ENTER CODE";
                bigc = KRed;
                bigs = 3;
            }
            // a two-word message too wide for this panel stacks instead of
            // shrinking, so "INTRUDER ALERT" fits the wall panel too
            if (bigs == 2 && big.Length * 12 > w - 6 && big.Contains(" "))
            {
                int sp = big.IndexOf(' ');
                pg.TextMid(big.Substring(0, sp), w / 2, h - 22, bigc, 2);
                pg.TextMid(big.Substring(sp + 1), w / 2, h - 40, bigc, 2);
                if (small.Length > 0)
                    pg.TextMid(small, w / 2, h - 62, KWhite, 1);
            }
            else
            {
                pg.TextMid(big, w / 2, h - 24, bigc, bigs);
                if (small.Length > 0)
                    pg.TextMid(small, w / 2, h - 24 - (7 * bigs) - 6, KWhite, 1);
            }

            // the code slots: * * * * as it is typed
            if (!alarm && (p.Typed.Length > 0 || (!over && wait == 0 && !access)))
            {
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < 4; i++)
                    sb.Append(i < p.Typed.Length ? '*' : '_').Append(i < 3 ? " " : "");
                pg.TextMid(sb.ToString(), w / 2, 28, p.Typed.Length > 0 ? KWhite : KDim, 2);
            }
            // what pressing the shown key will do to the lock, small at the bottom
            string act = access ? (_kLocked ? "LOCK: PRESS LOCK" : "")
                : (MyLockout ? "ALARM" : $"{_kTries} TRIES LEFT");
            pg.Text(act, 4, 10, KDim, 1);
            if (_kOwner >= 0 && _kOwner == Me)
                pg.TextRight("OWNER", w - 4, 10, KDim, 1);

            p.Screen.Show();
        }

        /// <summary>Rainbow: hue h in [0,1) at brightness k.</summary>
        static Color Hue(float h, float k)
            => Color.HSVToRGB(Mathf.Repeat(h, 1f), 0.85f, 1f) * k;

        /// <summary>The panels' own colors: the color strips, the bar,
        /// the keys, the faces, the main body and the two slot lights.</summary>
        void PadLights(Pad p, float now)
        {
            // the panels' own colors: 0 a moving rainbow, 1 green/red,
            // 2 one color from each speaker, 3 off
            int mode = Mathf.Clamp(StationMod.PrefPanelLights.Value, 0, 3);
            bool access = MyAccess;
            Color Base(int i, int n)
            {
                switch (mode)
                {
                    // Each strip's hue is offset by its index over the count, so the strips span
                    // the whole wheel and drift at 0.07 turns per second. The Max(1, n) keeps an
                    // empty list from dividing by zero.
                    case 0 : return Hue(now * 0.07f + (float)i / Mathf.Max(1, n), 1.45f);
                    case 1 : return access
                        ? new Color(0.2f, 1.2f, 0.38f) : new Color(1.2f, 0.1f, 0.07f);
                    case 2 : return SpeakerColor(i) * 1.2f;
                    default: return new Color(0.03f, 0.03f, 0.035f);
                }
            }
            // a color the outcome owns the panel for, or none to show the mode color
            Color? state = null;
            // The priority runs lockout or alarm, then the red flash, then the green flash. The
            // first that is active takes the panel over the mode color.
            if (MyLockout || now < p.AlarmUntil || now < p.IntruderUntil)
                state = (now * 1.6f) % 1f < 0.5f
                    ? new Color(1.8f, 0.08f, 0.05f) : new Color(0.12f, 0.01f, 0.01f);
            else if (now < p.RedUntil)
                state = new Color(1.8f, 0.08f, 0.05f)
                    * (0.7f + 0.45f * Mathf.Abs(Mathf.Sin(now * 14f)));
            else if (now < p.GreenUntil)
                state = new Color(0.25f, 1.7f, 0.45f)
                    * (0.65f + 0.35f * Mathf.Sin(now * 9f));
            for (int i = 0; i < p.Rgb.Count; i++)
                p.Rgb[i]?.SetColor(KpColor, Base(i, p.Rgb.Count));
            Color c = state ?? (mode == 1
                ? (access ? new Color(0.3f, 1.3f, 0.45f) : new Color(1.2f, 0.25f, 0.2f))
                : (mode == 3 ? new Color(0.45f, 0.5f, 0.55f)
                : (mode == 2 ? Color.Lerp(SpeakerColor(0), Color.white, 0.5f)
                : new Color(0.55f, 0.9f, 1.5f))));
            // a key just pressed flashes white
            foreach (var kv in p.KeyMat)
            {
                bool hit = p.KeyFlash.TryGetValue(kv.Key, out float until) && now < until;
                kv.Value?.SetColor(KpColor, hit ? new Color(2.2f, 2.2f, 2.2f) : c);
            }
            foreach (var m in p.Faces) m?.SetColor(KpColor, c);
            // The bar takes the strip color from the middle of the strips, and the body takes it
            // from one third along. With no strips both use index 0 over a count of 1.
            p.Bar?.SetColor(KpColor, Base(p.Rgb.Count / 2, p.Rgb.Count));
            p.Main?.SetColor(KpColor, state ?? (access
                ? new Color(0.25f, 1.8f, 0.45f) : Base(p.Rgb.Count / 3, p.Rgb.Count)));
            if (p.Typed.Length > 0)
                p.Slot0?.SetColor(KpColor, (now * 3f) % 1f < 0.5f
                    ? new Color(1.8f, 0.9f, 0.1f) : new Color(0.2f, 0.1f, 0.02f));
            else p.Slot0?.SetColor(KpColor, new Color(0.15f, 0.12f, 0.05f));
            p.Slot1?.SetColor(KpColor, access
                ? new Color(0.2f, 1.5f, 0.4f) : new Color(1.35f, 0.1f, 0.07f));
        }

        // ---- the movie corner: synced video on the ship ----------------

        /// <summary>Finds the movie corner's parts on the ship and sets them up.</summary>
        void MovieSetup()
        {
            try
            {
                _mvRoot = World.Deep(Root, "MovieCorner");
                if (_mvRoot == null)
                {
                    MelonLogger.Msg("[StationShip] no movie corner on this ship (a pack older than 1.4.0)");
                    return; // old pack: the corner stays dark, nothing is lost
                }
                var vo = World.Deep(_mvRoot, "MovieVideo");
                _vp = vo != null ? vo.GetComponent<VideoPlayer>() : null;
                _vidR = vo != null ? vo.GetComponent<MeshRenderer>() : null;
                var ao = World.Deep(_mvRoot, "MovieAudio");
                _mvAudio = ao != null ? ao.GetComponent<AudioSource>() : null;
                _mvScreen = World.Deep(_mvRoot, "MovieScreen");
                _mvPanelT = World.Deep(_mvRoot, "MoviePanel");
                // the corner's overlays: on the screen and over the panel
                var so = World.Deep(_mvRoot, "ModOverlay_MovieOsd");
                if (so != null) { _mvOsd = new Canvas(so, 320, 24, true); _mvOsd.Quad.SetActive(false); }
                var po = World.Deep(_mvRoot, "ModOverlay_MoviePanel");
                if (po != null) _mvPanel = new Canvas(po, 200, 40, true);
                var rgb = World.Deep(_mvRoot, "MovieRgb");
                if (rgb != null)
                    foreach (var r in rgb.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        _mvRestore.Add((r, r.sharedMaterial));
                        // Reading .material gives the renderer its own copy. The original shared
                        // material is kept in _mvRestore so MovieDispose can put it back and
                        // destroy the copy.
                        _mvRgb.Add(r.material); // own instance: the shared material stays untouched
                    }
                // This runs after the overlays and edge lights are made, so a throw here still
                // leaves them recorded for MovieDispose. _vp set to null in the catch marks the
                // whole corner off.
                if (_vp == null || _vidR == null || _mvScreen == null)
                    throw new Exception("video player or screen missing");
                _vidR.enabled = false; // dark until you play something
                if (_mvAudio != null) _mvAudioHome = _mvAudio.transform.localPosition;
                _mvAudioInPod = false;
                _pmScreen = World.Deep(Root, "PodMovieScreen");
                var pmv = _pmScreen != null ? World.Deep(_pmScreen, "PodMovieVideo") : null;
                _pmVidR = pmv != null ? pmv.GetComponent<MeshRenderer>() : null;
                if (_pmVidR != null) _pmVidR.enabled = false; // dark until you play something
                var pmo = _pmScreen != null ? World.Deep(_pmScreen, "ModOverlay_PodMovieOsd") : null;
                if (pmo != null) { _pmOsd = new Canvas(pmo, 320, 24, true); _pmOsd.Quad.SetActive(false); }
                _mvStrips[0] = _mvOsd;
                _mvStrips[1] = _pmOsd;
                if (MovieFiles.Names.Count == 0) MovieFiles.Refresh();
                MelonLogger.Msg($"[StationShip] movie corner ready: {MovieFiles.Names.Count} movies in your folder, {_mvRgb.Count} edge lights, escape pod screen {(_pmVidR != null && _pmOsd != null ? "ready" : "not in this pack")}");
            }
            catch (Exception e)
            {
                // Every movie method checks _vp first, so null here switches the corner off
                // everywhere.
                _vp = null; // a pack this version does not match: corner off
                MelonLogger.Warning("[StationShip] movie corner not found or incomplete, it stays dark: " + e.Message);
            }
        }

        void MovieDispose()
        {
            try
            {
                if (_vp != null)
                {
                    _vp.Pause();
                    _vp.enabled = false;
                }
            }
            catch { /* already gone: nothing to stop */ }
            // MovieDispose lets go of the jukebox hold, or the jukebox would stay held after the
            // corner is gone.
            if (_mvHeldJuke) JukeHold(false);
            _mvOsd?.Dispose();
            _mvPanel?.Dispose();
            _pmOsd?.Dispose();
            _pmOsd = null;
            _mvStrips[0] = _mvStrips[1] = null;
            try
            {
                if (_pmVidR != null) _pmVidR.enabled = false;
                if (_mvAudio != null)
                {
                    // The audio is moved back home only when something moved it away.
                    if (_mvAudioInPod) _mvAudio.transform.localPosition = _mvAudioHome;
                    _mvAudio.spatialBlend = ScreenBlend;
                }
            }
            catch { }
            _mvWholeWas = false;
            _mvAudioInPod = false;
            foreach (var (r, orig) in _mvRestore)
                try
                {
                    if (r == null) continue;
                    var mine = r.sharedMaterial;
                    r.sharedMaterial = orig; // back to the shared asset
                    // Only the per-renderer copy is destroyed, never the shared asset that was put
                    // back.
                    if (mine != null && mine != orig) UnityEngine.Object.Destroy(mine);
                }
                catch { }
            _mvRestore.Clear();
            _mvRgb.Clear();
        }

        /// <summary>PLAY, OFF, NEXT, PREV and the volume keys are plain taps;
        /// REW and FF are taps or holds.</summary>
        public bool MoviePress(ButtonGate.Entry e)
        {
            // Presses closer than 0.25 s are dropped and return false, so one touch fires only
            // once.
            if (UnityEngine.Time.time - _mvLastPress < 0.25f) return false;
            _mvLastPress = UnityEngine.Time.time;
            NoteInput();
            // This assumes a six letter prefix in front of the key name. A shorter name would make
            // Substring throw.
            string which = e.Name.Substring(6);
            MelonLogger.Msg("[StationShip] MOVIE key " + which);
            switch (which)
            {
                case "PLAY":
                    // The op numbers go to MovieAsk on the host: 1 play or pause, 2 jump, 3 scrub
                    // rate, 4 seek, 5 next, 6 previous, 7 volume step, 8 screen, 9 pick by name,
                    // 10 set volume.
                    Ask("Movie", 1f, 0f, 0f, 0f, 0f); break;
                case "OFF":
                    Ask("Movie", 8f, 0f, 0f, 0f, 0f); break;
                case "NEXT":
                    Ask("Movie", 5f, 0f, 0f, 0f, 0f); break;
                case "PREV":
                    Ask("Movie", 6f, 0f, 0f, 0f, 0f); break;
                case "VOLDN":
                    Ask("Movie", 7f, -0.1f, 0f, 0f, 0f); break;
                case "VOLUP":
                    Ask("Movie", 7f, 0.1f, 0f, 0f, 0f); break;
                case "REW": case "FF":
                    // REW and FF send nothing yet. MovieHold decides, once the finger lifts,
                    // whether it was a tap or a hold.
                    _mvHold = e;
                    _mvHoldAt = UnityEngine.Time.time;
                    _mvHoldRate = 0f;
                    _mvHoldDir = which == "FF" ? 1 : -1;
                    break;
            }
            _mvOsdUntil = UnityEngine.Time.time + 4f; // the OSD shows the newest action
            _mvDrawn = "";
            return true;
        }

        /// <summary>A slider button is held: each time the scrub speed
        /// changes the host is told. Letting go of a tap jumps 30 s.</summary>
        void MovieHold()
        {
            if (_mvHold == null) return;
            float held = UnityEngine.Time.time - _mvHoldAt;
            // held while a fingertip stays on the button, two minutes at most
            bool near = Fingertip.Tips(out var t, out var td)
                && Mathf.Min(Fingertip.ToCap(_mvHold, t), Fingertip.ToCap(_mvHold, td)) < 0.025f
                && held < 120f;
            if (near)
            {
                float rate = MovieState.ScrubRate(held);
                // A message goes out only when the scrub rate changes, not every frame.
                if (rate != _mvHoldRate)
                {
                    _mvHoldRate = rate;
                    if (rate > 0f) Ask("Movie", 3f, rate * _mvHoldDir, 0f, 0f, 0f); // rate 0: nothing yet
                }
            }
            else
            {
                // If the rate is still 0 the press was a tap: it jumps 30 s back or forward.
                if (_mvHoldRate == 0f) // a tap: one jump
                    Ask("Movie", 2f, 30f * _mvHoldDir, 0f, 0f, 0f);
                else
                    Ask("Movie", 3f, 0f, 0f, 0f, 0f); // stop scrubbing
                _mvHold = null;
                _mvHoldRate = 0f;
            }
        }

        /// <summary>Host side: one movie request from a player.</summary>
        void MovieAsk(float[] n, string text, byte who)
        {
            float N(int i) => n != null && i < n.Length ? n[i] : 0f;
            if (_vp == null) // no corner on this ship
            {
                Say("NO MOVIE CORNER: THIS SHIP'S PACK IS OLDER THAN 1.4.0");
                return;
            }
            int op = Mathf.RoundToInt(N(0));
            float arg = N(1);
            float now = UnityEngine.Time.time;
            // the shown movie's full length, if we know which file it is and
            // the player has prepared it (-1: unknown)
            float set = _mvPrepared && string.Equals(_mvUrlId, _mv.Id, StringComparison.OrdinalIgnoreCase)
                ? _mvLen : -1f;
            var names = MovieFiles.Names;
            switch (op)
            {
                case 1:
                    if (_mv.Id.Length == 0)
                    {
                        if (names.Count == 0) NotifyAll("No movies: put files in UserData/MeridianArk/Movies, then BoneMenu > Movies > Refresh");
                        else _mv.Select(now, names[0]);
                    }
                    else _mv.Toggle(now, set);
                    break;
                case 2: _mv.Jump(now, arg, set); break;
                case 3: _mv.SetScrub(now, arg, set); break;
                case 4: _mv.Seek(now, arg, set); break;
                case 5: case 6:
                    if (names.Count == 0) NotifyAll("No movies in the host's Movies folder");
                    else _mv.Select(now, MovieState.Step(names, _mv.Id, op == 5 ? 1 : -1));
                    break;
                // Each press steps the volume by 0.1 through SetVolume, which starts from the
                // current value.
                case 7: _mv.SetVolume(_mv.Volume + arg); break; // +-10% step
                case 8: _mv.ScreenToggle(now, set); break;
                case 9: // pick a movie by name
                    if (!string.IsNullOrEmpty(text)) _mv.Select(now, text);
                    break;
                case 10: // set the volume, an absolute 0..1
                    _mv.SetVolume(arg);
                    break;
            }
            ArkBus.Line($"MOVIE: player {who} op {op} ({arg:F1}): {(_mv.Id.Length > 0 ? _mv.Id : "none")}, "
                + $"{(_mv.Playing ? "playing" : "paused")}, at {MovieState.Clock(_mv.Now(now, set))}, "
                + $"rate {_mv.Rate}, volume {_mv.Volume:P0}, screen {(_mv.ScreenOn ? "on" : "off")}");
            MovieJuke();
            // true skips the 4 or 10 s share timer, so every host change goes out at once.
            MovieShare(true); // every change reaches the other worlds now
            _mvOsdUntil = UnityEngine.Time.time + 4f;
            _mvDrawn = "";
        }

        /// <summary>Holds the jukebox while a movie plays or scrubs on screen.</summary>
        void MovieJuke()
        {
            bool want = _mv.ScreenOn && _mv.Id.Length > 0 && (_mv.Playing || _mv.Scrub != 0f);
            if (want == _mvHeldJuke) return;
            _mvHeldJuke = want;
            JukeHold(want);
        }

        void MovieShare(bool now = false)
        {
            if (_vp == null || !ArkNet.InLobby || !Boss || Uid == 0) return;
            if (!now && UnityEngine.Time.time < _mvNextShare) return;
            _mvNextShare = UnityEngine.Time.time +
                ((_mv.Playing || _mv.Scrub != 0f) ? 4f : 10f);
            // translate the host's own clock to the shared lobby clock
            float at = ArkBus.NetNow - (UnityEngine.Time.time - _mv.At);
            ArkNet.SendWire(new ArkWire
                {
                    Kind = ArkKind.Event, Uid = Uid, Index = MovieNetEv,
                    Text = _mv.Id, Flags = _mv.Flags,
                    Nums = new[] { at, _mv.Pos, _mv.Scrub, _mv.Volume },
                },
                now);
        }

        void MovieIn(ArkWire w)
        {
            if (_vp == null || w.Nums == null || w.Nums.Length < 4) return;
            // Only a change of movie, of play or pause, or of scrub shows the OSD. Plain position
            // updates do not show it.
            bool newer = _mv.Id != (w.Text ?? "") || _mv.Playing != ((w.Flags & 1u) != 0)
                || Mathf.Abs(_mv.Scrub - w.Nums[2]) > 0.01f;
            _mv.Id = w.Text ?? "";
            _mv.Playing = (w.Flags & 1u) != 0;
            _mv.ScreenOn = (w.Flags & 2u) != 0;
            _mv.Pos = w.Nums[1];
            _mv.Scrub = w.Nums[2];
            _mv.Volume = w.Nums[3];
            // The age on the lobby clock becomes a local stamp again. Max(0, ...) keeps a little
            // clock skew from putting the start in the future.
            _mv.At = UnityEngine.Time.time - Mathf.Max(0f, ArkBus.Core.HostNow() - w.Nums[0]);
            if (newer)
            {
                _mvOsdUntil = UnityEngine.Time.time + 4f;
                _mvDrawn = "";
            }
        }

        void MovieStep()
        {
            if (_vp == null) return;
            MovieHold();
            if (Boss)
            {
                MovieShare();
                MovieEnd();
            }
            // play only near the screens: either one wakes the decoder
            var head = BoneLib.Player.Head;
            float dist = head != null
                ? (head.position - _mvScreen.position).sqrMagnitude : float.MaxValue;
            float distPod = head != null && _pmScreen != null && _pmVidR != null
                ? (head.position - _pmScreen.position).sqrMagnitude : float.MaxValue;
            // The corner screen wakes within 15 m and the pod screen within 4 m. The distances are
            // compared squared.
            bool atScreen = dist < 15f * 15f || distPod < 4f * 4f;
            // the options sound pref 1: the movie's sound is heard anywhere aboard
            bool whole = StationMod.PrefMovieSound != null
                && StationMod.PrefMovieSound.Value == 1;
            bool inPod = whole && _pmScreen != null && _pmVidR != null && MeInPod();
            bool aboard = whole && (inPod || Aboard() || MeInTunnel());
            bool near = atScreen || aboard;
            if (near != _mvNearWas)
            {
                _mvNearWas = near;
                MelonLogger.Msg("[StationShip] movie: you're " + (near
                    ? (atScreen
                        ? (distPod < dist ? "at the escape pod's screen: the video runs"
                            : "near the corner: the screen runs")
                        : "aboard (Movie sound WHOLE SHIP): the video runs")
                    : "away from the screens: the video stops decoding"));
            }
            // the sound follows you between the two screens
            if (near) MovieSound(distPod < dist, whole, inPod);
            string shown = MovieVideo(near);
            if (near) { MovieScreens(shown); MovieLights(); }
        }

        /// <summary>Keeps the audio on the screen you are at, or with the
        /// whole-ship pref on the speaker nearest you.</summary>
        void MovieSound(bool pod, bool whole, bool inPod)
        {
            if (_mvAudio == null) return;
            if (whole != _mvWholeWas)
            {
                _mvWholeWas = whole;
                _mvSpkWas = "";
                // Switching modes puts the audio back home and resets the blend, so neither mode
                // inherits the other's position.
                _mvAudio.spatialBlend = whole ? 0.3f : ScreenBlend;
                _mvAudio.transform.localPosition = _mvAudioHome;
                _mvAudioInPod = false;
                MelonLogger.Msg("[StationShip] movie sound: " + (whole
                    ? "WHOLE SHIP (from the speaker nearest you, heard anywhere aboard)"
                    : "SCREEN ONLY (at the screen, fades with distance)"));
            }
            if (whole) { MovieSoundWhole(inPod); return; }
            if (pod) _mvAudio.transform.position = _pmScreen.position;
            else if (_mvAudioInPod) _mvAudio.transform.localPosition = _mvAudioHome;
            if (pod != _mvAudioInPod)
            {
                _mvAudioInPod = pod;
                MelonLogger.Msg("[StationShip] movie sound: at the "
                    + (pod ? "escape pod's" : "corner's") + " screen");
            }
        }

        /// <summary>Whole-ship sound: it rides the speaker nearest the player
        /// (the pod's screen inside the pod) and glides there at 12 m/s,
        /// jumping only when more than 30 m away.</summary>
        void MovieSoundWhole(bool inPod)
        {
            var head = BoneLib.Player.Head;
            if (head == null) return;
            var pos = head.position;
            // This is where the audio sits at home in world space. It is the first candidate, so a
            // speaker wins only when it is nearer than the corner's screen.
            var cur = _mvAudio.transform.parent.TransformPoint(_mvAudioHome);
            var target = cur;
            string from = "the movie corner's screen";
            if (inPod)
            {
                target = _pmScreen.position;
                from = "the escape pod's screen";
            }
            else
            {
                float best = (cur - pos).sqrMagnitude;
                foreach (var s in _spkMusic)
                {
                    if (s == null) continue;
                    float d = (s.transform.position - pos).sqrMagnitude;
                    if (d < best) { best = d; target = s.transform.position;
                        from = s.transform.parent != null ? s.transform.parent.name : s.name; }
                }
            }
            var t = _mvAudio.transform;
            // 900 is 30 m squared: past that the sound jumps, and closer it glides 12 m/s at frame
            // rate.
            t.position = (t.position - target).sqrMagnitude > 900f
                ? target : Vector3.MoveTowards(t.position, target, 12f * UnityEngine.Time.deltaTime);
            // Setting the flag makes MovieDispose and the switch back to screen mode restore the
            // home position.
            _mvAudioInPod = true; // position belongs to us now
            if (from != _mvSpkWas && UnityEngine.Time.time >= _mvSpkSaid)
            {
                _mvSpkWas = from;
                _mvSpkSaid = UnityEngine.Time.time + 3f;
                MelonLogger.Msg($"[StationShip] movie sound: from {from} ({Mathf.Sqrt((target - pos).sqrMagnitude):F1} m from you)");
            }
        }

        /// <summary>Wake or sleep both video renderers together.</summary>
        void VideoShown(bool on)
        {
            if (_vidR.enabled != on) _vidR.enabled = on;
            if (_pmVidR != null && _pmVidR.enabled != on) _pmVidR.enabled = on;
        }

        void MovieEnd()
        {
            // The end only counts for the file this host has prepared, because _mvLen belongs to
            // that file.
            if (!_mvPrepared || !string.Equals(_mvUrlId, _mv.Id, StringComparison.OrdinalIgnoreCase))
                return;
            if (!_mv.AtEnd(UnityEngine.Time.time, _mvLen)) return;
            _mv.Ended(_mvLen);
            ArkBus.Line("MOVIE: " + _mv.Id + " ended");
            MovieJuke();
            MovieShare(true);
            _mvDrawn = ""; // redraw the OSD texts
        }

    }
}
