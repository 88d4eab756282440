namespace StationShip;

/* === SRC/StationShip/ShipEq.cs === */
using System;
using System.Linq;
using MelonLoader;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Audio;

/* ---------------------------------------------------------------------------
 * Sound equalizer: five band gains in dB and a master volume on the audio mixer
 * of the ship's music, with presets. Settings persist in the preferences.
 * ------------------------------------------------------------------------- */
internal static class ShipEq
{
    private static MelonPreferences_Entry<float>[] _band;
    private static MelonPreferences_Entry<float> _vol;
    private static MelonPreferences_Entry<string> _preset;
    private static AudioMixer _mixer;
    private static FloatElement[] _items;
    private static FloatElement _volItem;
    private static FunctionElement _presetItem;
    private static bool _quiet;
    private static bool _said;

    public static void Init(MelonPreferences_Category cat)
    {
        _band = new MelonPreferences_Entry<float>[5];
        for (var i = 0; i < 5; i++)
            _band[i] = cat.CreateEntry("Eq" + i, 0f, "Equalizer " + EqRules.Bands[i] + " (dB, -12 to +12)");
        _vol = cat.CreateEntry("EqVolume", 100f, "Equalizer master volume (%)");
        _preset = cat.CreateEntry("EqPreset", "FLAT", "Equalizer preset last picked");
    }

    /// <summary>
    /// Clamped on read, so a stored value outside -12..12 is still used within range.
    /// </summary>
    public static float Db(int band) => _band == null ? 0f : EqRules.Clamp(_band[band].Value);
    public static string PresetWord => _preset == null ? "FLAT" : _preset.Value;

    /* Called when the ship's music source is found. The source's own
     * output group is the mixer to put the EQ on. */
    public static void Found(AudioSource musicSource)
    {
        // Only the first music source sets the mixer; later calls do nothing.
        if (_mixer != null || musicSource == null) return;
        try
        {
            var group = musicSource.outputAudioMixerGroup;
            if (group == null)
            {
                // _said makes this log once per session.
                if (!_said) { _said = true; MelonLogger.Msg("[StationShip] equalizer: this ship's music isn't routed through the EQ (a pack older than 1.5.0)"); }
                return;
            }
            _mixer = group.audioMixer;
            Apply();
        }
        catch (Exception ex) { MelonLogger.Warning("[StationShip] equalizer: " + ex.Message); }
    }

    /* Push the current bands and volume into the mixer. Each band is split across
     * two stages carrying half its gain each. */
    public static void Apply()
    {
        if (_mixer == null || _band == null) return;
        try
        {
            var ok = true;
            for (var i = 0; i < 5; i++)
            {
                // Example: +6 dB gives 10^(6/40) = 1.413 per stage, and 1.995 over both stages,
                // which is BandGain(6).
                var half = EqRules.HalfGain(_band[i].Value);
                // SetFloat returns false when the mixer has no exposed parameter by this name; ok
                // then reports it.
                ok &= _mixer.SetFloat("EqB" + i + "a", half);
                ok &= _mixer.SetFloat("EqB" + i + "b", half);
            }
            // Example: 50% gives 20 * log10(0.5) = -6.02 dB.
            ok &= _mixer.SetFloat("EqVol", EqRules.VolumeDb(_vol.Value));
            MelonLogger.Msg($"[StationShip] equalizer {(ok ? "set" : "NOT set (the mixer refused a value)")}: {PresetWord}, {string.Join(" ", Enumerable.Range(0, 5).Select(b => EqRules.Bands[b] + " " + _band[b].Value.ToString("+0;-0;0")))}, volume {_vol.Value:0}%");
        }
        catch (Exception ex) { MelonLogger.Warning("[StationShip] equalizer: " + ex.Message); }
    }

