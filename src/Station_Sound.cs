using System;
using UnityEngine;

namespace StationShip
{
    internal sealed partial class Station
    {
        /// <summary>
        /// Plays the line here and sends it to the other players; now goes across as 1 or 0 in the
        /// number field.
        /// </summary>
        private void Speak(string name, bool now = false)
        {
            SpeakHere(name, now);
            Show(ArkEvent.Speak, name, "", (uint)(now ? 1 : 0));
        }

        // Voice lines: queued in order (at most four waiting), or with now set played at once,
        // clearing the queue and cutting off any line already on the air.
        private void SpeakHere(string name, bool now = false)
        {
            // Nothing is queued or played while the silence window runs, not even a line marked
            // now.
            if (Time.time < _silentUntil) return;

            if (now)
            {
                _sayNext.Clear();
                // A line says ONE thing: take the backlog off the air too, not only the queue.
                foreach (var line in _lines2)
                    if (line.Name.StartsWith("Say_") && line.Go.activeSelf) line.Go.SetActive(false);
                PlayLine(name);
                return;
            }

            // The queue holds at most four names: a fifth drops the oldest, so the newest lines
            // always survive.
            if (_sayNext.Count >= 4) _sayNext.RemoveAt(0);
            _sayNext.Add(name);
        }

        private void PlayLine(string name)
        {
            // Voice objects are looked up by "Say_" plus the name once, then served from the
            // cache.
            if (!_voices.TryGetValue(name, out GameObject go))
            {
                go = World.Deep(Root, "Say_" + name).gameObject;
                _voices[name] = go;
            }
            AudioSource src = go.GetComponent<AudioSource>();
            // The voice is busy for the clip length plus 0.15 s; with no source or clip it counts
            // as one second.
            _voiceFree = Time.time + (src != null && src.clip != null ? src.clip.length : 1f) + 0.15f;
            // When the line goes out over the speakers, the clip object here is left alone.
            if (VoiceOnSpeakers(name, src != null ? src.clip : null)) return;

            // Restart the clip from the beginning.
            go.SetActive(false);
            go.SetActive(true);
            _forced = name;
        }

        /// <summary>
        /// Shows the line here and sends the same text and small line to the other players.
        /// </summary>
        private void Tell(string line, string small = "")
        {
            TellHere(line, small);
            Show(ArkEvent.Tell, line, small, 0u);
        }

        private void TellHere(string line, string small)
        {
            SayHere(line);
            Mission(line);
            World.Notify(line);
            if (_tw != null) _tw.Show(line, small);
        }

        /// <summary>
        /// A refusal shows the reason on the ship and on the nearest tower; a null voice means the
        /// refusal is silent.
        /// </summary>
        private void Refuse(string line, string voice)
        {
            Tell(line, "");
            LaunchTower tw = World.NearestTower(Hull.position);
            if (tw != null) tw.Show(line, "CANNOT START");
            if (voice != null) Speak(voice);
        }
    }
}
