/*
 * Holds one ship's keypad state: whether the controls are locked, which player small ids have
 * typed the code, and each player's miss count and lockout deadline. Settings must run first,
 * because Check answers NotReady until then. Check then grants access or counts misses, and Has
 * and Allowed decide whether a player may act. The static name sets say which buttons, sends and
 * asks that decision gates. Flags packs the state booleans into one bit field.
 */
using System;
using System.Collections.Generic;


namespace StationShip
{
    // The keypad lock on the ship's controls: who may use them, the code, and the lockout after too many wrong tries.
    public sealed class KeyLock
    {
        public const int MaxFails = 3;
        public const int CodeLength = 4;
        public const float LockoutSecs = 30f;
        public const float OwnerWait = 10f;

        /// <summary>
        /// -1 means no owner. Allowed then requires even the owner id to be in Access while locked.
        /// </summary>
        public int Owner = -1;
        public bool Locked = true;
        public bool OwnerNeedsCode;
        /// <summary>
        /// Set by Lock and cleared by Unlock. While it is set, Has also makes the owner type the
        /// code, because it is ORed into ownerNeedsCode.
        /// </summary>
        public bool Sealed;
        public bool Ready;
        public ShockMode Trap = ShockMode.Hurt;
        public readonly HashSet<byte> Access = new HashSet<byte>();
        private string _code;
        private readonly Dictionary<byte, int> _fails = new Dictionary<byte, int>();
        private readonly Dictionary<byte, float> _outUntil = new Dictionary<byte, float>();

        private static readonly HashSet<string> LockedButtons = new HashSet<string>
        {
            "Btn_LAUNCHDIRECT", "Btn_LAUNCHTOWER", "Btn_LAND", "Btn_SETLZ", "Btn_FLY/AIM", "Btn_LOAD", "Btn_FIRE", "Btn_BEACON",
            "Btn_TGT", "Btn_NEAR", "Btn_FAR", "Btn_LASER", "Btn_WARHEAD", "Btn_SMALL", "Btn_MED", "Btn_LARGE", "Btn_HUGE",
            "Btn_WIDE", "Btn_NARROW", "Sw_ARM", "Sw_SAFETY", "Btn_BROADCAST", "Btn_WARNING", "Btn_WATCHED", "Btn_COUNT",
            "Btn_TALK", "Btn_AIREJECT", "Btn_PODLAUNCH", "Btn_PODRETURN", "Btn_PODRETURNOUT"
        };
        private static readonly HashSet<string> LockedSends = new HashSet<string>
        {
            "Launch", "TowerGo", "TowerLoad", "LandCmd", "SetLz", "SwFLY", "SwARM", "SwSAFETY", "AirEject", "PodLaunch",
            "PodReturn", "PodReturnOut", "Pilot"
        };
        private static readonly HashSet<string> LockedAsks = new HashSet<string>
        {
            "Launch", "TowerGo", "TowerLoad", "Land", "Stop", "AirEject", "PodLaunch", "PodReturn"
        };

        public static bool ValidCode(string s)
        {
            if (s == null || s.Length != CodeLength) return false;
            foreach (char c in s)
                if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>
        /// Anything that is not exactly four ASCII digits falls back to the default code, so _code
        /// is always valid once Settings has run.
        /// </summary>
        public static string Clean(string s) => ValidCode(s) ? s : "1234";

        public void Settings(string code, bool lockOnSpawn, bool ownerNeedsCode, ShockMode trap = ShockMode.Hurt)
        {
            // Only the first call resets Locked, Sealed and the access list. Later calls change
            // the code, the owner rule and the trap but keep everyone who is already in.
            bool first = !Ready;
            _code = Clean(code);
            OwnerNeedsCode = ownerNeedsCode;
            Trap = trap;
            Ready = true;
            if (first)
            {
                Locked = lockOnSpawn;
                Sealed = false;
                Access.Clear();
            }
        }

        public bool Has(int who) => Allowed(Locked, Owner, OwnerNeedsCode || Sealed, Access, who);

        public static bool Allowed(bool locked, int owner, bool ownerNeedsCode, ICollection<byte> access, int who)
        {
            // When unlocked, everyone passes. When locked, the owner passes freely only if owner
            // >= 0 and no code is required of them; anyone else needs an id in 0..255 that is
            // listed in access. For example, locked with owner 2 and no code rule: who 2 passes,
            // and who 5 must be in access.
            if (locked && (who != owner || owner < 0 || ownerNeedsCode))
                return who >= 0 && who < 256 && access.Contains((byte)who);
            return true;
        }

        public float LockedOutFor(byte who, float now)
        {
            float until;
            return _outUntil.TryGetValue(who, out until) && until > now ? until - now : 0f;
        }

        public int TriesLeft(byte who)
        {
            int fails;
            return MaxFails - (_fails.TryGetValue(who, out fails) ? fails : 0);
        }

        public KeyResult Check(byte who, string typed, float now)
        {
            // The lockout is checked before Ready and before the code, so a locked-out player gets
            // LockedOut even when they type the right code.
            if (LockedOutFor(who, now) > 0f) return KeyResult.LockedOut;
            if (!Ready) return KeyResult.NotReady;
            if (ValidCode(typed) && typed == _code)
            {
                _fails.Remove(who);
                // A correct code clears the misses even when the player already had access.
                if (Has(who)) return KeyResult.AlreadyIn;
                Access.Add(who);
                return KeyResult.Granted;
            }
            int before;
            int fails = (_fails.TryGetValue(who, out before) ? before : 0) + 1;
            // The third miss in a row resets the count and starts a 30-second lockout, after which
            // the player has three tries again. For example, misses one and two return Wrong, and
            // miss three returns Tripped.
            if (fails >= MaxFails)
            {
                _fails.Remove(who);
                _outUntil[who] = now + LockoutSecs;
                return KeyResult.Tripped;
            }
            _fails[who] = fails;
            return KeyResult.Wrong;
        }

        public void Lock()
        {
            Locked = true;
            Sealed = true;
            Access.Clear();
        }

        public void Unlock()
        {
            Locked = false;
            Sealed = false;
            Access.Clear();
        }

        public bool Remove(byte who) => Access.Remove(who);

        public void Left(byte who)
        {
            Access.Remove(who);
            _fails.Remove(who);
            _outUntil.Remove(who);
        }

        /// <summary>
        /// The bits are 1 for Locked, 2 for owner-needs-code or Sealed, 4 for Ready and 8 for
        /// Sealed. For example, locked, sealed and ready gives 1|2|4|8 = 15.
        /// </summary>
        public uint Flags => (uint)((Locked ? 1 : 0) | (OwnerNeedsCode || Sealed ? 2 : 0) | (Ready ? 4 : 0) | (Sealed ? 8 : 0));

        public static bool LockedButton(string name, bool outside)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Every button whose name starts with Knob_SPEED is gated. The open/close button is
            // gated only when outside is true.
            if (name.StartsWith("Knob_SPEED")) return true;
            if (name == "Btn_OPEN/CLOSE") return outside;
            return LockedButtons.Contains(name);
        }

        public static bool LockedSend(string name) => name != null && LockedSends.Contains(name);

        public static bool LockedAsk(string name) => name != null && LockedAsks.Contains(name);
    }
}
