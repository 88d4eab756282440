using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace StationShip;

/// <summary>The lobby's songbook: your own music, not anything of the game's.
/// One folder, the same on every player's computer (everyone in a lobby needs the same files there).
/// mp3, wav, m4a, flac and wma files are decoded whole on a worker thread the first time they're asked for, so the first play waits, every other one is instant.</summary>
internal static class SongBook
{
    /// <summary>Where the songs live (the player's setting).</summary>
    public static string Folder => StationMod.PrefMusicFolder.Value;

    public static readonly List<Song> Songs = new();

    public sealed class Song
    {
        public string Path;
        /// <summary>
        /// The file name without its extension, used as the clip name and in the log.
        /// </summary>
        public string Word;

        /// <summary>The identity that's shipped instead of the path, worked out from the bare file name.</summary>
        public int Id;
        public AudioClip Clip;

        /// <summary>The song's levels, worked out when the clip is read.</summary>
        public string Env;
        public Task<(SongFile.Pcm pcm, string env)> Job;
        public bool Failed;
    }

    /// <summary>Read the songs folder again; songs already known are kept as they are.</summary>
    public static void Refresh()
    {
        var next = new List<Song>();
        try
        {
            Directory.CreateDirectory(Folder);
            var files = Directory.GetFiles(Folder);
            // Sorted case-blind so the list has the same order on every player's computer.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                var ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext is not (".mp3" or ".wav" or ".m4a" or ".flac" or ".wma")) continue;
                // A song already known is reused as is, keeping its loaded clip and any running
                // read.
                var have = Songs.Find(s => s.Path == file);
                next.Add(have ?? new Song { Path = file, Word = Path.GetFileNameWithoutExtension(file), Id = SongFile.Id(Path.GetFileName(file)) });
            }
        }
        catch (Exception e) { MelonLoader.MelonLogger.Warning("[StationShip] can't read the songs folder: " + e.Message); }

        // The list is swapped only at the end; if reading the folder fails, the songs found so far
        // replace the old list.
        Songs.Clear();
        Songs.AddRange(next);
    }

    /// <summary>Start reading the song on a worker thread, and make its clip once that's done.</summary>
    /// <returns>True once the clip is ready to play.</returns>
    public static bool Ready(Song s)
    {
        if (s.Clip != null) return true;
        if (s.Failed) return false;

        if (s.Job == null)
        {
            var file = s.Path;
            // Only the decode runs on the worker thread; the clip is made on a later call, which
            // must come from the main thread.
            s.Job = Task.Run(() =>
            {
                var pcm = SongFile.Read(file);
                return (pcm, SongFile.Levels(pcm));
            });
            MelonLoader.MelonLogger.Msg("[StationShip] Music: reading " + s.Word);
            return false;
        }
        // Call this again each frame until it returns true or the song is marked failed.
        if (!s.Job.IsCompleted) return false;

        try
        {
            var (pcm, env) = s.Job.Result;
            var clip = AudioClip.Create(s.Word, pcm.Frames, pcm.Channels, pcm.Rate, false);
            // Unity needs the samples in an Il2Cpp array, so the managed array is copied into one.
            clip.SetData(new Il2CppStructArray<float>(pcm.Data), 0);
            // Kept from Unity's unused-asset sweep, so a loaded song survives scene changes.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            s.Clip = clip;
            s.Env = env;
            MelonLoader.MelonLogger.Msg($"[StationShip] Music: {s.Word} ready, {clip.length:F0} s, {pcm.Channels} channels, {pcm.Rate} Hz");
        }
        catch (Exception e)
        {
            // A song that fails once is never read again until the folder is refreshed with a new
            // Song for it.
            s.Failed = true;
            MelonLoader.MelonLogger.Warning("[StationShip] Music: can't read " + s.Word + ": " + (e.InnerException ?? e).Message);
        }
        s.Job = null;
        return s.Clip != null;
    }
}
