using System;
using System.IO;
using System.Linq;
using BoneLib;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using HarmonyLib;
namespace StationShip
{
    #region Station (the console: ground and space, power, music, addons, sharing)
    internal sealed partial class Station : INetThing
    {
        // A button on the movie corner's panel: the key is the part of the button's name after
        // its six-letter prefix. REW and FF start a hold that MovieHold follows; the rest go to
        // the host as a {Movie} ask.
        public bool MoviePress(ButtonGate.Entry e)
        {
            // Presses within 0.25 s of the last accepted one are refused and return false.
            if (Time.time - _mvLastPress < 0.25f)
                return false;
            _mvLastPress = Time.time;
            NoteInput();
            // The key is everything after the first six characters. A name shorter than six throws
            // here.
            string key = e.Name.Substring(6);
            MelonLogger.Msg("[StationShip] MOVIE key " + key);
            switch (key)
            {
                case "PLAY": Ask("Movie", 1f, 0f, 0f, 0f, 0f); break;
                case "OFF": Ask("Movie", 8f, 0f, 0f, 0f, 0f); break;
                case "NEXT": Ask("Movie", 5f, 0f, 0f, 0f, 0f); break;
                case "PREV": Ask("Movie", 6f, 0f, 0f, 0f, 0f); break;
                case "VOLDN": Ask("Movie", 7f, -0.1f, 0f, 0f, 0f); break;
                case "VOLUP": Ask("Movie", 7f, 0.1f, 0f, 0f, 0f); break;
                // A hold only records the button here. MovieHold sends the asks while the finger
                // stays on it.
                case "REW": case "FF":
                    _mvHold = e;
                    _mvHoldAt = Time.time;
                    _mvHoldRate = 0f;
                    _mvHoldDir = key == "FF" ? 1 : -1;
                    break;
            }
            _mvOsdUntil = Time.time + 4f;
            // An empty key never equals a built key, because a built key always holds '|'.
            // Clearing it forces MovieScreens to redraw on its next turn.
            _mvDrawn = "";
            return true;
        }

        // A scrub button held on the corner: while a fingertip stays on it (up to two minutes) the
        // scrub rate follows the hold time. Letting go either jumps a step (a short tap) or stops
        // the scrubbing.
        private void MovieHold()
        {
            if (_mvHold == null) return;
            float held = Time.time - _mvHoldAt;
            Vector3 a;
            Vector3 b;
            // Either fingertip counts. The hold also ends after 120 s even if a finger stays on
            // the cap.
            bool on = Fingertip.Tips(out a, out b)
                && Mathf.Min(Fingertip.ToCap(_mvHold, a), Fingertip.ToCap(_mvHold, b)) < 0.025f
                && held < 120f;
            if (on)
            {
                float r = MovieState.ScrubRate(held);
                // An ask goes out only when the rate steps, not every frame. While ScrubRate still
                // gives 0, nothing is sent and _mvHoldRate stays 0, so letting go counts as a tap.
                if (r != _mvHoldRate)
                {
                    _mvHoldRate = r;
                    if (r > 0f) Ask("Movie", 3f, r * _mvHoldDir, 0f, 0f, 0f);
                }
            }
            else
            {
                // A tap, meaning the rate never rose above 0, jumps JumpSecs seconds in the
                // held direction. After a real scrub, letting go sends rate 0 instead.
                if (_mvHoldRate == 0f) Ask("Movie", 2f, MovieState.JumpSecs * _mvHoldDir, 0f, 0f, 0f);
                else Ask("Movie", 3f, 0f, 0f, 0f, 0f);
                _mvHold = null;
                _mvHoldRate = 0f;
            }
        }

