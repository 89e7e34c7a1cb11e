/*
 * Turns each physics step's flight input into a target velocity and attitude for a flying mount's
 * rigidbody, and feeds the result to the synced animator and the camera. In the air, BeginStep
 * runs first and settles flapping, hovering, braking and the vertical lift and sink. EndStep then
 * takes the returned FlightStep, advances the scalar airspeed, turns and pitches the body, and
 * pushes it toward nose-times-airspeed plus the vertical term and wind. StepTakeoffHold drives the
 * body during the takeoff hold, and UpdateGrounded only levels the nose. TakeOver and the reset
 * methods seed or clear the shared state between modes. CoastYaw lets a yaw rate no other call
 * stepped this physics step run down.
 */
using UnityEngine;

namespace Dragonlands.Dragon;

/// <summary>
/// Flies the body along its forward axis: airspeed from flapping, gliding and diving, lift from the Animator's wing curve,
/// sink from glide ratio, load and stalls, plus wind drift, ridge updrafts and the landing approach.
/// </summary>
internal sealed class DragonFlightModel
{
    /// <summary>
    /// Speeds are in units per second before skill and level scaling. The sprint target adds
    /// SprintBoostSpeed times a boost that drains while sprint-flapping and recharges otherwise, so
    /// a fresh sprint aims at 19 and a spent one at 15.
    /// </summary>
    private const float CruiseSpeed = 9f;
    private const float SprintSpeed = 15f;
    private const float SprintBoostSpeed = 4f;
    private const float SprintBoostAcceleration = 1f;
    private const float SprintBoostDecay = 2.5f;
    private const float SprintBoostRecharge = 6f;
    private const float ClimbPitch = 20f;
    private const float TurnSpeed = 40f;

    /// <summary>How far the nose can come up, in degrees.</summary>
    internal const float MaxPitchUp = 45f;

    /// <summary>How far the nose can dive, in degrees.</summary>
    internal const float MaxPitchDown = 55f;

    private const float GlideTrimSpeed = 10f;
    /// <summary>
    /// The sink at trim speed is trim over glide ratio: 10 / 12.5 gives 0.8 per second, reduced by
    /// skill through AeroFactor.
    /// </summary>
    private const float GlideRatio = 12.5f;
    private const float AirBrake = 4f;
    private const float AirBrakeSink = 1.5f;
    private const float HoverBrake = 6f;
    private const float VerticalSmoothing = 1.5f;
    private const float StallSinkRate = 3f;
    private const float TakeoffLiftVelocity = 10f;
    private const float TakeoffSmoothing = 4f;
    private const float TakeoffForwardThrust = 8f;
    private const float GroundEffectHeight = 6f;
    private const float GroundEffectLift = 2f;
    private const float RidgeLift = 1.5f;
    private const float RidgeHeight = 40f;
    private const float FlapCameraShake = 0.35f;
    private const float SkillFlapSpeed = 0.2f;
    private const float SkillAgility = 0.25f;
    private const float SkillAerodynamics = 0.2f;
    private const float WindInfluence = 4f;
    private const float GroundWindFactor = 0.3f;
    private const float FullWindHeight = 40f;
    private const float MaxCrabAngle = 30f;
    private const float WindBlendTime = 1f;
    /// <summary>
    /// The landing approach aims for half a unit of sink per unit of altitude, held between 4 and
    /// 10, so 12 up gives 6.
    /// </summary>
    private const float ApproachSinkPerMeter = 0.5f;
    private const float ApproachMinSink = 4f;
    private const float ApproachMaxSink = 10f;
    private const float FlareVerticalAccel = 12f;
    private const float BlockedSpeedLoss = 3f;
    private const float PitchTurnSpeed = 35f;

    /// <summary>Yaw rate per degree of remaining turn, for the level attitudes.</summary>
    private const float YawResponse = 2.5f;
    private const float RiderYawRampTime = 0.21f;

    /// <summary>Ramp time of the rider's yaw while flying.</summary>
    private const float RiderFlightYawRampTime = 0.4f;

    /// <summary>Ramp time of AI and unridden yaw.</summary>
    private const float AiYawRampTime = 0.5f;

    /// <summary>Smoothing time for the pitch chase.</summary>
    private const float PitchSmoothTime = 0.3f;
    private const float ReleasePitchTime = 6f;
    private const float ReleaseYawDecel = 20f;
    private const float PitchLevelDoneAngle = 0.01f;

    /// <summary>
    /// Turn rate = acceleration / speed, capped at the rider turn rate; TurnDrag is the speed bleed per radian of turn.
    /// </summary>
    private const float TurnAcceleration = 6.5f;
    private const float TurnDrag = 0.2f;

    private const float FlyAcceleration = 4f;
    private const float GravityPull = 5.5f;
    private const float MinFlySpeed = 4f;
    private const float MaxDiveSpeed = 32f;
    private const float HighSpeedDrag = 0.12f;
    private const float TerminalDragPower = 10f;
    private const float LiftVelocity = 10f;
    private const float ClimbLiftVelocity = 12f;
    private const float LoadFreeWeight = 150f;
    private const float LoadMaxWeight = 450f;
    private const float MaxLoadShare = 0.9f;
    private const float LoadSink = 4f;
    private const float FlapTempoSprint = 1.5f;
    private const float FlapTempoSprintBoost = 0.25f;
    private const float FlapTempoTired = 0.8f;
    private const float FlapTempoTiredFraction = 0.2f;
    private const float FlapTempoSmoothTime = 0.4f;
    private const float LiftMeanTime = 3f;
    /// <summary>
    /// Below 5 of airspeed, a flap with the nose more than about 37 degrees off level (0.6 as a
    /// sine) loses three quarters of its lift. A latched glide stall ends only once the nose is 5
    /// degrees down.
    /// </summary>
    private const float StallSpeedThreshold = 5f;
    private const float StallPitchThreshold = 0.6f;
    private const float StallExitPitchDeg = -5f;

    /// <summary>A Lift rising past this counts as a real flap beat and shakes the camera.</summary>
    private const float FlapShakeThreshold = 0.4f;

    /// <summary>Seconds for thrust to ease to 1 into a flap beat.</summary>
    private const float FlapThrustRampTime = 0.5f;

    private readonly Transform _transform;
    private readonly Character _character;
    private readonly Rigidbody _body;
    private readonly Animator _animator;
    private readonly DragonLevelScaling _level;
    private readonly DragonGroundProbe _probe;

