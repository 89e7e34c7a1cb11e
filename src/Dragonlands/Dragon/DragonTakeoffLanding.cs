/*
 * Runs a dragon's take-off and landing as a phase machine (None, Approach, RoundOut, Flare) that
 * its owner drives with per-step calls. Take-off fires the animator trigger, locks controls for
 * tamed dragons and sets a running flag; UpdateTakeoffPhase clears that flag once the Takeoff
 * animator state has been entered and then left. UpdateApproach moves the phase forward each step.
 * An approach starts from exhausted flap stamina, a slow ridden glide or a ridden dragon resting
 * on the ground. Approach or a fast ridden glide becomes round-out and then flare when the ground
 * predicted ahead lies within the current sink budget. Flare starts the landing animation and
 * reports a FlareTarget. FinishLanding is reached from the touchdown event, water contact or
 * fallback altitude checks, and resets the flight model, stamina, flying flag and saddle speed.
 */
using UnityEngine;

namespace Dragonlands.Dragon;

internal sealed class DragonTakeoffLanding
{
    /// <summary>
    /// A predicted altitude at or below this starts the flare whatever the sink rate.
    /// </summary>
    private const float MinFlareAltitude = 2.5f;
    /// <summary>
    /// Lower bound of the flare's reference sink rate, which is negative when descending.
    /// </summary>
    private const float MaxFlareSink = 8f;
    /// <summary>
    /// A ridden glide must meet every glide-out condition for this many continuous seconds before
    /// an automatic approach starts.
    /// </summary>
    private const float GlideOutDelay = 2f;
    private const float GlideOutSpeed = 8f;
    /// <summary>
    /// Neither glide-out nor the on-ground landing starts within this many seconds after the last
    /// attack frame.
    /// </summary>
    private const float AttackLandGrace = 3f;
    private const float GroundedLandDelay = 0.5f;
    private const float RoundOutTime = 1.5f;
    /// <summary>
    /// Downward speed a ridden glide needs before it can round out on its own.
    /// </summary>
    private const float RoundOutMinSink = 4f;
    private const float FlareAltitude = 8f;
    private const float TouchdownAltitude = 0.4f;
    private const float GroundContactAltitude = 0.9f;
    private const float TakeoffMaxDuration = 3f;
    /// <summary>
    /// One in three.
    /// </summary>
    private const float RoarChance = 0.33333334f;

    private static readonly int s_landStateHash = Animator.StringToHash("Land");
    private static readonly int s_takeoffStateHash = Animator.StringToHash("Takeoff");
    private static readonly int s_roarTakeoffHash = Animator.StringToHash("roar_takeoff");
    private static readonly int s_roarLandHash = Animator.StringToHash("roar_land");

    private readonly Transform _transform;
    private readonly Character _character;
    private readonly Rigidbody _body;
    private readonly Animator _animator;
    private readonly DragonGroundProbe _probe;
    private readonly DragonFlightModel _flight;
    private readonly DragonMountStamina _stamina;
    private readonly Sadle _sadle;

    /// <summary>
    /// Time until which IsControlLocked holds; 0 means unlocked.
    /// </summary>
    private float _takeoffUntil;
    private bool _takeoffStateSeen;
    private bool _takeoffRunning;

    private const float TiltLevelSmoothTime = 0.15f;
    private const float TiltLevelDoneAngle = 0.1f;
    private const float GroundTiltHoldTime = 0.6f;

    /// <summary>
    /// Set by OnJump; once cleared, UpdateTakeoffGate drops the flying state.
    /// </summary>
    private bool _jumpHeld;

    /// <summary>
    /// True only for an approach started by glide-out, which any flap cancels.
    /// </summary>
    private bool _autoLanding;
    /// <summary>
    /// Set when a jump aborts a landing, so a fast ridden glide does not round out again at once;
    /// cleared once the sink drops below RoundOutMinSink.
    /// </summary>
    private bool _roundOutBlocked;
    private float _glideOutTimer;
    private float _groundedTimer;
    private float _flareTime;
    private float _landingClipLength;
    private float _tiltLevelVelocity;
    /// <summary>
    /// Starts far in the past so the AttackLandGrace checks pass before any attack.
    /// </summary>
    private float _lastAttackTime = -100f;
    /// <summary>
    /// Negative means the controller has not been searched yet; 0 after a search that found no
    /// Touchdown event.
    /// </summary>
    private float _touchdownClipTime = -1f;
    /// <summary>
    /// Last measured playback speed of the Land state, used for leads before that state plays.
    /// </summary>
    private float _landStateSpeed = 2f;

