using System;

namespace StationShip
{
    /// <summary>The small timing and ordering rules that lobby sync shares between its parts.</summary>
    public static class NetRules
    {
        /// <summary>How long after a hand touched the ship a trigger still counts as its press.</summary>
        public const float PressWindow = 1f;

        /// <summary>True, and the next chance moved on by <paramref name="gap"/>, when <paramref name="next"/> has passed.</summary>
        public static bool Debounce(ref float next, float now, float gap)
        {
            if (now < next) return false;
            next = now + gap;
            return true;
        }

        /// <summary>Is <paramref name="seq"/> later than <paramref name="last"/>: counts wrap at 65535, so half the circle ahead is newer.</summary>
        public static bool Newer(ushort seq, ushort last) => (short)(seq - last) > 0;

        public static bool PressedRecently(float lastInput, float now) => now - lastInput <= PressWindow;

        /// <summary>The rig that went away is this player's own: the level is over.</summary>
        public static bool LevelEnded(IntPtr gone, IntPtr mine) => gone != IntPtr.Zero && gone == mine;
    }
}