        // Server side. n[0] is the op: 1 play/pause (or open the first file), 2 jump by n[1] seconds,
        // 3 scrub at rate n[1] (0 off), 4 seek to n[1] seconds, 5/6 next/previous file,
        // 7 volume step n[1], 8 screen toggle, 9 select the file named in text, 10 set volume n[1].
        private void MovieAsk(float[] n, string text, byte who)
        {
            if (_vp == null)
            {
                Say("NO MOVIE CORNER: THIS SHIP'S PACK IS OLDER THAN 1.4.0");
                return;
            }
            // Missing or null numbers read as 0. With a null array the op is 0, which matches no
            // case, but the state is still logged and shared.
            float A(int i) => n != null && i < n.Length ? n[i] : 0f;
            int op = Mathf.RoundToInt(A(0));
            float a = A(1);
            float now = Time.time;
            // A length is only passed on when the prepared file is the one selected (names
            // compared case-insensitively). Otherwise it is -1.
            float len = _mvPrepared && string.Equals(_mvUrlId, _mv.Id, StringComparison.OrdinalIgnoreCase) ? _mvLen : -1f;
            var names = MovieFiles.Names;
            switch (op)
            {
                case 1: // nothing chosen yet: open the first file; otherwise play/pause
                    // No file is chosen yet; op 1 opens the first name in the folder instead of
                    // toggling.
                    if (_mv.Id.Length == 0)
                    {
                        if (names.Count == 0) NotifyAll("No movies: put files in UserData/MeridianArk/Movies, then BoneMenu > Movies > Refresh");
                        else _mv.Select(now, names[0]);
                    }
                    else _mv.Toggle(now, len);
                    break;
                case 2: _mv.Jump(now, a, len); break;
                case 3: _mv.SetScrub(now, a, len); break;
                case 4: _mv.Seek(now, a, len); break;
                case 5: case 6: // next / previous file in the folder
                    if (names.Count == 0) NotifyAll("No movies in the host's Movies folder");
                    else _mv.Select(now, MovieState.Step(names, _mv.Id, op == 5 ? 1 : -1));
                    break;
                case 7: _mv.SetVolume(_mv.Volume + a); break;
                case 8: _mv.ScreenToggle(now, len); break;
                case 9: // a file picked by name
                    if (!string.IsNullOrEmpty(text)) _mv.Select(now, text);
                    break;
                case 10: _mv.SetVolume(a); break;
            }
            ArkBus.Line($"MOVIE: player {who} op {op} ({a:F1}): {(_mv.Id.Length > 0 ? _mv.Id : "none")}, {(_mv.Playing ? "playing" : "paused")}, at {MovieState.Clock(_mv.Now(now, len))}, rate {_mv.Rate}, volume {_mv.Volume:P0}, screen {(_mv.ScreenOn ? "on" : "off")}");
            MovieJuke();
            MovieShare(true);
            _mvOsdUntil = Time.time + 4f;
            _mvDrawn = "";
        }

        // The jukebox is held while the corner's screen is on and a movie is playing or scrubbing.
        private void MovieJuke()
        {
            bool on = _mv.ScreenOn && _mv.Id.Length > 0 && (_mv.Playing || _mv.Scrub != 0f);
            if (on != _mvHeldJuke)
            {
                _mvHeldJuke = on;
                JukeHold(on);
            }
        }

        // The whole state, to everyone in the lobby: sent when something changes and on a heartbeat
        // (faster while playing or scrubbing). The position goes out with the time it was taken on
        // the shared clock, so each side can work out where the movie is now.
        private void MovieShare(bool now = false)
        {
            // Only the host shares, and only once it has a Uid.
            if (_vp == null || !ArkNet.InLobby || !Boss || Uid == 0) return;
            if (!now && Time.time < _mvNextShare) return;
            // The next heartbeat is set even on a forced send, so a change also delays the next
            // one.
            _mvNextShare = Time.time + (_mv.Playing || _mv.Scrub != 0f ? 4f : 10f);
            // The position goes out stamped with the shared-clock time it was true at. For
            // example, with At taken 3 s ago and NetNow at 100, the stamp is 97, so a late packet
            // still places the movie correctly.
            float age = ArkBus.NetNow - (Time.time - _mv.At);
            var w = new ArkWire { Kind = ArkKind.Event, Uid = Uid, Index = MovieNetEv, Text = _mv.Id,
                Flags = _mv.Flags, Nums = new[] { age, _mv.Pos, _mv.Scrub, _mv.Volume } };
            ArkNet.SendWire(w, now);
        }

        private void MovieIn(ArkWire w)
        {
            if (_vp == null || w.Nums == null || w.Nums.Length < 4) return;
            // This must be worked out before the fields below are overwritten. Screen and volume
            // changes don't count here, so they don't reopen the on-screen status.
            bool changed = _mv.Id != (w.Text ?? "") || _mv.Playing != ((w.Flags & 1u) != 0) || Mathf.Abs(_mv.Scrub - w.Nums[2]) > 0.01f;
            _mv.Id = w.Text ?? "";
            _mv.Playing = (w.Flags & 1u) != 0;
            _mv.ScreenOn = (w.Flags & 2u) != 0;
            _mv.Pos = w.Nums[1];
            _mv.Scrub = w.Nums[2];
            _mv.Volume = w.Nums[3];
            // This turns the stamp back into local time. With HostNow at 100.5 and a stamp of 97,
            // At becomes 3.5 s ago. A negative age from clock skew is clamped to 0, so At never
            // lies in the future.
            _mv.At = Time.time - Mathf.Max(0f, ArkBus.Core.HostNow() - w.Nums[0]);
            if (changed) { _mvOsdUntil = Time.time + 4f; _mvDrawn = ""; }
        }

