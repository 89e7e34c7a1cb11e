/*
 * Drives a flying dragon from its MonsterAI. ApplyAiValues switches the AI's random-move and
 * fly-altitude settings by tamed, flying and combat state, restoring the values captured at
 * construction for wild grounded dragons. Each step ReadAiInput turns the AI's look direction into
 * a pitch-limited control direction and a flap (Run) or glide (Walk) speed. It yields to take-off
 * and landing, and to the air breath. The air breath picks an alerted target, flies away when too
 * close and turns back, starts the AI's attack once aimed, then holds course while it runs;
 * callers read its steer, flapping and speed.
 */
using UnityEngine;

namespace Dragonlands.Dragon;

internal sealed class DragonWildFlight(Transform transform, Character character, MonsterAI ai,
    DragonGroundProbe probe, DragonLevelScaling level, DragonFlightModel flight, DragonTakeoffLanding landing,
    DragonFlapInput flap)
{
    private const float TamedRandomMoveInterval = 60f;
    private const float TamedRandomMoveRange = 10f;
    private const float WildFlightRandomMoveInterval = 25f;
    private const float WildFlightRandomMoveRange = 50f;
    private const float CombatFlyAltitudeMin = 10f;
    private const float AiFlapClimb = 0.2f;
    private const float AiGlideClimb = 0.05f;
    private const float AiFlapSlowSpeed = 6f;
    private const float AiGlideSpeed = 8f;
    private const float AiStopDelay = 0.4f;
    private const float AiMaxPitch = 30f;
    private const float AirBreathStartDistance = 30f;
    private const float AirBreathMinStartDistance = 15f;
    private const float AirBreathTurnDistance = 35f;
    private const float AirBreathSpeed = 8f;
    private const float AirBreathMaxApproach = 15f;
    private const float AirBreathMaxBreath = 8f;
    private const float AirBreathClearance = 6f;
    private const float AirBreathLookAhead = 15f;
    private const float AirBreathMaxPitch = 30f;
    private const float AirBreathFlapClimb = 2f;
    private const float AirBreathGlideClimb = 0.5f;

    /// <summary>
    /// Current AI flap choice; _aiFlapHoldUntil keeps a change for one wing beat.
    /// </summary>
    private bool _aiFlapping;
    private float _aiFlapHoldUntil;
    private float _aiStoppedTime;

    private AirBreath _airBreath;
    private Character _airBreathTarget;
    private Attack _airBreathAttack;
    private float _airBreathTimer;
    private bool _airBreathOutbound;
    private bool _airBreathStarting;
    private Vector3 _airBreathSteer;
    private bool _airBreathFlapping;

    /// <summary>
    /// Wild defaults captured once, before ApplyAiValues overwrites them.
    /// </summary>
    private readonly float _wildRandomMoveInterval = ai != null ? ai.m_randomMoveInterval : 0f;
    private readonly float _wildRandomMoveRange = ai != null ? ai.m_randomMoveRange : 0f;
    private readonly float _wildFlyAltitudeMin = ai != null ? ai.m_flyAltitudeMin : 0f;

    internal bool InAirBreath => _airBreath != AirBreath.None;

    internal bool AirBreathFlapping => _airBreathFlapping;

    internal Vector3 AirBreathSteer => _airBreathSteer;

    internal float AirBreathTargetSpeed =>
        _airBreath == AirBreath.Breath ? AirBreathSpeed * level.FlySpeedFactor : flight.TrimSpeed;

    /// <summary>
    /// Tamed always wins over flying; combat (any creature or static target) raises the minimum fly
    /// altitude to 10.
    /// </summary>
    internal void ApplyAiValues()
    {
        if (ai == null)
            return;
        bool flying = character.IsFlying();
        bool tamed = character.IsTamed();
        bool combat = ai.GetTargetCreature() != null || ai.GetStaticTarget() != null;
        ai.m_randomFly = !tamed;
        ai.m_randomMoveInterval = tamed ? TamedRandomMoveInterval
            : flying ? WildFlightRandomMoveInterval : _wildRandomMoveInterval;
        ai.m_randomMoveRange = tamed ? TamedRandomMoveRange
            : flying ? WildFlightRandomMoveRange : _wildRandomMoveRange;
        ai.m_flyAltitudeMin = combat ? CombatFlyAltitudeMin : _wildFlyAltitudeMin;
    }

    internal void OnTakeOff()
    {
        _aiFlapping = true;
        // Starts flapping and holds it for one beat.
        _aiFlapHoldUntil = Time.time + flap.BeatTime(flight.FlapTempo);
        _aiStoppedTime = 0f;
        EndAirBreath();
        ApplyAiValues();
        if (ai != null && !character.IsTamed())
            ai.m_randomMoveUpdateTimer = 0f;
    }

    // Steers a flying dragon toward its look vector, clamping pitch to +/-AiMaxPitch. Yields to take-off,
    // landing and the air breath.
    internal bool ReadAiInput(float dt, out Vector3 controlDir, out Sadle.Speed speed)
    {
        controlDir = Vector3.zero;
        speed = Sadle.Speed.NoChange;
        if (landing.InTakeoff || landing.Phase != LandingPhase.None || UpdateAirBreath(dt))
            return false;

        Vector3 lookDir = character.m_lookDir;
        Vector3 flatLook = new(lookDir.x, 0f, lookDir.z);
        if (flatLook.sqrMagnitude < 0.0001f)
            flatLook = new Vector3(transform.forward.x, 0f, transform.forward.z);
        // Keeps controlDir unit length: look y 0.8 clamps to sin 30° = 0.5 and the flat part
        // scales by sqrt(0.75) ≈ 0.866.
        float maxSin = Mathf.Sin(AiMaxPitch * Mathf.Deg2Rad);
        float clampedY = Mathf.Clamp(lookDir.y, -maxSin, maxSin);
        controlDir = flatLook.normalized * Mathf.Sqrt(1f - clampedY * clampedY) + Vector3.up * clampedY;

        // Only after 0.4 continuous seconds without a move direction does the speed become Stop.
        if (character.m_moveDir == Vector3.zero)
        {
            _aiStoppedTime += dt;
            if (_aiStoppedTime >= AiStopDelay)
            {
                speed = Sadle.Speed.Stop;
                return true;
            }
        }
        else
            _aiStoppedTime = 0f;

        // Flap or glide with hysteresis; a change is held for at least one wing beat unless the dragon is too slow.
        float flySpeed = flight.FlySpeed;
        bool flapWanted = _aiFlapping;
        // Inside the band (for example climb 0.1 at speed 7) the current choice stays.
        if (character.m_run || (clampedY > AiFlapClimb) || flySpeed < AiFlapSlowSpeed)
            flapWanted = true;
        else if (clampedY < AiGlideClimb && flySpeed > AiGlideSpeed)
            flapWanted = false;

        // A switch to flapping below speed 6 skips the hold.
        if (flapWanted != _aiFlapping && (Time.time >= _aiFlapHoldUntil || (flapWanted && flySpeed < AiFlapSlowSpeed)))
        {
            _aiFlapping = flapWanted;
            _aiFlapHoldUntil = Time.time + flap.BeatTime(flight.FlapTempo);
        }

        speed = _aiFlapping ? Sadle.Speed.Run : Sadle.Speed.Walk;
        return true;
    }

    // Blocks the regular AI attack of a flying wild dragon, except while the air breath starts its own.
    internal bool BlocksAiAttack(Character target) =>
        target != null && !_airBreathStarting && character.IsFlying() && !character.IsTamed();

    // Approaches the target, turning away when too close, fires the breath once aimed and in range, and keeps
    // the dragon above ground clearance and above the target.
    private bool UpdateAirBreath(float dt)
    {
        // A new breath starts only when AirBreathReady finds a target, with timer and outbound
        // flag reset.
        if (_airBreath == AirBreath.None)
        {
            if (!AirBreathReady(out Character newTarget))
                return false;
            _airBreath = AirBreath.Approach;
            _airBreathTarget = newTarget;
            _airBreathTimer = 0f;
            _airBreathOutbound = false;
        }

        Character target = _airBreathTarget;
        // While breathing only the attack ending, or 8 s, stops it; losing the target does not.
        // While approaching, a dead or switched target ends it.
        if (_airBreath == AirBreath.Breath)
        {
            _airBreathTimer += dt;
            if (_airBreathAttack == null || _airBreathAttack.IsDone() || _airBreathTimer > AirBreathMaxBreath)
            {
                EndAirBreath();
                return false;
            }
        }
        else if (target == null || target.IsDead() || ai.GetTargetCreature() != target)
        {
            EndAirBreath();
            return false;
        }

        Vector3 currentForward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        Vector3 bearing = currentForward;
        float distance = 0f;
        if (target != null)
        {
            Vector3 toTarget = Vector3.ProjectOnPlane(target.transform.position - transform.position, Vector3.up);
            distance = toTarget.magnitude;
            if (distance > 0.01f)
                bearing = toTarget / distance;
        }

        if (_airBreath == AirBreath.Breath)
            bearing = currentForward;

        if (_airBreath == AirBreath.Approach)
        {
            _airBreathTimer += dt;
            if (_airBreathTimer > AirBreathMaxApproach)
            {
                EndAirBreath();
                return false;
            }

            // Hysteresis: under 15 it turns away and keeps flying away until 35, then turns back;
            // the attack starts only inbound within 30.
            _airBreathOutbound = _airBreathOutbound ? distance < AirBreathTurnDistance : distance < AirBreathMinStartDistance;
            if (_airBreathOutbound)
                bearing = -bearing;
            else if (distance <= AirBreathStartDistance && AimedAt(currentForward, bearing) && ai.CanSeeTarget(target))
            {
                // A refused attack keeps the approach going, bounded by the 15 s approach limit.
                if (StartAirBreathAttack(target))
                {
                    _airBreath = AirBreath.Breath;
                    _airBreathTimer = 0f;
                }
            }
        }

        float ground = transform.position.y - probe.GetAltitude();
        // The target height is at least 6 over the ground below and 10 over the target.
        float targetHeight = ground + AirBreathClearance;
        if (target != null)
            targetHeight = Mathf.Max(targetHeight, target.transform.position.y + CombatFlyAltitudeMin);

        // 15 × tan 30° ≈ 8.66, so the steer vector never pitches beyond 30°: 20 below the target
        // height gives (15, 8.66) normalized.
        float maxRise = AirBreathLookAhead * Mathf.Tan(AirBreathMaxPitch * Mathf.Deg2Rad);
        float verticalBias = Mathf.Clamp(targetHeight - transform.position.y, -maxRise, maxRise);
        _airBreathSteer = (bearing * AirBreathLookAhead + Vector3.up * verticalBias).normalized;

        float heightError = targetHeight - transform.position.y;
        // Flaps only when approaching, starting more than 2 below the target height and stopping
        // within 0.5 of it.
        _airBreathFlapping =
            _airBreath == AirBreath.Approach && heightError > (_airBreathFlapping ? AirBreathGlideClimb : AirBreathFlapClimb);
        return true;
    }

    /// <summary>
    /// No weapon means never aimed.
    /// </summary>
    private bool AimedAt(Vector3 forward, Vector3 flatDir)
    {
        ItemDrop.ItemData weapon = (character as Humanoid)?.GetCurrentWeapon();
        return weapon != null && Vector3.Angle(forward, flatDir) <= weapon.m_shared.m_aiAttackMaxAngle;
    }

    private bool AirBreathReady(out Character target)
    {
        // A null ai yields no target, which keeps the later ai calls from running.
        target = ai != null ? ai.GetTargetCreature() : null;
        if (target == null || target.IsDead() || !ai.IsAlerted() || character.InAttack() || ai.IsTakingOff())
            return false;

        ItemDrop.ItemData weapon = (character as Humanoid)?.GetCurrentWeapon();
        return weapon != null && Time.time - weapon.m_lastAttackTime > weapon.m_shared.m_aiAttackInterval &&
            character.GetTimeSinceLastAttack() >= ai.m_minAttackInterval;
    }

    private bool StartAirBreathAttack(Character target)
    {
        // The flag lets BlocksAiAttack pass this DoAttack call through; finally clears it on
        // return or exception.
        _airBreathStarting = true;
        try
        {
            if (!ai.DoAttack(target, false))
                return false;
        }
        finally
        {
            _airBreathStarting = false;
        }

        // Kept so the breath phase can end when this attack reports done.
        _airBreathAttack = (character as Humanoid)?.m_currentAttack;
        return true;
    }

    internal void EndAirBreath()
    {
        _airBreath = AirBreath.None;
        _airBreathTarget = null;
        _airBreathAttack = null;
        _airBreathFlapping = false;
    }

    private enum AirBreath
    {
        None,
        Approach,
        Breath
    }
}
