using BepInEx;

using HarmonyLib;

using UnityEngine;

namespace Dragonlands.Dragon;


/// <summary>
/// The flight model: flapping and gliding airspeed, the stall and its recovery, the landing and hover
/// slow-downs, steering, and the animator driving the dragon's flap and lift blend spaces.
/// </summary>
internal sealed class DragonFlightModel {
    // Flight tuning.
    private const float FlapSpeed = 14f;    // flying speed aimed for while flapping, pitch-scaled
    private const float TurnSpeed = 25f;    // base rider yaw rate, deg/s
    internal const float MaxPitchUp = 45f;    // how steep the dragon will climb, degrees
    internal const float MaxPitchDown = 55f;    // how steep a dive, degrees
    private const float GlideTrimSpeed = 12.5f; // the steady glide's trim speed, at zero Aerodynamics skill
    private const float GlideRatio = 12.5f;
    private const float AirBrake = 4f;    // glide braking deceleration, m/s²
    private const float AirBrakeSink = 1.5f;  // extra sink while braking, m/s
    private const float HoverBrake = 6f;     // airspeed fade for a hover, the landing and the air breath, m/s²
    private const float VerticalSmoothing = 1.5f; // 1/s: how fast vertical speed catches its target glide
    private const float StallSinkRate = 3f; // a stalled glide fails to produce lift, so it sinks faster
    private const float TakeoffLiftVelocity = 10f; // the vertical speed the takeoff burst loads up at
    private const float TakeoffSmoothing = 4f; // 1/s: how fast the launch eases in
    private const float TakeoffForwardThrust = 8f;  // m/s² of forward thrust, scaled by the burst
    private const float GroundEffectHeight = 6f;  // metres above the skirt within which flapping near the ground earns extra lift
    private const float GroundEffectLift = 2f;    // m/s of extra lift when flapping near the ground
    private const float RidgeLift = 1.5f;    // m/s of sink the wind funnelled up a ridge gives back
    private const float RidgeHeight = 40f;   // metres above the ground where a funnelled updraft still shows
    private const float FlapCameraShake = 0.35f; // shake added per wing beat, scaled by its lift
    private const float SkillFlapSpeed = 0.2f; // flying speed gained per unit of Flying skill, while flapping
    private const float SkillAgility = 0.25f; // turning gained per unit of Flying skill — the Agility skill
    private const float SkillAerodynamics = 0.2f; // drag given back per unit of Flying skill — the Aerodynamics skill
    private const float WindInfluence = 8f;  // scales ridden wind acceleration
    private const float WindBlendTime = 1f;   // seconds the wind push takes to fade in, and out in the flare or a hover
    private const float DescendVelocity = 3f;
    private const float FlareVerticalAccel = 12f; // m/s² controlling vertical speed into arrival
    private const float PitchTurnSpeed = 35f; // deg/s rate of pitch transitions between flying directions
    private const float YawResponse = 2.5f;   // 1/s: yaw rate per degree of heading error
    private const float RiderYawRampTime = 0.21f; // seconds for the rider's yaw to reach full rate
    private const float AiYawRampTime = 0.5f; // seconds for the AI-steered yaw to reach full rate
    private const float PitchSmoothTime = 0.3f; // s for the pitch to ease from 0 to its flying target
    private const float PitchLevelDoneAngle = 0.01f; // deg below which a level-off is considered done

    // The rider's turn rate scales with airspeed between these factors.

    private const float MinTurnSpeedFactor = 0.6f;  // rider's turn-rate multiplier at MinFlySpeed
    private const float MaxTurnSpeedFactor = 1.3f;  // rider's turn-rate multiplier at MaxDiveSpeed

    private const float FlyAcceleration = 6f; // m/s² of flapping thrust gain

    // --- Unmanaged glide tuning ---

    private const float LandingApproachSpeed = 16f; // descending approach: speed eases to this, so every arrival shares a flight profile
    private const float GravityPull = 7f;    // m/s² of pitch slowing a climb and speeding a dive
    private const float MinFlySpeed = 4f;  // the floor the airspeed recovers to
    private const float MaxDiveSpeed = 32f; // capped dive speed
    private const float LiftVelocity = 10f;   // airborne vertical velocity at Lift = 1
    private const float LiftMeanTime = 3f;    // window of Lift the vertical-gust response averages over

    // Below this airspeed and pitched up, a glide stops making lift and the dragon falls out of the air.
    // Exiting needs flapping, hovering, braking or a pitch down past the exit angle.
    private const float StallSpeedThreshold = 5f;   // m/s
    private const float StallPitchThreshold = 0.6f; // |sine of pitch| above which a slow climb counts as steep
    private const float StallExitPitchDeg = -5f;    // °, pitch at which a stall releases

    // Vertical motion: lift bursts, wing flaps and gentle glide sinks.

    private const float FlapShakeThreshold = 0.4f; // lift fraction a burst must reach before it jolts the camera
    private const float FlapBlendSmoothTime = 0.18f; // time constant for the wing-flap blend, so growing wings ease instead of popping