    /// <summary>
    /// Pitch in degrees with nose up positive, kept apart from the transform and rebuilt into the
    /// rotation by ApplyRotation; yaw is read back from the transform each time.
    /// </summary>
    private float _pitchDeg;

    /// <summary>Yaw rate in degrees per second.</summary>
    private float _yawVelocity;
    private float _pitchVelocity;
    /// <summary>
    /// Airspeed along the nose, the one scalar every flight mode integrates; wind is added on top
    /// of it and is not part of it.
    /// </summary>
    private float _flySpeed;
    private float _windBlend;
    /// <summary>
    /// Wind added to the last target velocity, taken back out of the body's velocity when airspeed
    /// is measured.
    /// </summary>
    private Vector3 _windOffset;
    /// <summary>
    /// Vertical velocity added on top of the forward motion, eased toward each step's lift and
    /// sink; it also carries the takeoff climb and the flare sink.
    /// </summary>
    private float _velOffsetSmoothed;
    /// <summary>
    /// Latched: once set, it stays set until an exit condition in BeginStep holds, giving the stall
    /// hysteresis.
    /// </summary>
    private bool _glideStalled;
    /// <summary>
    /// Set on the first step the rider stops steering; the course and pitch captured then are held
    /// until steering resumes.
    /// </summary>
    private bool _released;
    private Vector3 _heldCourse;
    private float _heldPitchDeg;
    private float _riderSkill;

    /// <summary>0..1, ramped up while flapping.</summary>
    private float _flapThrust;

    private float _prevLift;
    private bool _hovering;
    private float _flapTempoVelocity;
    /// <summary>
    /// Set when the takeoff animation ends, so the glide that follows is pulled up to trim speed;
    /// flapping or a landing clears it.
    /// </summary>
    private bool _takeoffGlide;
    private bool _prevTakeoffAnim;
    private float _ridgeLiftNow;
    /// <summary>
    /// Physics time of the last StepYaw call and the acceleration it used. They let CoastYaw skip
    /// steps that were already turned and brake at the same rate; -1 and infinity mean no call yet.
    /// </summary>
    private float _yawStepTime = -1f;
    private float _yawMaxAcceleration = float.PositiveInfinity;
    /// <summary>
    /// Slow running mean of the lift curve, updated only while flapping, so cruise beats bob around
    /// it instead of climbing.
    /// </summary>
    private float _liftMean = 0.2f;
    private float _sprintBoost = 1f;
    private float _flapTempo = 1f;

    internal DragonFlightModel(Transform transform, Character character, Rigidbody body, Animator animator, DragonLevelScaling level, DragonGroundProbe probe)
    {
        _transform = transform;
        _character = character;
        _body = body;
        _animator = animator;
        _level = level;
        _probe = probe;
    }

    internal bool Flapping { get; private set; }

    internal float CameraSpeedFactor { get; private set; }

    internal bool Hovering => _hovering;

    internal float FlapTempo => _flapTempo;

    internal bool Sprinting { get; private set; }

    /// <summary>
    /// Ridge lift in units of RidgeLift. It grows with wind speed, so it can pass 1.
    /// </summary>
    internal float RidgeLiftShare => _ridgeLiftNow / RidgeLift;

    internal float HeadwindNow { get; private set; }

    internal float FlySpeed => _flySpeed;

    /// <summary>
    /// Read from the Animator's wing-beat curve on every access, so each step sees the current
    /// point of the beat.
    /// </summary>
    private float Lift => _animator.GetFloat(s_liftCurveHash);

    private float FlySpeedFactor => _level.FlySpeedFactor;

    /// <summary>
    /// At skill 1, sink and the drag built on it fall by a fifth, flap target speed rises by a
    /// fifth, and turn and pitch rates rise by a quarter.
    /// </summary>
    private static float AeroFactor(float skill) => 1f - SkillAerodynamics * skill;

    private static float SkillSpeedFactor(float skill) => 1f + SkillFlapSpeed * skill;

    private static float SkillAgilityFactor(float skill) => 1f + SkillAgility * skill;

    private static float LoadShare(float carryWeight)
    {
        // Load above 150 counts, full at 450. The share grows as the 1.5 power up to 0.9: 300
        // gives 0.5 over and 0.9 × 0.5 × 0.707 ≈ 0.32, and 150 or less gives 0.
        float over = Mathf.Clamp01((carryWeight - LoadFreeWeight) / (LoadMaxWeight - LoadFreeWeight));
        return MaxLoadShare * over * Mathf.Sqrt(over);
    }

    /// <summary>
    /// Takes back part of the vertical speed a raised nose would give when loaded. At speed 12,
    /// nose sine 0.5 and share 0.32, about 1.9 less climb.
    /// </summary>
    private float NoseClimbCut(float loadShare) => Mathf.Max(0f, _transform.forward.y) * _flySpeed * loadShare;

    internal float TrimSpeed => GlideTrimSpeed * FlySpeedFactor;

    private float TrimSink(float skill) => TrimSpeed / GlideRatio * AeroFactor(skill);

    /// <summary>
    /// Sink stays at the trim value from trim speed up, and rises as speed falls below trim. At
    /// trim 10 and speed 5, 0.8 × (0.5 + 0.5 × 2) = 1.2; the 0.1 floor keeps speed 0 finite.
    /// </summary>
    private float GlideSink(float speed, float skill)
    {
        float trim = TrimSpeed;
        float sink = TrimSink(skill);
        return speed >= trim ? sink : sink * (0.5f + 0.5f * trim / Mathf.Max(speed, 0.1f));
    }

    private float AirDragAccel(float speed, float skill)
    {
        float trim = TrimSpeed;
        float trimSquared = trim * trim;
        // k is chosen so drag at trim speed equals GravityPull × trim sink / trim, the same as the
        // speed a glide gains from sinking at trim, so a level glide at trim holds its speed. For
        // trim 10 and sink 0.8, k = 0.0044 and drag at trim is 0.44.
        float k = GravityPull * TrimSink(skill) / (trimSquared * trim);
        float speedSquared = speed * speed;
        // Above trim only 12 percent of the extra squared speed adds drag: at 20, 0.0044 × (100 +
        // 0.12 × 300) ≈ 0.60 instead of 1.76.
        return speed <= trim ? k * speedSquared : k * (trimSquared + HighSpeedDrag * (speedSquared - trimSquared));
    }