        // Every frame: the hold, the host's sharing and end check, and, while you are near one of
        // the screens or aboard with whole-ship movie sound, the sound, the video and the screens.
        private void MovieStep()
        {
            if (_vp == null) return;
            MovieHold();
            if (Boss)
            {
                MovieShare(false);
                MovieEnd();
            }
            Transform head = BoneLib.Player.Head;
            float dWing = head != null ? (head.position - _mvScreen.position).sqrMagnitude : float.MaxValue;
            // Distance to the escape pod's screen, when the ship has one.
            float dPod = head != null && _pmScreen != null && _pmVidR != null
                ? (head.position - _pmScreen.position).sqrMagnitude : float.MaxValue;
            float dPcMv = PcMovieDist(head);
            bool near = dWing < MovieNear * MovieNear || dPod < PodMovieNear * PodMovieNear || dPcMv < 4f * 4f;
            // The Movie sound whole-ship option: on while you are aboard, in the pod or in the tunnel.
            bool whole = StationMod.PrefMovieSound != null && StationMod.PrefMovieSound.Value == 1;
            bool inPod = whole && _pmScreen != null && _pmVidR != null && MeInPod();
            bool aboard = whole && (inPod || Aboard() || MeInTunnel());
            bool run = near || aboard;
            if (run != _mvNearWas)
            {
                _mvNearWas = run;
                MelonLogger.Msg("[StationShip] movie: you're " + (run
                    ? (near ? (dPod < dWing ? "at the escape pod's screen: the video runs" : "near the corner: the screen runs")
                        : "aboard (Movie sound WHOLE SHIP): the video runs")
                    : "away from the screens: the video stops decoding"));
            }
            if (run)
                MovieSound(dPod < dWing && dPod <= dPcMv, whole, inPod, dPcMv < dWing && dPcMv < dPod);
            // This runs even when run is false, so the decoder is paused and, away from the
            // screens, released.
            string msg = MovieVideo(run);
            if (run)
            {
                MovieScreens(msg);
                MovieLights();
            }
        }

        // Where the movie's sound sits: at the corner's screen, at the escape pod's screen or the
        // gaming PC's monitor while you are nearest those, or, in whole-ship mode, at the music
        // speaker nearest you.
        private void MovieSound(bool pod, bool whole, bool inPod, bool pc = false)
        {
            if (_mvAudio == null) return;
            // On a mode change, the source returns home and the last speaker name is cleared, so
            // the new mode logs where its sound comes from.
            if (whole != _mvWholeWas)
            {
                _mvWholeWas = whole;
                _mvSpkWas = "";
                _mvAudio.spatialBlend = whole ? WholeBlend : ScreenBlend;
                _mvAudio.transform.localPosition = _mvAudioHome;
                _mvAudioInPod = false;
                MelonLogger.Msg("[StationShip] movie sound: " + (whole
                    ? "WHOLE SHIP (from the speaker nearest you, heard anywhere aboard)" : "SCREEN ONLY (at the screen, fades with distance)"));
            }
            if (whole)
            {
                MovieSoundWhole(inPod);
                return;
            }
            if (pc) _mvAudio.transform.position = PcMonitorPos;
            else if (pod) _mvAudio.transform.position = _pmScreen.position;
            else if (_mvAudioInPod) _mvAudio.transform.localPosition = _mvAudioHome;
            if ((pod || pc) != _mvAudioInPod)
            {
                _mvAudioInPod = pod || pc;
                MelonLogger.Msg("[StationShip] movie sound: at the " + (pc ? "gaming PC's" : pod ? "escape pod's" : "corner's") + " screen");
            }
        }

