using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader;
using MelonLoader.Utils;

namespace StationShip;

/// <summary>Your own videos: drop files into the Movies folder and they're on the wall to pick.
/// Everyone in the lobby needs the same file in their own folder to see it (the name is what travels).</summary>
internal static class MovieFiles
{
    /// <summary>What the player opens (it decodes these itself).</summary>
    public static readonly string[] Exts = { ".mp4", ".m4v", ".mov", ".webm", ".wmv", ".avi", ".asf", ".mpg", ".mpeg", ".3gp" };

    /// <summary>
    /// Names keeps the display order; Paths maps a name to its file, ignoring case, so two names
    /// differing only in case count once.
    /// </summary>
    public static readonly List<string> Names = new();
    private static readonly Dictionary<string, string> Paths = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The Movies folder in MelonLoader's userdata.</summary>
    public static string Folder => Path.Combine(MelonEnvironment.UserDataDirectory, "MeridianArk", "Movies");

    private const string Readme = @"MERIDIAN ARK - MOVIES FOLDER

Put your own video files in THIS folder, then in BoneMenu: Station Ship > Movies > Refresh movies folder.
They play on the big screen in the movie corner (the quiet room behind the garden's plant racks, walk in from the living quarters).

BEST: MP4 files with H.264 video and AAC sound, 720p or 1080p. Almost every video converter and phone makes these.
ALSO WORK (usually): .m4v, .mov (H.264), .webm (VP8), .wmv, .avi
DON'T WORK: .mkv files, and H.265/HEVC video unless Windows has the free HEVC extension installed. 4K is too heavy for VR: use 1080p.
To fix one that won't play: convert it to MP4 (H.264 + AAC) with HandBrake (free), preset 'Fast 1080p30'.

Long movies (3 hours and more) are fine: they play straight from the file, nothing is loaded all at once.

PLAYING WITH FRIENDS: everyone who wants to watch needs the SAME file, with the SAME file name, in their own Movies folder.
The ship plays it at the same moment for everyone who has it; anyone without it sees MOVIE NOT FOUND.
Nothing is ever sent over the internet: only the file's name and the play position.
";

    public static void Refresh()
    {
        Names.Clear();
        Paths.Clear();
        try
        {
            // Creates the folder and a readme on first use, so the player knows where to put
            // files.
            Directory.CreateDirectory(Folder);
            var readme = Path.Combine(Folder, "README.txt");
            if (!File.Exists(readme)) File.WriteAllText(readme, Readme);
            foreach (var file in Directory.GetFiles(Folder))
            {
                var ext = Path.GetExtension(file);
                // The extension test is case-blind: "Film.MP4" is listed.
                if (Array.IndexOf(Exts, ext.ToLowerInvariant()) < 0) continue;
                var id = Path.GetFileName(file);
                // A name already present, in any case, is skipped and the first one found kept.
                if (Paths.ContainsKey(id)) continue;
                Paths[id] = file;
                Names.Add(id);
            }
            // Sorted so every player with the same files sees the same order.
            Names.Sort(StringComparer.OrdinalIgnoreCase);
            MelonLogger.Msg($"[StationShip] movies: {Names.Count} in {Folder}");
        }
        catch (Exception e) { MelonLogger.Warning("[StationShip] movies folder: " + e.Message); }
    }

    /// <summary>The full path for a movie the lobby asked for, or null when it isn't in this folder.</summary>
    public static string Find(string id) =>
        !string.IsNullOrEmpty(id) && Paths.TryGetValue(id, out var path) && File.Exists(path) ? path : null;
}
