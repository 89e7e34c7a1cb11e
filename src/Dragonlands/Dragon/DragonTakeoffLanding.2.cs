/*
 * Runs the takeoff and landing sequence for the ride controller. Takeoff sets a timed control lock
 * for tamed dragons; a released jump can turn it into an aborted takeoff, and the end of the
 * takeoff animation cuts it short. Phase moves from None to Approach when a landing is requested,
 * when the dragon is exhausted and low, when it has no rider, or after slow gliding, and from
 * Approach to Flare once the predicted ground clearance gets short. FinishLanding clears the
 * flight state on touchdown. Touchdown timing comes from the "Touchdown" animation event and the
 * live playback speed of the Land state.
 */
using UnityEngine;

namespace Dragonlands.Dragon
{
    // Abheben/Landen: Steuersperre beim Abheben, Landeanflug, Flare und Aufsetzen.
    internal sealed class DragonTakeoffLanding
    {
        /// <summary>
        /// Altitude thresholds: a flare always starts at a predicted 2.5, or at up to 8 when the
        /// current sink covers the distance; 0.4 or less counts as touchdown.
        /// </summary>
        private const float MinFlareAltitude = 2.5f;
        private const float MaxFlareSink = 8f;
        /// <summary>
        /// Glide-out: ridden flight that stays slow (speed 8 or less), low and without flapping for
        /// 2 seconds starts an automatic landing, but not within 3 seconds of an attack.
        /// </summary>
        private const float GlideOutDelay = 2f;
        private const float GlideOutSpeed = 8f;
        private const float GlideOutAttackGrace = 3f;
        private const float FlareAltitude = 8f;
        private const float TouchdownAltitude = 0.4f;
        private const float TakeoffMaxDuration = 3f;
        private const float TiltLevelSmoothTime = 0.15f;
        private const float TiltLevelDoneAngle = 0.1f;

        private readonly Transform _transform;
        private readonly Character _character;
        private readonly Rigidbody _body;
        private readonly Animator _animator;
        private readonly DragonGroundProbe _probe;
        private readonly DragonFlightModel _flight;
        private readonly DragonMountStamina _stamina;
        private float _takeoffUntil;          // Steuersperre nach dem Abheben
        private bool _takeoffStateSeen;
        private bool _takeoffRunning;
        private bool _jumpHeld;               // Leertaste gehalten
        private bool _autoLanding;            // selbst eingeleitetes Landen; Flappen bricht es ab
        private float _glideOutTimer;
        private float _flareTime;
        private float _landingClipLength;
        private float _tiltLevelVelocity;
        /// <summary>
        /// Starts far in the past, so the attack grace does not block glide-out right after
        /// creation.
        /// </summary>
        private float _lastAttackTime = -100f;
        /// <summary>
        /// -1 marks the touchdown event as not yet searched; FindTouchdownClip replaces it with 0
        /// or with the event time.
        /// </summary>
        private float _touchdownClipTime = -1f;
        /// <summary>
        /// Playback speed of the Land state as last measured in TimeToTouchdown; 2 until the first
        /// measurement.
        /// </summary>
        private float _landStateSpeed = 2f;
        internal DragonTakeoffLanding(Transform transform, Character character, Rigidbody body,
            Animator animator, DragonGroundProbe probe, DragonFlightModel flight, DragonMountStamina stamina)
        {
            _transform = transform;
            _character = character;
            _body = body;
            _animator = animator;
            _probe = probe;
            _flight = flight;
            _stamina = stamina;
        }

        internal LandingPhase Phase { get; private set; }

        /// <summary>
        /// A _takeoffUntil of 0 never locks, so setting it to 0 ends the lock.
        /// </summary>
        internal bool IsControlLocked => Time.time < _takeoffUntil;