    // A flap's forward thrust ramps in over this time rather than jumping.
    private const float FlapThrustRampTime = 0.5f;

    private readonly Transform _transform;
    private readonly Character _character;
    private readonly Rigidbody _body;
    private readonly Animator _animator;
    private readonly DragonLevelScaling _level;
    private readonly DragonGroundProbe _probe;

    private float _pitchDeg;
    private float _yawVelocity;            // deg/s
    private float _pitchVelocity;          // deg/s
    private float _flySpeed;               // current flying speed
    private float _windBlend;              // 0..1, eased so the wind push doesn't pop
    private float _velOffsetSmoothed;      // current vertical velocity
    private bool _glideStalled;            // in a stall — see StallSpeedThreshold
    private float _riderSkill;             // the dragon rider's Flying skill, 0-1, while steering
    private float _flapBlendShown;         // flap-cycle blend last applied to the animator
    private float _flapBlendVelocity;      // flap-cycle blend rate, used by SmoothDamp
    private float _flapThrust;       // 0..1 — the current flap's thrust ramp
    private float _prevLift;         // lift last step — to crossing-detect a flap's beats
    private bool _hovering;
    private float _yawStepTime = -1f;      // fixedTime of the last StepYaw call, to guard against double-applying
    private float _yawMaxAcceleration = float.PositiveInfinity; // acceleration limit of the last StepYaw call, for coasting
    private float _liftMean = 0.2f; // the lift the flap gust is measured against — a wingbeat's own lift cancels out

    /// <param name="transform">The dragon host's transform.</param>
    /// <param name="character">The dragon host's Character — airborne bookkeeping and animator params.</param>
    /// <param name="body">The rigidbody, for velocity reads and force application.</param>
    /// <param name="animator">The flight animator driving the flap and lift blend spaces.</param>
    /// <param name="level">Size-derived speed factors.</param>
    /// <param name="probe">Ground queries for this step — skirt altitude and normal.</param>
    internal DragonFlightModel(Transform transform, Character character, Rigidbody body,
        Animator animator, DragonLevelScaling level, DragonGroundProbe probe) {
        _transform = transform;
        _character = character;
        _body = body;
        _animator = animator;
        _level = level;
        _probe = probe;
    }

    internal float ClimbRate { get; private set; }

    internal bool Flapping { get; private set; }

    /// <summary>Airspeed mapped to 0..1 between the minimum and the dive speed, for the camera.</summary>
    internal float CameraSpeedFactor { get; private set; }

    /// <summary>True while the dragon is holding position — the unmanaged hover.</summary>
    internal bool Hovering => _hovering;

    /// <summary>Current air speed along the flight path.</summary>
    internal float FlySpeed => _flySpeed;

    private float Lift => _animator.GetFloat(s_liftCurveHash);

    // Size-derived speed factor from the level scaling.
    private float FlySpeedFactor => _level.FlySpeedFactor;

    /// <summary>Aerodynamics drag factor for a rider skill: 1 at none, less at higher skill.</summary>
    private static float AeroFactor(float skill) => 1f - SkillAerodynamics * skill;

    /// <summary>Flying-speed gain for a rider skill: the bonus flap speed above the flat FlapSpeed.</summary>
    private static float SkillSpeedFactor(float skill) => 1f + SkillFlapSpeed * skill;

    /// <summary>Turning gain for a rider skill: yaw and pitch rate above the flat base.</summary>
    private static float SkillAgilityFactor(float skill) => 1f + SkillAgility * skill;

    /// <summary>The steady glide's trim speed, scaled by the level's speed factor.</summary>
    internal float TrimSpeed => GlideTrimSpeed * FlySpeedFactor;

    /// <summary>Sink rate of the steady glide at trim, lowered by the Aerodynamics skill.</summary>
    private float TrimSink(float skill) => TrimSpeed / GlideTrimSpeed * AeroFactor(skill);

    /// <summary>Sink rate of the steady glide at the current airspeed: the trim sink at or above trim,
    /// growing as the speed falls below it.</summary>
    private float GlideSink(float speed, float skill) {
        // Example at trim 12.5 and trim sink 1: at 6.25 m/s the sink is 1 × (0.5 + 0.5 × 2) = 1.5.
        // The 0.1 floor avoids a divide by zero at rest.
        float trim = TrimSpeed;
        float trimSink = TrimSink(skill);
        // Below trim the sink grows as the speed falls.
        return speed >= trim ? trimSink : trimSink * (0.5f + 0.5f * trim / Mathf.Max(speed, 0.1f));
    }

    /// <summary>Airborne drag deceleration, growing with the square of the speed.</summary>
    private float AirDragAccel(float speed, float skill) {
        float trim = TrimSpeed;
        // The cube of trim in the divisor balances this drag against the glide's sink push at
        // trim. At 12.5 m/s it is 7 × 1 / 12.5 = 0.56 m/s², and it quadruples at twice the speed.
        return GravityPull * TrimSink(skill) / (trim * trim * trim) * speed * speed;
    }