        // Whole-ship mode: the sound moves towards the nearest music speaker (or the corner's screen,
        // or the pod's screen when you are in the pod), and jumps there when it is far off.
        private void MovieSoundWhole(bool inPod)
        {
            Transform head = BoneLib.Player.Head;
            if (head == null) return;
            Vector3 me = head.position;
            Vector3 home = _mvAudio.transform.parent.TransformPoint(_mvAudioHome);
            Vector3 target = home;
            string from = "the movie corner's screen";
            if (inPod)
            {
                target = _pmScreen.position;
                from = "the escape pod's screen";
            }
            else
            {
                // The search starts from the corner's distance, so a speaker only takes over when
                // it is closer to you than the corner.
                float best = (home - me).sqrMagnitude;
                foreach (var a in _spkMusic)
                {
                    if (a == null) continue;
                    float d = (a.transform.position - me).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        target = a.transform.position;
                        from = a.transform.parent != null ? a.transform.parent.name : a.name;
                    }
                }
            }
            Transform s = _mvAudio.transform;
            // Beyond 30 m the sound jumps;
            // nearer, it glides at 12 units a second.
            s.position = (s.position - target).sqrMagnitude > 30f * 30f
                ? target : Vector3.MoveTowards(s.position, target, 12f * Time.deltaTime);
            _mvAudioInPod = true;
            // Speaker changes are logged at most once per 3 s. A change made within that window is
            // only logged later, if it still differs.
            if (from != _mvSpkWas && Time.time >= _mvSpkSaid)
            {
                _mvSpkWas = from;
                _mvSpkSaid = Time.time + 3f;
                MelonLogger.Msg($"[StationShip] movie sound: from {from} ({Mathf.Sqrt((target - me).sqrMagnitude):F1} m from you)");
            }
        }

        private void VideoShown(bool on)
        {
            if (_vidR.enabled != on) _vidR.enabled = on;
            if (_pmVidR != null && _pmVidR.enabled != on) _pmVidR.enabled = on;
            PcVideo(on);
        }

        // The host ends a playing movie when the file ends. A file that never got a length
        // never ends this way.
        private void MovieEnd()
        {
            // This check only applies while the prepared file is the one selected, so a length
            // from an earlier file can't end the current one.
            if (!_mvPrepared || !string.Equals(_mvUrlId, _mv.Id, StringComparison.OrdinalIgnoreCase) || !_mv.AtEnd(Time.time, _mvLen)) return;
            _mv.Ended(_mvLen);
            ArkBus.Line("MOVIE: " + _mv.Id + " ended");
            MovieJuke();
            MovieShare(true);
            _mvDrawn = "";
        }

