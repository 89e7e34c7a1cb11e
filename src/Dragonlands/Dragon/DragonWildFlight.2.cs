/*
 * Drives a dragon's flight while the monster AI, not a rider, is in control. ApplyAiValues swaps
 * the AI's random-move and minimum-altitude settings by tamed, flying and combat state, and
 * restores the AI's own values, which are saved at construction. ReadAiInput turns the AI's look
 * and move directions into a control direction and a Sadle speed, but first gives way to takeoff,
 * landing and the air-breath pass. The air-breath pass is a small state machine, None → Approach →
 * Breath. It flies away from a target that is too close, turns back, and starts the attack once it
 * is aimed and in range. It then holds its heading until the attack ends, and exposes its steer
 * vector and flapping through properties.
 */
using UnityEngine;

namespace Dragonlands.Dragon;

internal sealed class DragonWildFlight
{
    /// <summary>
    /// Tamed dragons get rare, short random moves; wild flying ones get a shorter interval and a
    /// far wider range than the ground values saved from the AI.
    /// </summary>
    private const float TamedRandomMoveInterval = 60f;
    private const float TamedRandomMoveRange = 10f;
    private const float WildFlightRandomMoveInterval = 25f;
    private const float WildFlightRandomMoveRange = 50f;
    private const float CombatFlyAltitudeMin = 10f;
    /// <summary>
    /// These two are compared against pitch as a sine (the clamped y of the look direction), not
    /// degrees; the gaps between them and between the two speeds give flapping hysteresis.
    /// </summary>
    private const float AiFlapClimb = 0.2f;
    private const float AiGlideClimb = 0.05f;
    private const float AiFlapSlowSpeed = 8f;
    private const float AiGlideSpeed = 10f;
    private const float AiMaxPitch = 30f;

    /// <summary>
    /// Worked pass: a target 10 away is under the 15 minimum, so the dragon flies outbound until 35
    /// away, then turns back and may start the attack once within 30.
    /// </summary>
    private const float AirBreathStartDistance = 30f;

    private const float AirBreathMinStartDistance = 15f;

    private const float AirBreathTurnDistance = 35f;

    private const float AirBreathSpeed = 8f;

    /// <summary>A pass not started within this is given up.</summary>
    private const float AirBreathMaxApproach = 15f;
    /// <summary>
    /// Seconds; a Breath phase ends after this even if the attack has not finished.
    /// </summary>
    private const float AirBreathMaxBreath = 8f;

    /// <summary>A steer target this far above the monster's own ground.</summary>
    private const float AirBreathClearance = 6f;

    /// <summary>
    /// Bounds the vertical part of the steer: 15 × tan 30° ≈ 8.66, so the steer never pitches past
    /// 30°.
    /// </summary>
    private const float AirBreathLookAhead = 15f;

    private const float AirBreathMaxPitch = 30f;

    /// <summary>
    /// During Approach the dragon flaps only when the desired altitude is more than this above its
    /// current height.
    /// </summary>
    private const float AirBreathFlapClimb = 2f;

    private enum AirBreath
    {
        None,
        /// <summary>Heading out toward the target; the attack starts when it is inside <see cref="AirBreathStartDistance"/>.</summary>
        Approach,
        /// <summary>The attack is out; the heading is held until it ends.</summary>
        Breath,
    }

    private readonly Transform _transform;
    private readonly Character _character;
    private readonly MonsterAI _ai;
    private readonly DragonGroundProbe _probe;
    private readonly DragonLevelScaling _level;
    private readonly DragonFlightModel _flight;
    private readonly DragonTakeoffLanding _landing;
    /// <summary>
    /// Saved so ApplyAiValues can put the AI's own ground values back; they stay zero when there is
    /// no AI.
    /// </summary>
    private readonly float _wildRandomMoveInterval;
    private readonly float _wildRandomMoveRange;
    private readonly float _wildFlyAltitudeMin;
    /// <summary>
    /// Kept between reads so the flap/glide choice has hysteresis.
    /// </summary>
    private bool _aiFlapping;
    private AirBreath _airBreath;
    private Character _airBreathTarget;
    private Attack _airBreathAttack;
    private float _airBreathTimer;
    /// <summary>
    /// True while flying away from a target that was too close to start a pass.
    /// </summary>
    private bool _airBreathOutbound;
    /// <summary>
    /// True only while StartAirBreathAttack's DoAttack call runs, so BlocksAiAttack lets that one
    /// attack through.
    /// </summary>
    private bool _airBreathStarting;
    private Vector3 _airBreathSteer;
    private bool _airBreathFlapping;

    internal DragonWildFlight(
        Transform transform,
        Character character,
        MonsterAI ai,
        DragonGroundProbe probe,
        DragonLevelScaling level,
        DragonFlightModel flight,
        DragonTakeoffLanding landing)
    {
        _transform = transform;
        _character = character;
        _ai = ai;
        _probe = probe;
        _level = level;
        _flight = flight;
        _landing = landing;

        if (_ai != null)
        {
            _wildRandomMoveInterval = _ai.m_randomMoveInterval;
            _wildRandomMoveRange = _ai.m_randomMoveRange;
            _wildFlyAltitudeMin = _ai.m_flyAltitudeMin;
        }
    }