    private float PitchFromTransform() {
        // Entry pitch is held within the flying range.
        return Mathf.Clamp(
            Mathf.Asin(Mathf.Clamp(_transform.forward.y, -1f, 1f)) * Mathf.Rad2Deg, -MaxPitchDown, MaxPitchUp);
    }

    /// <summary>Clears the flight state for a takeoff from the ground: level pitch and no motion.</summary>
    internal void ResetForTakeoff() {
        _pitchDeg = 0f;
        _pitchVelocity = 0f;
        StopMotion();
    }

    /// <summary>The landing's motion reset: no speed, no flapping, no stall or hover, and the camera factor
    /// back to zero.</summary>
    internal void ResetAfterLanding() {
        StopMotion();
        CameraSpeedFactor = 0f;
    }

    private void StopMotion() {
        _flySpeed = 0f;
        _flapThrust = 0f;
        _velOffsetSmoothed = 0f;
        _windBlend = 0f;
        SetFlapping(false);
        _glideStalled = false;
        _hovering = false;
    }

    /// <summary>Syncs the model with a session the dragon is taking over: pitch and flying motion built from its
    /// entry momentum, so the swap shows no pitch or speed step — flying, or just the ground's level reset.</summary>
    internal void TakeOver(bool flying) {
        Flapping = false;
        _flapThrust = 0f;
        _glideStalled = false;
        _velOffsetSmoothed = 0f;
        _windBlend = 0f;
        _pitchDeg = PitchFromTransform();
        _pitchVelocity = 0f;
        _yawVelocity = 0f;
        if (!flying) return;

        Vector3 velocity = _body != null ? _body.linearVelocity : Vector3.zero;
        // Entry speed is clamped into the flying range even when the dragon entered moving
        // backward or faster than a dive.
        _flySpeed = Mathf.Clamp(Vector3.Dot(velocity, _transform.forward), MinFlySpeed, MaxDiveSpeed);
        // The vertical offset is the part of the entry velocity not explained by forward × speed,
        // so the first EndStep rebuilds the same velocity.
        _velOffsetSmoothed = velocity.y - _transform.forward.y * _flySpeed;
    }

    internal void StartHover() => _hovering = true;

    /// <summary>The grounded pitch hold: the camera factor cleared and the pitch eased back to level.</summary>
    internal void UpdateGrounded(float dt) {
        CameraSpeedFactor = 0f;
        if (LevelPitch(dt))
            ApplyPitch();
    }

    // Ground and rest pitch ease to level over ~0.3 s; true until the level is reached.
    private bool LevelPitch(float dt) {
        // Returns false when already level, so the caller does not rewrite the rotation.
        if (_pitchDeg == 0f) return false;
        _pitchDeg = Mathf.SmoothDamp(_pitchDeg, 0f, ref _pitchVelocity, PitchSmoothTime, PitchTurnSpeed, dt);
        // Snaps to exactly level so SmoothDamp does not creep forever and the early-out above can
        // trigger.
        if (Mathf.Abs(_pitchDeg) < PitchLevelDoneAngle) {
            _pitchDeg = 0f;
            _pitchVelocity = 0f;
        }
        return true;
    }

    /// <summary>Readies the body for flight: no gravity, no spin, and the fall height reset to the current
    /// altitude.</summary>
    internal void PrepareBody() {
        Flapping = false;
        // Fall height restarts here, so the flight's height does not count as a fall.
        _character.m_maxAirAltitude = _transform.position.y;
        // Gravity is off because the model sets the vertical velocity itself each step.
        _body.useGravity = false;
        _body.angularVelocity = Vector3.zero;
    }

    /// <summary>The grounded takeoff hold: the shared step with no flap or steering — the velocity eases toward
    /// forward speed while upward velocity comes from the launch burst's lift.</summary>
    internal void StepTakeoffHold(float dt, bool localRider) {
        float lift = Lift;
        float climb = UpdateTakeoffClimb(lift, dt);
        Vector3 velocity = _body.linearVelocity;
        Vector3 flightDir = new Vector3(_transform.forward.x, 0f, _transform.forward.z).normalized;
        Vector3 groundVelocity = Vector3.MoveTowards(
            new Vector3(velocity.x, 0f, velocity.z), flightDir * _flySpeed, TakeoffSmoothing * 5f * dt);
        _body.linearVelocity = groundVelocity + Vector3.up * climb;
        UpdateFlapShake(lift, active: true, localRider);
        SetFlapping(false);
        // no turn shapes the animation through the takeoff.
        SetFlightAnimatorParams(Vector3.Dot(groundVelocity, flightDir), 0f);
    }