    private float DiveGain(float pitchDeg, float speed)
    {
        // Nose up gives a negative gain and returns at once, bleeding speed in a climb.
        float gain = -Mathf.Sin(pitchDeg * Mathf.Deg2Rad) * GravityPull;
        if (gain <= 0f) return gain;
        // Nose down, the gain shrinks by a tenth-power speed term that equals GravityPull at 32.
        // At −55 degrees and speed 30, 4.5 − 5.5 × 0.524 ≈ 1.6.
        return Mathf.Max(0f, gain - GravityPull * Mathf.Pow(speed / MaxDiveSpeed, TerminalDragPower));
    }

    /// <summary>
    /// airSink is zero or negative, so the sink term adds speed, trading height for airspeed. The
    /// MinFlySpeed floor keeps it bounded near zero speed.
    /// </summary>
    private float GlideAccel(float airSink, float skill) =>
        DiveGain(_pitchDeg, _flySpeed) - GravityPull * airSink / Mathf.Max(_flySpeed, MinFlySpeed) - AirDragAccel(_flySpeed, skill) - TurnDragAccel();

    /// <summary>
    /// Speed bleed scales with airspeed and turn rate: at 10 and 40 degrees per second, 0.2 × 10 ×
    /// 0.698 ≈ 1.4.
    /// </summary>
    private float TurnDragAccel() => TurnDrag * _flySpeed * Mathf.Abs(_yawVelocity) * Mathf.Deg2Rad;

    private float PitchFromTransform() => Mathf.Clamp(PitchDeg(_transform.forward), -MaxPitchDown, MaxPitchUp);

    internal void ResetForTakeoff()
    {
        // Pitch and its SmoothDamp rate are zeroed so the climb starts level with no pitch motion
        // carried in.
        _pitchDeg = 0f;
        _pitchVelocity = 0f;
        StopMotion();
    }

    internal void ResetAfterLanding()
    {
        StopMotion();
        CameraSpeedFactor = 0f;
        // Hands the horizontal body velocity back to the character's ground motion and drops the
        // vertical part.
        Vector3 velocity = _body.linearVelocity;
        _character.m_currentVel = new Vector3(velocity.x, 0f, velocity.z);
    }

    private void StopMotion()
    {
        // Clears airspeed, the animator's flapping flag, every per-flight latch, and tempo back to
        // 1.
        _flySpeed = 0f;
        SetFlapping(false);
        ResetFlightState();
        _flapTempoVelocity = 0f;
        SetFlapTempo(1f);
    }

    private void ResetFlightState()
    {
        _flapThrust = 0f;
        _velOffsetSmoothed = 0f;
        _windBlend = 0f;
        _windOffset = Vector3.zero;
        _glideStalled = false;
        _released = false;
        _hovering = false;
        _takeoffGlide = false;
        _prevTakeoffAnim = false;
        _sprintBoost = 1f;
    }

    /// <summary>Picks up the body's current attitude and, when already flying, its speed.</summary>
    internal void TakeOver(bool flying)
    {
        Flapping = false;
        ResetFlightState();
        // Starts the tempo from the animator's current value so the beat rate does not jump.
        _flapTempo = _animator.GetFloat(s_flapSpeedHash);
        _flapTempoVelocity = 0f;
        _pitchDeg = PitchFromTransform();
        _pitchVelocity = 0f;
        _yawVelocity = 0f;
        if (!flying) return;

        Vector3 velocity = _body != null ? _body.linearVelocity : Vector3.zero;
        // Airspeed is the velocity along the nose, held between MinFlySpeed and MaxDiveSpeed.
        _flySpeed = Mathf.Clamp(Vector3.Dot(velocity, _transform.forward), MinFlySpeed, MaxDiveSpeed);
        // Whatever vertical speed the forward motion does not explain becomes the vertical term,
        // so the next target velocity matches the current motion.
        _velOffsetSmoothed = velocity.y - _transform.forward.y * _flySpeed;
    }

    /// <summary>
    /// This latch survives only while the rider holds Stop; BeginStep clears it otherwise.
    /// </summary>
    internal void StartHover() => _hovering = true;

    internal void UpdateGrounded(float dt)
    {
        CameraSpeedFactor = 0f;
        // The rotation is rebuilt only on steps where the pitch moved.
        if (LevelPitch(dt)) ApplyPitch();
    }

    /// <summary>Eases the nose level, and says whether the pitch changed this step.</summary>
    private bool LevelPitch(float dt)
    {
        if (_pitchDeg == 0f) return false;
        // Eases toward level at up to 35 degrees per second and snaps to exactly 0 below 0.01
        // degrees, which ends the easing.
        _pitchDeg = Mathf.SmoothDamp(_pitchDeg, 0f, ref _pitchVelocity, PitchSmoothTime, PitchTurnSpeed, dt);

        if (Mathf.Abs(_pitchDeg) < PitchLevelDoneAngle)
        {
            _pitchDeg = 0f;
            _pitchVelocity = 0f;
        }
        return true;
    }

    internal void PrepareBody()
    {
        Flapping = false;
        // Records the current height as the character's peak air altitude, and turns off gravity
        // because the vertical velocity is set by this model.
        _character.m_maxAirAltitude = _transform.position.y;
        _body.useGravity = false;
        _body.angularVelocity = Vector3.zero;
    }