        /// <summary>
        /// Returns true while grounded, after resetting the smoothing velocity, and while an
        /// airborne visual tilt is still being levelled. It returns false without a visual or once
        /// the tilt is under 0.1 degrees. The angle is damped toward zero and the rotation is
        /// scaled by next/angle: a 10-degree tilt damped to 6 degrees slerps 0.6 of the way from
        /// identity.
        /// </summary>
        internal bool UpdateGroundTilt(float dt)
        {
            if (_character.m_visual == null)
            {
                return false;
            }

            if (_character.IsOnGround())
            {
                _tiltLevelVelocity = 0f;
                return true;
            }

            Transform visual = _character.m_visual.transform;
            Quaternion rot = visual.localRotation;
            float angle = Quaternion.Angle(rot, Quaternion.identity);
            if (angle < TiltLevelDoneAngle)
            {
                return false;
            }

            _character.m_groundTiltNormal = Vector3.up;
            float next = Mathf.SmoothDamp(angle, 0f, ref _tiltLevelVelocity, TiltLevelSmoothTime, float.PositiveInfinity, dt);
            rot = Quaternion.Slerp(Quaternion.identity, rot, next / angle);
            visual.localRotation = rot;
            // The tilt is written to the ZDO only when it changed, and it is cached to detect the
            // next change.
            if (!rot.Equals(_character.m_tiltRotCached))
            {
                _character.m_nview.GetZDO().Set(ZDOVars.s_tiltrot, rot);
                _character.m_tiltRotCached = rot;
            }

            return true;
        }

        internal void OnTakeOff()
        {
            _character.m_zanim.SetTrigger("fly_takeoff");
            CancelLanding();
            // Only tamed dragons get the lock of up to 3 seconds; wild ones get 0, which means
            // unlocked.
            _takeoffUntil = _character.IsTamed() ? Time.time + TakeoffMaxDuration : 0f;
            _takeoffStateSeen = false;
            _takeoffRunning = true;
            _flight.ResetForTakeoff();
            _stamina.Reset();
        }

        internal void OnTakeoffDone()
        {
            // Ignored when no lock is running; otherwise it ends the lock early.
            if (_takeoffUntil <= 0f || Time.time >= _takeoffUntil)
            {
                return;
            }

            _takeoffUntil = 0f;
        }

        /// <summary>
        /// On the ground, jump takes off and marks jump as held, unless the dragon is swimming. In
        /// the air, it cancels any landing in progress.
        /// </summary>
        internal void OnJump()
        {
            if (!_character.IsFlying())
            {
                if (_character.IsSwimming())
                {
                    return;
                }

                _jumpHeld = true;
                _character.TakeOff();
            }
            else if (Phase != LandingPhase.None)
            {
                CancelLanding();
            }
        }

        internal void SetJumpHeld(bool held)
        {
            _jumpHeld = held;
        }

        /// <summary>
        /// Called while locked. Releasing jump during the lock ends flight at once, so only a held
        /// jump completes a takeoff; with jump held, the lock ends as soon as the takeoff animation
        /// has finished.
        /// </summary>
        internal void UpdateTakeoffGate()
        {
            if (!_jumpHeld)
            {
                _takeoffUntil = 0f;
                _character.m_flying = false;
                _character.m_zanim.SetBool(Character.s_flying, false);
            }
            else if (!_takeoffRunning)
            {
                _takeoffUntil = 0f;
            }
        }

        internal bool InTakeoff => _takeoffRunning;

        /// <summary>
        /// The takeoff counts as running until flight ends, or until the Takeoff animator state has
        /// been entered and then left. Before that state is first seen, the flag stays set.
        /// </summary>
        internal void UpdateTakeoffPhase()
        {
            if (!_takeoffRunning)
            {
                return;
            }

            if (!_character.IsFlying())
            {
                _takeoffRunning = false;
            }
            else if (_animator != null
                && _animator.GetCurrentAnimatorStateInfo(0).shortNameHash == s_takeoffStateHash)
            {
                _takeoffStateSeen = true;
            }
            else if (_takeoffStateSeen)
            {
                _takeoffRunning = false;
            }
        }

        /// <summary>
        /// Ignored during the control lock or when a landing phase is already set.
        /// </summary>
        internal void RequestLanding()
        {
            if (IsControlLocked || Phase != LandingPhase.None)
            {
                return;
            }

            Phase = LandingPhase.Approach;
        }