    // The climb profile: each lift burst adds forward speed and eases the vertical velocity toward its
    // lift-scaled climb. Returns the smoothed vertical velocity. Shared with StepTakeoffHold.
    private float UpdateTakeoffClimb(float lift, float dt) {
        float liftFraction = Mathf.Max(0f, lift);
        // Forward speed only grows with positive lift and is capped at the dive speed.
        _flySpeed = Mathf.Min(_flySpeed + liftFraction * TakeoffForwardThrust * dt, MaxDiveSpeed);
        // The blend factor 1 − e^(−4·dt) is framerate-independent, about 0.077 at dt 0.02.
        _velOffsetSmoothed = Mathf.Lerp(_velOffsetSmoothed, liftFraction * TakeoffLiftVelocity,
            1f - Mathf.Exp(-TakeoffSmoothing * dt));
        return _velOffsetSmoothed;
    }

    /// <summary>
    /// The shared step prologue: the flapping flag, the hover and stall state, and the vertical target —
    /// lift response, glide sink, the ground cushion and the ridge updraft.
    /// </summary>
    internal FlightStep BeginStep(in FlightInput input, LandingPhase landing, float dt) {
        bool inLandingPhase = landing != LandingPhase.None;

        float lift = Lift;
        bool airBrake = input.AirBreath;
        // Ridden or AI flight flaps only at Run and not exhausted or breathing. Otherwise flapping
        // comes only from the air breath asking for it.
        bool flapping = (input.Ridden || input.AiControl)
            ? input.Speed == Sadle.Speed.Run && !input.Exhausted && !input.Breathing
            : airBrake && input.AirBreathFlap;
        Flapping = flapping;

        bool takeoffAnimating = input.TakeoffAnim;
        // An existing hover survives only while the rider holds Stop, is not exhausted and no
        // landing runs. An AI hover is rebuilt every step instead.
        if (_hovering && (!(input.Ridden && input.Speed == Sadle.Speed.Stop) || input.Exhausted || inLandingPhase)) _hovering = false;
        // The takeoff animation overrides any hover.
        bool hovering = (_hovering || (input.AiControl && input.Speed == Sadle.Speed.Stop && !inLandingPhase)) && !takeoffAnimating;

        // The rider stopping outside a landing or a hover: the glide brakes while still bleeding height.
        bool braking = input.Ridden && input.Speed == Sadle.Speed.Stop && !inLandingPhase && !hovering;

        // Height above the ground under the skirt.
        float altitude = _probe.GetAltitude();

        // Wing flap shake follows the wing's own beat.
        UpdateFlapShake(lift, flapping || takeoffAnimating, input.LocalRider);

        float skill = input.Skill;
        // Kept for UpdateOrientation and RiderYawRate, which read the skill from this field.
        _riderSkill = skill;

        float rawLift = lift;

        // A slow, steep climb with lift: the wing response is scaled by the Agility skill.
        bool lowSpeedClimb = rawLift > 0f && _flySpeed < StallSpeedThreshold && Mathf.Abs(Vector3.Dot(_transform.forward, Vector3.up)) > StallPitchThreshold;
        float agilityFactor = lowSpeedClimb ? SkillAgility : 1f;

        float velOffsetTarget = 0f;
        float airSink = 0f;

        if (hovering) {
            // A hover adds no lift or sink here.
        } else if (flapping) {
            // Flapping climbs on the lift above its long-run average.
            _liftMean = Mathf.Lerp(_liftMean, rawLift, 1f - Mathf.Exp(-dt / LiftMeanTime));
            velOffsetTarget += (rawLift - _liftMean) * agilityFactor * LiftVelocity;
        } else {
            airSink -= GlideSink(_flySpeed, skill); // coasting holds the glide ratio
        }

        if (!inLandingPhase && !takeoffAnimating && !hovering) {
            // The skirt is the surface the dragon glides over, so it's what the cushion measures against.
            float cushion = GroundEffect(altitude);
            if (flapping) velOffsetTarget += cushion * GroundEffectLift; // flapping low: a pressure cushion
            else airSink *= 1f - cushion; // gliding low: less sink
            // The wind funnelled up a slope.
            velOffsetTarget += RidgeUpdraft(altitude);
        }

        if (braking) airSink -= AirBrakeSink; // braking sheds extra height

        bool stalled = !flapping && !hovering && !inLandingPhase && !takeoffAnimating && !airBrake
            && _flySpeed <= StallSpeedThreshold && _pitchDeg > 0f;
        bool exitStall = flapping || hovering || inLandingPhase || takeoffAnimating || airBrake
            || _pitchDeg <= StallExitPitchDeg;
        // Hysteresis: a stall starts only at ≤ 5 m/s with the nose above level, but it ends only
        // on an exit condition. A stalled dragon pitched between 0° and −5° stays stalled.
        _glideStalled = _glideStalled ? !exitStall : stalled;
        // The extra sink also lands in step.AirSink, so the glide step turns it into forward
        // acceleration. At 4 m/s that is 7 × 3 / 4 = 5.25 m/s², which helps the recovery.
        if (_glideStalled) airSink -= StallSinkRate;
        velOffsetTarget += airSink;

        return new FlightStep {
            Flapping = flapping, Hovering = hovering, Braking = braking,
            Altitude = altitude, RawLift = rawLift, VelOffset = velOffsetTarget, AirSink = airSink
        };
    }