    internal DragonTakeoffLanding(Transform transform, Character character, Rigidbody body,
        Animator animator, DragonGroundProbe probe, DragonFlightModel flight,
        DragonMountStamina stamina, Sadle sadle)
    {
        _transform = transform;
        _character = character;
        _body = body;
        _animator = animator;
        _probe = probe;
        _flight = flight;
        _stamina = stamina;
        _sadle = sadle;
    }

    internal LandingPhase Phase { get; private set; }

    internal bool IsControlLocked => Time.time < _takeoffUntil;

    /// <summary>
    /// Returns true while tilt is being handled (on the ground, or leveling in the air) and false
    /// with no visual or once level. In the air it damps the tilt angle toward zero and scales the
    /// rotation to match, keeping its axis: 10° damped to 8° gives a slerp factor of 0.8.
    /// </summary>
    internal bool UpdateGroundTilt(float dt)
    {
        if (_character.m_visual == null)
            return false;
        if (_character.IsOnGround())
        {
            _tiltLevelVelocity = 0f;
            return true;
        }

        Transform visual = _character.m_visual.transform;
        Quaternion tilt = visual.localRotation;
        float angle = Quaternion.Angle(tilt, Quaternion.identity);
        if (angle < TiltLevelDoneAngle)
            return false;

        _character.m_groundTiltNormal = Vector3.up;
        float newAngle = Mathf.SmoothDamp(angle, 0f, ref _tiltLevelVelocity, TiltLevelSmoothTime,
            float.PositiveInfinity, dt);
        tilt = Quaternion.Slerp(Quaternion.identity, tilt, newAngle / angle);
        visual.localRotation = tilt;

        // Writes the synced value only when the rotation changed, not every frame.
        if (!tilt.Equals(_character.m_tiltRotCached))
        {
            _character.m_nview.GetZDO().Set(ZDOVars.s_tiltrot, tilt);
            _character.m_tiltRotCached = tilt;
        }

        return true;
    }

    /// <summary>
    /// True for 0.6 s after the last ground contact while neither grounded nor swimming.
    /// </summary>
    internal bool HoldGroundTilt(float sinceGroundTouch) =>
        !_character.IsOnGround() && !_character.IsSwimming() && sinceGroundTouch < GroundTiltHoldTime;

    internal void OnTakeOff()
    {
        _character.m_zanim.SetTrigger("fly_takeoff");
        RollRoar(s_roarTakeoffHash);
        CancelLanding();

        // Wild dragons get 0, so they are never control-locked.
        _takeoffUntil = _character.IsTamed() ? Time.time + TakeoffMaxDuration : 0f;
        _takeoffStateSeen = false;
        _takeoffRunning = true;

        _flight.ResetForTakeoff();
        _stamina.Reset();
    }

    private void RollRoar(int hash)
    {
        _character.m_zanim.SetBool(hash, Random.value < RoarChance);
    }

    /// <summary>
    /// Releases the lock early, but only while it is still running.
    /// </summary>
    internal void OnTakeoffDone()
    {
        if (_takeoffUntil <= 0f || Time.time >= _takeoffUntil)
            return;
        _takeoffUntil = 0f;
    }

    /// <summary>
    /// On the ground (not swimming) this starts a take-off; in the air during a landing it aborts
    /// the landing and blocks the glide round-out.
    /// </summary>
    internal void OnJump()
    {
        if (!_character.IsFlying())
        {
            if (_character.IsSwimming())
                return;
            _jumpHeld = true;
            _character.TakeOff();
        }
        else if (Phase != LandingPhase.None)
        {
            CancelLanding();
            _roundOutBlocked = true;
        }
    }

    internal void SetJumpHeld(bool held) => _jumpHeld = held;

    /// <summary>
    /// Without a held jump the take-off is dropped; with one, the lock is released once the
    /// take-off animation has ended.
    /// </summary>
    internal void UpdateTakeoffGate()
    {
        if (!_jumpHeld)
        {
            _takeoffUntil = 0f;
            _character.m_flying = false;
            _character.m_zanim.SetBool(Character.s_flying, false);
            return;
        }

        if (!_takeoffRunning)
            _takeoffUntil = 0f;
    }

    internal bool InTakeoff => _takeoffRunning;

    /// <summary>
    /// The take-off ends when the Takeoff state has been seen and then left, or when the dragon
    /// stops flying; if that state is never entered, only the second ends it.
    /// </summary>
    internal void UpdateTakeoffPhase()
    {
        if (!_takeoffRunning)
            return;
        if (!_character.IsFlying())
        {
            _takeoffRunning = false;
            return;
        }

        if (_animator != null && _animator.GetCurrentAnimatorStateInfo(0).shortNameHash == s_takeoffStateHash)
            _takeoffStateSeen = true;
        else if (_takeoffStateSeen)
            _takeoffRunning = false;
    }

