// Stand-in for BoneLib's Hooking: game events a mod subscribes to, raised by the host.
using System;

namespace BoneLib
{
    // The level that was loaded.
    public struct LevelInfo
    {
        public string title;

        public LevelInfo(string title) { this.title = title; }
    }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;

        // Raised by the host when it has loaded a level (after making the player's rig).
        public static void RaiseLevelLoaded(LevelInfo level) { OnLevelLoaded?.Invoke(level); }
    }
}