        // The video player: opens the chosen file, keeps its position on the shared clock and
        // returns the message to show instead of the movie, or null while it plays.
        private string MovieVideo(bool near)
        {
            string url = _mv.Id.Length > 0 ? MovieFiles.Find(_mv.Id) : null;
            string msg = null;
            if (!_mv.ScreenOn) msg = "SCREEN OFF";
            else if (_mv.Id.Length == 0) msg = MovieFiles.Names.Count == 0
                ? "NO MOVIES: ADD FILES TO USERDATA/MERIDIANARK/MOVIES" : "PRESS PLAY";
            else if (url == null) msg = "MOVIE NOT FOUND: " + _mv.Id;
            else if (_mvFailed && _mvUrl == url) msg = "CAN'T PLAY THIS FILE: CONVERT IT TO MP4 (H.264)";
            if (msg != null && msg != _mvMsgLogged)
            {
                _mvMsgLogged = msg;
                MelonLogger.Msg("[StationShip] movie screen: " + msg);
            }
            // Any message, or being away, pauses the player. Only being away disables it and
            // forgets the URL, so coming back reopens the file.
            if (msg != null || !near)
            {
                try
                {
                    if (_vpPlaying) { _vp.Pause(); _vpPlaying = false; }
                    // Away from the screens: let go of the movie itself, the decoder holds it in memory
                    if (!near && _vp.enabled)
                    {
                        _vp.enabled = false;
                        _mvPrepared = false;
                        _mvUrl = "";
                    }
                }
                catch { }
                VideoShown(false);
                return msg;
            }
            try
            {
                if (!_vp.enabled) _vp.enabled = true;
                // A new file resets every per-file field and starts the 25 s open timer.
                if (_mvUrl != url)
                {
                    _vpPlaying = false;
                    _mvPrepared = false;
                    _mvFailed = false;
                    _mvLen = -1f;
                    _mvUrl = url;
                    _mvUrlId = _mv.Id;
                    _mvPrepAt = Time.time;
                    _vp.url = url;
                    _vp.Prepare();
                    MelonLogger.Msg("[StationShip] movie: opening " + _mv.Id);
                }
                if (!_mvPrepared)
                {
                    if (!_vp.isPrepared)
                    {
                        // Once flagged, the next frame shows the can't-play message, because
                        // _mvUrl still equals url.
                        if (Time.time - _mvPrepAt > 25f && !_mvFailed)
                        {
                            _mvFailed = true;
                            MelonLogger.Warning("[StationShip] movie: " + _mv.Id + " didn't open in 25 s (format?)");
                        }
                        return "LOADING " + _mv.Id;
                    }
                    _mvPrepared = true;
                    _mvLen = (float)_vp.length;
                    bool seek = true;
                    try { seek = _vp.canSetTime; } catch { }
                    MelonLogger.Msg($"[StationShip] movie: {_mv.Id} ready, {MovieState.Clock(_mvLen)} long, seeking {(seek ? "works" : "NOT possible for this file")}");
                }
                VideoShown(true);
                if (_mvAudio != null) _mvAudio.volume = _mv.Volume;
                float pos = _mv.Now(Time.time, _mvLen);
                float rate = _mv.Rate;
                if (rate == 1f)
                {
                    // Real time: play on from the shared clock and put the position back when it
                    // drifts more than a second.
                    if (!_vpPlaying) { SeekTo(pos); _vp.Play(); _vpPlaying = true; _mvNextSync = Time.time + 2f; }
                    else if (Time.time >= _mvNextSync)
                    {
                        _mvNextSync = Time.time + 1f;
                        float have = VideoTime();
                        // A negative value means the time couldn't be read, so no correction is
                        // made.
                        if (have >= 0f && Mathf.Abs(have - pos) > 1f)
                        {
                            MelonLogger.Msg($"[StationShip] movie: {have - pos:+0.0;-0.0} s off the shared time, put back");
                            SeekTo(pos);
                        }
                    }
                }
                else
                {
                    // Any rate other than 1 pauses the decoder, and the picture is then driven by
                    // seeking alone.
                    if (_vpPlaying) { _vp.Pause(); _vpPlaying = false; }
                    if (rate != 0f)
                    {
                        // Fast forward / rewind: set the position as the clock runs, five times a second.
                        if (Time.time >= _mvNextSeek) { _mvNextSeek = Time.time + 0.2f; SeekTo(pos); }
                    }
                    else if (Time.time >= _mvNextSeek)
                    {
                        // Paused: if the picture isn't where the state says, put it there.
                        _mvNextSeek = Time.time + 0.5f;
                        float have = VideoTime();
                        if (have >= 0f && Mathf.Abs(have - pos) > 0.3f) SeekTo(pos);
                    }
                }
            }
            catch (Exception e)
            {
                // Only the first error is logged. It also marks the file failed, which shows the
                // can't-play message while the same URL stays selected.
                if (!_mvFailed)
                {
                    _mvFailed = true;
                    MelonLogger.Warning("[StationShip] movie player: " + e.Message);
                }
            }
            return null;
        }

        // The decoder's position may refuse to be moved: once that is known, seeking stops and the
        // movie just plays on its own time.
        private void SeekTo(float t)
        {
            // Nothing here clears this flag once set, so seeking stays off from then on.
            if (_mvSeekBroken) return;
            try { _vp.time = t; }
            catch (Exception e)
            {
                _mvSeekBroken = true;
                MelonLogger.Warning("[StationShip] movie: the game can't move the video's position (" + e.Message
                    + "): rewind, fast forward and the shared sync are off, play and pause still work");
            }
        }

        private float VideoTime()
        {
            try { return (float)_vp.time; }
            catch { return -1f; }
        }

