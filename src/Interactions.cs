using HarmonyLib;
using MelonLoader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;

namespace StationShip
{
    // ------------------------------------------------------------ SpawnPatch

    // Every pooled spawn is handed to World.Seen.
    [HarmonyLib.HarmonyPatch(typeof(Poolee), "OnSpawnEvent")]
    internal static class SpawnPatch
    {
        public static void Postfix(Poolee __instance)
        {
            // Errors are swallowed so the game's spawn event never fails because of the mod.
            try { World.Seen(__instance); }
            catch { }
        }
    }

    // ------------------------------------------------- RigStepPatch -------

    // Every physics step of the local rig, while a ship is moving.
    [HarmonyLib.HarmonyPatch(typeof(RigManager), "FixedUpdate")]
    internal static class RigStepPatch
    {
        public static void Prefix(RigManager __instance)
        {
            // Only the local rig's step drives the ships, and only while one moves or is in a run.
            if (__instance != BoneLib.Player.RigManager || !World.AnyMoving) return;
            StationMod.Guard(World.PhysicsStep);
        }
    }

    // ------------------------------------------------------------- TalkMic

    // BONELAB Fusion opens the microphone named by its Input Device setting: during a ship
    // call that setting is moved to the chosen device, and put back when the call ends.
    // SAME AS FUSION MIC is on the list and leaves that setting alone.
    internal static class TalkMic
    {
        private const string Category = "BONELAB Fusion";
        private const string Setting = "Input Device";
        private const string SameAsFusion = "Same as Fusion mic";

        private static BoneLib.BoneMenu.Page _page;
        private static System.Collections.Generic.Dictionary<string, BoneLib.BoneMenu.FunctionElement> Rows
            = new System.Collections.Generic.Dictionary<string, BoneLib.BoneMenu.FunctionElement>();
        /// <summary>
        /// Written only when Begin switches; End writes it back.
        /// </summary>
        private static string _restore;      // what their preference said before
        /// <summary>
        /// Null means no switch is in effect, and Active reads that.
        /// </summary>
        private static string _using;        // what the mic is on right now
        private static float _silentUntil;    // after GiveUp: no switching before this time

        public static bool Active { get { return _using != null; } }

        public static string Current
        {
            get { return _using ?? "Fusion's mic"; }  
        }

        // One row per device, plus one that leaves Fusion's setting alone.
        public static void Menu(BoneLib.BoneMenu.Page parent)
        {
            _page = parent.CreatePage("Ship microphone", UnityEngine.Color.green, 0, true);
            _page.CreateFunction("Refresh list", UnityEngine.Color.gray, Refresh);
            // Empty value stands for leaving Fusion's setting alone; Begin does nothing for it.
            Row(SameAsFusion, "");
            Refresh();
        }

        public static void Refresh()
        {
            try
            {
                foreach (string d in UnityEngine.Microphone.devices)
                    Row(d, d);                                       // label == value: every device gets a row, unknown ones included
                Marks();
            }
            catch (System.Exception e) { MelonLogger.Warning("[StationShip] can't list microphones: " + e.Message); }
        }

        private static void Row(string label, string value)
        {
            // Keyed by value, so a device listed twice gets one row.
            if (Rows.ContainsKey(value)) return;
            Rows[value] = _page.CreateFunction(label, UnityEngine.Color.white, delegate
            {
                StationMod.PrefTalkMic.Value = value;
                MelonPreferences.Save();
                Marks();
                MelonLogger.Msg("[StationShip] Ship microphone: " + label);
            });
        }

        private static void Marks()
        {
            string want = StationMod.PrefTalkMic.Value;
            foreach (var kv in Rows)
            {
                // The empty key is labelled SameAsFusion.
                string n = kv.Key.Length == 0 ? SameAsFusion : kv.Key;
                kv.Value.ElementName = (kv.Key == want ? "> " : "") + n;
                kv.Value.ElementColor = kv.Key == want ? UnityEngine.Color.green : UnityEngine.Color.white;
            }
        }

        private static MelonPreferences_Entry<string> Entry()
        {
            MelonPreferences_Category c = MelonPreferences.GetCategory(Category);
            return c != null ? c.GetEntry<string>(Setting) : null;
        }

        public static void Begin()
        {
            // Does nothing while a switch is active or during the quiet time after GiveUp.
            if (_using != null || UnityEngine.Time.time < _silentUntil) return;
            string want = StationMod.PrefTalkMic.Value;
            if (string.IsNullOrEmpty(want)) return;
            try
            {
                MelonPreferences_Entry<string> e = Entry();
                if (e == null) return;                                // Fusion's setting is not there
                if (e.Value == want) return;                          // they already chose it themselves: leave it, and do not hand it back later
                bool found = false;
                foreach (string d in UnityEngine.Microphone.devices) if (d == want) found = true;
                if (!found) { MelonLogger.Warning("[StationShip] Ship microphone not found: " + want + ". Using Fusion's mic."); return; }
                _restore = e.Value;
                // The device Fusion had open is stopped before the setting moves, so the new one
                // can be opened.
                UnityEngine.Microphone.End(_restore);
                e.Value = want;
                _using = want;
                MelonLogger.Msg("[StationShip] TALK mic: " + want);
            }
            catch (System.Exception ex) { MelonLogger.Warning("[StationShip] couldn't switch the mic: " + ex.Message); }
        }

        // Hands the mic back and stays off it for a minute.
        public static void GiveUp() { _silentUntil = UnityEngine.Time.time + 60f; End(); }

        public static void End()
        {
            if (_using == null) return;
            string device = _using;
            // Cleared before the restore, so even a failed switch-back is not tried again.
            _using = null;                                          // Active drops first
            try
            {
                MelonPreferences_Entry<string> e = Entry();
                if (e == null) return;
                UnityEngine.Microphone.End(device);
                e.Value = _restore;                                   // straight back to their own setting, whatever it was
                MelonLogger.Msg("[StationShip] TALK mic: back to Fusion's mic");
            }
            catch (System.Exception ex) { MelonLogger.Warning("[StationShip] couldn't switch the mic back: " + ex.Message); }
        }
    }
}