    internal bool InAirBreath
    {
        get { return _airBreath != AirBreath.None; }
    }

    internal bool AirBreathFlapping
    {
        get { return _airBreathFlapping; }
    }

    internal Vector3 AirBreathSteer
    {
        get { return _airBreathSteer; }
    }

    internal float AirBreathTargetSpeed
    {
        get
        {
            // Breath uses a fixed slow speed scaled by level; Approach and None use the flight
            // model's trim speed.
            return _airBreath == AirBreath.Breath
                ? AirBreathSpeed * _level.FlySpeedFactor
                : _flight.TrimSpeed;
        }
    }

    internal void ApplyAiValues()
    {
        if (_ai == null) return;

        // Tamed wins over flying; combat means the AI has either a target creature or a static
        // target.
        bool flying = _character.IsFlying();
        bool tamed = _character.IsTamed();
        bool combat = _ai.GetTargetCreature() != null || _ai.GetStaticTarget() != null;

        _ai.m_randomFly = !tamed;
        _ai.m_randomMoveInterval = tamed
            ? TamedRandomMoveInterval
            : flying
                ? WildFlightRandomMoveInterval
                : _wildRandomMoveInterval;
        _ai.m_randomMoveRange = tamed
            ? TamedRandomMoveRange
            : flying
                ? WildFlightRandomMoveRange
                : _wildRandomMoveRange;
        _ai.m_flyAltitudeMin = combat
            ? CombatFlyAltitudeMin
            : _wildFlyAltitudeMin;
    }

    internal void OnTakeOff()
    {
        // Clears the flap hysteresis, so the first read of the new flight decides afresh.
        _aiFlapping = false;

        EndAirBreath();

        ApplyAiValues();

        // Wild: resampling here is what turned the ground-held point into a flight request.
        if (_ai != null && !_character.IsTamed())
            _ai.m_randomMoveUpdateTimer = 0f;
    }

    /// <param name="dt">Seconds since the last read; only the air breath's own timer runs on it.</param>
    internal bool ReadAiInput(float dt, out Vector3 controlDir, out Sadle.Speed speed)
    {
        controlDir = Vector3.zero;
        speed = Sadle.Speed.NoChange;
        // False means no AI steering this read. Short-circuiting means UpdateAirBreath does not
        // run during takeoff or any landing phase, so a pass neither starts nor advances its
        // timers then.
        if (_landing.InTakeoff || _landing.Phase != DragonTakeoffLanding.LandingPhase.None || UpdateAirBreath(dt))
            return false;

        Vector3 aiLook = _character.m_lookDir;
        Vector3 horizontalLook = new Vector3(aiLook.x, 0f, aiLook.z);
        // A near-vertical look has no usable heading, so the body's forward is used instead.
        if (horizontalLook.sqrMagnitude < 0.0001f)
            horizontalLook = new Vector3(_transform.forward.x, 0f, _transform.forward.z);

        // The result is a unit vector. Example: a look y of 0.8 clamps to 0.5, so the horizontal
        // part is scaled by √0.75 ≈ 0.866 and the up part is 0.5.
        float maxPitchSin = Mathf.Sin(30f * Mathf.Deg2Rad);
        float pitch = Mathf.Clamp(aiLook.y, -maxPitchSin, maxPitchSin);
        controlDir = horizontalLook.normalized
                     * Mathf.Sqrt(1f - pitch * pitch)
                     + Vector3.up * pitch;

        if (_character.m_moveDir == Vector3.zero)
        {
            // Stop still returns true, so the AI keeps control and the dragon keeps facing
            // controlDir.
            speed = Sadle.Speed.Stop;
            return true;
        }

        float flySpeed = _flight.FlySpeed;
        // Flapping starts when running, when pitch > 0.2 or when speed < 8. It stops only once
        // pitch < 0.05 and speed > 10; between these, the previous choice is kept.
        if (_character.m_run || pitch > AiFlapClimb || flySpeed < AiFlapSlowSpeed)
            _aiFlapping = true;
        else if (pitch < AiGlideClimb && flySpeed > AiGlideSpeed)
            _aiFlapping = false;

        speed = _aiFlapping ? Sadle.Speed.Run : Sadle.Speed.Walk;

        return true;
    }

    internal bool BlocksAiAttack(Character target)
    {
        // Wild flying dragons refuse every AI attack on a target except the one the air-breath
        // pass starts itself.
        return target != null && !_airBreathStarting && _character.IsFlying() && !_character.IsTamed();
    }