        // The panel and the strips under the screens: ten times a second at most, and only redrawn
        // when something shown changed.
        private void MovieScreens(string msg)
        {
            if (Time.time < _mvNextDraw) return;
            _mvNextDraw = Time.time + 0.1f;
            float len = _mvPrepared && _mvUrl.Length > 0 ? _mvLen : -1f;
            float now = _mv.Now(Time.time, len);
            string head = _mv.Id.Length > 0
                ? Path.GetFileNameWithoutExtension(_mv.Id).ToUpperInvariant() : "MOVIE CORNER";
            // Names are kept to 26 characters: the first 25 plus a dot.
            if (head.Length > 26) head = head.Substring(0, 25) + ".";
            string time = len > 0 ? MovieState.Clock(now) + " / " + MovieState.Clock(len)
                : _mv.Id.Length > 0 ? MovieState.Clock(now) : "";
            string speed = _mv.Scrub > 0f ? $">> {_mv.Scrub:0}X" : _mv.Scrub < 0f ? $"<< {-_mv.Scrub:0}X"
                : _mv.Id.Length == 0 ? "" : _mv.Playing ? "PLAY" : "PAUSED";
            // Progress is counted in thousandths. For example, 30 s of 120 s gives 250, and the
            // bar is 192*250/1000 = 48 pixels wide.
            int tick = len > 0 ? Mathf.RoundToInt(now / len * 1000f) : -1;
            // The strips are shown while there is a message, while paused or scrubbing, or during
            // the 4 s status window after a change.
            bool fresh = msg != null || !_mv.Playing || _mv.Scrub != 0f || Time.time < _mvOsdUntil;
            // Values are rounded before going into the key (volume to tenths, progress to
            // thousandths), so small changes don't cause a redraw.
            string key = $"{msg}|{head}|{time}|{speed}|{tick}|{fresh}|{Mathf.RoundToInt(_mv.Volume * 10f)}|{Time.time < _mvOsdUntil}";
            if (key == _mvDrawn) return;
            _mvDrawn = key;
            if (_mvPanel != null)
            {
                var pg = _mvPanel.Page;
                _mvPanel.Clear();
                // Long messages are split into two lines of up to 32 characters. Anything past 64
                // characters isn't shown.
                if (msg != null && msg.Length > 30)
                {
                    pg.Text(msg.Substring(0, Math.Min(32, msg.Length)), 3, 36, MvRed, 1);
                    pg.Text(msg.Length > 32 ? msg.Substring(32, Math.Min(32, msg.Length - 32)) : "", 3, 26, MvRed, 1);
                }
                else
                {
                    pg.Text(msg ?? head, 3, 36, msg != null ? MvRed : MvWhite, 1);
                    pg.TextRight(speed, 197, 36, MvCyan, 1);
                    pg.Text(time, 3, 24, MvWhite, 1);
                    pg.TextRight($"VOL {Mathf.RoundToInt(_mv.Volume * 100f)}", 197, 24, MvDim, 1);
                }
                pg.Fill(4, 4, 192, 5, MvBar);
                if (tick >= 0) pg.Fill(4, 4, Mathf.Clamp(192 * tick / 1000, 0, 192), 5, MvCyan);
                _mvPanel.Show();
            }
            foreach (var c in _mvStrips)
            {
                if (c == null) continue;
                if (c.Quad.activeSelf != fresh) c.Quad.SetActive(fresh);
                if (!fresh) continue;
                var pg = c.Page;
                c.Clear();
                for (int i = 0; i < pg.Px.Length; i++) pg.Px[i] = MvBack;
                // The strip shows at most 52 characters of a message.
                if (msg != null) pg.TextMid(msg.Length > 52 ? msg.Substring(0, 52) : msg, 160, 18, MvRed, 1);
                else
                {
                    pg.Text(head, 4, 21, MvWhite, 1);
                    pg.TextRight(time, 316, 21, MvWhite, 1);
                    if (speed.Length > 0) pg.TextMid(Time.time < _mvOsdUntil ? $"{speed}  VOL {Mathf.RoundToInt(_mv.Volume * 100f)}" : speed, 160, 21, MvCyan, 1);
                    pg.Fill(4, 4, 312, 5, MvBar);
                    if (tick >= 0) pg.Fill(4, 4, Mathf.Clamp(312 * tick / 1000, 0, 312), 5, MvCyan);
                }
                c.Show();
            }
        }

        // The corner's colour lights, thirty times a second, in the panel-lights mode: a slow hue
        // cycle, green, the speakers' colours, or dark.
        private void MovieLights()
        {
            if (_mvRgb.Count == 0 || Time.time < _mvNextLight) return;
            _mvNextLight = Time.time + 1f / 30f;
            float t = Time.time;
            // Out-of-range settings are clamped to the nearest of the four modes.
            int mode = Mathf.Clamp(StationMod.PrefPanelLights.Value, 0, 3);
            for (int i = 0, n = _mvRgb.Count; i < n; i++)
            {
                Color c;
                switch (mode)
                {
                    // Each light is offset by i/n along the hue, which spreads the colours across
                    // the set.
                    case 0: c = Hue(t * 0.05f + (float)i / n, _mv.Playing ? 0.9f : 1.4f); break;
                    case 1: c = _mv.Playing ? new Color(0.2f, 1.2f, 0.35f) : new Color(0.3f, 0.9f, 1.4f); break;
                    case 2: c = SpeakerColor(i) * 1.2f; break;
                    default: c = new Color(0.03f, 0.03f, 0.035f); break;
                }
                _mvRgb[i]?.SetColor(KpColor, c);
            }
        }

