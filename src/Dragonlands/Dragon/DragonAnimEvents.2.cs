using UnityEngine;

namespace Dragonlands.Dragon
{
    // Receives animation events: forwards takeoff/touchdown to the ride component,
    // plays wing-flap and voice sfx, and tracks the breath fire window.
    internal class DragonAnimEvents : MonoBehaviour
    {
        // Throttle stacked wing-flap events so overlapping flap clips cannot play
        // many simultaneous wing sfx.
        [SerializeField] private GameObject wingFlapSfx;
        // Transform the wing flap sfx spawns at; falls back to this transform.
        [SerializeField] private Transform wingFlapAnchor;
        /// <summary>
        /// Events from clips blended in below 30% weight are ignored, so clips fading in or out
        /// make no sound.
        /// </summary>
        private const float MinWingFlapWeight = 0.3f;
        private const float WingFlapSpacing = 0.5f;
        private float _lastWingFlap = -1f;
        private float _lastVoice = -1f;

        // Vocalization events sit by the mouth, not on the whole body.
        [SerializeField] private Transform mouthAnchor;
        private const float MinVoiceWeight = 0.3f;
        private const float VoiceSpacing = 1.5f;

        /// <summary>
        /// Counts nested fire states so that the window closes only when the last one exits.
        /// </summary>
        private int _fireStates;
        private DragonRideControl _control;
        private AnimationEffect _animationEffect;

        // True between entering a fire state and closing the fire window.
        internal bool InFireState { get; private set; }

        private void Awake()
        {
            _control = GetComponentInParent<DragonRideControl>();
            _animationEffect = GetComponent<AnimationEffect>();
        }

        public void TakeoffDone() { if (_control != null) _control.OnTakeoffDone(); }
        public void Touchdown() { if (_control != null) _control.OnTouchdown(); }

        public void WingFlap(AnimationEvent e)
        {
            if (wingFlapSfx == null || e.animatorClipInfo.weight < MinWingFlapWeight
                || Time.time - _lastWingFlap < WingFlapSpacing) return;
            _lastWingFlap = Time.time;
            Transform anchor = wingFlapAnchor != null ? wingFlapAnchor : transform;
            Instantiate(wingFlapSfx, anchor.position, anchor.rotation);
        }

        public void Roar(AnimationEvent e) => Voice(DragonCreature.RoarSfx, e, 1f);
        // floatParameter is a 0..1 chance per occurrence; events without a value
        // interpret 0 as 1.
        public void Growl(AnimationEvent e)
            => Voice(DragonCreature.GrowlSfx, e, e.floatParameter > 0f ? e.floatParameter : 1f);

        private void Voice(GameObject sfx, AnimationEvent e, float chance)
        {
            if (sfx == null || e.animatorClipInfo.weight < MinVoiceWeight
                || Time.time - _lastVoice < VoiceSpacing) return;
            // A chance of 1 always passes. A failed roll leaves _lastVoice alone, so the next
            // event may still play.
            if (Random.value > chance) return;
            _lastVoice = Time.time;
            Transform anchor = mouthAnchor != null ? mouthAnchor : transform;
            Instantiate(sfx, anchor.position, anchor.rotation);
        }

        // Attached breath flames detach and fade out.
        public void RemoveAttachments() { DragonBreathFireVfx.ExtinguishFor(transform, false); }

        internal void EnterFireState()
        {
            _fireStates++;
            // Flames left from an earlier breath fade out before the new fire state begins.
            DragonBreathFireVfx.ExtinguishFor(transform, false);
            InFireState = true;
        }

        internal void ExitFireState(bool clear)
        {
            // Extra exits cannot push the count below zero.
            if (_fireStates > 0) _fireStates--;
            if (_fireStates == 0) CloseFireWindow(clear);
        }

        internal void CloseFireWindow(bool clear)
        {
            // Closing only once keeps a second call from repeating the extinguish and attachment
            // removal.
            if (!InFireState) return;
            InFireState = false;
            DragonBreathFireVfx.ExtinguishFor(transform, clear);
            if (_animationEffect != null) _animationEffect.RemoveAttachments();
        }
    }
}