    internal void StepTakeoffHold(float dt, bool localRider, bool flapping, float carryWeight)
    {
        float lift = Lift;
        float climb = UpdateTakeoffClimb(lift, LoadShare(carryWeight), dt);
        Vector3 velocity = _body.linearVelocity;
        Vector3 flatForward = FlatForward();
        // Horizontal velocity turns toward the nose at airspeed, changing by at most 20 per
        // second, while the vertical part is set outright to the climb.
        Vector3 horizontal = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), flatForward * _flySpeed, 20f * dt);
        _body.linearVelocity = horizontal + Vector3.up * climb;
        UpdateFlapShake(lift, true, localRider);
        SetFlapping(flapping);
        SetFlightAnimatorParams(Vector3.Dot(horizontal, flatForward), 0f);
    }

    private float UpdateTakeoffClimb(float lift, float loadShare, float dt)
    {
        float thrust = Mathf.Max(0f, lift);
        // Positive lift adds forward speed at 8 per unit of lift, up to MaxDiveSpeed.
        _flySpeed = Mathf.Min(_flySpeed + thrust * TakeoffForwardThrust * dt, MaxDiveSpeed);
        // The climb rate eases toward lift × 10 × (1 − load) at rate 4 per second. Lift 1 and
        // share 0.32 aim at 6.8, closing about 8 percent of the gap per 0.02 step.
        _velOffsetSmoothed = Mathf.Lerp(_velOffsetSmoothed, thrust * TakeoffLiftVelocity * (1f - loadShare), 1f - Mathf.Exp(-TakeoffSmoothing * dt));
        return _velOffsetSmoothed;
    }

    /// <summary>Works out this step's flapping, hovering, braking, lift and sink.</summary>
    internal FlightStep BeginStep(in FlightInput input, LandingPhase landing, float dt)
    {
        bool landingActive = landing != LandingPhase.None;
        float lift = Lift;
        bool airBreath = input.AirBreath;
        bool controlled = input.Ridden || input.AiControl;
        bool flapping;
        // A rider flaps by climbing or sprinting unless exhausted or breathing. An AI flaps at Run
        // speed. An unridden, uncontrolled body flaps only during an air breath that asks for it.
        if (input.Ridden)
            flapping = (input.ClimbFlap || input.Sprint) && !input.Exhausted && !input.Breathing;
        else
            flapping = controlled ? input.Speed == Sadle.Speed.Run && !input.Breathing : airBreath && input.AirBreathFlap;
        Flapping = flapping;

        bool takeoffAnim = input.TakeoffAnim;
        // The falling edge of the takeoff animation starts the takeoff glide.
        if (_prevTakeoffAnim && !takeoffAnim) _takeoffGlide = true;
        _prevTakeoffAnim = takeoffAnim;
        if (flapping || landingActive) _takeoffGlide = false;
        Sprinting = flapping && input.Sprint;

        // The latched hover drops as soon as the rider leaves Stop, tires, or a landing starts.
        if (_hovering && (!(input.Ridden && input.Speed == Sadle.Speed.Stop) || input.Exhausted || landingActive)) _hovering = false;
        // An AI hovers while its speed is Stop. The takeoff animation overrides any hover.
        bool hovering = (_hovering || input.AiControl && input.Speed == Sadle.Speed.Stop && !landingActive) && !takeoffAnim;
        bool braking = input.Ridden && input.Speed == Sadle.Speed.Stop && !landingActive && !hovering;

        float altitude = _probe.GetAltitude();
        UpdateFlapShake(lift, flapping || takeoffAnim, input.LocalRider);
        float skill = input.Skill;
        _riderSkill = skill;
        float rawLift = lift;
        float noseUp = Vector3.Dot(_transform.forward, Vector3.up);
        // The stall factor quarters the lift of a slow, steep flap.
        float stallFactor = lift > 0f && _flySpeed < StallSpeedThreshold && Mathf.Abs(noseUp) > StallPitchThreshold ? 0.25f : 1f;
        float loadShare = LoadShare(input.CarryWeight);
        float loadFactor = 1f - loadShare;
        float velOffset = 0f;
        float airSink = 0f;

        if (!hovering)
        {
            if (flapping)
            {
                // The mean follows lift with a 3 second time constant.
                _liftMean = Mathf.Lerp(_liftMean, rawLift, 1f - Mathf.Exp(-dt / LiftMeanTime));
                // A climb flap turns the whole lift into climb, scaled by tempo and load. A cruise
                // flap uses only its deviation from the mean, so it bobs without gaining height.
                if (input.ClimbFlap) velOffset += rawLift * stallFactor * ClimbLiftVelocity * _flapTempo * loadFactor;
                else velOffset += (rawLift - _liftMean) * stallFactor * LiftVelocity;
            }
            else
            {
                // During the takeoff glide, sink is taken at no less than trim speed, so the slow
                // start does not add low-speed sink.
                airSink -= GlideSink(_takeoffGlide ? Mathf.Max(_flySpeed, TrimSpeed) : _flySpeed, skill);
            }
        }

        // Load sink is 4 per unit of share, so a share of 0.32 sinks about 1.3 per second, but not
        // while hovering.
        float loadSink = hovering ? 0f : loadShare * LoadSink;
        if (!landingActive && !takeoffAnim && !hovering)
        {
            // Within 6 units of the ground, flapping gains up to 2 of lift and gliding sink fades.
            // At 3 up, half the sink remains.
            float groundEffect = GroundEffect(altitude);
            if (flapping) velOffset += groundEffect * GroundEffectLift * loadFactor;
            else airSink *= 1f - groundEffect;
            _ridgeLiftNow = RidgeUpdraft(altitude);
            velOffset += _ridgeLiftNow;
        }
        else
        {
            _ridgeLiftNow = 0f;
        }

        if (braking) airSink -= AirBrakeSink;

        // A stall needs a slow glide with the nose above level.
        bool enterStall = !flapping && !hovering && !landingActive && !takeoffAnim && !airBreath && _flySpeed <= StallSpeedThreshold && _pitchDeg > 0f;
        // Any exit condition clears a latched stall.
        bool exitStall = flapping || hovering || landingActive || takeoffAnim || airBreath || _pitchDeg <= StallExitPitchDeg;
        _glideStalled = _glideStalled ? !exitStall : enterStall;
        if (_glideStalled) airSink -= StallSinkRate;

        // The sum is the vertical velocity this step asks for; EndStep eases the vertical term
        // toward it.
        velOffset += airSink - loadSink;
        return new FlightStep
        {
            Flapping = flapping,
            Hovering = hovering,
            Braking = braking,
            Altitude = altitude,
            RawLift = rawLift,
            VelOffset = velOffset,
            AirSink = airSink,
            LoadShare = loadShare,
        };
    }

    /// <summary>Advances airspeed and attitude and pushes the body toward this step's velocity.</summary>
    internal void EndStep(in FlightInput input, in FlightStep step, LandingPhase landing, in FlareTarget flare, float dt)
    {
        bool landingActive = landing != LandingPhase.None;
        bool flaring = landing == LandingPhase.Flare;
        bool airBreath = input.AirBreath;
        bool flapping = step.Flapping;
        // Thrust ramps to 1 over half a second of flapping and drops to 0 the moment flapping
        // stops.
        _flapThrust = flapping ? Mathf.MoveTowards(_flapThrust, 1f, dt / FlapThrustRampTime) : 0f;
        bool hovering = step.Hovering;
        float skill = input.Skill;
        float velOffset = step.VelOffset;
        float loadShare = step.LoadShare;

        if (!landingActive && !input.TakeoffAnim && !hovering && !airBreath)
        {
            // The vertical term added to the target has a share along the nose; it is subtracted
            // so the measurement compares like with like.
            float climbPart = (_velOffsetSmoothed - NoseClimbCut(loadShare)) * _transform.forward.y;
            float measured = Vector3.Dot(_body.linearVelocity - _windOffset, _transform.forward) - climbPart;
            // A forward speed more than 3 under the model's airspeed means the body was held back,
            // so airspeed drops to what was measured. 12 against a measured 7 becomes 7.
            if (measured < _flySpeed - BlockedSpeedLoss) _flySpeed = Mathf.Max(measured, 0f);
        }

        Vector3 wind = AirWind(step.Altitude, input.ModerPower);
        // Positive when the wind opposes the flat nose direction.
        HeadwindNow = -Vector3.Dot(wind, FlatForward());
        // Wind fades out over a second when flaring or hovering and fades back in otherwise.
        _windBlend = Mathf.MoveTowards(_windBlend, flaring || hovering ? 0f : 1f, dt / WindBlendTime);
        Vector3 blendedWind = wind * _windBlend;

        if (flaring)
        {
            // Deceleration is at least 4, or fast enough to reach zero by touchdown: 12 with
            // touchdown in 1.5 gives 8. The 0.3 floor limits it near contact.
            float decel = Mathf.Max(FlyAcceleration, _flySpeed / Mathf.Max(flare.TouchdownIn, 0.3f));
            _flySpeed = Mathf.MoveTowards(_flySpeed, 0f, decel * dt);
        }
        else if (landingActive)
        {
            float before = _flySpeed;
            float accel = GlideAccel(step.AirSink, skill);
            if (_flySpeed < TrimSpeed) accel = Mathf.Max(accel, FlyAcceleration);
            // Below the cap, glide physics apply. Above it, speed must fall at least AirBrake per
            // second: from 15 with cap 10 and dt 0.02, at most 14.92.
            float cap = landing == LandingPhase.RoundOut ? TrimSpeed : SprintSpeed * FlySpeedFactor;
            _flySpeed = Mathf.Min(_flySpeed + accel * dt, Mathf.Max(cap, before - AirBrake * dt));
            LimitFlySpeed(dt);
        }
        else if (airBreath)
        {
            _flySpeed = Mathf.MoveTowards(_flySpeed, input.AirBreathSpeed, FlyAcceleration * dt);
        }
        else if (hovering)
        {
            _flySpeed = Mathf.MoveTowards(_flySpeed, 0f, HoverBrake * dt);
        }
        else if (flapping)
        {
            float pitchRad = _pitchDeg * Mathf.Deg2Rad;
            float boost = input.Sprint ? _sprintBoost : 0f;
            float baseSpeed = input.Sprint ? SprintSpeed + SprintBoostSpeed * boost : CruiseSpeed;
            // Target speed shrinks with pitch but not under 30 percent. A full-boost sprint at 20
            // degrees with no skill aims at 19 × 0.94 ≈ 17.9.
            float targetSpeed = baseSpeed * SkillSpeedFactor(skill) * FlySpeedFactor * Mathf.Max(0.3f, Mathf.Cos(pitchRad));
            // Acceleration grows with boost and is scaled by the thrust ramp.
            float accel = FlyAcceleration * (1f + SprintBoostAcceleration * boost) * _flapThrust;
            // Above the target, speed sheds only the extra drag beyond the target's drag and never
            // drops below the target.
            if (_flySpeed < targetSpeed)
                _flySpeed = Mathf.MoveTowards(_flySpeed, targetSpeed, accel * dt);
            else
                _flySpeed = Mathf.Max(targetSpeed, _flySpeed - (AirDragAccel(_flySpeed, skill) - AirDragAccel(targetSpeed, skill)) * dt);
            // Dive gain and turn drag apply on top of the flap target, so a dive can still outrun
            // it.
            _flySpeed += (DiveGain(_pitchDeg, _flySpeed) - TurnDragAccel()) * dt;
            LimitFlySpeed(dt);
        }
        else
        {
            float accel = GlideAccel(step.AirSink, skill);
            if (step.Braking) accel -= AirBrake;
            // Until trim is reached, the takeoff glide gains at least FlyAcceleration; reaching
            // trim ends it.
            if (_takeoffGlide && !step.Braking)
            {
                if (_flySpeed < TrimSpeed) accel = Mathf.Max(accel, FlyAcceleration);
                else _takeoffGlide = false;
            }
            _flySpeed += accel * dt;
            LimitFlySpeed(dt);
        }

        // Boost decays with a 2.5 second time constant while sprint-flapping (to 0.37 after 2.5
        // seconds) and refills linearly over 6 seconds.
        _sprintBoost = flapping && input.Sprint
            ? _sprintBoost * Mathf.Exp(-dt / SprintBoostDecay)
            : Mathf.MoveTowards(_sprintBoost, 1f, dt / SprintBoostRecharge);

        float turnSpeed = _character.m_flyTurnSpeed;
        float yawRate;
        if (airBreath)
        {
            yawRate = UpdateOrientation(dt, input.AirBreathSteer, turnSpeed, turnSpeed / AiYawRampTime, hovering);
        }
        else if (input.AiControl)
        {
            yawRate = UpdateOrientation(dt, HoldCourse(input.ControlDir, blendedWind), turnSpeed, turnSpeed / AiYawRampTime, hovering);
        }
        else
        {
            // A climb flap keeps the nose at least 20 degrees up.
            float minPitch = flapping && input.ClimbFlap ? ClimbPitch : -90f;
            // A rider who stops steering gets the held course from ReleasedDirection.
            bool released = input.Ridden && !flaring && !input.Steering;
            Vector3 dir = released ? ReleasedDirection(blendedWind, minPitch, landingActive, dt) : input.ControlDir;
            if (landingActive)
            {
                float approachPitch = ApproachPitchDeg(step.Altitude);
                bool capToControl = !released && landing == LandingPhase.Approach;
                // On approach, a steering rider may dive more steeply than the approach pitch but
                // not less steeply.
                dir = WithPitch(dir, capToControl ? Mathf.Min(approachPitch, PitchDeg(dir)) : approachPitch);
            }
            // The target is cleared when flaring or when neither ridden nor landing, which keeps
            // the heading and eases pitch toward level. Otherwise the heading is crabbed into the
            // crosswind.
            Vector3 controlDir = flaring || !(input.Ridden || landingActive) ? Vector3.zero : HoldCourse(dir, blendedWind);
            if (!released) _released = false;
            float riderRate = RiderYawRate();
            // After release, yaw brakes at ReleaseYawDecel, the same rate ReleasedDirection used
            // to predict where the turn stops.
            yawRate = UpdateOrientation(dt, controlDir, riderRate, released ? ReleaseYawDecel : riderRate / RiderFlightYawRampTime, hovering, minPitch);
        }

        UpdateFlapTempo(in input, flapping, dt);

        Vector3 target;
        if (flaring)
        {
            // In the flare, the vertical term starts from the body's actual vertical speed and
            // moves toward the flare sink at 12 per second squared.
            _velOffsetSmoothed = Mathf.MoveTowards(_body.linearVelocity.y, flare.Sink, FlareVerticalAccel * dt);
            target = FlatForward() * _flySpeed;
            target.y = _velOffsetSmoothed;
        }
        else
        {
            // During the takeoff animation, the climb comes from the raw lift and BeginStep's
            // vertical offset is not used.
            if (input.TakeoffAnim && !landingActive)
                UpdateTakeoffClimb(step.RawLift, loadShare, dt);
            else
                _velOffsetSmoothed = Mathf.Lerp(_velOffsetSmoothed, velOffset, 1f - Mathf.Exp(-VerticalSmoothing * dt));
            // Uses the forward just set by the orientation update, so airspeed follows this step's
            // new attitude.
            target = _transform.forward * _flySpeed;
            target.y += _velOffsetSmoothed - NoseClimbCut(loadShare);
        }

        _windOffset = blendedWind;
        target += _windOffset;
        Vector3 change = target - _body.linearVelocity;
        // The velocity change per step is capped at 20, so an impact or a large correction is
        // spread over several steps.
        if (change.magnitude > 20f) change = change.normalized * 20f;
        _body.AddForce(change, ForceMode.VelocityChange);

        // Camera factor runs 0 at MinFlySpeed to 1 at MaxDiveSpeed: 18 gives 0.5.
        CameraSpeedFactor = Mathf.InverseLerp(MinFlySpeed, MaxDiveSpeed, _flySpeed);
        SetFlapping(flapping || hovering);
        SetFlightAnimatorParams(Vector3.Dot(_body.linearVelocity, _transform.forward), yawRate);
    }

    private void UpdateFlapTempo(in FlightInput input, bool flapping, float dt)
    {
        float tempo = 1f;
        if (flapping)
        {
            // Sprinting raises the beat to 1.5 plus 0.25 × boost.
            if (input.Sprint) tempo = FlapTempoSprint + FlapTempoSprintBoost * _sprintBoost;
            // Below 20 percent stamina the tempo is capped, sliding from 1 down to 0.8 at empty:
            // 10 percent gives 0.9.
            if (input.StaminaFraction < FlapTempoTiredFraction)
                tempo = Mathf.Min(tempo, Mathf.Lerp(FlapTempoTired, 1f, input.StaminaFraction / FlapTempoTiredFraction));
        }
        // Smoothed over 0.4 seconds; the result also scales climb-flap lift in the next BeginStep.
        SetFlapTempo(Mathf.SmoothDamp(_flapTempo, tempo, ref _flapTempoVelocity, FlapTempoSmoothTime, float.PositiveInfinity, dt));
    }

    private void SetFlapTempo(float tempo)
    {
        _flapTempo = tempo;
        _character.m_zanim.SetFloat(s_flapSpeedHash, tempo);
    }

    private void SetFlightAnimatorParams(float forwardSpeed, float yawRateRad)
    {
        // The animator's turn value follows the yaw rate with half-second smoothing.
        _character.m_currentTurnVel = Mathf.SmoothDamp(_character.m_currentTurnVel, yawRateRad, ref _character.m_currentTurnVelChange, 0.5f, 99f);
        ZSyncAnimation zanim = _character.m_zanim;
        zanim.SetFloat(Character.s_forwardSpeed, forwardSpeed);
        zanim.SetFloat(Character.s_sidewaySpeed, 0f);
        zanim.SetFloat(Character.s_turnSpeed, _character.m_currentTurnVel);
        zanim.SetBool(Character.s_inWater, false);
        zanim.SetBool(Character.s_onGround, false);
        zanim.SetBool(Character.s_encumbered, false);
        zanim.SetBool(Character.s_flying, true);
    }

    /// <summary>Turns and pitches toward <paramref name="controlDir"/>; returns the yaw rate in radians per second for the anims.</summary>
    private float UpdateOrientation(float dt, Vector3 controlDir, float yawRate, float yawAcceleration, bool hovering, float minPitchDeg = -90f)
    {
        float yaw = _transform.rotation.eulerAngles.y;
        float targetYaw = yaw;
        float targetPitch = 0f;
        if (controlDir.sqrMagnitude > 0.0001f)
        {
            Vector3 dir = controlDir.normalized;
            targetPitch = PitchDeg(dir);
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            if (flat.sqrMagnitude > 0.0001f) targetYaw = Quaternion.LookRotation(flat.normalized).eulerAngles.y;
            // A hover keeps the nose level whatever the target direction.
            if (hovering) targetPitch = 0f;
        }
        // The pitch floor applies only when not hovering.
        if (!hovering) targetPitch = Mathf.Max(targetPitch, minPitchDeg);

        float agility = SkillAgilityFactor(_riderSkill);
        float newYaw = StepYaw(yaw, targetYaw, yawRate, yawAcceleration, dt);
        // In a stall, the nose is driven at least 10 degrees down at half the pitch rate, which
        // leads toward the stall's −5 degree exit.
        if (_glideStalled)
            _pitchDeg = Mathf.SmoothDamp(_pitchDeg, Mathf.Min(targetPitch, -10f), ref _pitchVelocity, PitchSmoothTime, PitchTurnSpeed * agility * 0.5f, dt);
        else
            _pitchDeg = Mathf.SmoothDamp(_pitchDeg, targetPitch, ref _pitchVelocity, PitchSmoothTime, PitchTurnSpeed * agility, dt);
        ApplyRotation(newYaw);
        return YawRateRad(yaw, newYaw, dt);
    }

    private float StepYaw(float yawDeg, float targetYawDeg, float maxRate, float maxAcceleration, float dt, bool valheimCurve = false)
    {
        // Records that yaw was stepped this physics step and at what acceleration, for CoastYaw.
        _yawStepTime = Time.fixedTime;
        _yawMaxAcceleration = maxAcceleration;
        float delta = Mathf.DeltaAngle(yawDeg, targetYawDeg);
        float distance = Mathf.Abs(delta);
        // The stoppable rate is the fastest rate that can still be braked to zero within the
        // remaining angle at this acceleration. An infinite acceleration leaves only maxRate.
        float stoppable = float.IsPositiveInfinity(maxAcceleration) ? maxRate : Mathf.Sqrt(2f * maxAcceleration * distance);
        // TurnTowards uses a square-root curve that reaches maxRate at 90 degrees off. Otherwise
        // the rate is 2.5 degrees per second per degree left: 10 degrees off, maxRate 40 and
        // acceleration 80 give min(25, 40, 40) = 25.
        float response = valheimCurve ? maxRate * Mathf.Sqrt(Mathf.Min(1f, distance / 90f)) : YawResponse * distance;
        float wanted = Mathf.Sign(delta) * Mathf.Min(Mathf.Min(response, stoppable), maxRate);
        // The yaw rate approaches the wanted rate at the given acceleration; with an infinite
        // acceleration it jumps straight to it.
        _yawVelocity = Mathf.MoveTowards(_yawVelocity, wanted, maxAcceleration * dt);
        return yawDeg + _yawVelocity * dt;
    }

    internal float TurnTowards(float targetYawDeg, float maxRate, float baseRate, bool ridden, float dt)
    {
        float yaw = _transform.rotation.eulerAngles.y;
        // Without a positive base rate the acceleration is unlimited, so yaw rate changes
        // instantly. Otherwise it reaches the base rate in 0.21 seconds for a rider or 0.5 for AI.
        float acceleration = baseRate > 0f ? baseRate / (ridden ? RiderYawRampTime : AiYawRampTime) : float.PositiveInfinity;
        float newYaw = StepYaw(yaw, targetYawDeg, maxRate, acceleration, dt, true);
        if (Mathf.DeltaAngle(yaw, newYaw) != 0f) ApplyRotation(newYaw);
        return YawRateRad(yaw, newYaw, dt);
    }

    /// <summary>Lets a leftover yaw rate run down on steps where nothing else turned the body.</summary>
    internal void CoastYaw(float dt)
    {
        // Does nothing when no rate remains or when yaw was already stepped this physics step.
        if (_yawVelocity == 0f || _yawStepTime == Time.fixedTime) return;
        float yaw = _transform.rotation.eulerAngles.y;
        // Aiming at the current yaw with a zero maximum rate brakes the rate at the last
        // acceleration used.
        ApplyRotation(StepYaw(yaw, yaw, 0f, _yawMaxAcceleration, dt));
    }

    private void LimitFlySpeed(float dt)
    {
        _flySpeed = Mathf.Min(_flySpeed, MaxDiveSpeed);
        // A speed below the minimum climbs back at FlyAcceleration rather than snapping up.
        if (_flySpeed < MinFlySpeed) _flySpeed = Mathf.MoveTowards(_flySpeed, MinFlySpeed, FlyAcceleration * dt);
    }

    private static float YawRateRad(float fromDeg, float toDeg, float dt) => Mathf.DeltaAngle(fromDeg, toDeg) / Mathf.Max(dt, 0.0001f) * Mathf.Deg2Rad;

    private void ApplyRotation(float yawDeg)
    {
        // Yaw about up, then pitch about the local right axis; the minus sign makes positive pitch
        // raise the nose. Roll is always zero.
        _transform.rotation = Quaternion.AngleAxis(yawDeg, Vector3.up) * Quaternion.AngleAxis(-_pitchDeg, Vector3.right);
    }

    /// <summary>
    /// The way the nose points when the rider lets go: the course over ground at release, carried on by the yaw still under way,
    /// with the pitch at release easing back to level.
    /// </summary>
    private Vector3 ReleasedDirection(Vector3 wind, float minPitchDeg, bool landing, float dt)
    {
        if (!_released)
        {
            _released = true;
            Vector3 flatForward = FlatForward();
            Vector3 ground = flatForward * _flySpeed + wind;
            ground.y = 0f;
            // The angle still covered while braking the current yaw rate at ReleaseYawDecel,
            // v|v|/(2a): 20 degrees per second gives 10 degrees.
            float coastYaw = _yawVelocity * Mathf.Abs(_yawVelocity) / (2f * ReleaseYawDecel);
            // The course over ground at release, with the wind included, unless that track points
            // behind the nose, in which case the flat nose direction is used.
            _heldCourse = Quaternion.AngleAxis(coastYaw, Vector3.up) * (Vector3.Dot(ground, flatForward) > 0f ? ground.normalized : flatForward);
            _heldPitchDeg = _pitchDeg;
        }
        else
        {
            // The held pitch eases toward level with a 6 second time constant.
            _heldPitchDeg *= Mathf.Exp(-dt / ReleasePitchTime);
        }

        if (landing) _heldPitchDeg = 0f;
        // A stall keeps the held pitch no higher than the current pitch; a landing levels it, and
        // the pitch floor still applies.
        if (_glideStalled) _heldPitchDeg = Mathf.Min(_heldPitchDeg, _pitchDeg);
        _heldPitchDeg = Mathf.Max(_heldPitchDeg, minPitchDeg);
        return WithPitch(_heldCourse, _heldPitchDeg);
    }

    private float ApproachPitchDeg(float altitude)
    {
        float sink = Mathf.Clamp(altitude * ApproachSinkPerMeter, ApproachMinSink, ApproachMaxSink);
        // The slope is the share of airspeed the nose must turn downward to add the missing sink.
        // Sink 6, vertical term −1 and speed 10 give −0.5, or −30 degrees, limited to −55 degrees.
        float slope = Mathf.Clamp((-sink - _velOffsetSmoothed) / Mathf.Max(_flySpeed, MinFlySpeed), -1f, 0f);
        return Mathf.Max(Mathf.Asin(slope) * Mathf.Rad2Deg, -MaxPitchDown);
    }

    private static float PitchDeg(Vector3 dir) =>
        dir.sqrMagnitude > 0.0001f ? Mathf.Asin(Mathf.Clamp(dir.normalized.y, -1f, 1f)) * Mathf.Rad2Deg : 0f;

    private Vector3 WithPitch(Vector3 dir, float pitchDeg)
    {
        Vector3 flat = new Vector3(dir.x, 0f, dir.z);
        // A vertical direction borrows the flat nose direction as its heading.
        flat = flat.sqrMagnitude > 0.0001f ? flat.normalized : FlatForward();
        float pitchRad = pitchDeg * Mathf.Deg2Rad;
        return flat * Mathf.Cos(pitchRad) + Vector3.up * Mathf.Sin(pitchRad);
    }

    private float RiderYawRate()
    {
        // Turn rate is TurnAcceleration over speed, capped at 40 degrees per second: at speed 20,
        // about 18.6; the cap applies below about 9.3.
        float rate = Mathf.Min(TurnSpeed, TurnAcceleration / Mathf.Max(_flySpeed, 0.1f) * Mathf.Rad2Deg);
        return rate * SkillAgilityFactor(_riderSkill);
    }

    private Vector3 AirWind(float altitude, bool moderPower)
    {
        if (EnvMan.instance == null) return Vector3.zero;
        // With moderPower the wind is laid along the flat nose direction, pushing straight ahead;
        // otherwise the world wind force is used, kept horizontal.
        Vector3 wind = moderPower ? FlatForward() * EnvMan.instance.GetWindIntensity() : EnvMan.instance.GetWindForce();
        wind.y = 0f;
        // Wind counts for 0.3 at ground level, blending smoothly to full at 40 up, then is scaled
        // by 4. At 20 up, 0.65 × 4 = 2.6.
        float heightFactor = Mathf.Lerp(GroundWindFactor, 1f, Mathf.SmoothStep(0f, 1f, altitude / FullWindHeight));
        return wind * (WindInfluence * heightFactor);
    }

    /// <summary>Crabs the heading into the crosswind so the course over ground stays on <paramref name="controlDir"/>.</summary>
    private Vector3 HoldCourse(Vector3 controlDir, Vector3 wind)
    {
        float flatLength = new Vector2(controlDir.x, controlDir.z).magnitude;
        if (flatLength < 0.001f || wind.sqrMagnitude < 0.0001f) return controlDir;

        Vector3 course = new Vector3(controlDir.x, 0f, controlDir.z) / flatLength;
        Vector3 crosswind = wind - Vector3.Dot(wind, course) * course;
        // The crab is the sine of the heading offset that cancels the crosswind at this airspeed,
        // capped at 30 degrees. Crosswind 3 at speed 12 gives 0.25, about 14.5 degrees.
        float crab = Mathf.Min(crosswind.magnitude / Mathf.Max(_flySpeed, MinFlySpeed), Mathf.Sin(MaxCrabAngle * Mathf.Deg2Rad));
        if (crab < 0.001f) return controlDir;

        // Turns the heading into the crosswind, so the wind's side push brings the track back onto
        // course. The original flat length and climb are kept.
        Vector3 heading = course * Mathf.Sqrt(1f - crab * crab) - crosswind.normalized * crab;
        return heading * flatLength + Vector3.up * controlDir.y;
    }

    private Vector3 FlatForward()
    {
        Vector3 forward = _transform.forward;
        forward.y = 0f;
        // A nose pointing straight up or down falls back to the world forward.
        return forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
    }

    private void ApplyPitch() => ApplyRotation(_transform.rotation.eulerAngles.y);

    private void UpdateFlapShake(float lift, bool active, bool localRider)
    {
        // Shakes only on the step lift rises through 0.4, for the local rider, scaled by lift over
        // 1.5.
        if (active && FlapCameraShake > 0f && lift >= FlapShakeThreshold && _prevLift < FlapShakeThreshold && localRider && GameCamera.instance != null)
            GameCamera.instance.AddShake(_transform.position, 50f, FlapCameraShake * Mathf.Clamp01(lift / 1.5f), false);
        // Updated every call, active or not, so a beat that began while inactive does not shake
        // late.
        _prevLift = lift;
    }

    private static float GroundEffect(float altitude)
    {
        if (GroundEffectHeight <= 0f || altitude >= GroundEffectHeight) return 0f;
        // Full effect at the ground, fading linearly to zero at 6 up.
        return 1f - Mathf.Clamp01(altitude / GroundEffectHeight);
    }

    /// <summary>Updraft where the wind blows up a slope below, fading out with height.</summary>
    private float RidgeUpdraft(float altitude)
    {
        if (RidgeLift <= 0f || RidgeHeight <= 0f || altitude >= RidgeHeight || EnvMan.instance == null) return 0f;

        Vector3 normal = _probe.GroundNormal;
        // The horizontal part of the ground normal points downhill, and its length grows with
        // steepness.
        Vector3 slope = new Vector3(normal.x, 0f, normal.z);
        float steepness = slope.magnitude;
        Vector3 wind = EnvMan.instance.GetWindForce();
        wind.y = 0f;
        float windSpeed = wind.magnitude;
        if (steepness < 0.05f || windSpeed < 0.01f) return 0f;

        // Full when the wind blows straight into the slope, zero when it blows down or across it.
        float facing = Mathf.Clamp01(Vector3.Dot(slope / steepness, -wind / windSpeed));
        // Steepness counts fully from a horizontal normal length of 0.5. Wind 5 into such a slope
        // at 10 up gives 1.5 × 5 × 0.75 ≈ 5.6.
        return RidgeLift * windSpeed * facing * Mathf.Clamp01(steepness * 2f) * (1f - altitude / RidgeHeight);
    }

    private void SetFlapping(bool flapping) => _character.m_zanim.SetBool(s_flappingHash, flapping);

    /// <summary>
    /// Parameter hashes computed once and shared by every call.
    /// </summary>
    private static readonly int s_flapSpeedHash = Animator.StringToHash("flap_speed");
    private static readonly int s_liftCurveHash = Animator.StringToHash("LiftCurve");
    private static readonly int s_flappingHash = Animator.StringToHash("flapping");
}