        // Selecting a movie by file name: through the host, so the whole lobby plays it, or
        // straight into the state when hosted here.
        public void AskMovie(string name)
        {
            NoteInput();
            // On the host the ask goes straight into AskIn as coming from this player. A guest
            // sends it to the host.
            if (Boss) { AskIn("Movie", new[] { 9f, 0f, 0f, 0f, 0f }, ArkBus.Me, name); return; }
            ArkBus.Core.Ask(Uid, "Movie", new[] { 9f, 0f, 0f, 0f, 0f }, name);
        }

        #endregion

        #region Music (launch music, the LCDs, speakers, crackles, addons)
        /// <summary>
        /// _choice is 1-based and 0 means none. _missing or an out-of-range value also gives no
        /// song.
        /// </summary>
        Track Current => _missing || _choice <= 0 || _choice > _tracks.Count ? null : _tracks[_choice - 1];
        string SongWord => Current == null ? "NONE" : Current.Word;
        string MusicWord => _launchOn ? SongWord : "OFF";
        static float Now => Time.realtimeSinceStartup;

        // The songs built into the ship, the speakers and their filters, and the saved settings.
        void MusicSetup()
        {
            // Any exception in here stops everything after it, including the speakers, the saved
            // settings and the speaker effect.
            try
            {
                var launch = World.Deep(Root, "LaunchMusic");
                for (int i = 0; i < launch.childCount; i++)
                {
                    var song = launch.GetChild(i);
                    if (!song.name.StartsWith("Music_")) continue;
                    var ad = song.GetComponent<AudioSource>();
                    if (_big == null) _big = ad;
                    var t = new Track { Word = song.name.Substring(6), Clip = ad.clip, Id = _tracks.Count + 1 };
                    for (int j = 0; j < song.childCount; j++)
                    {
                        var c = song.GetChild(j);
                        // The Drop_ suffix is an integer in thousandths, so Drop_1500 gives 1.5. A
                        // non-number throws, and the outer catch then skips the rest of the setup.
                        if (c.name.StartsWith("Drop_")) t.Drop = int.Parse(c.name.Substring(5)) / 1000f;
                        else if (c.name.StartsWith("Env_")) t.Env = c.name.Substring(4);
                    }
                    _tracks.Add(t);
                }
                // Added after the built-in songs, so the folder's songs follow them and their Ids.
                AddFiles();
                var speakers = World.Deep(Root, "Speakers");
                for (int i = 0; i < speakers.childCount; i++)
                {
                    var sp = speakers.GetChild(i);
                    if (!sp.name.StartsWith("Spk") || sp.name.StartsWith("SpkRing")) continue;
                    var musicAudio = sp.Find("Music").GetComponent<AudioSource>();
                    var voiceAudio = sp.Find("Voice").GetComponent<AudioSource>();
                    _spkMusic.Add(musicAudio);
                    _spkVoice.Add(voiceAudio);
                    FiltersOf(musicAudio);
                    FiltersOf(voiceAudio);
                }
                // The speakers must hold SpkRing0 up to one below _rings.Length.
                for (int i = 0; i < _rings.Length; i++) _rings[i] = speakers.Find("SpkRing" + i).GetComponent<MeshRenderer>().material;
                // This must come after the rings are read, because the jukebox shares them. The
                // jukebox's speaker ends up last in _spkMusic and gets the priority set below.
                JukeSetup();
                foreach (var a in _spkMusic) if (a != null) a.priority = 6;
                _sharedVol = _sharedShown = StationMod.PrefMusicVolume.Value;
                _lightMode = StationMod.PrefLightMode.Value;
                _lightColor = StationMod.PrefLightColor.Value;
                _launchOn = StationMod.PrefMusicLaunch.Value;
                World.KnowSongs(_tracks.ConvertAll(t => t.Word));
                MusicFromPref(false);
                SpeakerEffect(StationMod.PrefSpeakerEffect.Value);
                MelonLogger.Msg($"[StationShip] Music: {_tracks.Count} songs ({SongBook.Songs.Count} from the folder), {_spkMusic.Count} speakers, song {SongWord}, at launch {(_launchOn ? "ON" : "OFF")}, shared volume {_sharedVol:F0}%, my volume {StationMod.PrefMusicMine.Value:F0}%");
            }
            catch (Exception e) { MelonLogger.Warning("[StationShip] no launch music on this ship: " + e); }
        }

