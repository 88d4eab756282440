/*
 * End-to-end tests that drive the loaded mod through menu commands and ship button touches, then
 * check its printed output, the ship's audio and video components and the saved settings file.
 * Begin makes a fresh user-data folder, points the songs-folder setting at its Music folder, loads
 * a level and spawns a ship. End deletes the songs, runs restore commands, refreshes the list and
 * puts the setting back. Begin and End share their state through two static fields, so Begin must
 * run before any Folder or Files call. Each test resets in a finally block whatever cycling items
 * it changed, because the mod stays loaded for later tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using StationShipHost;
using UnityEngine;
using UnityEngine.Video;
using Xunit;
using static StationShip.Tests.HostSession;

namespace StationShip.Tests
{
    // Launch music, speakers, jukebox, equalizer, movies and the PC screen through the host's menu
    // and the ship's buttons; songs and movies are tiny files in the test's own user-data folder.
    [Collection("Host")]
    public class MusicMoviesAndPcScreenTests
    {
        /// <summary>
        /// Menu page paths. An item is addressed as its page path followed by its label.
        /// </summary>
        private const string Music = "Station Ship/Launch music/", Movies = "Station Ship/Movies/",
            Pc = "Station Ship/PC screen/", Eq = "Station Ship/Equalizer/";

        // Frames, with a little real time for a worker thread, until the mod has printed this.
        private static string Until(string what, string all)
        {
            // Sleeps 10 ms per frame so a worker can finish, and gives up after 10 s. It returns
            // whatever output it gathered, so the caller's assertion reports what was missing.
            for (var t = System.Diagnostics.Stopwatch.StartNew(); !all.Contains(what) && t.ElapsedMilliseconds < 10000;)
                all += Printed(() => { Thread.Sleep(10); Host.Frame(); });
            return all;
        }

        // Presses an item that cycles until it reads this.
        private static void Cycle(string page, string prefix, string want)
        {
            // Presses at most ten times, so an item that never shows the wanted label fails the
            // assertion below.
            for (int i = 0; i < 10 && Item(page, prefix).ElementName != want; i++) Printed(() => { Item(page, prefix).Press(); Host.Frame(); });
            Assert.Equal(want, Item(page, prefix).ElementName);
        }

        /// <summary>
        /// _ud is the current test's user-data folder and _songsWere is the songs-folder setting as
        /// it was before Begin. Begin sets both and End reads them.
        /// </summary>
        private static string _ud, _songsWere;

        /// <summary>
        /// Creates the folder if it is missing and returns its full path, under MeridianArk in the
        /// user-data folder.
        /// </summary>
        private static string Folder(string name) => Directory.CreateDirectory(Path.Combine(_ud, "MeridianArk", name)).FullName;

        /// <summary>
        /// Each file holds only the text RIFF: enough to be listed by name, but no real media data.
        /// </summary>
        private static void Files(string folder, params string[] names) { foreach (string n in names) File.WriteAllText(Path.Combine(Folder(folder), n), "RIFF"); }

        // A user-data folder (the songs folder setting set to its Music), the mod, a level, a ship.
        private static GameObject Begin(params string[] songs)
        {
            _ud = NewUserData();
            GameObject ship = null;
            Printed(() =>
            {
                Host.Load();
                _songsWere = StationMod.PrefMusicFolder.Value;
                // The setting is pointed at this folder before the songs are written and the
                // refresh is pressed, so the first song list already includes them.
                StationMod.PrefMusicFolder.Value = Folder("Music");
                Files("Music", songs);
                Program.Run("press " + Music + "Refresh my songs folder");
                Host.LoadLevel("Music and movies", Program.PlayerAt);
                ship = SpawnShip();
            });
            return ship;
        }

        // Settings and an empty song list back (the mod stays loaded for other tests), an empty level.
        private static void End(params string[] restore)
        {
            Printed(() =>
            {
                // The songs are deleted before the refresh, so the list goes back to the pack
                // alone. The old songs-folder setting is restored last.
                Directory.Delete(Folder("Music"), true);
                foreach (string l in restore) Program.Run(l);
                Program.Run("press " + Music + "Refresh my songs folder");
                StationMod.PrefMusicFolder.Value = _songsWere;
            });
            Close(_ud);
        }

        [Fact]
        public void Song_CyclesThePackThenTheFolder_AndRefreshCountsTheFolder()
        {
            Begin();
            try
            {
                // Written after Begin, so these count only once Refresh is pressed. notes.txt is
                // not a song, so only two come from the folder.
                Files("Music", "Alpha.mp3", "beta.wav", "notes.txt");
                string refresh = Do("press " + Music + "Refresh my songs folder");
                // 4 songs minus 2 from the folder leaves 2 from the pack.
                Assert.Contains("Music: 4 songs, 2 from the folder", refresh);
                Assert.Contains("Meridian Ark: 2 songs in " + Folder("Music"), refresh);
                var seen = new string[4];
                // Four presses from HOUSE go to ORBIT, then to the folder songs (uppercased,
                // without extensions), then wrap back to HOUSE.
                Printed(() => { for (int i = 0; i < 4; i++) { Item(Music, "Song: ").Press(); seen[i] = Item(Music, "Song: ").ElementName; } });
                Assert.Equal(new[] { "Song: ORBIT", "Song: ALPHA", "Song: BETA", "Song: HOUSE" }, seen);
            }
            finally { End(); }
        }

        [Fact]
        public void LaunchDirect_PlaysTheSongOnlyWithBothSwitchesOn_WithItsDropAtLiftoff()
        {
            GameObject ship = Begin();
            try
            {
                // Neither the default switches, nor LAUNCH DIRECT on with Play at launch off,
                // start the song. Each try is aborted and given 50 frames to settle.
                Assert.DoesNotContain("Music: House from", Do("press Station Ship/LAUNCH DIRECT", "frames 50", "press Station Ship/ABORT", "frames 50"));
                Assert.DoesNotContain("Music: House from", Do("set " + Music + "Play on LAUNCH DIRECT too on", "set " + Music + "Play at launch off",
                    "press Station Ship/LAUNCH DIRECT", "frames 50", "press Station Ship/ABORT", "frames 50"));
                // The song starts 11 s in so that it reaches its 16 s drop at liftoff. With the
                // lift 5 s away, that matches MusicTiming.Pos: 16 − 5 = 11.
                string go = Do("set " + Music + "Play at launch on", "press Station Ship/LAUNCH DIRECT", "frames 300");
                Assert.Contains("House from 11.00 s of 180 s, drop at 16.00 s, 5 speakers, my volume 100, launch", go);
                Assert.Contains("MUSIC at liftoff: House, song at 16.00 s, drop at 16.00 s", go);
                // Every speaker (and the jukebox's) plays the song itself.
                AudioClip house = ship.transform.Find("Hull/LaunchMusic/Music_House").GetComponent<AudioSource>().clip;
                // Only sources named Music are checked. Each must hold the House clip and be
                // playing, and a failure names the source's parent.
                foreach (AudioSource s in ship.GetComponentsInChildren<AudioSource>().Where(a => a.name == "Music"))
                    Assert.True(s.clip == house && s.isPlaying, s.transform.parent.name);
            }
            finally { End("set " + Music + "Play on LAUNCH DIRECT too off"); }
        }

        [Fact]
        public void Jukebox_PlaysOnTheSpeakersAtBothVolumes_ChangesTheLights_AndStops()
        {
            GameObject ship = Begin();
            try
            {
                // The volumes are set after the jukebox starts, so the check shows they reach
                // sources that are already playing.
                string play = Do("touch Btn_JUKEPLAY", "set " + Music + "Volume, everyone (%) 50", "set " + Music + "My music volume (%) 40", "frames 100");
                Assert.Contains("House from 0.00 s of 180 s, drop at 16.00 s, 5 speakers, my volume 100, jukebox", play);
                // A factor of 1 and a duck of 1 leave just the two percentages combined. Each
                // source is compared to 3 decimals.
                float want = MusicTiming.Mix(50f, 40f, 1f, 1f);
                foreach (AudioSource s in ship.GetComponentsInChildren<AudioSource>().Where(a => a.name == "Music"))
                    Assert.Equal(want, s.volume, 3);
                Assert.Contains("LIGHTS: RAINBOW", Do("touch Btn_JUKELIGHTS"));
                // A second touch on the same button stops the jukebox.
                Assert.Contains("Music: jukebox stop, song House", Do("touch Btn_JUKEPLAY"));
            }
            finally
            {
                // Puts the lights back to PULSE TO MUSIC and the volumes to 80 and 100, so later
                // tests start from those values.
                Cycle(Music, "Speaker lights", "Speaker lights: PULSE TO MUSIC");
                End("set " + Music + "Volume, everyone (%) 80", "set " + Music + "My music volume (%) 100");
            }
        }

        [Fact]
        public void Speakers_FiltersFollowTheEffect_AndTheRingsShowTheSolidColor()
        {
            GameObject ship = Begin();
            try
            {
                Transform speakers = ship.transform.Find("Hull/Speakers");
                var filters = speakers.GetComponentsInChildren<AudioHighPassFilter>();
                // Eight high-pass filters, all switched together by the Speaker effect setting.
                Assert.Equal(8, filters.Length);
                Do("set " + Music + "Speaker effect off");
                Assert.All(filters, f => Assert.False(f.enabled));
                Do("set " + Music + "Speaker effect on");
                Assert.All(filters, f => Assert.True(f.enabled));

                Cycle(Music, "Speaker lights", "Speaker lights: SOLID COLOR");
                Cycle(Music, "Solid color", "Solid color: BLUE");
                // A few frames let the rings update. Each ring's material must then hold exactly
                // the color SpeakerLight.At returns for these arguments.
                Do("frames 5");
                Color blue = SpeakerLight.At(2, 0, 0f, -1f, 0f, 5);
                for (int i = 0; i < 8; i++)
                    Assert.Equal(blue, speakers.Find("SpkRing" + i).GetComponent<MeshRenderer>().material.GetColor("_BaseColor"));
            }
            finally
            {
                Cycle(Music, "Speaker lights", "Speaker lights: PULSE TO MUSIC");
                Cycle(Music, "Solid color", "Solid color: CYAN");
                End();
            }
        }

        [Fact]
        public void FolderSong_FailsToDecodeThroughItsErrorPath_AndThePackStillPlays()
        {
            Begin("tiny.wav");
            try
            {
                // Two presses go HOUSE to ORBIT to TINY. The read failure arrives later, so Until
                // keeps stepping frames until the error text shows.
                string fail = Until("CAN'T READ THAT SONG", Do("press " + Music + "Song: HOUSE", "press " + Music + "Song: ORBIT", "touch Btn_JUKEPLAY"));
                Assert.Contains("JUKEBOX: TINY", fail);
                // In the test host the decoder can't load ole32.dll, which sends the song down the
                // mod's error path.
                Assert.Contains("[WARNING] [StationShip] Music: can't read tiny: Unable to load shared library 'ole32.dll'", fail);
                Assert.Contains("CAN'T READ THAT SONG", fail);
                // After the failure the pack song still plays from the start.
                Cycle(Music, "Song: ", "Song: HOUSE");
                Assert.Contains("Music: House from 0.00 s", Do("frames 25", "touch Btn_JUKEPLAY"));
            }
            finally { End(); }
        }

        [Fact]
        public void Equalizer_PresetsBandsAndVolume_AreKeptInThePrefs_AndResetGoesFlat()
        {
            GameObject ship = Begin();
            try
            {
                // Pressing the preset item advances it, here from FLAT to BASS BOOST.
                Assert.Contains("set: BASS BOOST, BASS +8 LOW-MID +3 MID 0 HIGH-MID 0 TREBLE +1, volume 100%", Do("press " + Eq + "Preset: FLAT"));
                // Changing a band after picking CLUB/HOUSE turns the preset into CUSTOM, with MID
                // now at +5.
                Assert.Contains("set: CUSTOM, BASS +6 LOW-MID +2 MID +5 HIGH-MID +2 TREBLE +4, volume 70%",
                    Do("press " + Eq + "Presets/CLUB/HOUSE", "set " + Eq + "MID (dB) 5", "set " + Eq + "VOLUME (%) 70"));
                string cfg = File.ReadAllText(Path.Combine(_ud, "MelonPreferences.cfg"));
                // The settings file is read straight from disk. MID is saved as Eq2.
                Assert.True(cfg.Contains("Eq2 = 5") && cfg.Contains("EqVolume = 70") && cfg.Contains("EqPreset = \"CUSTOM\""));

                Assert.Contains("set: FLAT, BASS 0 LOW-MID 0 MID 0 HIGH-MID 0 TREBLE 0, volume 100%", Do("press " + Eq + "RESET (flat, volume 100%)"));
                Assert.Contains("EqPreset = \"FLAT\"", File.ReadAllText(Path.Combine(_ud, "MelonPreferences.cfg")));

                // A mixer without the volume parameter refuses it, and the mod says so.
                var mixer = Part(ship.transform, "Music").GetComponent<AudioSource>().outputAudioMixerGroup.audioMixer;
                // Exposed is the host mixer's parameter table. Without EqVol the reset is refused,
                // and the inner finally puts EqVol back before End.
                mixer.Exposed.Remove("EqVol");
                try { Assert.Contains("equalizer NOT set (the mixer refused a value): FLAT", Do("press " + Eq + "RESET (flat, volume 100%)")); }
                finally { mixer.Exposed["EqVol"] = 0f; }
            }
            finally { End(); }
        }

        [Fact]
        public void Movies_FolderWithReadme_EmptyHint_ThenPickPlayVolumeJumpScreenAndSound()
        {
            GameObject ship = Begin();
            try
            {
                // An empty movies folder gets a README written, and the pick menu shows the hint
                // instead of titles.
                Assert.Contains("0 movies in " + Folder("Movies"), Do("press " + Movies + "Refresh movies folder"));
                Assert.True(File.Exists(Path.Combine(Folder("Movies"), "README.txt")));
                Assert.Equal("(no movies: put files in UserData/MeridianArk/Movies)", Program.Run("menu " + Movies + "Pick a movie"));

                // The .mkv file is not listed, so the menu holds just Big Film.mp4 and clip.webm.
                Files("Movies", "Big Film.mp4", "clip.webm", "skip.mkv");
                Do("press " + Movies + "Refresh movies folder");
                Assert.Equal("Big Film.mp4\nclip.webm", Program.Run("menu " + Movies + "Pick a movie"));
                string run = Do("press " + Movies + "Pick a movie/clip.webm", "press " + Movies + "Play / pause", "set " + Movies + "Volume (%) 50",
                    "set " + Movies + "Jump to: hours 1", "set " + Movies + "Jump to: minutes 5", "press " + Movies + "Jump to that time",
                    "press " + Movies + "Screen on / off", "press " + Movies + "Screen on / off", "press " + Movies + "Movie sound: SCREEN ONLY");
                // Right after the pick, the movie plays from 0:00 at volume 80. A later report
                // shows it paused at 1:05:00 (the jump's hours and minutes), at volume 50 with the
                // screen off.
                Assert.Contains("op 9 (0.0): clip.webm, playing, at 0:00, rate 1, volume 80 %, screen on", run);
                Assert.Contains("op 8 (0.0): clip.webm, paused, at 1:05:00, rate 0, volume 50 %, screen off", run);

                // At the corner the ship's video player opens the file; its sound goes to the speakers.
                string corner = Do("touch Btn_MVPLAY");
                Assert.Contains("movie sound: WHOLE SHIP", corner);
                Assert.Contains("movie: opening clip.webm", corner);
                Assert.Equal(Path.Combine(Folder("Movies"), "clip.webm"), ship.GetComponentInChildren<VideoPlayer>().url);
            }
            finally
            {
                // Cycles the sound back to SCREEN ONLY, and End resets the volume and jump fields.
                Cycle(Movies, "Movie sound", "Movie sound: SCREEN ONLY");
                End("set " + Movies + "Volume (%) 80", "set " + Movies + "Jump to: hours 0", "set " + Movies + "Jump to: minutes 0");
            }
        }

        [Fact]
        public void PcScreen_ReportsTheMissingCapture_AndTheMonitorWhenOffStillDraws()
        {
            GameObject ship = Begin();
            try
            {
                Assert.Contains("Meridian Ark: PC screen is off", Do("press " + Pc + "Is it working?"));
                // Capture starts at 1280x720 and 15 fps, then fails later because user32.dll can't
                // be loaded in the host. Until waits for that failure before the status check.
                Assert.Contains("capture started, 1280x720 at 15 fps", Until("PC SCREEN UNAVAILABLE", Do("press " + Pc + "Show: whole desktop")));
                Assert.Contains("Ark: PC SCREEN UNAVAILABLE: DllNotFoundException: Unable to load shared library 'user32.dll'", Do("press " + Pc + "Is it working?"));

                // Each press moves a cycling item on one value: quality to 1920x1080, frame rate
                // from 15 to 20.
                Assert.Contains("capture started, 1920x1080 at 15 fps", Do("press " + Pc + "Quality: MEDIUM"));
                Assert.Contains("capture started, 1920x1080 at 20 fps", Do("press " + Pc + "Frames a second: 15"));
                // Listing windows fails too, which leaves only the Refresh entry in the window
                // menu.
                Assert.Contains("PC SCREEN: couldn't list windows", Do("press " + Pc + "Show: pick a window/Refresh the list"));
                Assert.Equal("Refresh the list", Program.Run("menu " + Pc + "Show: pick a window"));
                Do("press " + Pc + "PC screen: DESKTOP (press to turn off)");

                // The monitor's desktop (PcPanels) with the movie's banner, then without it.
                var screen = (Texture2D)ship.transform.Find("Hull/GamingPc/ModOverlay_PcMonitor").GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
                Assert.Contains("gaming PC monitor: DESKTOP (NO MOVIE - BONEMENU > MOVIES)", Do("press " + Pc + "Monitor when off: DESKTOP + SHIP STATUS", "frames 20"));
                Assert.Equal(new Color32(255, 70, 60, 255), screen.GetPixels32()[40 * 320 + 40]);
                // In MOVIE mode the line ends right after DESKTOP, and the same pixel changes
                // color.
                Assert.Contains("gaming PC monitor: DESKTOP" + Environment.NewLine, Do("press " + Pc + "Monitor when off: MOVIE", "frames 20"));
                Assert.Equal(new Color32(4, 7, 14, 255), screen.GetPixels32()[40 * 320 + 40]);
            }
            finally
            {
                // Cycles back to the values this test started from.
                Cycle(Pc, "Quality", "Quality: MEDIUM");
                Cycle(Pc, "Frames a second", "Frames a second: 15");
                Cycle(Pc, "Monitor when off", "Monitor when off: DESKTOP + SHIP STATUS");
                End();
            }
        }
    }
}
