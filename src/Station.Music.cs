/*
 * Runs the ship's music, the speaker and fish-tank lights, ship voice lines on the speakers, and
 * the flight button pad. MusicStep runs every frame. It builds a launch timeline (time to liftoff
 * or time since liftoff) or a jukebox clock and decides whether music is wanted. When this ship is
 * Boss in a lobby it sends that state, and it follows the host's clock received by MusicMessage.
 * It then starts, realigns or fades the sources and sets their volumes. LightStep reads the
 * _musicPos and _musicFade that MusicStep keeps, and calls JukeDraw; setters zero _nextJuke or
 * _nextDraw to force a repaint, then call MusicShare. PadSetup must succeed before the other pad
 * methods find any keys, and PadDispose undoes its material copies and ignored collisions.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace StationShip;

internal sealed partial class Station : INetThing
{
    // Jukebox.
    private void JukePlay()
    {
        // MusicStep also returns early on an empty list, which keeps the modulo in JukeNextSong
        // from ever running with zero tracks.
        if (_tracks.Count == 0)
        {
            Say("NO MUSIC IN THE PACK");
            return;
        }

        // Pressing counts as a stop whenever anything is still sounding, including the launch song
        // or a fade-out, not just when the jukebox flag is on.
        var stopping = _jukeOn || _playing != null;
        if (stopping)
        {
            _jukeOn = false;
            if (_isLaunch)
            {
                // _hushed keeps MusicStep from restarting the launch song; it is cleared only once
                // neither a countdown nor a climb timeline is running.
                _hushed = true;
            }
        }
        else
        {
            _jukeOn = true;
            // The jukebox position is Now - _jukeAt in MusicStep, so a fresh press starts the song
            // at 0 s.
            _jukeAt = Now;
        }
        Say(stopping ? "JUKEBOX STOPPED" : "JUKEBOX: " + SongWord.ToUpperInvariant());
        MelonLogger.Msg("[StationShip] Music: jukebox " + (stopping ? "stop" : "play") + ", song " + SongWord);
        // Forces JukeDraw to repaint on the next LightStep instead of waiting up to half a second.
        _nextJuke = 0;
    }

    private void JukeHold(bool hold)
    {
        // Only the host pauses and resumes; the other ships follow its shared clock.
        if (!Boss)
        {
            return;
        }
        if (hold && _jukeOn)
        {
            // Movie on: keep the place, do not restart later.
            _jukeHeldPos = Now - _jukeAt;
            _jukeOn = false;
            _jukeHeld = true;
            MelonLogger.Msg($"[StationShip] Music: jukebox paused for the movie at {_jukeHeldPos:F1} s");
        }
        else if (!hold && _jukeHeld)
        {
            _jukeHeld = false;
            _jukeOn = true;
            // Shifting _jukeAt back by the held time makes Now - _jukeAt resume where it stopped:
            // paused at 42.0 s and resumed at Now 500 gives _jukeAt 458, so the song carries on
            // from 42.0 s.
            _jukeAt = Now - _jukeHeldPos;
            MelonLogger.Msg("[StationShip] Music: jukebox carries on after the movie");
        }
        _nextJuke = 0;
    }

    private void JukeNextSong()
    {
        // _choice is 1-based, so with 3 tracks this steps 1→2, 2→3 and 3→1, because 3 % 3 is 0.
        _choice = (_choice % _tracks.Count) + 1;
        _jukeAt = Now;
        _nextJuke = 0;
        // Saves the new song through StationMod, and MusicShare passes it on; _jukeAt was reset so
        // it plays from 0 s.
        StationMod.SetMusic(SongWord);
        MusicShare();
    }

    private void MusicLaunchToggle()
    {
        _launchOn = !_launchOn;
        StationMod.SetLaunchMusic(_launchOn);
        Say(_launchOn ? "LAUNCH MUSIC ON" : "LAUNCH MUSIC OFF");
        MelonLogger.Msg("[StationShip] Music: play at launch " + (_launchOn ? "ON" : "OFF"));
        _nextDraw = 0;
        _nextJuke = 0;
        MusicShare();
    }

    /// <summary>
    /// Sets the flag from outside, unlike the toggle; it neither calls StationMod.SetLaunchMusic
    /// nor shows a message.
    /// </summary>
    public void MusicLaunchSet(bool on)
    {
        _launchOn = on;
        _nextDraw = 0;
        _nextJuke = 0;
        MusicShare();
    }

    private void JukeLights()
    {
        // Wraps back to the first mode after the last one in SpeakerLight.Modes.
        _lightMode = (_lightMode + 1) % SpeakerLight.Modes.Length;
        StationMod.ShowLights(_lightMode);
        Say("LIGHTS: " + SpeakerLight.Modes[_lightMode]);
        _nextJuke = 0;
        MusicShare();
    }

    public void MusicVolumeSet(float v)
    {
        // Kept within 0..100. The shown value _sharedShown moves 30 per second toward it, so a
        // jump from 0 to 100 takes about 3.3 s on the screen.
        _sharedVol = Mathf.Clamp(v, 0, 100);
        _nextDraw = 0;
        _nextJuke = 0;
        MusicShare();
    }

    public void LightsSet(int mode, int color)
    {
        // Stored as given with no range check, unlike the cycling in JukeLights.
        _lightMode = mode;
        _lightColor = color;
        _nextJuke = 0;
        MusicShare();
    }

    // One shared music message, sim clock, song, lights and volume.
    private void MusicMessage(float clock, Vector3 lights, float choice, float volume)
    {
        // The song arrives as a float and is truncated. An id of 0 or less carries no song, so the
        // local choice stays as it is.
        int id = (int)choice;
        if (id > 0)
        {
            int at = _tracks.FindIndex(t => t.Id == id);
            bool missing = at < 0;
            // Logged only when the song first goes missing. While it is missing, _choice keeps its
            // old value and JukeDraw shows NOT ON THIS PC.
            if (missing && !_missing)
            {
                MelonLogger.Msg("[StationShip] Music: the lobby is playing a song that isn't in my folder");
            }
            _missing = missing;
            if (at >= 0)
            {
                // Turns the list index back into the 1-based _choice.
                _choice = at + 1;
            }
            // Brings the repaint forward to within 0.1 s, but never pushes back one already due
            // sooner.
            _nextJuke = Mathf.Min(_nextJuke, Time.time + 0.1f);
        }
        // The 0.01 tolerance skips redraws for a volume that only differs by float noise.
        if (Mathf.Abs(volume - _sharedVol) > 0.01f)
        {
            _sharedVol = volume;
            StationMod.ShowMusicVolume(volume);
            _nextDraw = 0;
        }
        // Lights, LaunchOffFlag plus mode means launch music off on the host.
        int packed = (int)lights.x;
        // The host adds LaunchOffFlag to the light mode when its launch music is off. Mode 2 with
        // launch off arrives as LaunchOffFlag + 2 and decodes to off and mode 2. This holds only
        // while every mode is below LaunchOffFlag.
        bool launchOn = packed < LaunchOffFlag;
        if (launchOn != _launchOn)
        {
            _launchOn = launchOn;
            StationMod.SetLaunchMusic(launchOn);
            _nextDraw = 0;
        }
        _lightMode = launchOn ? packed : packed - LaunchOffFlag;
        _lightColor = (int)lights.y;
        // The local light clock keeps running in LightStep, and it is snapped to the host's only
        // when more than 0.3 s apart, so small network jitter doesn't make the patterns jump.
        if (Mathf.Abs(lights.z - _lightClock) > 0.3f)
        {
            _lightClock = lights.z;
        }
        // A non-negative clock is the host's song position; storing the arrival time lets
        // MusicStep move it forward. NotPlaying stops the following, and any other negative value
        // leaves _farWant as it was.
        if (clock >= 0)
        {
            _farWant = true;
            _farMusicPos = clock;
            _farMusicAt = Now;
        }
        else if (clock == NotPlaying)
        {
            _farWant = false;
        }
    }

    // Whole mix, with a clock so the host's speakers and mine start together, way off falls back to "now".
    private void StartAll(Track t, float pos)
    {
        // If dspTime throws, at stays 0 and timed stays false, so every source plays at once.
        double at = 0;
        bool timed = false;
        try
        {
            // A touch ahead of now, so both ships' speakers leave together.
            at = AudioSettings.dspTime + 0.12f;
            timed = true;
        }
        catch
        {
            // No audio system yet, play at once.
        }
        void StartOn(AudioSource s)
        {
            // Each source gets the same scheduled time, which keeps the big source and every
            // speaker aligned with each other.
            s.clip = t.Clip;
            if (timed)
            {
                s.PlayScheduled(at);
            }
            else
            {
                s.Play();
            }
            // The seek is set after the play call, so the source plays from pos rather than from
            // 0.
            s.time = pos;
        }
        // MusicStep waits more than 1 s after this before it starts again, because a scheduled
        // source is not yet isPlaying.
        _startedAt = Now;
        StartOn(_big);
        foreach (AudioSource s in _spkMusic)
        {
            StartOn(s);
        }
    }

    private void StopAll()
    {
        _big.Stop();
        foreach (AudioSource s in _spkMusic)
        {
            s.Stop();
        }
        // Clearing _playing and the fade means the next wanted song starts fresh with a new
        // fade-in.
        _playing = null;
        _musicFade = 0;
    }

    // Every frame, where in the song, when to start, how loud each speaker is.
    private void MusicStep()
    {
        if (_tracks.Count == 0 || _big == null)
        {
            return;
        }
        float dt = Time.deltaTime;
        // Only the shown volume is smoothed; this is what JukeDraw prints and what goes into the
        // mix.
        _sharedShown = Mathf.MoveTowards(_sharedShown, _sharedVol, 30 * dt);
        // The song's timeline, -1 means no host supplies one.
        float toLift = -1;
        float sinceLift = -1;
        // One timeline is picked, in this order. Loading with auto on and a positive rate gives a
        // computed time to liftoff, a countdown gives _cnt, a climb that is not yet flat gives
        // _climbT since liftoff, and with PrefMusicDirect a pending launch time or the sim's climb
        // clock is used.
        if (_run == Run.Load && _auto && _rate > 0)
        {
            toLift = MusicTiming.ToLift(_tt, StationMod.CraneSpeed, CountFrom);
        }
        else if (_run == Run.Count)
        {
            toLift = _cnt;
        }
        else if (_run == Run.Climb && !_flatDone)
        {
            sinceLift = _climbT;
        }
        else if (StationMod.PrefMusicDirect.Value)
        {
            if (_pending == Go.Launch && _goAt > 0)
            {
                toLift = Mathf.Max(0, _goAt - Time.time);
            }
            else if (Sim.Phase == ShipPhase.Climb)
            {
                sinceLift = Sim.Clock;
            }
        }
        // Nothing counting down any more, let the hush go.
        if (toLift < 0 && sinceLift < 0)
        {
            // The hush set by JukePlay only lasts until this launch timeline is over.
            _hushed = false;
        }
        Track t = Current;
        bool ready = t != null && t.Ready();
        bool want = false;
        bool launching = false;
        float pos = 0;
        // The launch song needs a current track, launch music on, and no hush.
        if (t != null && _launchOn && !_hushed)
        {
            if (toLift >= 0 || sinceLift >= 0)
            {
                // Pos turns the timeline and the track's Drop into a song position, and a negative
                // result counts as not yet in the song.
                pos = MusicTiming.Pos(t.Drop, toLift, sinceLift);
                // A track that isn't loaded has no length to trust, so only pos >= 0 is checked; a
                // loaded one stops counting 0.1 s before its end.
                bool inSong = pos >= 0 && (!ready || pos < t.Length - 0.1f);
                want = inSong;
                launching = inSong;
                // The launch song takes the speakers.
                if (launching)
                {
                    // The jukebox flag is cleared, so the jukebox does not come back by itself
                    // after the launch song.
                    _jukeOn = false;
                }
            }
        }
        // _liftSaid limits the liftoff log line to once per climb.
        if (sinceLift < 0)
        {
            // A new countdown, the liftoff line may be said again.
            _liftSaid = false;
        }
        else if (!_liftSaid && launching)
        {
            _liftSaid = true;
            MelonLogger.Msg($"[StationShip] MUSIC at liftoff: {t.Word}, song at {pos:F2} s, drop at {t.Drop:F2} s");
        }
        // Jukebox.
        if (!launching && _jukeOn && t != null)
        {
            if (!ready)
            {
                // While the clip loads, _jukeAt moves along with Now, so pos stays 0 and the song
                // starts from its beginning once ready. A failed file is left alone and is handled
                // below.
                if (t.File == null || !t.File.Failed)
                {
                    _jukeAt = Now;
                }
            }
            pos = Now - _jukeAt;
            // At the end of a song only the host moves on, and return skips the rest of this
            // frame. The other ships stop wanting here and wait for the host's next song.
            if (ready && pos >= t.Length - 0.1f)
            {
                if (Boss)
                {
                    // The host moves on to the next song.
                    JukeNextSong();
                    return;
                }
            }
            else
            {
                want = true;
            }
            // A file that can't be read switches the jukebox off for good, not just for this
            // frame.
            if (t.File != null && t.File.Failed)
            {
                _jukeOn = false;
                want = false;
                Say("CAN'T READ THAT SONG");
            }
        }
        // Tell the lobby, the host says what to play.
        if (Time.time >= _nextMusicNet || want != _wantWas)
        {
            // Sends every 1 s while wanting and every 5 s otherwise, and at once when want flips.
            // When nothing is wanted it sends NotPlaying so the others stop following.
            _nextMusicNet = Time.time + (want ? 1 : 5);
            if (ArkNet.InLobby && Boss)
            {
                ArkNet.SendRun(Root, MusicStage, want ? pos : NotPlaying, LightWord, ChoiceId, _sharedVol);
            }
        }
        _wantWas = want;
        // Follow the host's clock, moved on by the time since its message.
        if (_farWant && Now - _farMusicAt < 3.5f && t != null)
        {
            pos = _farMusicPos + (Now - _farMusicAt);
            want = pos >= 0 && (!ready || pos < t.Length - 0.1f);
        }
        if (want)
        {
            // _isLaunch is only updated while wanting, so a fade-out keeps the kind of music that
            // was playing.
            _isLaunch = launching;
        }
        if (want)
        {
            if (_playing != t)
            {
                // A different track cuts the old one at once instead of fading it.
                StopAll();
                _playing = t;
            }
            // Starts only when loaded, silent and more than 1 s since the last start; this gives
            // the scheduled start 0.12 s ahead time to begin without a restart every frame.
            if (ready && !_big.isPlaying && Now - _startedAt > 1)
            {
                StartAll(t, pos);
                _nextDrift = Time.time + 1;
                MelonLogger.Msg($"Music: playing {t.Word.ToLowerInvariant()}, volume {_sharedVol:F0}");
                MelonLogger.Msg($"[StationShip] Music: {t.Word} from {pos:F2} s of {t.Length:F0} s, drop at {t.Drop:F2} s, {_spkMusic.Count} speakers, my volume {StationMod.PrefMusicMine.Value:F0}, {(launching ? "launch" : "jukebox")}");
            }
            else if (ready && Time.time >= _nextDrift)
            {
                // Steering around can stall the loaded stream, line it back up, say how far out it was.
                _nextDrift = Time.time + 1;
                float off = _big.time - pos;
                // Restarts from pos only when the big source is more than MusicTiming.Drift away
                // from where it should be.
                if (_big.isPlaying && Mathf.Abs(off) > MusicTiming.Drift)
                {
                    StartAll(t, pos);
                    MelonLogger.Msg($"[StationShip] MUSIC: back in step, it was {off:+0.00;-0.00} s out");
                }
            }
            // Fades in over 1.5 s.
            _musicFade = Mathf.MoveTowards(_musicFade, 1, dt / 1.5f);
            _musicPos = pos;
        }
        else if (_playing != null)
        {
            // From full volume a launch song fades over 5 s and a jukebox song over 0.6 s.
            _musicFade = Mathf.MoveTowards(_musicFade, 0, dt / (_isLaunch ? 5f : 0.6f));
            // Keep counting, the light rings and tank keep moving while the mix fades.
            _musicPos += dt;
            // Also stops when the big source has ended by itself.
            if (_musicFade <= 0 || !_big.isPlaying)
            {
                MelonLogger.Msg("[StationShip] MUSIC: faded out");
                StopAll();
            }
        }
        if (_playing == null)
        {
            return;
        }
        // A voice line dips the whole mix.
        bool speaking = Time.time < _voiceFree;
        // Dips toward MusicTiming.Duck while a voice line plays and comes back over 0.4 s.
        _duck = Mathf.MoveTowards(_duck, speaking ? MusicTiming.Duck : 1, dt / 0.4f);
        // _inside takes 0.5 s to go from 0 to 1 or back.
        _inside = Mathf.MoveTowards(_inside, Aboard() ? 1 : 0, dt * 2);
        float mix = MusicTiming.Mix(_sharedShown, StationMod.PrefMusicMine.Value, _musicFade, _duck);
        // The launch song moves from the big source to the speakers once the crew are aboard.
        _big.volume = _isLaunch ? mix * (1 - _inside) : 0;
        // In Unity a lower number is a higher priority, so the big source gives way to other
        // sounds while it is silent. The priority is written only when it changes.
        int pr = _big.volume > 0.001f ? 16 : 250;
        if (_big.priority != pr)
        {
            _big.priority = pr;
        }
        float v = _isLaunch ? mix * _inside : mix;
        foreach (AudioSource s in _spkMusic)
        {
            s.volume = v;
        }
        MusicCheck(v);
    }

    // In-game check for the ride up, logs what the speakers are doing.
    private void MusicCheck(float volume)
    {
        // Runs at most every 4 s and only with a tracked head.
        if (Time.time < _nextMusicCheck || Player.Head == null)
        {
            return;
        }
        _nextMusicCheck = Time.time + 4;
        // Only while the ship is in the air or a run is on.
        float rise = Hull.position.y - Lift - Root.position.y;
        if (rise < 3 && _run == Run.None)
        {
            return;
        }
        try
        {
            Vector3 head = Player.Head.position;
            Vector3 ears = head;
            string listener = "?";
            try
            {
                // Where the game actually listens, the enabled listener nearest the head.
                Il2CppReferenceArray<UnityEngine.Object> all = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<AudioListener>());
                float best = float.MaxValue;
                foreach (UnityEngine.Object o in all)
                {
                    AudioListener l = o.TryCast<AudioListener>();
                    if (l == null || !l.isActiveAndEnabled)
                    {
                        continue;
                    }
                    Vector3 d = l.transform.position - head;
                    float ds = d.sqrMagnitude;
                    if (ds < best)
                    {
                        best = ds;
                        ears = l.transform.position;
                    }
                }
                // The ears stay at the head when no enabled listener is found.
                listener = best < float.MaxValue ? $"{Mathf.Sqrt(best):F2} m from your head" : "none found";
            }
            catch (Exception ex)
            {
                listener = "unknown (" + ex.Message + ")";
            }
            int playing = 0;
            int virtualOnes = 0;
            float nearest = float.MaxValue;
            float nearMine = float.MaxValue;
            foreach (AudioSource s in _spkMusic)
            {
                if (s == null)
                {
                    continue;
                }
                if (s.isPlaying)
                {
                    playing++;
                }
                try
                {
                    // "Virtual" means the engine has silenced it although it was asked to play.
                    if (s.isVirtual)
                    {
                        virtualOnes++;
                    }
                }
                catch
                {
                    // Not every version exposes it.
                }
                Vector3 at = s.transform.position;
                nearest = Mathf.Min(nearest, (at - head).magnitude);
                nearMine = Mathf.Min(nearMine, (at - ears).magnitude);
            }
            // How many ship sounds are playing anywhere, to tell a dead sound system from one source gone quiet.
            int anyOn = 0;
            // Only active ship sources count, so zero here points at the whole sound system rather
            // than one speaker.
            foreach (AudioSource os in Root.GetComponentsInChildren<AudioSource>(false))
            {
                if (os != null && os.isPlaying)
                {
                    anyOn++;
                }
            }
            MelonLogger.Msg($"[StationShip] MUSIC CHECK: ship {rise:F0} m up, aboard {_inside:F2}, speakers playing {playing} of {_spkMusic.Count}, silenced by the engine {virtualOnes}, volume {volume:F2}, nearest speaker {nearest:F1} m from your head and {nearMine:F1} m from your ears (the listener is {listener}), big source {_big.volume:F2} at {(_big.transform.position - head).magnitude:F0} m, {anyOn} ship sounds playing");
        }
        catch (Exception e)
        {
            MelonLogger.Warning("[StationShip] music check: " + e.Message);
        }
    }

    private void JukeDraw()
    {
        if (_jukeScreen == null || Time.time < _nextJuke)
        {
            return;
        }
        // 196 is 14 squared, so near means within 14 m of the screen.
        bool near = Player.Head != null && (Player.Head.position - _jukeScreen.Quad.transform.position).sqrMagnitude < 196f;
        // The screen repaints 15 times a second when near with music playing, and otherwise every
        // 0.5 s.
        _nextJuke = Time.time + (near && _playing != null ? 1f / 15 : 0.5f);
        // Beyond 45 m from the hull nothing is drawn, but the next check is already scheduled.
        if (Player.Head == null || (Player.Head.position - Hull.position).sqrMagnitude > 45 * 45)
        {
            return;
        }
        Track t = Current;
        string name = _missing ? "NOT ON THIS PC" : SongWord.ToUpperInvariant();
        // A file with a running Job is still loading, which shows as LOADING.
        bool busy = t != null && t.File != null && t.File.Job != null;
        _jukeScreen.Clear();
        _jukeScreen.Page.TextMid(busy ? "LOADING" : _playing != null ? "NOW PLAYING" : "STOPPED", 100, 64, Amber, 1);
        // Names up to 16 characters use size 2; longer ones use size 1 and are cut at 32.
        if (name.Length <= 16)
        {
            _jukeScreen.Page.TextMid(name, 100, 54, Green, 2);
        }
        else
        {
            _jukeScreen.Page.TextMid(name.Length > 32 ? name.Substring(0, 32) : name, 100, 50, Green, 1);
        }
        _jukeScreen.Page.TextMid($"VOL {Mathf.RoundToInt(_sharedShown)}%  LAUNCH {(_launchOn ? "ON" : "OFF")}  EQ {ShipEq.PresetWord}", 100, 36, White, 1);
        EqBars(near);
        _jukeScreen.Show();
    }

    private Color SpeakerColor(int step)
    {
        // The step wraps to 0..7, and it uses the level and flash last stored by LightStep.
        return SpeakerLight.At(_lightMode, step % 8, _lightClock, _lightLevel, _lightFlash, _lightColor);
    }

    // Speaker rings and the fish tank lights.
    private void LightStep()
    {
        // The clock advances every frame even when painting is skipped, so the patterns stay on
        // time.
        _lightClock += Time.deltaTime;
        JukeDraw();
        if (Time.time < _nextLight || _rings[0] == null)
        {
            return;
        }
        // Paints at 20 times a second, and only within 90 m of the hull.
        _nextLight = Time.time + 1f / 20;
        // Around the ship, no point painting them otherwise.
        if (Player.Head == null || (Player.Head.position - Hull.position).sqrMagnitude > 90 * 90)
        {
            return;
        }
        float level = -1;
        float flash = 0;
        if (_playing != null && _musicFade > 0.01f)
        {
            // Level stays -1 when nothing is playing or the mix has faded out.
            level = MusicTiming.Level(_playing.Env, _musicPos);
            float from = _musicPos - _playing.Drop;
            if (_isLaunch && from >= 0 && from < 1.5f)
            {
                // The launch song's drop flashes from 1 down to 0 over 1.5 s; 0.75 s after the
                // drop the flash is 0.5.
                flash = 1 - from / 1.5f;
            }
        }
        _lightLevel = level;
        _lightFlash = flash;
        for (int i = 0; i < _rings.Length; i++)
        {
            _rings[i].SetColor(ColorId, SpeakerLight.At(_lightMode, i, _lightClock, level, flash, _lightColor));
        }
        // The same lamps on the fish tank, if they are linked.
        if (StationMod.PrefTankLedLink.Value)
        {
            // The tank uses the same colour as ring 0.
            _fishTank?.SetLeds(SpeakerLight.At(_lightMode, 0, _lightClock, level, flash, _lightColor));
        }
    }

    // Ship voice lines onto the speakers too, only while aboard and only the ship's own clips.
    private bool VoiceOnSpeakers(string name, AudioClip clip)
    {
        // Returning false tells the caller that nothing was played on the speakers.
        if (clip == null || _spkVoice.Count == 0 || !name.StartsWith("ship_") || !Aboard())
        {
            return false;
        }
        foreach (AudioSource s in _spkVoice)
        {
            // PlayOneShot lets a voice line overlap the music and other lines on the same source.
            s.PlayOneShot(clip);
        }
        MelonLogger.Msg($"[StationShip] VOICE Say_{name}: on {_spkVoice.Count} speakers");
        return true;
    }

    // Button pad.
    // True while the same hand holds another key.
    public bool PadBusyHand(ButtonGate.Entry e, bool left)
    {
        // With no pad set up, no hand counts as busy.
        if (_padKeys == null)
        {
            return false;
        }
        foreach (PadKey k in _padKeys)
        {
            if (k.Held && k.HeldLeft == left && k.E != e)
            {
                return true;
            }
        }
        return false;
    }

    public float PadGap(ButtonGate.Entry e)
    {
        PadKey k = PadOf(e);
        // Hold keys for the current face get no gap, and every other key gets the slow gap.
        if (k == null || !PadHoldKey(k.K, _a.GetBool("Fly")))
        {
            return ButtonGate.SlowRefireGap;
        }
        return 0;
    }

    private static bool PadHoldKey(int k, bool fly)
    {
        // On the fly face every key except 8 and 9 is a hold key; on the aim face only keys 0 to 5
        // are.
        return fly ? k != 8 && k != 9 : k <= 5;
    }

    // Speed steps 0..4, saved across runs.
    internal static int PadSpeedStep
    {
        // Falls back to step 2 when the preference is missing. The setter saves at once.
        get => Mathf.Clamp(StationMod.PrefPadSpeed?.Value ?? 2, 0, 4);
        set
        {
            StationMod.PrefPadSpeed.Value = Mathf.Clamp(value, 0, 4);
            MelonPreferences.Save();
        }
    }

    // Aim steps 0..2, saved across runs.
    internal static int PadAimStep
    {
        // Falls back to step 1 when the preference is missing.
        get => Mathf.Clamp(StationMod.PrefAimStep?.Value ?? 1, 0, 2);
        set
        {
            StationMod.PrefAimStep.Value = Mathf.Clamp(value, 0, 2);
            MelonPreferences.Save();
        }
    }

    // The pad's keys with both faces each, its screen and its lights.
    private void PadSetup()
    {
        try
        {
            Transform pad = null;
            // Inactive children are searched too, so a hidden pad is still found.
            foreach (Transform t in Root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "FlightPad")
                {
                    pad = t;
                    break;
                }
            }
            if (pad == null)
            {
                MelonLogger.Msg("[StationShip] no button pad on this ship (a pack older than 1.6.2)");
                return;
            }
            var keys = new List<PadKey>();
            for (int k = 0; k < PadRules.Keys.Length; k++)
            {
                Transform bt = pad.Find("Btn_FP_" + PadRules.Keys[k]);
                // Any missing child makes a later call throw, and the catch leaves the pad unused.
                Transform cap = bt.Find("Cap");
                var p = new PadKey
                {
                    K = k,
                    Cap = cap,
                    CapHome = cap.localPosition,
                    Fly = cap.Find("FaceFly").gameObject,
                    Aim = cap.Find("FaceAim").gameObject
                };
                foreach (GameObject f in new[] { p.Fly, p.Aim })
                {
                    MeshRenderer r = f.GetComponent<MeshRenderer>();
                    // Reading .material gives the renderer its own copy. The shared original is
                    // kept so PadDispose can put it back and destroy the copy.
                    _padRestore.Add((r, r.sharedMaterial));
                    p.Lit.Add(r.material);
                }
                p.E = ButtonGate.AddMod(this, bt, "Btn_FP_" + PadRules.Keys[k]);
                keys.Add(p);
            }
            _padScreen = new Canvas(World.Deep(pad, "ModOverlay_FlightPad"), 232, 36, true);
            foreach (MeshRenderer r in World.Deep(pad, "FpRgb").GetComponentsInChildren<MeshRenderer>(true))
            {
                _padRestore.Add((r, r.sharedMaterial));
                _padRgb.Add(r.material);
            }
            MeshRenderer hub = World.Deep(pad, "FpHub").GetComponent<MeshRenderer>();
            _padRestore.Add((hub, hub.sharedMaterial));
            _padHub = hub.material;
            _padSnd = World.Deep(pad, "SndFpKey").gameObject;
            // The keys are published only after every part is found, so the other pad methods see
            // either no pad or a complete one.
            _padKeys = keys;
            _padT = pad;
            MelonLogger.Msg($"[StationShip] button pad ready: {keys.Count} keys, follows FLY / AIM, speed {PadRules.SpeedNames[PadSpeedStep]}, aim {PadRules.AimNames[PadAimStep]}");
        }
        catch (Exception e)
        {
            // Entries already added to _padRestore stay, so PadDispose still restores them.
            _padKeys = null;
            MelonLogger.Warning("[StationShip] button pad not found or incomplete: " + e.Message);
        }
    }

    private void PadDispose()
    {
        // Turns collisions back on for every pair that PadIgnore switched off.
        PadIgnore(false, false);
        _padNear.Clear();
        _padNearDone = false;
        _padScreen?.Dispose();
        foreach ((MeshRenderer r, Material m) in _padRestore)
        {
            try
            {
                if (r != null)
                {
                    Material clone = r.sharedMaterial;
                    r.sharedMaterial = m;
                    // Anything other than the saved original is the copy made in PadSetup, so it
                    // is destroyed.
                    if (clone != null && clone != m)
                    {
                        UnityEngine.Object.Destroy(clone);
                    }
                }
            }
            catch
            {
                // The object is already gone.
            }
        }
        _padRestore.Clear();
        _padRgb.Clear();
        _padKeys = null;
        _padBits = 0;
    }

    // A hand holding a key passes through the console parts round the pad, until it lets go.
    private void PadIgnore(bool left, bool right)
    {
        // Nothing happens when the state is unchanged and either no hand is holding or less than 1
        // s has passed. While a key is held, the pairs are rebuilt each second so new hand
        // colliders are picked up.
        if (left == _padIgnoreL && right == _padIgnoreR && (!(left || right) || Time.time < _padNextIgnore))
        {
            return;
        }
        // Every call that gets this far first switches all old pairs back on.
        foreach ((Collider hand, Collider box) in _padIgnored)
        {
            try
            {
                if (hand != null && box != null)
                {
                    Physics.IgnoreCollision(hand, box, false);
                }
            }
            catch
            {
                // The hand or the ship went in the meantime.
            }
        }
        _padIgnored.Clear();
        bool had = _padIgnoreL || _padIgnoreR;
        _padIgnoreL = left;
        _padIgnoreR = right;
        _padNextIgnore = Time.time + 1f;
        // Which console parts are near the pad, only when a hand is in one, only this ship's.
        if ((left || right) && !_padNearDone && _padT != null)
        {
            _padNearDone = true;
            // A box 0.105 m behind the pad in its local z, with half extents scaled by the pad's
            // world scale. Triggers are ignored, and only colliders under this ship's Root are
            // kept.
            int n = Physics.OverlapBoxNonAlloc(
                _padT.TransformPoint(new Vector3(0f, 0f, -0.105f)),
                Vector3.Scale(new Vector3(0.24f, 0.21f, 0.145f), _padT.lossyScale),
                PadHits, _padT.rotation, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                if (PadHits[i] != null && PadHits[i].transform.IsChildOf(Root) && !_padNear.Contains(PadHits[i]))
                {
                    _padNear.Add(PadHits[i]);
                }
            }
        }
        if ((!left && !right) || _padNear.Count == 0)
        {
            // Logs only when a hand had been passing through before.
            if (had)
            {
                MelonLogger.Msg("[StationShip] PAD: hands touch the console again");
            }
            return;
        }
        int pairs = 0;
        foreach ((bool use, Hand h) in new[] { (left, Player.LeftHand), (right, Player.RightHand) })
        {
            if (!use || h == null)
            {
                continue;
            }
            // Each active, non-trigger hand collider is paired with each nearby part: 3 hand
            // colliders and 4 parts make 12 pairs.
            foreach (Collider hand in h.transform.GetComponentsInChildren<Collider>(false))
            {
                if (hand == null || hand.isTrigger)
                {
                    continue;
                }
                foreach (Collider box in _padNear)
                {
                    if (box == null)
                    {
                        continue;
                    }
                    Physics.IgnoreCollision(hand, box, true);
                    _padIgnored.Add((hand, box));
                    pairs++;
                }
            }
        }
        // Logged only when the pass-through starts, not on the once-a-second refresh.
        if (!had)
        {
            MelonLogger.Msg($"[StationShip] PAD: the hand holding a key passes through {_padNear.Count} console parts round the pad ({pairs} pairs) until it lets go");
        }
    }

    private PadKey PadOf(ButtonGate.Entry e)
    {
        // A linear search; it returns null when there is no pad or the entry isn't a pad key.
        if (_padKeys != null)
        {
            foreach (PadKey k in _padKeys)
            {
                if (k.E == e)
                {
                    return k;
                }
            }
        }
        return null;
    }
}