    /// <summary>
    /// The shared step epilogue: the flight speed integration, orientation, the vertical velocity, the wind,
    /// the drive force, the camera metric, and the animator params.
    /// </summary>
    internal void EndStep(in FlightInput input, in FlightStep step, LandingPhase landing,
            in FlareTarget flare, float dt) {
        bool inLandingPhase = landing != LandingPhase.None;
        bool inFlare = landing == LandingPhase.Flare;
        bool airBrake = input.AirBreath;
        bool flapping = step.Flapping;

        // A flap's thrust ramps in rather than snapping, and drops to zero once the flapping stops.
        _flapThrust = flapping
            ? Mathf.MoveTowards(_flapThrust, 1f, dt / FlapThrustRampTime)
            : 0f;
        bool hovering = step.Hovering;
        float skill = input.Skill;
        float velOffsetTarget = step.VelOffset;

        // The approach sinks a little faster.
        if (landing == LandingPhase.Approach) velOffsetTarget -= 3f;

        if (inFlare) {
            // Bleed speed so the flare reaches the target with it.
            float decel = Mathf.Max(HoverBrake, _flySpeed / Mathf.Max(flare.TouchdownIn, 0.3f));
            _flySpeed = Mathf.MoveTowards(_flySpeed, 0f, decel * dt);
        } else if (inLandingPhase) {
            // Descending approach: ease to the approach pace, the same for every arrival.
            _flySpeed = Mathf.MoveTowards(_flySpeed, LandingApproachSpeed, HoverBrake * dt);
        } else if (airBrake) {
            // The air breath flies at the speed it asks for.
            _flySpeed = Mathf.MoveTowards(_flySpeed, input.AirBreathSpeed, HoverBrake * dt);
        } else if (hovering) {
            // The unmanaged hover: hold position in the air, bleeding forward speed.
            _flySpeed = Mathf.MoveTowards(_flySpeed, 0f, HoverBrake * dt);
        } else if (flapping) {
            float pitchRad = _pitchDeg * Mathf.Deg2Rad;
            // Flying speed: base × skill × level, scaled by Cos(pitch) floored at PitchSmoothTime.
            float targetSpeed = FlapSpeed * SkillSpeedFactor(skill) * FlySpeedFactor
                                * Mathf.Max(PitchSmoothTime, Mathf.Cos(pitchRad));
            // Acceleration is scaled by the thrust ramp, so a fresh flap starts with none. Above
            // target the drag slows the speed but never below the target.
            if (_flySpeed < targetSpeed) _flySpeed = Mathf.MoveTowards(_flySpeed, targetSpeed, FlyAcceleration * _flapThrust * dt);
            else _flySpeed = Mathf.Max(targetSpeed, _flySpeed - AirDragAccel(_flySpeed, skill) * dt); // drag slows it down to the target

            // A 45° climb bleeds 7 × 0.71 ≈ 4.9 m/s², and a dive gains the same.
            _flySpeed -= Mathf.Sin(pitchRad) * GravityPull * dt;

            // Below MinFlySpeed the speed eases back up at 6 m/s² instead of snapping.
            LimitFlySpeed(dt);
        } else {
            // The steady glide: pitch, sink and drag set the acceleration; braking adds the air brake.
            float estimateSpeed = Mathf.Max(_flySpeed, MinFlySpeed);
            // Worked example at trim (12.5 m/s, level pitch, zero skill, no cushion): the sink
            // term gives +7 × 1 / 12.5 = 0.56 m/s², and the drag takes 0.56 m/s² away. Trim is
            // therefore the glide's equilibrium. Pitching down or sinking harder speeds the glide
            // up, and any extra sink (stall, brake) also feeds forward speed.
            float targetAccel = -Mathf.Sin(_pitchDeg * Mathf.Deg2Rad) * GravityPull - GravityPull * step.AirSink / estimateSpeed - AirDragAccel(_flySpeed, skill);
            if (step.Braking) targetAccel -= AirBrake;

            _flySpeed += targetAccel * dt;

            LimitFlySpeed(dt);
        }

        // Only a flapping climb outside a landing reports a rate, and never a negative one.
        ClimbRate = (flapping && !inLandingPhase)
            ? Mathf.Max(0f, Mathf.Sin(_pitchDeg * Mathf.Deg2Rad) * (_flySpeed)) : 0f;

        // Orientation: the air breath and the AI steer at the character's fly turn speed, the rider at the
        // speed-scaled rider rate; the flare drops the control direction.
        Vector3 controlDir;
        float yawRate;
        bool riderRamp = false;
        if (airBrake) {                       // air-breath steering
            controlDir = input.AirBreathSteer;
            yawRate = _character.m_flyTurnSpeed;
        } else if (input.AiControl) {         // AI steering
            controlDir = landing == LandingPhase.Flare ? Vector3.zero : input.ControlDir;
            yawRate = _character.m_flyTurnSpeed;
        } else {
            controlDir = input.Ridden && landing != LandingPhase.Flare ? input.ControlDir : Vector3.zero;
            yawRate = RiderYawRate();
            riderRamp = input.Ridden;
        }

        float turnRate = UpdateOrientation(dt, controlDir, yawRate, riderRamp, hovering);

        // Vertical velocity.
        Vector3 horizontalVelocity;
        if (inFlare) {
            _velOffsetSmoothed = Mathf.MoveTowards(_velOffsetSmoothed, flare.Sink, FlareVerticalAccel * dt); // vertical speed into the landing
            Vector3 heading = _transform.forward;
            heading.y = 0f;
            // In the flare the pitch's vertical component is dropped and the heading is flattened,
            // so the vertical speed comes only from the flare's sink. It falls back to forward if
            // the flattened heading is degenerate.
            horizontalVelocity = (heading.sqrMagnitude > 0.0001f ? heading.normalized : _transform.forward) * _flySpeed;

            horizontalVelocity.y = _velOffsetSmoothed;
        } else {
            // The takeoff lift burst drives the climb while the takeoff animation runs.
            if (input.TakeoffAnim && landing == LandingPhase.None) {
                UpdateTakeoffClimb(step.RawLift, dt);
            } else {
                float vertLerp = 1f - Mathf.Exp(-VerticalSmoothing * dt);
                _velOffsetSmoothed = Mathf.Lerp(_velOffsetSmoothed, velOffsetTarget, vertLerp);
            }

            horizontalVelocity = _transform.forward * _flySpeed;
            // Outside the flare the pitched forward vector already climbs or sinks, and the
            // smoothed offset is added on top.
            horizontalVelocity.y += _velOffsetSmoothed;
        }

        // Wind push: the blend eases rather than toggling, fading out in the flare or a hover.
        _windBlend = Mathf.MoveTowards(_windBlend, inFlare || hovering ? 0f : 1f, dt / WindBlendTime);
        if (_windBlend > 0f && EnvMan.instance != null)
            horizontalVelocity += EnvMan.instance.GetWindForce() * (WindInfluence * _windBlend);

        // Drive force: a capped velocity change toward the target velocity.
        Vector3 flightForce = horizontalVelocity - _body.linearVelocity;
        // The velocity change per step is capped at 20 m/s, so a large mismatch is closed over
        // several steps.
        if (flightForce.magnitude > 20f) { flightForce = flightForce.normalized * 20f; }
        _body.AddForce(flightForce, ForceMode.VelocityChange);

        CameraSpeedFactor = Mathf.InverseLerp(MinFlySpeed, MaxDiveSpeed, _flySpeed);
        // A hover also keeps the flapping animation on.
        SetFlapping(flapping || hovering);
        SetFlightAnimatorParams(Vector3.Dot(_body.linearVelocity, _transform.forward), turnRate);
    }