        // The jukebox: its speaker joins the music speakers, its glow shares the speaker rings'
        // materials, and its overlay becomes a screen.
        void JukeSetup()
        {
            try
            {
                _spkMusic.Add(World.Deep(Root, "JukeSound").Find("Music").GetComponent<AudioSource>());
                var ring = World.Deep(Root, "JukeGlow");
                for (int i = 0; i < _rings.Length; i++) ring.Find("JukeGlow" + i).GetComponent<MeshRenderer>().sharedMaterial = _rings[i];
                _jukeScreen = new Canvas(World.Deep(Root, "ModOverlay_Juke"), 200, 68, true);
                ShipEq.Found(_spkMusic[_spkMusic.Count - 1]);
            }
            catch (Exception e) { MelonLogger.Warning("[StationShip] no jukebox on this ship: " + e.Message); }
        }

        // The playlist: the built-in songs, then the songs from the folder.
        void AddFiles()
        {
            // Only folder songs are dropped, so this can run again on refresh without touching the
            // built-in ones.
            _tracks.RemoveAll(t => t.File != null);
            foreach (var f in SongBook.Songs)
                _tracks.Add(new Track { Word = f.Word, File = f, Id = f.Id, Clip = f.Clip, Env = f.Env });
        }

        // Music > Refresh: the folder's songs read again; the chosen song stays if it is still
        // there, otherwise the saved choice is taken.
        public void MusicRefresh()
        {
            string was = SongWord;
            AddFiles();
            World.KnowSongs(_tracks.ConvertAll(t => t.Word));
            // Songs are matched by Word; with duplicates, the first match is taken.
            int i = _tracks.FindIndex(t => t.Word == was);
            if (i >= 0) _choice = i + 1;
            else MusicFromPref(false);
            // Zeroing makes the next jukebox update due at once.
            _nextJuke = 0f;
            MelonLogger.Msg($"[StationShip] Music: {_tracks.Count} songs, {SongBook.Songs.Count} from the folder");
        }

        // The speakers' filters on or off.
        public void SpeakerEffect(bool on)
        {
            foreach (var f in _spkFilters) if (f != null) f.enabled = on;
        }

        // A speaker's filters: the behaviours on the source's own object other than the source.
        void FiltersOf(AudioSource a)
        {
            foreach (var b in a.GetComponents<Behaviour>()) if (b.TryCast<AudioSource>() == null) _spkFilters.Add(b);
        }

        int ChoiceId => Current == null ? 0 : Current.Id;

        // The light mode (plus a flag when launch music is off), the light colour and the light clock.
        Vector3 LightWord => new Vector3(_lightMode + (_launchOn ? 0 : LaunchOffFlag), _lightColor, _lightClock);
        void MusicShare()
        {
            if (!ArkNet.InLobby) return;
            // The host broadcasts the state; a guest asks the host with the same values.
            if (Boss) ArkNet.SendRun(Root, MusicStage, StateOnly, LightWord, ChoiceId, _sharedVol);
            else { var lw = LightWord; Ask("MusicState", lw.x, lw.y, lw.z, ChoiceId, _sharedVol); }
        }

        // The song chosen in the settings (the first one if it isn't there), shared if asked.
        public void MusicFromPref(bool share)
        {
            string w = StationMod.PrefMusic.Value;
            // The choice defaults to the first song, or 0 when there are none. If several songs
            // share the word, the last one wins.
            _choice = _tracks.Count > 0 ? 1 : 0;
            _missing = false;
            for (int i = 0; i < _tracks.Count; i++) if (_tracks[i].Word == w) _choice = i + 1;
            _nextDraw = 0f;
            _nextJuke = 0f;
            if (_jukeOn) _jukeAt = Now;
            if (share) MusicShare();
        }

        void MusicNext()
        {
            if (_tracks.Count == 0) { Say("NO MUSIC IN THE PACK"); return; }
            // The choice wraps around: with 3 songs, 3 becomes 1, and 0 becomes 1.
            _choice = _choice % _tracks.Count + 1;
            _missing = false;
            StationMod.SetMusic(SongWord);
            Say("MUSIC: " + SongWord.ToUpperInvariant());
            if (_jukeOn) _jukeAt = Now;
            _nextDraw = 0f;
            _nextJuke = 0f;
            MusicShare();
        }

        void MusicVolume(int dir)
        {
            _sharedVol = MusicTiming.Step(_sharedVol, dir);
            StationMod.SetMusicVolume(_sharedVol);
            Say($"MUSIC VOLUME {_sharedVol:F0}%");
            _nextDraw = 0f;
            _nextJuke = 0f;
            MusicShare();
        }
    }
    #endregion
}
