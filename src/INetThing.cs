using UnityEngine;

namespace StationShip
{
    /// <summary>
    /// What the buttons and the lobby bus need from a ship or a tower. A thing joins the bus with
    /// ArkBus.Add(this) once it is built, and leaves it with ArkBus.Remove(this) when it is torn
    /// down; ArkBus names it (sets Uid) and routes the host's words to it.
    /// </summary>
    internal interface INetThing
    {
        Transform RootT { get; }
        /// <summary>0 until the host (or this machine, alone) names it.</summary>
        ushort Uid { get; set; }
        /// <summary>0 a ship, 1 a tower: the number the Bind carries.</summary>
        int Type { get; }
        /// <summary>Time.time when it was built.</summary>
        float Born { get; }
        bool Disposed { get; }

        // ----- the buttons (ButtonGate)

        /// <summary>Does this touch on a cap count as this player's press.</summary>
        bool Touched(ButtonGate.Entry e, Collider who);
        /// <summary>The lock's say on a button pressed here.</summary>
        bool MayPress(ButtonGate.Entry e);
        /// <summary>A player pressed something here just now.</summary>
        void NoteInput();

        // ----- the lobby (ArkBus)

        /// <summary>The host's State, Event, Snapshot and Pose words, and a pilot's word to the host.</summary>
        void NetIn(ArkWire w);
        /// <summary>A keypad word: a code or settings for the host, or the host's answer.</summary>
        void KeyNet(byte from, ArkWire w);
        /// <summary>The lock's say on a Send_ holder fired on this machine.</summary>
        bool MaySend(string name);
        /// <summary>The host's rule: may this player press this (index -1 a send, -2 an ask).</summary>
        bool HostMay(int index, string name, byte who);
        /// <summary>Somebody (re)connected: everything this thing shows, to that player.</summary>
        void SendSnapshot(byte who);
        /// <summary>An applied press of button <paramref name="index"/>: the trigger runs as if touched.</summary>
        void RunEntry(int index, byte who);
        /// <summary>An applied send: the RPC_ holder of that name runs.</summary>
        void RunSend(string name, byte who);
    }
}