    /// <summary>Writes the Character's locomotion animator params for flight: forward speed, a smoothed turn
    /// speed, and the flying flag with the ground and water flags cleared.</summary>
    private void SetFlightAnimatorParams(float forwardSpeed, float yawRateRad) {
        // Smoothed over 0.5 s, so the turning animation does not jitter with each yaw step.
        _character.m_currentTurnVel = Mathf.SmoothDamp(
            _character.m_currentTurnVel, yawRateRad, ref _character.m_currentTurnVelChange, 0.5f, 99f);

        var zanim = _character.m_zanim;
        zanim.SetFloat(Character.s_forwardSpeed, forwardSpeed);
        zanim.SetFloat(Character.s_sidewaySpeed, 0f);
        zanim.SetFloat(Character.s_turnSpeed, _character.m_currentTurnVel);
        zanim.SetBool(Character.s_inWater, false);
        zanim.SetBool(Character.s_onGround, false);
        zanim.SetBool(Character.s_encumbered, false);
        zanim.SetBool(Character.s_flying, true);
    }

    /// <summary>
    /// Steers the flight: yaws the host toward the control direction's heading at a bounded rate while the pitch
    /// tracks the control direction's vertical angle. Hovering holds pitch level.
    /// Returns the yaw rate of the applied turn in rad/s, for the turning animation.
    /// </summary>
    private float UpdateOrientation(float dt, Vector3 controlDir, float yawRate, bool ridden, bool hovering) {
        float currentYaw = _transform.rotation.eulerAngles.y;
        float targetYaw = currentYaw;
        float pitchTarget = 0f;
        // With no control direction the heading is held and the pitch target stays level.
        if (controlDir.sqrMagnitude > 0.0001f) {
            Vector3 normalized = controlDir.normalized;
            pitchTarget = Mathf.Asin(Mathf.Clamp(normalized.y, -1f, 1f)) * Mathf.Rad2Deg;

            Vector3 flatControlDir = new Vector3(normalized.x, 0f, normalized.z);
            if (flatControlDir.sqrMagnitude > 0.0001f)
                targetYaw = Quaternion.LookRotation(flatControlDir.normalized).eulerAngles.y;

            // A hover keeps the nose level but still follows the heading.
            if (hovering) pitchTarget = 0f;
        }
        float skillAgility = SkillAgilityFactor(_riderSkill);
        float yaw = StepYaw(currentYaw, targetYaw, yawRate,
            yawRate / (ridden ? RiderYawRampTime : AiYawRampTime), dt);
        // A stall dives on its nose: it relaxes toward a dive — never level or a climb — until it recovers.
        if (_glideStalled)
            _pitchDeg = Mathf.SmoothDamp(_pitchDeg, Mathf.Min(pitchTarget, -10f), ref _pitchVelocity, PitchSmoothTime, PitchTurnSpeed * skillAgility * 0.5f, dt);
        else
            _pitchDeg = Mathf.SmoothDamp(_pitchDeg, pitchTarget, ref _pitchVelocity, PitchSmoothTime, PitchTurnSpeed * skillAgility, dt);
        ApplyRotation(yaw);
        return YawRateRad(currentYaw, yaw, dt);
    }

