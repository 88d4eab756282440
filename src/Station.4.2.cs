using System;
using System.IO;
using MelonLoader;
using UnityEngine;

namespace StationShip;

sealed partial class Station : INetThing
{
    // ===================================================================
    // The movie corner: the video player, its panel and strips, and the
    // panel lights around it. The shared movie state decides what plays.
    // ===================================================================

    // what the movie screen shows when it can't play: null while the video plays
    string MovieVideo(bool near)
    {
        // An empty Id means no movie is chosen, so no lookup is made and file stays null.
        string file = _mv.Id.Length > 0 ? MovieFiles.Find(_mv.Id) : null;
        string msg = null;
        if (!_mv.ScreenOn) msg = "SCREEN OFF";
        else if (_mv.Id.Length == 0) msg = MovieFiles.Names.Count == 0 ? "NO MOVIES: ADD FILES TO USERDATA/MERIDIANARK/MOVIES" : "PRESS PLAY";
        else if (file == null) msg = "MOVIE NOT FOUND: " + _mv.Id;
        else if (_mvFailed && _mvUrl == file) msg = "CAN'T PLAY THIS FILE: CONVERT IT TO MP4 (H.264)";
        // Logged only when the message changes, so a message that holds for many frames is written
        // once.
        if (msg != null && msg != _mvMsgLogged)
        {
            _mvMsgLogged = msg;
            MelonLogger.Msg("[StationShip] movie screen: " + msg);
        }
        // A message, or nobody near, always hides the video, and the message itself is returned
        // for the screen to draw.
        if (msg != null || !near)
        {
            // nothing to show, or nobody near: pause, and let the player go when far
            try
            {
                if (_vpPlaying) { _vp.Pause(); _vpPlaying = false; }
                // Turning the player off when far drops the prepared file, so the next time
                // someone is near it is opened and prepared again from scratch.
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
            // A different file resets every per-file flag before Prepare, so a failure or length
            // from the last movie never carries over.
            if (_mvUrl != file)
            {
                _vpPlaying = false;
                _mvPrepared = false;
                _mvFailed = false;
                _mvLen = -1f;
                _mvUrl = file;
                _mvUrlId = _mv.Id;
                _mvPrepAt = Time.time;
                _vp.url = file;
                _vp.Prepare();
                MelonLogger.Msg("[StationShip] movie: opening " + _mv.Id);
            }
            if (!_mvPrepared)
            {
                if (!_vp.isPrepared)
                {
                    // After 25 s unprepared the file is marked failed once, which turns the screen
                    // message into the convert-to-MP4 hint, but it keeps returning LOADING until
                    // the next call sees the failed flag.
                    if (Time.time - _mvPrepAt > 25f && !_mvFailed)
                    {
                        _mvFailed = true;
                        MelonLogger.Warning("[StationShip] movie: " + _mv.Id + " didn't open in 25 s (format?)");
                    }
                    return "LOADING " + _mv.Id;
                }
                _mvPrepared = true;
                // The length is read once, when preparation finishes; until then it stays -1,
                // which MovieState.Now gets as "length unknown".
                _mvLen = (float)_vp.length;
                bool canSeek = true;
                // canSetTime can throw on some players, so a throw is read as seeking being
                // possible and the real test is left to SeekTo.
                try { canSeek = _vp.canSetTime; } catch { }
                MelonLogger.Msg($"[StationShip] movie: {_mv.Id} ready, {MovieState.Clock(_mvLen)} long, seeking {(canSeek ? "works" : "NOT possible for this file")}");
            }
            VideoShown(true);
            if (_mvAudio != null) _mvAudio.volume = _mv.Volume;
            float want = _mv.Now(Time.time, _mvLen);
            float rate = _mv.Rate;
            // Only an exact rate of 1 counts as playing; 0 is paused and any other rate is
            // scrubbing, both shown by seeking a paused picture.
            if (rate == 1f)
            {
                // playing: start it at the shared time, then put it back when it drifts
                if (!_vpPlaying)
                {
                    SeekTo(want);
                    _vp.Play();
                    _vpPlaying = true;
                    // The first drift check waits 2 s after Play so the player has time to start
                    // before its position is compared.
                    _mvNextSync = Time.time + 2f;
                }
                else if (Time.time >= _mvNextSync)
                {
                    _mvNextSync = Time.time + 1f;
                    float at = VideoTime();
                    // A position of -1 means it couldn't be read and is never corrected; only more
                    // than 1 s off the shared time is put back, checked once a second.
                    if (at >= 0f && Mathf.Abs(at - want) > 1f)
                    {
                        MelonLogger.Msg($"[StationShip] movie: {at - want:+0.0;-0.0} s off the shared time, put back");
                        SeekTo(want);
                    }
                }
            }
            else
            {
                // paused or scrubbing: the picture is moved by seeking
                if (_vpPlaying) { _vp.Pause(); _vpPlaying = false; }
                if (rate != 0f)
                {
                    if (Time.time >= _mvNextSeek)
                    {
                        // While scrubbing, seeks are at most five a second, so the player isn't
                        // flooded with position changes.
                        _mvNextSeek = Time.time + 0.2f;
                        SeekTo(want);
                    }
                }
                else if (Time.time >= _mvNextSeek)
                {
                    _mvNextSeek = Time.time + 0.5f;
                    float at = VideoTime();
                    // Paused, the picture is kept within 0.3 s of the shared time, checked every
                    // 0.5 s.
                    if (at >= 0f && Mathf.Abs(at - want) > 0.3f) SeekTo(want);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception marks the movie failed and is logged only once, until a new file
            // resets the flag.
            if (!_mvFailed)
            {
                _mvFailed = true;
                MelonLogger.Warning("[StationShip] movie player: " + ex.Message);
            }
        }
        return null;
    }

    void SeekTo(float t)
    {
        // After one failed seek every later seek is skipped for good, so the warning is logged
        // once and play and pause carry on.
        if (_mvSeekBroken) return;
        try { _vp.time = t; }
        catch (Exception ex)
        {
            _mvSeekBroken = true;
            MelonLogger.Warning("[StationShip] movie: the game can't move the video's position (" + ex.Message + "): rewind, fast forward and the shared sync are off, play and pause still work");
        }
    }

    // the video's position, or -1 when it can't be read
    float VideoTime()
    {
        try { return (float)_vp.time; }
        catch { return -1f; }
    }

    // the movie's panel and the strips on the screen, redrawn only when what they show changes
    void MovieScreens(string msg)
    {
        if (Time.time < _mvNextDraw) return;
        _mvNextDraw = Time.time + 0.1f;
        // The length is only trusted once a file is prepared; otherwise -1 hides the total time
        // and the progress bar.
        float len = _mvPrepared && _mvUrl.Length > 0 ? _mvLen : -1f;
        float at = _mv.Now(Time.time, len);
        string title = _mv.Id.Length > 0 ? Path.GetFileNameWithoutExtension(_mv.Id).ToUpperInvariant() : "MOVIE CORNER";
        // Titles longer than 26 characters are cut to 25 plus a dot, so a 40-character name shows
        // as 26 characters.
        if (title.Length > 26) title = title.Substring(0, 25) + ".";
        string clock = len > 0f ? MovieState.Clock(at) + " / " + MovieState.Clock(len) : _mv.Id.Length > 0 ? MovieState.Clock(at) : "";
        string state = _mv.Scrub > 0f ? $">> {_mv.Scrub:0}X" : _mv.Scrub < 0f ? $"<< {-_mv.Scrub:0}X" : _mv.Id.Length == 0 ? "" : _mv.Playing ? "PLAY" : "PAUSED";
        // The bar is kept in thousandths, so at 30 s of a 120 s movie it is 250 and the panel fill
        // is 192 * 250 / 1000 = 48 pixels.
        int bar = len > 0f ? Mathf.RoundToInt(at / len * 1000f) : -1;
        bool osd = Time.time < _mvOsdUntil;
        bool strips = msg != null || !_mv.Playing || _mv.Scrub != 0f || osd;
        // Everything drawn is folded into one key; volume goes in at tenths, so a change under 10
        // % doesn't trigger a redraw of the panel.
        string drawn = $"{msg}|{title}|{clock}|{state}|{bar}|{strips}|{Mathf.RoundToInt(_mv.Volume * 10f)}|{osd}";
        if (drawn == _mvDrawn) return;
        _mvDrawn = drawn;

        if (_mvPanel != null)
        {
            var pg = _mvPanel.Page;
            _mvPanel.Clear();
            // A message over 30 characters takes two lines of up to 32 each, in place of the
            // title, state and clock.
            if (msg != null && msg.Length > 30)
            {
                pg.Text(msg.Substring(0, Math.Min(32, msg.Length)), 3, 36, MvRed, 1);
                pg.Text(msg.Length > 32 ? msg.Substring(32, Math.Min(32, msg.Length - 32)) : "", 3, 26, MvRed, 1);
            }
            else
            {
                pg.Text(msg ?? title, 3, 36, msg != null ? MvRed : MvWhite, 1);
                pg.TextRight(state, 197, 36, MvCyan, 1);
                pg.Text(clock, 3, 24, MvWhite, 1);
                pg.TextRight($"VOL {Mathf.RoundToInt(_mv.Volume * 100f)}", 197, 24, MvDim, 1);
            }
            pg.Fill(4, 4, 192, 5, MvBar);
            if (bar >= 0) pg.Fill(4, 4, Mathf.Clamp(192 * bar / 1000, 0, 192), 5, MvCyan);
            _mvPanel.Show();
        }

        // the strips on the screen only show while paused, scrubbing, changed or with a message
        foreach (var strip in _mvStrips)
        {
            if (strip == null) continue;
            if (strip.Quad.activeSelf != strips) strip.Quad.SetActive(strips);
            if (!strips) continue;
            var sp = strip.Page;
            strip.Clear();
            // Each strip is filled with the background colour after Clear, before the text is
            // drawn on it.
            for (int i = 0; i < sp.Px.Length; i++) sp.Px[i] = MvBack;
            if (msg != null)
                sp.TextMid(msg.Length > 52 ? msg.Substring(0, 52) : msg, 160, 18, MvRed, 1);
            else
            {
                sp.Text(title, 4, 21, MvWhite, 1);
                sp.TextRight(clock, 316, 21, MvWhite, 1);
                if (state.Length > 0)
                    sp.TextMid(osd ? $"{state}  VOL {Mathf.RoundToInt(_mv.Volume * 100f)}" : state, 160, 21, MvCyan, 1);
                sp.Fill(4, 4, 312, 5, MvBar);
                if (bar >= 0) sp.Fill(4, 4, Mathf.Clamp(312 * bar / 1000, 0, 312), 5, MvCyan);
            }
            strip.Show();
        }
    }

    // the movie corner's panel lights, at 30 updates a second, in the chosen mode
    void MovieLights()
    {
        if (_mvRgb.Count == 0 || Time.time < _mvNextLight) return;
        _mvNextLight = Time.time + 1f / 30f;
        float t = Time.time;
        // The saved setting is clamped to 0-3, so an out-of-range value falls back to the dark
        // mode 3 instead of failing.
        int mode = Mathf.Clamp(StationMod.PrefPanelLights.Value, 0, 3);
        int n = _mvRgb.Count;
        for (int i = 0; i < n; i++)
        {
            Color c;
            switch (mode)
            {
                // Each light's hue is offset by its index over the count, so the colours spread
                // evenly round the corner and turn slowly together.
                case 0: c = Hue(t * 0.05f + (float)i / n, _mv.Playing ? 0.9f : 1.4f); break;
                case 1: c = _mv.Playing ? new Color(0.2f, 1.2f, 0.35f) : new Color(0.3f, 0.9f, 1.4f); break;
                case 2: c = SpeakerColor(i) * 1.2f; break;
                default: c = new Color(0.03f, 0.03f, 0.035f); break;
            }
            _mvRgb[i]?.SetColor(KpColor, c);
        }
    }

    // a movie picked from the list: the boss plays it, a guest asks the boss
    public void AskMovie(string name)
    {
        NoteInput();
        if (Boss)
        {
            // The boss feeds its own request in as if it had come over the air, so both paths go
            // through the same handling.
            AskIn("Movie", new float[] { 9f, 0f, 0f, 0f, 0f }, ArkBus.Me, name);
            return;
        }
        ArkBus.Core.Ask(Uid, "Movie", new float[] { 9f, 0f, 0f, 0f, 0f }, name);
    }

    // ===================================================================
    // Launch music and the jukebox: the ship's own songs and the ones in
    // the mod's folder, played on the big launch speaker and on every
    // room speaker, with the song, volume, lights and the play-at-launch
    // switch shared over the lobby.
    // ===================================================================

    Track Current => _missing || _choice <= 0 || _choice > _tracks.Count ? null : _tracks[_choice - 1];
    string SongWord => Current == null ? "NONE" : Current.Word;
    string MusicWord => _launchOn ? SongWord : "OFF";
    static float Now => Time.realtimeSinceStartup;

    void MusicSetup()
    {
        try
        {
            var lm = World.Deep(Root, "LaunchMusic");
            for (int i = 0; i < lm.childCount; i++)
            {
                var m = lm.GetChild(i);
                // Only children named Music_ are songs; the rest of the name after the
                // six-character prefix is the song's word.
                if (!m.name.StartsWith("Music_")) continue;
                var src = m.GetComponent<AudioSource>();
                // The first song's source is used as the big launch speaker.
                if (_big == null) _big = src;
                var t = new Track { Word = m.name.Substring(6), Clip = src.clip, Id = _tracks.Count + 1 };
                for (int k = 0; k < m.childCount; k++)
                {
                    var c = m.GetChild(k);
                    // A Drop_ child's number is in milliseconds: Drop_12500 puts the drop at 12.5
                    // s.
                    if (c.name.StartsWith("Drop_")) t.Drop = int.Parse(c.name.Substring(5)) / 1000f;
                    else if (c.name.StartsWith("Env_")) t.Env = c.name.Substring(4);
                }
                _tracks.Add(t);
            }
            AddFiles();

            var spk = World.Deep(Root, "Speakers");
            for (int i = 0; i < spk.childCount; i++)
            {
                var s = spk.GetChild(i);
                // SpkRing objects are the speaker lights, not speakers, and are skipped here.
                if (!s.name.StartsWith("Spk") || s.name.StartsWith("SpkRing")) continue;
                var spkm = s.Find("Music").GetComponent<AudioSource>();
                var spkv = s.Find("Voice").GetComponent<AudioSource>();
                _spkMusic.Add(spkm); _spkVoice.Add(spkv);
                FiltersOf(spkm); FiltersOf(spkv);
            }
            // The ring lights are fetched by index, so every SpkRing0 to SpkRing(n-1) must exist
            // or the whole setup fails into the catch.
            for (int i = 0; i < _rings.Length; i++)
                _rings[i] = spk.Find("SpkRing" + i).GetComponent<MeshRenderer>().material;
            // The jukebox setup reuses the ring materials just loaded, so it must come after them.
            JukeSetup();
            foreach (var m in _spkMusic)
                if (m != null) m.priority = 6;  // the music speakers keep their voices before other sounds
            _sharedVol = _sharedShown = StationMod.PrefMusicVolume.Value;
            _lightMode = StationMod.PrefLightMode.Value;
            _lightColor = StationMod.PrefLightColor.Value;
            _launchOn = StationMod.PrefMusicLaunch.Value;
            World.KnowSongs(_tracks.ConvertAll(t => t.Word));
            MusicFromPref(false);
            SpeakerEffect(StationMod.PrefSpeakerEffect.Value);

            MelonLogger.Msg($"[StationShip] Music: {_tracks.Count} songs ({SongBook.Songs.Count} from the folder), {_spkMusic.Count} speakers, song {SongWord}, at launch {(_launchOn ? "ON" : "OFF")}, shared volume {_sharedVol:F0}%, my volume {StationMod.PrefMusicMine.Value:F0}%");
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[StationShip] no launch music on this ship: " + ex);
        }
    }

    // The jukebox is a music speaker of its own (JukeSound's Music), lights
    // round it that share the speaker rings' materials, and its own screen.
    void JukeSetup()
    {
        try
        {
            var snd = World.Deep(Root, "JukeSound");
            // The jukebox speaker is added last to the music speakers, which is why its tone
            // settings are taken from the list's last entry.
            _spkMusic.Add(snd.Find("Music").GetComponent<AudioSource>());

            var glow = World.Deep(Root, "JukeGlow");
            for (int i = 0; i < _rings.Length; i++)
                glow.Find("JukeGlow" + i).GetComponent<MeshRenderer>().sharedMaterial = _rings[i];

            _jukeScreen = new Canvas(World.Deep(Root, "ModOverlay_Juke"), 200, 68, emit: true);

            // tone and filter for the speaker right under the jukebox
            ShipEq.Found(_spkMusic[_spkMusic.Count - 1]);
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[StationShip] no jukebox on this ship: " + ex.Message);
        }
    }

    // the folder's songs are added after the ship's own, so dropping songs
    // into the mod's folder adds to what arrived with the ship instead of
    // replacing it
    void AddFiles()
    {
        // undo the last counting so only songs still in the folder are added
        _tracks.RemoveAll(t => t.File != null);
        foreach (var s in SongBook.Songs)
            _tracks.Add(new Track { Word = s.Word, File = s, Id = s.Id, Clip = s.Clip, Env = s.Env });
    }

    // the folder changed (no restart needed)
    public void MusicRefresh()
    {
        string was = SongWord;
        AddFiles();
        World.KnowSongs(_tracks.ConvertAll(t => t.Word));
        // The chosen song is found again by its word, since adding files can move its position in
        // the list.
        int i = _tracks.FindIndex(t => t.Word == was);
        if (i >= 0) _choice = i + 1;
        else MusicFromPref(false);
        _nextJuke = 0;
        MelonLogger.Msg($"[StationShip] Music: {_tracks.Count} songs, {SongBook.Songs.Count} from the folder");
    }


    // The bought speaker effect: the filters on the speakers, turned on or
    // off together.
    public void SpeakerEffect(bool on)
    {
        foreach (var f in _spkFilters)
            if (f != null) f.enabled = on;
    }
    // which song is chosen, as its song id over the air
    int ChoiceId => Current == null ? 0 : Current.Id;

    // the lights as they go over the air: the light mode (plus the flag when
    // the launch music is off), the light colour and the lights' clock
    Vector3 LightWord => new Vector3(_lightMode + (_launchOn ? 0 : LaunchOffFlag), _lightColor, _lightClock);

    // Everything about the music the lobby must share, in one message: the
    // song, the launch switch, the lights and the volume. The boss sends it,
    // a guest asks the boss to.
    void MusicShare()
    {
        if (!ArkNet.InLobby) return;
        if (Boss) ArkNet.SendRun(Root, (byte)98, -2, LightWord, ChoiceId, _sharedVol);
        else
        {
            var lw = LightWord;
            Ask("MusicState", lw.x, lw.y, lw.z, ChoiceId, _sharedVol);
        }
    }
    public void MusicFromPref(bool share)
    {
        string want = StationMod.PrefMusic.Value;
        // With no saved match the first song is chosen, or none when there are no songs.
        _choice = _tracks.Count > 0 ? 1 : 0;
        _missing = false;
        for (int i = 0; i < _tracks.Count; i++) if (_tracks[i].Word == want) _choice = i + 1;
        _nextDraw = 0;
        _nextJuke = 0;
        if (_jukeOn) _jukeAt = Now;     // a song change starts the jukebox song again
        if (share) MusicShare();
    }
    void MusicNext()
    {
        if (_tracks.Count == 0) { Say("NO MUSIC IN THE PACK"); return; }
        // Steps through 1 to Count and wraps: with 3 songs, 3 goes back to 1.
        _choice = _choice % _tracks.Count + 1;
        _missing = false;
        StationMod.SetMusic(SongWord);
        Say("MUSIC: " + SongWord.ToUpperInvariant());
        if (_jukeOn) _jukeAt = Now;     // a song change starts the jukebox song again
        _nextDraw = 0;
        _nextJuke = 0;
        MusicShare();
    }
    // the 0-100 music volume knob, saved and shared on the lobby like the song
    void MusicVolume(int dir)
    {
        _sharedVol = MusicTiming.Step(_sharedVol, dir);
        StationMod.SetMusicVolume(_sharedVol);
        Say($"MUSIC VOLUME {_sharedVol:F0}%");
        _nextDraw = 0;
        _nextJuke = 0;
        MusicShare();
    }

    // jukebox play/stop: the song on its own clock; stopping it while the
    // launch music plays keeps the launch music quiet for this launch
    void JukePlay()
    {
        if (_tracks.Count == 0) { Say("NO MUSIC IN THE PACK"); return; }
        // A launch music that is playing also counts as on, so the switch stops it instead of
        // starting the jukebox over it.
        bool stop = _jukeOn || _playing != null;
        if (stop)
        {
            _jukeOn = false;
            if (_isLaunch) _hushed = true;      // the launch music stays quiet until this launch is over
        }
        else
        {
            _jukeOn = true;
            _jukeAt = Now;                       // starts the song at the top
        }
        Say(stop ? "JUKEBOX STOPPED" : "JUKEBOX: " + SongWord.ToUpperInvariant());
        MelonLogger.Msg("[StationShip] Music: jukebox " + (stop ? "stop" : "play") + ", song " + SongWord);
        _nextJuke = 0;
    }

    // The movie corner pauses the jukebox while a movie plays and sets it
    // back afterwards, at the same song position. Boss only.
    void JukeHold(bool hold)
    {
        if (!Boss) return;
        if (hold && _jukeOn)
        {
            // The position is kept as time since the song's start, so on release the start is set
            // back by the same amount.
            _jukeHeldPos = Now - _jukeAt;
            _jukeOn = false;
            _jukeHeld = true;
            MelonLogger.Msg($"[StationShip] Music: jukebox paused for the movie at {_jukeHeldPos:F1} s");
        }
        else if (!hold && _jukeHeld)
        {
            _jukeHeld = false;
            _jukeOn = true;
            _jukeAt = Now - _jukeHeldPos;        // carries on where it was stopped
            MelonLogger.Msg("[StationShip] Music: jukebox carries on after the movie");
        }
        _nextJuke = 0;
    }

    // the mixer's play-at-launch switch. Shared for everyone, like the song.
    void MusicLaunchToggle()
    {
        _launchOn = !_launchOn;
        StationMod.SetLaunchMusic(_launchOn);
        Say(_launchOn ? "LAUNCH MUSIC ON" : "LAUNCH MUSIC OFF");
        MelonLogger.Msg("[StationShip] Music: play at launch " + (_launchOn ? "ON" : "OFF"));
        _nextDraw = 0; _nextJuke = 0;
        MusicShare();
    }
    public void MusicLaunchSet(bool on) { _launchOn = on; _nextDraw = 0; _nextJuke = 0; MusicShare(); }
    void JukeLights()
    {
        _lightMode = (_lightMode + 1) % SpeakerLight.Modes.Length;
        StationMod.ShowLights(_lightMode);
        Say("LIGHTS: " + SpeakerLight.Modes[_lightMode]);
        _nextJuke = 0;
        MusicShare();
    }
    public void MusicVolumeSet(float v) { _sharedVol = Mathf.Clamp(v, 0f, 100f); _nextDraw = 0; _nextJuke = 0; MusicShare(); }
    public void LightsSet(int mode, int color) { _lightMode = mode; _lightColor = color; _nextJuke = 0; MusicShare(); }

    void MusicMessage(float clock, Vector3 lights, float choice, float volume)
    {
        // A choice of 0 means no song and leaves the local choice as it was.
        int c = (int)choice;
        if (c > 0)
        {
            int i = _tracks.FindIndex(t => t.Id == c);
            // a song this folder doesn't have: said once, and no song is chosen
            bool missing = i < 0;
            if (missing && !_missing) MelonLogger.Msg("[StationShip] Music: the lobby is playing a song that isn't in my folder");
            _missing = missing;
            if (i >= 0) _choice = i + 1;
            // The jukebox is checked again within 0.1 s without pushing back an earlier check
            // already due.
            _nextJuke = Mathf.Min(_nextJuke, Time.time + 0.1f);
        }
        if (Mathf.Abs(volume - _sharedVol) > 0.01f) { _sharedVol = volume; StationMod.ShowMusicVolume(volume); _nextDraw = 0; }
        int mode = (int)lights.x;
        // The launch switch rides on the light mode: values from LaunchOffFlag up mean launch
        // music off, with the real mode below the flag.
        bool on = mode < LaunchOffFlag;
        if (on != _launchOn) { _launchOn = on; StationMod.SetLaunchMusic(on); _nextDraw = 0; }
        _lightMode = on ? mode : mode - LaunchOffFlag;
        _lightColor = (int)lights.y;
        // The lights' clock is only taken when more than 0.3 s apart, so small network jitter
        // doesn't make the lights jump.
        if (Mathf.Abs(lights.z - _lightClock) > 0.3f) _lightClock = lights.z;
        if (clock >= 0f)
        {
            // the boss's song position, and when it arrived
            _farWant = true;
            _farMusicPos = clock;
            _farMusicAt = Now;
        }
        else if (clock == -1f)
        {
            _farWant = false;   // the boss's music stopped
        }
    }

    // --- playing -------------------------------------------------------

    void StartAll(Track t, float pos)
    {
        _startedAt = Now;
        // every speaker starts on the same DSP tick, so the speakers line up
        double at = 0;
        bool timed = false;
        // dspTime can fail, and then each speaker just plays at once without the shared start
        // tick.
        try { at = AudioSettings.dspTime + 0.12f; timed = true; } catch { }
        void eb(AudioSource s)
        {
            if (s == null) return;
            s.clip = t.Clip;
            // The start is kept 0.1 s before the end, so a late position never starts past the
            // clip.
            s.time = Mathf.Min(pos, Mathf.Max(0f, t.Length - 0.1f));
            s.volume = 0f;      // every update says what the volume is
            s.loop = false;     // a song is the length of it, never looping
            s.spatialBlend = 0f;
            s.bypassEffects = false;
            s.bypassReverbZones = true;
            s.maxDistance = 200f;
            if (timed) s.PlayScheduled(at);
            else s.Play();
        }
        eb(_big);
        foreach (var s in _spkMusic) eb(s);
    }
    void StopAll()
    {
        _big.Stop();
        foreach (var s in _spkMusic) s.Stop();
        _playing = null;
        _musicFade = 0;
    }

    void JukeNextSong()
    {
        // Needs at least one song; MusicStep only gets here when the song list isn't empty.
        _choice = _choice % _tracks.Count + 1;
        _jukeAt = Now;
        _nextJuke = 0;
        StationMod.SetMusic(SongWord);
        MusicShare();         // everyone hears the jukebox carry on
    }

    void MusicStep()
    {
        if (_tracks.Count == 0 || _big == null) return;
        float dt = Time.deltaTime;
        // the shown volume follows the shared one at one speed, scaled by
        // how long the frame took
        _sharedShown = Mathf.MoveTowards(_sharedShown, _sharedVol, 30f * dt);
        float pos = -1f, launch = -1f;
        if (_run == Run.Load && _auto && _rate > 0f) pos = MusicTiming.ToLift(_tt, StationMod.CraneSpeed, CountFrom); // on this ship's crane speed, timed to land on the mark
        else if (_run == Run.Count) pos = _cnt;      // the count, whatever the countdown length
        else if (_run == Run.Climb && !_flatDone) launch = _climbT;
        else if (StationMod.PrefMusicDirect.Value)
        {
            // No countdown or climb running here: the music follows a
            // pending launch or the sim's own climb.
            if (_pending == Go.Launch && _goAt > 0) pos = Mathf.Max(0f, _goAt - Time.time);
            else if (Sim.Phase == ShipPhase.Climb) launch = Sim.Clock;   // same clock the music's end is read from
        }
        // Hushing lasts until no launch is running, so stopping the music quiets one launch only.
        if (pos < 0f && launch < 0f) _hushed = false;       // no launch running: the next one may play its music again
        var t = Current;
        bool tr = t != null && t.Ready();                   // its clip is loaded
        bool play = false;
        bool launchNow = false;
        float p = 0f;
        if (t != null && _launchOn && !_hushed)
        {
            if (pos >= 0f || launch >= 0f)
            {
                // the song position timed so the drop lands on the liftoff
                p = MusicTiming.Pos(t.Drop, pos, launch);
                // A clip that isn't loaded yet has no trusted length, so only a negative position
                // stops it from counting as playing.
                play = p >= 0f && (!tr || p < t.Length - 0.1f);
                launchNow = play;
                if (launchNow) _jukeOn = false;   // the whole-ship launch music takes over
            }
        }
        if (launch < 0) _liftSaid = false;
        else if (!_liftSaid && launchNow)
        {
            _liftSaid = true;
            MelonLogger.Msg($"[StationShip] MUSIC at liftoff: {t.Word}, song at {p:F2} s, drop at {t.Drop:F2} s");
        }
        // the jukebox: its own song on its own clock, while no launch music
        // plays, until the song ends or the jukebox switch turns it off
        if (!launchNow && _jukeOn && t != null)
        {
            // While the clip loads the jukebox clock is held at the start, unless the file has
            // failed to load.
            if (!tr) { if (t.File == null || !t.File.Failed) _jukeAt = Now; }
            p = Now - _jukeAt;
            if (tr && p >= t.Length - 0.1f)
            {
                // the song's end: the boss goes on to the next song (and
                // everyone's jukebox follows over the air); a guest's
                // jukebox just waits for the boss's next song
                if (Boss) { JukeNextSong(); return; }
            }
            else play = true;
            if (t.File != null && t.File.Failed) { _jukeOn = false; play = false; Say("CAN'T READ THAT SONG"); }
        }
        // the boss shares the song position every second while playing,
        // every 5 s otherwise, and at once when it starts or stops
        if (Time.time >= _nextMusicNet || play != _wantWas)
        {
            _nextMusicNet = Time.time + (play ? 1f : 5f);
            if (ArkNet.InLobby && Boss) ArkNet.SendRun(Root, (byte)98, play ? p : -1f, LightWord, ChoiceId, _sharedVol);
        }
        _wantWas = play;
        // A fresh position from the boss replaces the local one, carried forward by the time since
        // it arrived.
        if (_farWant && Now - _farMusicAt < 3.5f && t != null)
        {
            p = _farMusicPos + (Now - _farMusicAt);
            play = p >= 0f && (!tr || p < t.Length - 0.1f);
        }
        if (play) _isLaunch = launchNow;
        if (play)
        {
            if (_playing != t) { StopAll(); _playing = t; }
            // Restarts are held off for 1 s after a start, since a scheduled start isn't playing
            // yet for its first 0.12 s.
            if (tr && !_big.isPlaying && Now - _startedAt > 1f) { StartAll(t, p); _nextDrift = Time.time + 1f; MelonLogger.Msg($"Music: playing {t.Word.ToLowerInvariant()}, volume {_sharedVol:F0}"); MelonLogger.Msg($"[StationShip] Music: {t.Word} from {p:F2} s of {t.Length:F0} s, drop at {t.Drop:F2} s, {_spkMusic.Count} speakers, my volume {StationMod.PrefMusicMine.Value:F0}, {(launchNow ? "launch" : "jukebox")}"); }
            // once a second: speakers more than 0.12 s off the song position
            // are started again at the right place
            else if (tr && Time.time >= _nextDrift)
            {
                _nextDrift = Time.time + 1f;
                float drift = _big.time - p;
                if (_big.isPlaying && Mathf.Abs(drift) > 0.12f) { StartAll(t, p); MelonLogger.Msg($"[StationShip] MUSIC: back in step, it was {drift:+0.00;-0.00} s out"); }
            }
            _musicFade = Mathf.MoveTowards(_musicFade, 1, dt / 1.5f);
            _musicPos = p;
        }
        else if (_playing != null)
        {
            // nothing to play: the launch music fades out over 5 s, the
            // jukebox over 0.6 s; a song that ended stops right away
            _musicFade = Mathf.MoveTowards(_musicFade, 0, dt / (_isLaunch ? 5f : 0.6f));
            _musicPos += dt;
            // A speaker that already stopped ends the song at once instead of waiting for the
            // fade.
            if (_musicFade <= 0f || !_big.isPlaying) { MelonLogger.Msg("[StationShip] MUSIC: faded out"); StopAll(); }
        }
        if (_playing == null) return;
        bool talking = Time.time < _voiceFree;
        _duck = Mathf.MoveTowards(_duck, talking ? 0.6f : 1f, dt / 0.4f);
        _inside = Mathf.MoveTowards(_inside, Aboard() ? 1f : 0f, dt * 2f);
        float full = MusicTiming.Mix(_sharedShown, StationMod.PrefMusicMine.Value, _musicFade, _duck);
        // the launch plays on the big speaker outside and on the room
        // speakers aboard, crossfaded by how far inside you are; the
        // jukebox only on the room speakers
        _big.volume = _isLaunch ? full * (1f - _inside) : 0f;
        // the big speaker only keeps a high priority while it is heard
        int prio = _big.volume > 0.001f ? 16 : 250;
        if (_big.priority != prio) _big.priority = prio;
        float rest = _isLaunch ? full * _inside : full;
        foreach (var s in _spkMusic) s.volume = rest;
        MusicCheck(rest);
    }
}
