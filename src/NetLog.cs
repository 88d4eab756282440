using System;
using System.IO;
using MelonLoader;
using MelonLoader.Utils;

namespace StationShip
{
    /// <summary>
    /// The netlog: every lobby line of this session, time-stamped, in MeridianArk/netlog.txt in
    /// MelonLoader's userdata. The file starts with the first line written to it (ArkBus writes
    /// from the first lobby event on) and each session starts it anew.
    /// </summary>
    internal static class NetLog
    {
        private static readonly object Gate = new object();
        private static StreamWriter _w;
        private static bool _failed;       // the file could not be opened: never tried again this session
        private static bool _closed;       // the game is quitting: nothing more is written

        /// <summary>The file, or "" while nothing has been written yet.</summary>
        public static string Path { get; private set; } = "";

        public static void Write(string line)
        {
            lock (Gate)
            {
                if (_closed || _failed) return;
                try
                {
                    if (_w == null) Open();
                    _w.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {UnityEngine.Time.time,9:F2}  {line}");
                }
                catch (Exception e)
                {
                    // One warning, then the lines are dropped for the rest of the session.
                    _failed = true;
                    MelonLogger.Warning("[StationShip] NET: can't write the netlog: " + e.Message);
                }
            }
        }

        private static void Open()
        {
            string folder = System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, "MeridianArk");
            Directory.CreateDirectory(folder);
            string file = System.IO.Path.Combine(folder, "netlog.txt");
            _w = new StreamWriter(file, false) { AutoFlush = true };   // a crash keeps every line up to it
            Path = file;
            _w.WriteLine($"Meridian Ark {StationMod.Version} netlog, started {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            MelonLogger.Msg("[StationShip] NET: netlog at " + file);
        }

        /// <summary>Flushes and closes the file; Path still says where it is.</summary>
        public static void Close()
        {
            lock (Gate)
            {
                _closed = true;
                if (_w == null) return;
                try { _w.Dispose(); } catch { }
                _w = null;
            }
        }
    }
}