    /// <summary>Steps the yaw toward a heading with a rate bounded by the maximum rate and acceleration, braking
    /// in time to meet the heading. Returns the new yaw in deg.</summary>
    private float StepYaw(float yawDeg, float targetYawDeg, float maxRate, float maxAcceleration, float dt) {
        // Stamped so CoastYaw skips a fixed step in which a turn was already stepped. The
        // acceleration is kept so the coast decays at the same limit.
        _yawStepTime = Time.fixedTime;
        _yawMaxAcceleration = maxAcceleration;
        float error = Mathf.DeltaAngle(yawDeg, targetYawDeg);
        float errorAbs = Mathf.Abs(error);
        // With no acceleration limit this skips the square root, because infinity × 0 at zero
        // error would give NaN.
        float brakingRate = float.IsPositiveInfinity(maxAcceleration)
            ? maxRate : Mathf.Sqrt(2f * maxAcceleration * errorAbs);
        // The rate is the smallest of the proportional response, the rate that can still brake to
        // zero within the remaining error (√(2·a·error)), and the cap. Example: a 10° error gives
        // 2.5 × 10 = 25 deg/s before the cap.
        float rateTarget = Mathf.Sign(error) * Mathf.Min(Mathf.Min(YawResponse * errorAbs, brakingRate), maxRate);
        _yawVelocity = Mathf.MoveTowards(_yawVelocity, rateTarget, maxAcceleration * dt);
        return yawDeg + _yawVelocity * dt;
    }

    /// <summary>
    /// Turns the body a bounded step toward a heading, its acceleration ramped from the base rate (unbounded
    /// when there is none). Returns the rate in rad/s, for the turning animation.
    /// </summary>
    internal float TurnTowards(float targetYawDeg, float maxRate, float baseRate, bool ridden, float dt) {
        float currentYaw = _transform.rotation.eulerAngles.y;
        float maxAcceleration = baseRate > 0f
            ? baseRate / (ridden ? RiderYawRampTime : AiYawRampTime) : float.PositiveInfinity;
        float yaw = StepYaw(currentYaw, targetYawDeg, maxRate, maxAcceleration, dt);
        // With no yaw change the rotation is left untouched instead of rebuilt from _pitchDeg.
        if (Mathf.DeltaAngle(currentYaw, yaw) != 0f)
            ApplyRotation(yaw);
        return YawRateRad(currentYaw, yaw, dt);
    }

    /// <summary>Lets a leftover yaw rate run down when no turn was stepped this fixed step.</summary>
    internal void CoastYaw(float dt) {
        if (_yawVelocity == 0f || _yawStepTime == Time.fixedTime) return;
        float currentYaw = _transform.rotation.eulerAngles.y;
        // Target equals current yaw and max rate is 0, so the rate target is 0 and the leftover
        // velocity runs down at the last acceleration. After an unbounded step it stops at once.
        ApplyRotation(StepYaw(currentYaw, currentYaw, 0f, _yawMaxAcceleration, dt));
    }

    // Caps the airspeed at the dive speed and eases it back up to the minimum flying speed.
    private void LimitFlySpeed(float dt) {
        _flySpeed = Mathf.Min(_flySpeed, MaxDiveSpeed);
        if (_flySpeed < MinFlySpeed)
            _flySpeed = Mathf.MoveTowards(_flySpeed, MinFlySpeed, HoverBrake * dt);
    }

    /// <summary>The yaw rate between two headings over a step, in rad/s.</summary>
    private static float YawRateRad(float fromDeg, float toDeg, float dt)
        => Mathf.DeltaAngle(fromDeg, toDeg) / Mathf.Max(dt, 0.0001f) * Mathf.Deg2Rad;