    private bool UpdateAirBreath(float dt)
    {
        // A pass begins only when AirBreathReady finds a living, alerted target and both attack
        // cooldowns have run out.
        if (_airBreath == AirBreath.None)
        {
            Character newTarget;
            if (!AirBreathReady(out newTarget))
                return false;

            _airBreath = AirBreath.Approach;
            _airBreathTarget = newTarget;
            _airBreathTimer = 0f;
            _airBreathOutbound = false;
        }

        Character target = _airBreathTarget;
        if (_airBreath == AirBreath.Breath)
        {
            // In Breath the target checks are skipped; the phase ends when the attack is missing
            // or done, or when the timer passes the cap.
            _airBreathTimer += dt;
            if (_airBreathAttack == null || _airBreathAttack.IsDone() || _airBreathTimer > AirBreathMaxBreath)
            {
                EndAirBreath();
                return false;
            }
        }
        else if (target == null || target.IsDead() || _ai.GetTargetCreature() != target)
        {
            // The approach ends when the target is gone or dead, or when the AI has switched to
            // another target.
            EndAirBreath();
            return false;
        }

        // Toward defaults to the flat forward when there is no target or it is almost straight
        // overhead (within 0.01 flat).
        Vector3 forward = Vector3.ProjectOnPlane(_transform.forward, Vector3.up).normalized;
        Vector3 toward = forward;
        float distance = 0f;

        if (target != null)
        {
            // XZ, the way the engine reads it -- its AngleTo and range gates are flat, so vertical lead would steer at nothing it measures.
            Vector3 flat = Vector3.ProjectOnPlane(target.transform.position - _transform.position, Vector3.up);
            distance = flat.magnitude;
            if (distance > 0.01f)
                toward = flat / distance;
        }

        if (_airBreath == AirBreath.Breath)
            toward = forward;

        if (_airBreath == AirBreath.Approach)
        {
            _airBreathTimer += dt;
            if (_airBreathTimer > AirBreathMaxApproach)
            {
                EndAirBreath();
                return false;
            }

            // Outbound has hysteresis: it turns on under 15 and stays on until 35.
            if (_airBreathOutbound)
                _airBreathOutbound = distance < AirBreathTurnDistance;
            else
                _airBreathOutbound = distance < AirBreathMinStartDistance;

            if (_airBreathOutbound)
            {
                toward = -toward;
            }
            else if (distance <= AirBreathStartDistance && AimedAt(forward, toward) && _ai.CanSeeTarget(target) && StartAirBreathAttack(target))
            {
                // Starting needs range ≤ 30, an angle within the weapon's AI attack angle, line of
                // sight and a successful DoAttack; the timer then restarts for the breath cap.
                _airBreath = AirBreath.Breath;
                _airBreathTimer = 0f;
            }
        }

        float groundHeight = _transform.position.y - _probe.GetAltitude();

        // Example: ground at 20 and target at 22 give max(26, 32) = 32; at height 25 the offset is
        // 7, within ±8.66, so steer = (toward·15 + up·7) normalized, and the dragon flaps because
        // 7 > 2.
        float desiredAltitude = groundHeight + AirBreathClearance;
        if (target != null)
            desiredAltitude = Mathf.Max(desiredAltitude, target.transform.position.y + CombatFlyAltitudeMin);

        float maxLateral = AirBreathLookAhead * Mathf.Tan(AirBreathMaxPitch * Mathf.Deg2Rad);
        float toSteer = Mathf.Clamp(desiredAltitude - _transform.position.y, -maxLateral, maxLateral);
        _airBreathSteer = (toward * AirBreathLookAhead + Vector3.up * toSteer).normalized;

        _airBreathFlapping = _airBreath == AirBreath.Approach && desiredAltitude - _transform.position.y > AirBreathFlapClimb;
        return true;
    }

    private bool AimedAt(Vector3 forward, Vector3 flatDir)
    {
        // Without a current weapon the dragon never counts as aimed.
        ItemDrop.ItemData weapon = (_character as Humanoid)?.GetCurrentWeapon();

        return weapon != null && Vector3.Angle(forward, flatDir) <= weapon.m_shared.m_aiAttackMaxAngle;
    }

    private bool AirBreathReady(out Character target)
    {
        target = _ai != null ? _ai.GetTargetCreature() : null;
        if (target == null || target.IsDead() || !_ai.IsAlerted() || _character.InAttack() || _ai.IsTakingOff())
            return false;

        ItemDrop.ItemData weapon = (_character as Humanoid)?.GetCurrentWeapon();
        // The weapon's own AI interval and the AI's minimum attack interval must both have passed.
        if (weapon == null || Time.time - weapon.m_lastAttackTime <= weapon.m_shared.m_aiAttackInterval)
            return false;

        return _character.GetTimeSinceLastAttack() >= _ai.m_minAttackInterval;
    }

    private bool StartAirBreathAttack(Character target)
    {
        _airBreathStarting = true;
        try
        {
            if (!_ai.DoAttack(target, false))
                return false;
        }
        finally
        {
            // Cleared in finally, so the flag cannot stay set if DoAttack throws.
            _airBreathStarting = false;
        }

        // Read after DoAttack so Breath can watch IsDone; a non-Humanoid leaves it null, which
        // ends Breath on the next update.
        _airBreathAttack = (_character as Humanoid)?.m_currentAttack;

        return true;
    }

    internal void EndAirBreath()
    {
        // The timer, outbound flag and steer are left as they are; the next pass resets the timer
        // and outbound flag.
        _airBreath = AirBreath.None;
        _airBreathTarget = null;
        _airBreathAttack = null;
        _airBreathFlapping = false;
    }
}
