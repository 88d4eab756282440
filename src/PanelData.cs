using System.Collections.Generic;
using UnityEngine;

namespace StationShip;

/// <summary>
/// What a panel shows, and nothing else about the game.
/// </summary>
internal sealed class PanelData
{
    /// <summary>
    /// These strings are shown as they are, upper case to match what Text draws.
    /// </summary>
    public string Flight = "PARKED", Door = "CLOSED", Mode = "AIM", Rate = "SLOW";
    public float  Alt, Speed, Spin;
    /// <summary>
    /// This matches the starting value of OrbitAlt. What it measures is not shown here.
    /// </summary>
    public float  OrbitAlt = 480f;
    public bool   HullOpen, Engines, LegsOut = true;
    public float  Sweep;

    public bool    HasTarget, HasBeacon;
    public Vector2 Target, Beacon;
    public float   CrossSize;

    public float RadarRange = 300f;
    public readonly List<Vector2> Npcs = new();

    // Who else is here, on the same geometry as an NPC on the ground.
    public readonly List<Vector2> Players = new();

    // How much of the laser's charge is left
    public float  LaserCharge = 1f;
    /// <summary>
    /// Toggled by whoever draws the panel, to make blinking items flash.
    /// </summary>
    public bool   BlinkOn = true;

    public int    Weapon;
    public int    Yield;
    public float  Cooldown;
    public bool   WarheadReady;
    public bool   Armed;
    public bool   Locked;

    public float Distance, GroundH, BlastR;
    public int   NpcsIn, PlayersIn;
    public float MissionSeconds;

    public int Hits;

    public readonly List<string> Log = new();
}