    private void ApplyRotation(float yawDeg) {
        // Pitch about the local right axis, then yaw about world up. The angle is negated because
        // a positive rotation about x tips the nose down, while a positive _pitchDeg means nose
        // up.
        _transform.rotation = Quaternion.AngleAxis(yawDeg, Vector3.up) * Quaternion.AngleAxis(-_pitchDeg, Vector3.right);
    }

    /// <summary>The rider's yaw rate: faster at higher airspeed, scaled by the Agility skill.</summary>
    private float RiderYawRate() {
        // Map MinFlySpeed..MaxDiveSpeed airspeed to a turn-rate factor: a fast dive turns quicker, a slow climb slower.
        float turnRateFactor = Mathf.Lerp(MinTurnSpeedFactor, MaxTurnSpeedFactor, Mathf.InverseLerp(MinFlySpeed, MaxDiveSpeed, _flySpeed));
        // Example at 18 m/s and zero skill: InverseLerp gives 0.5, factor 0.95, so 25 × 0.95 =
        // 23.75 deg/s.
        return TurnSpeed * turnRateFactor * SkillAgilityFactor(_riderSkill);
    }

    private void ApplyPitch() => ApplyRotation(_transform.rotation.eulerAngles.y);

    /// <summary>
    /// Fires the camera shake for the local rider when a wing beat's lift crosses the shake threshold, scaled
    /// by the lift.
    /// </summary>
    private void UpdateFlapShake(float lift, bool active, bool localRider) {
        float strength = FlapCameraShake;
        // Fires only on the rising edge through 0.4, so one beat shakes once.
        if (active && strength > 0f && lift >= FlapShakeThreshold && _prevLift < FlapShakeThreshold
            && localRider && GameCamera.instance != null)
            GameCamera.instance.AddShake(_transform.position, 50f, strength * Mathf.Clamp01(lift / 1.5f), false);
        // Updated even when inactive, so a lift already above the threshold when flapping resumes
        // does not jolt.
        _prevLift = lift;
    }

    /// <summary>
    /// The ground cushion, 0..1: full at the surface, fading linearly to nothing at
    /// <see cref="GroundEffectHeight"/>. Flapping reads it as extra lift, gliding as less sink.
    /// </summary>
    private static float GroundEffect(float altitude) {
        const float height = GroundEffectHeight;
        if (height <= 0f || altitude >= height) return 0f;
        // Example: at 3 m it gives 0.5, so flapping gains +1 m/s and a glide's sink is halved.
        return 1f - Mathf.Clamp01(altitude / height);
    }

    /// <summary>
    /// The lift a slope hands the horizontal wind, in m/s: RidgeLift scaled by the wind strength, how head-on
    /// the wind runs up the slope and the slope's steepness, faded out toward RidgeHeight. Zero over flat
    /// ground or in still air.
    /// </summary>
    private float RidgeUpdraft(float altitude) {
        const float lift = RidgeLift;
        const float height = RidgeHeight;
        if (lift <= 0f || height <= 0f || altitude >= height || EnvMan.instance == null) return 0f;

        Vector3 normal = _probe.GroundNormal;
        Vector3 slope = new Vector3(normal.x, 0f, normal.z);
        float steepness = slope.magnitude;

        Vector3 wind = EnvMan.instance.GetWindForce();
        wind.y = 0f;
        float gale = wind.magnitude;

        // These thresholds also keep the divisions in the next line away from zero.
        if (steepness < 0.05f || gale < 0.01f) return 0f;
        // How head-on the wind runs up the slope — 0 when it meets the slope edge-on or blows down it.
        float headOn = Mathf.Clamp01(Vector3.Dot(slope / steepness, -wind / gale));
        // Example: wind 2, head-on 1, steepness 0.5 or more (full), 10 m up: 1.5 × 2 × 1 × 1 ×
        // 0.75 = 2.25 m/s.
        return lift * gale * headOn * Mathf.Clamp01(steepness * 2f) * (1f - altitude / height);
    }

    private void SetFlapping(bool flapping) => _character.m_zanim.SetBool(s_flappingHash, flapping);

    /// <summary>
    /// Eases the animator's flap blend between 0 and 1 following the flapping flag, so a flap swells in rather
    /// than popping.
    /// </summary>
    internal void UpdateFlapBlend() {
        // Skipped while paused, when deltaTime is zero.
        if (_animator == null || Time.deltaTime <= 0f) return;
        bool flapping = _animator.GetBool(s_flappingHash);
        // Clamped because SmoothDamp can overshoot 0..1.
        _flapBlendShown = Mathf.Clamp01(Mathf.SmoothDamp(_flapBlendShown, flapping ? 1f : 0f,
            ref _flapBlendVelocity, FlapBlendSmoothTime, float.PositiveInfinity, Time.deltaTime));
        _animator.SetFloat(s_flapBlendHash, _flapBlendShown);
    }

    private static readonly int s_liftCurveHash = Animator.StringToHash("LiftCurve");
    private static readonly int s_flapBlendHash = Animator.StringToHash("flap_blend");
    private static readonly int s_flappingHash = Animator.StringToHash("flapping");
}