        internal void Land() // explizite Landeeinleitung
        {
            // Clearing _autoLanding keeps UpdateGlideOut from cancelling this landing when the
            // dragon flaps.
            if (Phase == LandingPhase.None)
                Phase = LandingPhase.Approach;
            _autoLanding = false;
        }

        internal void LandWithoutRider()
        {
            // Clearing jump-held makes a running takeoff gate end flight, and no approach starts
            // while the lock runs.
            _jumpHeld = false;
            if (!IsControlLocked && Phase == LandingPhase.None)
                Phase = LandingPhase.Approach;
        }

        private void CancelLanding()
        {
            Phase = LandingPhase.None;
            _autoLanding = false;
            _glideOutTimer = 0f;
            _flareTime = 0f;
        }

        /// <summary>
        /// Full reset used when ownership changes. _lastAttackTime and the cached clip data are
        /// kept.
        /// </summary>
        internal void ResetSequence()
        {
            _takeoffUntil = 0f;
            _takeoffStateSeen = false;
            _takeoffRunning = false;
            CancelLanding();
            _jumpHeld = false;
            _tiltLevelVelocity = 0f;
        }

        // Aufsetz-Animationsereignis
        internal void OnTouchdown()
        {
            if (Phase != LandingPhase.Flare)
            {
                return;
            }

            // The event finishes the landing only during Flare and within 0.9 of the ground;
            // otherwise UpdateApproach finishes it later.
            float altitude = _probe.GetAltitude();
            if (altitude <= 0.9f)
            {
                FinishLanding();
            }
        }