    /* Equalizer page on the station's main menu page. Five -12..+12 dB band sliders,
     * a 0-100% volume slider, presets, reset. Changes are saved right away. */
    public static void Menu(Page page)
    {
        var eq = page.CreatePage("Equalizer", new Color(0.40f, 1f, 0.9f));
        _presetItem = eq.CreateFunction("Preset: " + PresetWord, Color.yellow, () => NextPreset());
        _items = new FloatElement[5];
        for (var i = 0; i < 5; i++)
        {
            var band = i;
            // Moving any band turns the preset into CUSTOM. _quiet stops the slider writes in
            // SetPreset from doing the same.
            _items[i] = eq.CreateFloat(EqRules.Bands[i] + " (dB)", Color.cyan, _band[i].Value, 1f, -12f, 12f,
                (float v) => { if (_quiet) return; _band[band].Value = EqRules.Clamp(v); _preset.Value = "CUSTOM"; Label(); Save(); });
        }
        _volItem = eq.CreateFloat("VOLUME (%)", Color.green, _vol.Value, 5f, 0f, 100f,
            (float v) => { if (_quiet) return; _vol.Value = Mathf.Clamp(v, 0f, 100f); Save(); });
        var names = eq.CreatePage("Presets", Color.yellow);
        for (var i = 0; i < EqRules.PresetNames.Length; i++)
        {
            var k = i;
            names.CreateFunction(EqRules.PresetNames[i], Color.white, () => SetPreset(k));
        }
        // Volume is set first, so SetPreset also moves the volume slider back to 100.
        eq.CreateFunction("RESET (flat, volume 100%)", Color.red, () => { _vol.Value = 100f; SetPreset(0); });
        eq.CreateFunction("Applies to: ship music, jukebox, movie corner. Voices and alarms stay clear.", Color.gray, () => { });
    }

    /// <summary>
    /// CUSTOM is not in the list; IndexOf gives -1, so the next preset is FLAT.
    /// </summary>
    private static void NextPreset() => SetPreset((Array.IndexOf(EqRules.PresetNames, PresetWord) + 1) % EqRules.PresetNames.Length);

    private static void SetPreset(int k)
    {
        // Presets row k belongs to PresetNames[k] and holds one value per band.
        for (var i = 0; i < 5; i++) _band[i].Value = EqRules.Presets[k][i];
        _preset.Value = EqRules.PresetNames[k];
        _quiet = true;
        try
        {
            for (var i = 0; i < 5; i++) _items[i].Value = _band[i].Value;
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
        try { if (_presetItem != null) _presetItem.ElementName = "Preset: " + PresetWord; } catch { }
    }

    /// <summary>
    /// Every change is both written to the preferences and pushed into the mixer.
    /// </summary>
    private static void Save() { MelonPreferences.Save(); Apply(); }
}

/* Equalizer arithmetic. Band gains are split over a two-stage cascade:
 * each stage carries half the dB value, -12 dB up to +12 dB. */
public static class EqRules
{
    public const float MinDb = -12f, MaxDb = 12f;
    public static readonly string[] Bands = { "BASS", "LOW-MID", "MID", "HIGH-MID", "TREBLE" };
    public static readonly string[] PresetNames = { "FLAT", "BASS BOOST", "CLUB/HOUSE", "VOCAL", "MOVIE", "NIGHT" };
    public static readonly float[][] Presets =
    {
        new[] {  0f,  0f,  0f,  0f,  0f },
        new[] {  8f,  3f,  0f,  0f,  1f },
        new[] {  6f,  2f, -2f,  2f,  4f },
        new[] { -3f, -1f,  4f,  3f,  1f },
        new[] {  4f,  0f,  2f,  1f,  2f },
        new[] { -6f, -2f,  1f,  0f, -2f },
    };
    /* Every caller (prefs, menu, pushes into the mixer) goes through this. */
    public static float Clamp(float db) => db < MinDb ? MinDb : db > MaxDb ? MaxDb : db;
    /* One stage's gain from a band's dB value: half the value, because the two
     * cascaded stages together carry the whole band gain. */
    public static float HalfGain(float db) => (float)Math.Pow(10, Clamp(db) / 40);
    /* A band's whole gain from its dB value. */
    public static float BandGain(float db) => (float)Math.Pow(10, Clamp(db) / 20);
    /* Master volume percent to attenuation dB: 100% is 0 dB (unity gain), 0% is
     * -80 dB rather than minus infinity, so a dragged slider never sends a log of
     * zero. */
    public static float VolumeDb(float pct) => pct <= 0.1f ? -80f : (float)(20 * Math.Log10(pct / 100.0));
}