    internal void RequestLanding()
    {
        if (IsControlLocked || Phase != LandingPhase.None)
            return;
        Phase = LandingPhase.Approach;
    }

    /// <summary>
    /// Unlike RequestLanding this ignores the control lock, and clearing _autoLanding keeps a flap
    /// from cancelling the approach.
    /// </summary>
    internal void Land()
    {
        if (Phase == LandingPhase.None)
            Phase = LandingPhase.Approach;
        _autoLanding = false;
    }

    internal void LandWithoutRider()
    {
        _jumpHeld = false;
        if (!IsControlLocked && Phase == LandingPhase.None)
            Phase = LandingPhase.Approach;
    }

    /// <summary>
    /// Leaves the take-off state and _roundOutBlocked untouched.
    /// </summary>
    private void CancelLanding()
    {
        Phase = LandingPhase.None;
        _autoLanding = false;
        _glideOutTimer = 0f;
        _groundedTimer = 0f;
        _flareTime = 0f;
    }

    internal void ResetSequence()
    {
        _takeoffUntil = 0f;
        _takeoffStateSeen = false;
        _takeoffRunning = false;
        CancelLanding();
        _jumpHeld = false;
        _tiltLevelVelocity = 0f;
        _roundOutBlocked = false;
    }

    internal void OnTouchdown()
    {
        if (Phase != LandingPhase.Flare)
            return;
        if (_probe.GetAltitude() <= GroundContactAltitude)
            FinishLanding();
    }