        internal bool TouchdownOnWater()
        {
            // Water counts as touched when the dragon is within 0.4 above the reported surface.
            float surface = _probe.GetLandingSurface(out bool water);
            if (water && _transform.position.y <= surface + TouchdownAltitude)
            {
                FinishLanding();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only on the tick on which the landing finished. Approach switches to Flare
        /// when the predicted altitude at touchdown lead time is at most 2.5, or at most 8 and no
        /// more than the current sink covers in that lead. With a 0.3 s lead and a sink of 10,
        /// altitudes up to 3 trigger the flare.
        /// </summary>
        internal bool UpdateApproach(bool ridden, bool flapping, bool flapRequested,
            bool takeoffAnim, float altitude, float dt, out FlareTarget flare)
        {
            flare = default;

            // erschoepft und niedrig: Landeanflug beginnen
            if (Phase == LandingPhase.None && _stamina.FlapExhausted && altitude <= FlareAltitude)
                Phase = LandingPhase.Approach;

            UpdateGlideOut(ridden, flapping, flapRequested, takeoffAnim, altitude, dt);

            if (Phase == LandingPhase.Approach)
            {
                float lead = TouchdownLead();
                float predictedAltitude = _probe.AltitudeAt(PredictedPoint(lead));
                float sink = Mathf.Max(0f, -_body.linearVelocity.y);
                if (predictedAltitude <= MinFlareAltitude
                    || (predictedAltitude <= FlareAltitude && predictedAltitude <= sink * lead))
                {
                    Phase = LandingPhase.Flare;
                    _flareTime = 0f;
                    _character.m_zanim.SetTrigger("fly_land");
                }
            }

            if (Phase == LandingPhase.Flare)
            {
                _flareTime += dt;
                if (altitude <= TouchdownAltitude || _character.IsOnGround())
                {
                    FinishLanding();
                    return true;
                }

                // The flare target is the vertical speed that reaches 0.4 exactly at the predicted
                // touchdown, clamped between -8 and 0; with 4.4 predicted and 1 s remaining it is
                // -4. The 0.05 floor prevents division by zero at the last moment.
                float remaining = TimeToTouchdown();
                float predictedAltitude = _probe.AltitudeAt(PredictedPoint(remaining));
                float sink = -(predictedAltitude - TouchdownAltitude) / Mathf.Max(remaining, 0.05f);
                flare = new FlareTarget(remaining, Mathf.Clamp(sink, -MaxFlareSink, 0f));
            }

            return false;
        }

        private void FinishLanding()
        {
            CancelLanding();
            _flight.ResetAfterLanding();
            _jumpHeld = false;
            _stamina.Reset();
            _character.m_flying = false;
        }

        private void UpdateGlideOut(
            bool ridden,
            bool flapping,
            bool flapRequested,
            bool takeoffAnim,
            float altitude,
            float dt)
        {
            // A self-started landing is cancelled by any flap or flap request. Otherwise the timer
            // grows only while every condition holds and drops to zero when one fails, so the 2
            // seconds must be continuous.
            if (_autoLanding && (flapping || flapRequested))
            {
                CancelLanding(); // selbst eingeleitetes Landen bricht ab, wenn geflappt wird
                return;
            }
            if (_character.InAttack()) _lastAttackTime = Time.time;
            float graceLimit = GlideOutDelay;
            bool eligible = graceLimit > 0f
                && ridden
                && !flapping
                && !_stamina.FlapExhausted
                && !takeoffAnim
                && Phase == LandingPhase.None
                && _flight.FlySpeed <= GlideOutSpeed
                && altitude <= FlareAltitude
                && Time.time - _lastAttackTime > GlideOutAttackGrace;
            _glideOutTimer = eligible ? _glideOutTimer + dt : 0f;
            if (_glideOutTimer < graceLimit)
            {
                return;
            }

            _glideOutTimer = 0f;
            Phase = LandingPhase.Approach;
            _autoLanding = true;
        }

        /// <summary>
        /// Searches only once, because the sentinel is set to 0 before the search; a controller
        /// without a "Touchdown" event keeps 0 and gets a lead of zero. The first matching event
        /// across all clips supplies the event time and the length of its clip.
        /// </summary>
        private void FindTouchdownClip()
        {
            if (_touchdownClipTime >= 0f)
            {
                return;
            }

            _touchdownClipTime = 0f;
            RuntimeAnimatorController controller = _animator != null ? _animator.runtimeAnimatorController : null;
            if (controller == null)
            {
                return;
            }

            foreach (AnimationClip clip in controller.animationClips)
            {
                foreach (AnimationEvent animEvent in clip.events)
                {
                    if (animEvent.functionName != "Touchdown")
                    {
                        continue;
                    }

                    _touchdownClipTime = animEvent.time;
                    _landingClipLength = clip.length;
                    return;
                }
            }
        }

        /// <summary>
        /// Seconds from entering the Land state to the touchdown event: the event time divided by
        /// the playback speed, floored at 0.1. For example, 0.6 / 2 = 0.3.
        /// </summary>
        private float TouchdownLead()
        {
            FindTouchdownClip();
            return _touchdownClipTime / Mathf.Max(TiltLevelDoneAngle, _landStateSpeed);
        }

        private float TimeToTouchdown()
        {
            FindTouchdownClip();
            AnimatorStateInfo state = _animator.GetCurrentAnimatorStateInfo(0);
            // Inside the Land state, the remaining time is measured from its normalized progress.
            // In a 1.2 s clip at 0.25, 0.3 s have played, so an event at 0.6 with speed 2 is 0.15
            // s away. Outside that state, the elapsed flare time is subtracted from the lead
            // instead.
            if (state.shortNameHash == s_landStateHash && _landingClipLength > 0f)
            {
                _landStateSpeed = Mathf.Max(
                    TiltLevelDoneAngle,
                    Mathf.Abs(state.speed * state.speedMultiplier));
                float timeInState = state.normalizedTime * _landingClipLength;
                return Mathf.Max(0f, (_touchdownClipTime - timeInState) / _landStateSpeed);
            }

            return Mathf.Max(0f, TouchdownLead() - _flareTime);
        }

        /// <summary>
        /// Projects only the horizontal velocity, over half of the given time, from the current
        /// position.
        /// </summary>
        private Vector3 PredictedPoint(float seconds)
        {
            Vector3 target = _transform.position;
            Vector3 velocity = _body != null ? _body.linearVelocity : Vector3.zero;
            velocity.y = 0f;
            return target + velocity * (Mathf.Max(0f, seconds) * 0.5f);
        }

        /// <summary>
        /// Animator state names, compared with shortNameHash.
        /// </summary>
        private static readonly int s_landStateHash = Animator.StringToHash("Land");
        private static readonly int s_takeoffStateHash = Animator.StringToHash("Takeoff");
    }
}
