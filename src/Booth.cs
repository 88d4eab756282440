using UnityEngine;

namespace StationShip;

public static class SpeakerLight
{
    /// <summary>
    /// The order matches the mode numbers in At: 0 pulse, 1 rainbow, 2 solid, 3 off.
    /// </summary>
    public static readonly string[] Modes = { "PULSE TO MUSIC", "RAINBOW", "SOLID COLOR", "OFF" };
    /// <summary>
    /// Must line up one to one with Solid, seven entries each.
    /// </summary>
    public static readonly string[] ColorNames = { "RED", "ORANGE", "YELLOW", "GREEN", "CYAN", "BLUE", "WHITE" };
    public const int Steps = 8;                 // the lights around the rim
    // The hues the knob names.
    static readonly Color[] Solid =
    {
        new Color(1f, 0.05f, 0.03f), new Color(1f, 0.4f, 0.02f), new Color(1f, 0.85f, 0.05f),
        new Color(0.1f, 1f, 0.2f), new Color(0.05f, 0.9f, 1f), new Color(0.1f, 0.3f, 1f), Color.white
    };
    // The rim goes around on its own, at its own pace, each light an eighth of a turn apart.
    static Color Rainbow(int step, float clock)
    {
        // 0.06 of a turn per clock unit, a full cycle in about 16.7 units. Neighbouring lights sit
        // 1/8 apart.
        float hue = Mathf.Repeat(clock * 0.06f + (float)step / Steps, 1f);
        // Folding with |2h − 1| runs 0.66 → 0 → 0.66 as hue goes 0 → 0.5 → 1, so colours sweep
        // back and forth without a jump.
        return Color.HSVToRGB(Mathf.Abs(2f * hue - 1f) * 0.66f, 1f, 1f);   // red..violet, not the wrap
    }

    // What one light of the rim should be showing RIGHT NOW. `level` is the analysed music for
    // this step (0..1), or negative when the track has not been analysed, and `flash` is where
    // in a strobe this step is - 0 none, 1 full white.
    public static Color At(int mode, int step, float clock, float level, float flash, int color)
    {
        // Any mode other than 1, 2 or 3 falls through to the pulse.
        if (mode == 3) return Color.black;                 // OFF
        // An out-of-range colour index takes the nearest end of the table.
        if (mode == 2) return Solid[Mathf.Clamp(color, 0, Solid.Length - 1)] * 1.1f;
        if (mode == 1) return Rainbow(step, clock) * 1.1f; // colours PER STEP

        // PULSE TO THE MUSIC: the louder it gets the warmer and brighter, drifting slowly around
        // the rim. With no analysis the rainbow walks on, dimmed.
        if (level < 0f) return Rainbow(step, clock) * 0.30f;
        // Squaring keeps quiet passages cool: level 0.5 gives heat 0.25.
        float heat = level * level;
        Color warm = UnityEngine.Color.HSVToRGB(
            Mathf.Repeat(Mathf.Lerp(0.62f, 0.02f, heat) + 0.06f * Mathf.Sin(clock * 0.8f + (float)step / Steps * Mathf.PI * 2f), 1f), 1f, 1f);
        // Brightness runs from 0.3 in silence to 1.3 at full, and flash 1 gives white at 2.5.
        return Color.Lerp(warm * (0.3f + 1.0f * heat), Color.white * 2.5f, flash);   // whites out on the beat
    }
}

public static class TouchRule
{
    public const float HandReach = 0.28f;
    public const float KnobReach = 0.30f;

    // A knob answers when it is held, or when a hand is near it while the ship is still.
    public static bool Knob(bool inHand, bool shipMoving, float nearestHand) =>
        inHand || (!shipMoving && nearestHand < KnobReach);

    // A button answers only while the ship is still, to a near hand or the button's own cap.
    public static bool Button(float nearestHand, bool ownCap, bool isHand, bool shipMoving) =>
        !shipMoving && nearestHand < HandReach && (ownCap || isHand);
}
