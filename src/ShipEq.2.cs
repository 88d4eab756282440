/*
 * Keeps equalizer settings in MelonPreferences and pushes them to the AudioMixer of the first
 * music source routed through a mixer group. Init creates the entries and must come before Menu.
 * Found captures the mixer and applies. Menu builds BoneMenu sliders and preset buttons whose
 * callbacks write preferences and call Save, which saves and re-applies. SetPreset moves the
 * sliders with _quiet set so their callbacks do not turn the preset into CUSTOM. EqRules holds the
 * dB arithmetic and preset table.
 */
using System;
using System.Linq;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using UnityEngine.Audio;

namespace StationShip
{
    // ---------------------------------------------------------------------
    // The equalizer: five bands and a master volume on the ship music's
    // mixer. Every machine keeps its own.
    // ---------------------------------------------------------------------
    internal static class ShipEq
    {
        private static MelonPreferences_Entry<float>[] _band;
        private static MelonPreferences_Entry<float> _vol;
        private static MelonPreferences_Entry<string> _preset;
        private static AudioMixer _mixer;       // set once the music source is found
        private static FloatElement[] _items;
        private static FloatElement _volItem;
        private static FunctionElement _presetItem;
        /// <summary>
        /// _quiet mutes slider callbacks while SetPreset moves them; _said limits the
        /// unrouted-music message to one.
        /// </summary>
        private static bool _quiet, _said;

        public static void Init(MelonPreferences_Category cat)
        {
            _band = new MelonPreferences_Entry<float>[EqRules.Bands.Length];
            for (int k = 0; k < _band.Length; k++)
                _band[k] = cat.CreateEntry("Eq" + k, 0f, "Equalizer " + EqRules.Bands[k] + " (dB, -12 to +12)");
            _vol = cat.CreateEntry("EqVolume", 100f, "Equalizer master volume (%)");
            _preset = cat.CreateEntry("EqPreset", "FLAT", "Equalizer preset last picked");
        }

        /// <summary>
        /// Clamped to ±12 dB; 0 before Init.
        /// </summary>
        public static float Db(int band) { return _band == null ? 0f : EqRules.Clamp(_band[band].Value); }
        public static string PresetWord { get { return _preset == null ? "FLAT" : _preset.Value; } }

        // The first music source with a mixer group hands over its mixer.
        public static void Found(AudioSource musicSource)
        {
            // Only the first mixer found is kept; later calls do nothing.
            if (_mixer != null || musicSource == null) return;
            try
            {
                var grp = musicSource.outputAudioMixerGroup;
                if (grp == null) { if (!_said) { _said = true; MelonLogger.Msg("[StationShip] equalizer: this ship's music isn't routed through the EQ (a pack older than 1.5.0)"); } return; }
                _mixer = grp.audioMixer;
                Apply();
            }
            catch (Exception e) { MelonLogger.Warning("[StationShip] equalizer: " + e.Message); }
        }

        public static void Apply()
        {
            // Does nothing until both Init and Found have run.
            if (_mixer == null || _band == null) return;
            try
            {
                bool ok = true;
                for (int k = 0; k < _band.Length; k++)
                {
                    // The same value goes to both parameters of the band; squared it equals
                    // BandGain. At +12 dB each is 10^0.3, about 2.0.
                    float f = EqRules.HalfGain(_band[k].Value);
                    ok &= _mixer.SetFloat("EqB" + k + "a", f);
                    ok &= _mixer.SetFloat("EqB" + k + "b", f);
                }
                // 50 % gives 20·log10(0.5), about -6 dB; 0.1 % or less gives -80 dB.
                ok &= _mixer.SetFloat("EqVol", EqRules.VolumeDb(_vol.Value));
                // AudioMixer.SetFloat returns false for a parameter the mixer does not expose; the
                // log then says so but still lists the stored values.
                MelonLogger.Msg("[StationShip] equalizer " + (ok ? "set" : "NOT set (the mixer refused a value)")
                    + ": " + PresetWord + ", "
                    + string.Join(" ", System.Linq.Enumerable.Range(0, _band.Length)
                        .Select(b => EqRules.Bands[b] + " " + _band[b].Value.ToString("+0;-0;0")).ToArray())
                    + ", volume " + _vol.Value.ToString("0") + "%");
            }
            catch (Exception e) { MelonLogger.Warning("[StationShip] equalizer: " + e.Message); }
        }