    /// <summary>
    /// Applies in any phase: the landing finishes once the body is within 0.4 above a water
    /// surface.
    /// </summary>
    internal bool TouchdownOnWater()
    {
        float waterY = _probe.GetLandingSurface(out bool onWater);
        if (onWater && _transform.position.y <= waterY + TouchdownAltitude)
        {
            FinishLanding();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Order matters: the exhaustion approach and attack time are set first, then the glide-out and
    /// ground timers, then round-out, then flare in the same step. Returns true only on the step
    /// that finishes the landing.
    /// </summary>
    internal bool UpdateApproach(bool ridden, bool flapping, bool flapRequested, bool takeoffAnim,
        float altitude, float loadShare, float dt, out FlareTarget flare)
    {
        flare = default;

        if (Phase == LandingPhase.None && _stamina.FlapExhausted && altitude <= FlareAltitude)
            Phase = LandingPhase.Approach;

        if (_character.InAttack())
            _lastAttackTime = Time.time;

        UpdateGlideOut(ridden, flapping, flapRequested, takeoffAnim, altitude, dt);
        UpdateLandOnGround(ridden, takeoffAnim, altitude, loadShare, dt);

        // Downward speed only; climbing counts as 0.
        float sink = Mathf.Max(0f, -_body.linearVelocity.y);
        if (sink < RoundOutMinSink)
            _roundOutBlocked = false;

        // A ridden glide rounds out on the same predicate as an approach: the predicted landing point is
        // reached within RoundOutTime at the current sink rate.
        bool gliding = Phase == LandingPhase.None && ridden && !takeoffAnim &&
            !_roundOutBlocked && sink >= RoundOutMinSink && !_character.InAttack();
        // With sink 6 the round-out starts once the ground, probed 0.75 s of horizontal travel
        // ahead, is within 9.
        if ((Phase == LandingPhase.Approach || gliding) &&
            _probe.AltitudeAt(PredictedPoint(RoundOutTime)) <= sink * RoundOutTime)
            Phase = LandingPhase.RoundOut;

        if (Phase is LandingPhase.Approach or LandingPhase.RoundOut)
        {
            // Seconds the landing clip needs to reach its Touchdown event: an event at 1.2 s and
            // speed 2 give 0.6 s, so flare starts at a predicted 2.5 or less, or 8 or less when it
            // is also within sink × 0.6.
            float lead = TouchdownLead();
            float predicted = _probe.AltitudeAt(PredictedPoint(lead));
            if (predicted <= MinFlareAltitude || (predicted <= FlareAltitude && predicted <= sink * lead))
            {
                Phase = LandingPhase.Flare;
                _flareTime = 0f;
                _character.m_zanim.SetTrigger("fly_land");
                RollRoar(s_roarLandHash);
            }
        }

        if (Phase == LandingPhase.Flare)
        {
            _flareTime += dt;
            float touchdown = TimeToTouchdown();
            // The touchdown event normally finishes the landing; these catch the cases where it does not fire.
            if (altitude <= TouchdownAltitude || (_character.IsOnGround() && (altitude <= GroundContactAltitude || touchdown <= 0f)))
            {
                FinishLanding();
                return true;
            }

            float predicted = _probe.AltitudeAt(PredictedPoint(touchdown));
            // Descent rate that loses the height above TouchdownAltitude by touchdown: predicted
            // 2.4 and 0.5 s give -4. Touchdown is floored at 0.05 s against division by zero, and
            // a point already below 0.4 clamps to 0.
            float refSink = -(predicted - TouchdownAltitude) / Mathf.Max(touchdown, 0.05f);
            flare = new FlareTarget(touchdown, Mathf.Clamp(refSink, -MaxFlareSink, 0f));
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
        if (_sadle != null)
            _sadle.m_speed = Sadle.Speed.Stop;
    }

    /// <summary>
    /// An automatic approach ends on the first flap or flap request; the timer resets whenever any
    /// condition fails.
    /// </summary>
    private void UpdateGlideOut(bool ridden, bool flapping, bool flapRequested, bool takeoffAnim, float altitude, float dt)
    {
        if (_autoLanding && (flapping || flapRequested))
        {
            CancelLanding();
            return;
        }

        bool glideCandidate = GlideOutDelay > 0f && ridden && !flapping && !_stamina.FlapExhausted
            && !takeoffAnim && Phase == LandingPhase.None && _flight.FlySpeed <= GlideOutSpeed
            && altitude <= FlareAltitude && Time.time - _lastAttackTime > AttackLandGrace;
        _glideOutTimer = glideCandidate ? _glideOutTimer + dt : 0f;
        if (_glideOutTimer < GlideOutDelay)
            return;

        _glideOutTimer = 0f;
        Phase = LandingPhase.Approach;
        _autoLanding = true;
    }

    private void UpdateLandOnGround(bool ridden, bool takeoffAnim, float altitude, float loadShare, float dt)
    {
        // A ridden dragon resting within 0.9 of the ground with a positive loadShare for 0.5
        // continuous seconds lands.
        bool grounded = ridden && loadShare > 0f && !takeoffAnim && Phase == LandingPhase.None
            && Time.time - _lastAttackTime > AttackLandGrace
            && _character.IsOnGround() && altitude <= GroundContactAltitude;
        _groundedTimer = grounded ? _groundedTimer + dt : 0f;
        if (_groundedTimer < GroundedLandDelay)
            return;

        _groundedTimer = 0f;
        Land();
    }

    private void FindTouchdownClip()
    {
        if (_touchdownClipTime >= 0f)
            return;
        // Set before searching so a controller without the event is searched only once; a lead of
        // 0 then leaves flare to the altitude checks.
        _touchdownClipTime = 0f;
        RuntimeAnimatorController controller = _animator != null ? _animator.runtimeAnimatorController : null;
        if (controller == null)
            return;
        // The first clip carrying a Touchdown event supplies both the event time and the clip
        // length.
        foreach (AnimationClip clip in controller.animationClips)
            foreach (AnimationEvent evt in clip.events)
                if (evt.functionName == "Touchdown")
                {
                    _touchdownClipTime = evt.time;
                    _landingClipLength = clip.length;
                    return;
                }
    }

    private float TouchdownLead()
    {
        FindTouchdownClip();
        // The Land speed is floored at 0.1 here.
        return _touchdownClipTime / Mathf.Max(0.1f, _landStateSpeed);
    }

    /// <summary>
    /// While the Land state plays this reads clip progress: event 1.2, length 2, normalizedTime 0.3
    /// leaves 0.6 clip seconds, or 0.3 s at speed 2. It also refreshes the speed used by later
    /// leads. Before Land plays, it falls back to the lead minus the time since flare began.
    /// </summary>
    private float TimeToTouchdown()
    {
        FindTouchdownClip();
        AnimatorStateInfo state = _animator.GetCurrentAnimatorStateInfo(0);
        if (state.shortNameHash == s_landStateHash && _landingClipLength > 0f)
        {
            _landStateSpeed = Mathf.Max(0.1f, Mathf.Abs(state.speed * state.speedMultiplier));
            float clipTime = state.normalizedTime * _landingClipLength;
            return Mathf.Max(0f, (_touchdownClipTime - clipTime) / _landStateSpeed);
        }

        return Mathf.Max(0f, TouchdownLead() - _flareTime);
    }

    /// <summary>
    /// Horizontal velocity only, scaled by half the given time; negative times give the current
    /// position.
    /// </summary>
    private Vector3 PredictedPoint(float seconds)
    {
        Vector3 ahead = _body != null ? _body.linearVelocity : Vector3.zero;
        ahead.y = 0f;
        return _transform.position + ahead * (Mathf.Max(0f, seconds) * 0.5f);
    }
}
