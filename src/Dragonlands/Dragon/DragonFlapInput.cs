/*
 * Times the mount's wing beats: the beat length is read once from the animator, and Step, called
 * each frame, counts the clock down and starts a new beat while input is held or a tap is queued.
 */
using UnityEngine;

namespace Dragonlands.Dragon
{
    /// <summary>
    /// Schlag-Takt: die Dauer eines Schlags wird aus dem Clip "Flap" abgeleitet; waehrend eines Schlags zaehlt der
    /// Eingang nicht, danach wird die Eingabe wieder angenommen. Rein aus dt und Pilotensignalen.
    /// </summary>
    internal sealed class DragonFlapInput
    {
        private const int FlapClipBeats = 3;
        private const string FlapClipName = "Flap";

        private readonly float _beatDuration;
        private bool _held;
        private bool _queued;
        private float _beatClock;

        internal DragonFlapInput(Animator animator) { _beatDuration = ReadBeatDuration(animator); }

        /// <summary>
        /// Tempo divides the base length and is floored at 0.1, e.g. 0.8 s at tempo 2 gives 0.4 s.
        /// </summary>
        internal float BeatTime(float tempo) => _beatDuration / Mathf.Max(tempo, 0.1f);
        internal bool Active => _beatClock > 0f;
        internal bool BeatStarted { get; private set; }

        internal void RequestBeat()         => _queued = true;
        internal void SetHeld(bool held)    => _held = held;
        internal void CancelBeat()          { _beatClock = 0f; BeatStarted = false; }
        internal void Reset()               { _held = false; _queued = false; _beatClock = 0f; BeatStarted = false; }

        internal void Step(float dt, bool allowed, float tempo)
        {
            // Cleared first so it is true only for the one Step that starts a beat.
            BeatStarted = false;
            if (_beatClock > 0f) _beatClock -= dt;
            // The clock still runs down while blocked; a held input starts a beat once allowed
            // again.
            if (!allowed) { _queued = false; return; } // Eingabe verfaellt, kein nachgereichter Schlag
            if (_beatClock <= 0f && (_held || _queued))
            {
                _queued = false;
                // Leftover negative time is discarded, so each beat gets its full length.
                _beatClock = BeatTime(tempo);
                BeatStarted = true;
            }
        }

        private static float ReadBeatDuration(Animator animator)
        {
            RuntimeAnimatorController controller = animator != null ? animator.runtimeAnimatorController : null;
            if (controller != null)
            {
                AnimationClip[] clips = controller.animationClips;
                // The first clip named exactly this wins; its length is split into three beats,
                // e.g. 2.4 s gives 0.8 s.
                for (int i = 0; i < clips.Length; i++)
                    if (clips[i] != null && clips[i].name == FlapClipName) return clips[i].length / FlapClipBeats;
            }
            Plugin.Log.LogWarning("DragonFlapInput: Clip 'Flap' fehlt im Animator, Schlagdauer geschaetzt.");
            return 2.66f / FlapClipBeats;
        }
    }
}