        public static void Menu(Page page)
        {
            var eq = page.CreatePage("Equalizer", new Color(0.4f, 1f, 0.9f));
            _presetItem = eq.CreateFunction("Preset: " + PresetWord, Color.yellow, () => NextPreset());
            _items = new FloatElement[_band.Length];
            for (int k = 0; k < _band.Length; k++)
            {
                // A per-iteration copy, so each slider callback writes its own band.
                var band = k;
                _items[k] = eq.CreateFloat(EqRules.Bands[band] + " (dB)", Color.cyan, _band[band].Value, 1f,
                    EqRules.MinDb, EqRules.MaxDb, val => {
                        if (_quiet) return;          // a preset applied: no echo, no manual flip
                        _band[band].Value = EqRules.Clamp(val);
                        // Moving a band by hand turns the preset into CUSTOM.
                        _preset.Value = "CUSTOM";
                        Label();
                        Save();
                    });
            }
            _volItem = eq.CreateFloat("VOLUME (%)", Color.green, _vol.Value, 5f,
                0f, 100f, val => {
                    if (_quiet) return;
                    _vol.Value = Mathf.Clamp(val, 0f, 100f);
                    Save();
                });
            var presets = eq.CreatePage("Presets", Color.yellow);
            for (int k = 0; k < EqRules.PresetNames.Length; k++)
            {
                var idx = k;
                presets.CreateFunction(EqRules.PresetNames[k], Color.white, () => SetPreset(idx));
            }
            // Volume is reset before SetPreset, so its slider refresh and Save use 100.
            eq.CreateFunction("RESET (flat, volume 100%)", Color.red, () => { _vol.Value = 100f; SetPreset(0); });
            eq.CreateFunction("Applies to: ship music, jukebox, movie corner. Voices and alarms stay clear.", Color.gray, () => { });
        }

        private static void NextPreset()
        {
            // Cycles through the presets: NIGHT (5) goes to (5+1)%6 = 0, FLAT; CUSTOM is not in
            // the list, IndexOf gives -1, so it also goes to FLAT.
            SetPreset((Array.IndexOf(EqRules.PresetNames, PresetWord) + 1) % EqRules.PresetNames.Length);
        }

        private static void SetPreset(int k)
        {
            for (int b = 0; b < _band.Length; b++) _band[b].Value = EqRules.Presets[k][b];
            _preset.Value = EqRules.PresetNames[k];
            _quiet = true;                           // the sliders follow the preset: no echo back
            try
            {
                // UI errors are swallowed so the preset is still saved and applied below.
                for (int b = 0; b < _items.Length; b++) _items[b].Value = _band[b].Value;
                _volItem.Value = _vol.Value;
            }
            catch { }
            _quiet = false;
            Label();
            Save();
            World.Notify("Equalizer: " + PresetWord);
        }

        private static void Label()
        {
            // Renames the preset button to the current preset; errors are ignored.
            try { if (_presetItem != null) ((Element)_presetItem).ElementName = "Preset: " + PresetWord; }
            catch { }
        }

        private static void Save() { MelonPreferences.Save(); Apply(); }
    }

    // The EQ's arithmetic, kept apart from the mixer so it is testable
    // without one.
    public static class EqRules
    {
        public const float MinDb = -12f, MaxDb = 12f;
        /// <summary>
        /// Pins input to the band range: 15 becomes 12, -20 becomes -12.
        /// </summary>
        public static float Clamp(float db) { return db < MinDb ? MinDb : (db > MaxDb ? MaxDb : db); }
        public static float HalfGain(float db) { return (float)Math.Pow(10, Clamp(db) / 40.0); }
        public static float BandGain(float db) { return (float)Math.Pow(10, Clamp(db) / 20.0); }
        public static float VolumeDb(float pct) { return pct <= 0.1f ? -80f : (float)(20 * Math.Log10(pct / 100.0)); }

        public static readonly string[] Bands = { "BASS", "LOW-MID", "MID", "HIGH-MID", "TREBLE" };
        public static readonly string[] PresetNames = { "FLAT", "BASS BOOST", "CLUB/HOUSE", "VOCAL", "MOVIE", "NIGHT" };
        /// <summary>
        /// One row per PresetNames entry, one dB value per band in Bands order.
        /// </summary>
        public static readonly float[][] Presets =
        {
            new float[] { 0, 0, 0, 0, 0 },
            new float[] { 8, 3, 0, 0, 1 },
            new float[] { 6, 2, -2, 2, 4 },
            new float[] { -3, -1, 4, 3, 1 },
            new float[] { 4, 0, 2, 1, 2 },
            new float[] { -6, -2, 1, 0, -2 },
        };
    }
}
