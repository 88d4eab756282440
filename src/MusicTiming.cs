namespace StationShip;

/// <summary>
/// Times are in seconds and volumes in percent from 0 to 100.
/// </summary>
public static class MusicTiming
{
    public const float FadeIn = 1.5f;       // dropping
    public const float FadeOut = 5f;        // leaving
    public const float VolStep = 10f;       // one press
    public const float VolRate = 30f;       // a held control
    public const float Duck = 0.6f;         // while the world is talking
    public const float Drift = 0.12f;

    // WHERE the track is. `toLift` is negative when the crane is not building - it has no end to
    // land on, so it simply runs on.
    public static float Pos(float drop, float toLift, float since) => toLift >= 0f ? drop - toLift : drop + since;

    // How far off the lift still is, in seconds: the crane reaches 240 at `craneSpeed`, then the
    // countdown runs.
    public static float ToLift(float craneClock, float craneSpeed, float countdown) => (240f - craneClock) / craneSpeed + countdown;

    // Wherever it is, the nearer whole step - so the next press lands on a whole step.
    public static float Step(float volume, int dir) =>
        UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Round(volume / VolStep) * VolStep + dir * VolStep, 0f, 100f);

    // The volume played: both settings in percent, times the fade and the duck.
    public static float Mix(float shared, float mine, float fade, float duck) =>
        shared / 100f * (mine / 100f) * fade * duck;

    // The level of the track at `pos` seconds from an envelope of twenty characters a second.
    public static float Level(string env, float pos)
    {
        if (string.IsNullOrEmpty(env)) return 0f;
        // Twenty characters a second: 2.5 s reads index 50. Positions past the end read the last
        // character, and negative ones read the first.
        int i = UnityEngine.Mathf.Clamp((int)(pos * 20f), 0, env.Length - 1);
        // '0' gives 0 and the character 63 places after it gives 1. Characters below '0' give
        // negative levels.
        return (env[i] - '0') / 63f;
    }
}
