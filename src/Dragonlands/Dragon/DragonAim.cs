/*
 * Works out each frame where a dragon's head aims and looks, and supplies the attack line that
 * fire reads. UpdateHeadAimTarget takes the ridden flag and picks an aim point from one of four
 * sources: the rider's target, a once-per-burst enemy, the AI's target, or the value replicated in
 * the ZDO. It then sets the DragonHeadAim flags and targets and passes free look to UpdateLook.
 * The owner queues aim points, and FlushAimWrite replicates them under a distance threshold and a
 * time throttle. Animator state checks are cached once per frame and shared by every query.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Dragonlands.Dragon;

/// <summary>
/// Aim policy and flight-attack origin of a dragon. Applies the head aim target/look state each
/// frame, supplies the burst target, and exposes the attack line read at fire time.
/// </summary>
internal sealed class DragonAim
{
    /// <summary>
    /// Compared squared against the gap between the stored and the queued point, so a change of
    /// 0.05 units or less is never written.
    /// </summary>
    private const float AimTargetWriteThreshold = 0.05f;
    private const float AimWriteInterval = 0.1f;
    private const float NoAimTargetDistance = 30f;
    private const float TurnLeadTime = 0.8f;
    private const float TurnLeadDeadZone = 0.02f;
    private const float BurstTargetAngle = 40f;
    private const float BurstDefaultDistance = 8f;
    private const float BurstDefaultHeight = 1f;

    /// <summary>
    /// The ZDO key under which the owner replicates the aim point; Vector3.zero stored there is
    /// read as no aim.
    /// </summary>
    private static readonly int s_aimTargetKey = "M2Dragon_AimTarget".GetStableHashCode();
    private static readonly int s_coldBreathHash = Animator.StringToHash("cold breath");
    private static readonly int s_breathAirHash = Animator.StringToHash("breath_air");
    private static readonly int s_fireBurstHash = Animator.StringToHash("fire_burst");
    private static readonly int s_eatHash = Animator.StringToHash("Eat");
    private static readonly int s_takeoffHash = Animator.StringToHash("Takeoff");
    private static readonly int s_movementGroundHash = Animator.StringToHash("Movement_Ground");
    private static readonly List<Character> s_nearby = new(); //main-thread scratch, non-allocating

    private readonly Transform _transform;
    private readonly Character _character;
    private readonly MonsterAI _ai;
    private readonly ZNetView _nview;
    private readonly Animator _animator;
    private readonly DragonLevelScaling _level;
    private readonly DragonHeadAim _headAim;

    /// <summary>
    /// The search radius for burst targets, taken from the AI attack range of the fire-burst
    /// default item; it is 0 when no such item is found.
    /// </summary>
    private readonly float _burstTargetRange;
    private Transform _aimOrigin;

    private Vector3 _riderAimTarget;
    private bool _hasRiderAim;
    /// <summary>
    /// Holds only the latest queued point. A newer queue before the throttle expires overwrites it,
    /// so only the last value gets written.
    /// </summary>
    private Vector3 _aimToWrite;
    private bool _aimWritePending;
    private float _nextAimWriteTime;

    // burst: the target is picked once per burst
    private bool _burstChosen;
    private Character _burstTarget;
    private bool _hasBurstTarget;
    private Vector3 _burstPoint;

    private int _stateFrame = -1;
    private int _currentState;
    private int _nextState;
    private Transform _attackOrigin;

    internal DragonAim(Transform transform, Character character, MonsterAI ai, ZNetView nview,
        Animator animator, DragonLevelScaling level, DragonHeadAim headAim)
    {
        _transform = transform;
        _character = character;
        _ai = ai;
        _nview = nview;
        _animator = animator;
        _level = level;
        _headAim = headAim;
        _burstTargetRange = DragonAttackTypes.DefaultItem(character as Humanoid, DragonAttackTypes.FireBurst)?.m_aiAttackRange ?? 0f;
    }

    internal Transform AimOrigin
    {
        get
        {
            // Looked up on first use and cached. If no socket is found, the field stays null and
            // the search repeats on each access.
            if (_aimOrigin == null)
                _aimOrigin = Utils.FindChild(_transform, "MouthSocket", Utils.IterativeSearchType.DepthFirst);
            return _aimOrigin;
        }
    }

    /// <summary>The live attack direction; false while no aim line is available.</summary>
    internal bool TryGetAttackDirection(out Vector3 direction) => TryGetAttackAxis(out _, out direction);

    /// <summary>A lazily created child transform placed on the live attack line.</summary>
    internal bool TryGetAttackOrigin(out Transform origin)
    {
        origin = null;
        if (!TryGetAttackAxis(out Vector3 position, out Vector3 direction))
            return false;

        // Created once and parented without keeping its world position, then moved onto the live
        // line on every call.
        if (_attackOrigin == null)
        {
            _attackOrigin = new GameObject("M2Dragon_AttackOrigin").transform;
            _attackOrigin.SetParent(_transform, false);
        }
        _attackOrigin.SetPositionAndRotation(position, Quaternion.LookRotation(direction));
        origin = _attackOrigin;
        return true;
    }

    private bool TryGetAttackAxis(out Vector3 origin, out Vector3 direction)
    {
        //the head aim's line, while it is aiming
        if (_headAim != null && _headAim.AimActive && _headAim.HasAimDirection)
        {
            origin = _headAim.AimOrigin;
            direction = _headAim.AimDirection;
            return true;
        }
        //burst: the MouthSocket's own line
        if (InState(s_fireBurstHash) && AimOrigin != null)
        {
            origin = AimOrigin.position;
            direction = AimOrigin.forward;
            return true;
        }
        origin = Vector3.zero;
        direction = Vector3.zero;
        return false;
    }

    /// <summary>The aim line the head held <paramref name="age"/> seconds ago.</summary>
    internal bool TryGetPastAttackAxis(float age, out Vector3 origin, out Vector3 direction)
    {
        origin = Vector3.zero;
        direction = Vector3.zero;
        // Time.time - age turns the age into the absolute time at which the head aim's history is
        // queried; for example, age 0.2 at time 10.0 asks for the line held at 9.8.
        return _headAim != null && _headAim.AimActive
            && _headAim.TryGetAimAxisAt(Time.time - age, out origin, out direction);
    }

    /// <summary>Rider hook — stores the rider's world aim point and queues it for the ZDO.</summary>
    internal void SetRiderTarget(Vector3 target)
    {
        _riderAimTarget = target;
        _hasRiderAim = true;
        QueueAimWrite(target);
    }

    /// <summary>
    /// Drives the head aim target/look state; runs every frame.
    /// </summary>
    internal void UpdateHeadAimTarget(bool ridden)
    {
        // Dropping the rider aim when unridden stops an old point from being used when riding
        // resumes before a new rider target arrives.
        if (!ridden)
            _hasRiderAim = false;

        if (_headAim == null)
            return;

        ZDO z = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
        if (z == null)
        {
            _headAim.AimActive = false;
            _headAim.LookActive = false;
            return;
        }

        bool owner = _nview.IsOwner();

        //the burst target is forgotten once the burst ends
        bool burstState = InState(s_fireBurstHash);
        if (!burstState)
            _burstChosen = false;

        bool active;
        Vector3 point;
        if (ridden && burstState) //burst: the chosen target, or ahead of the body
        {
            active = true;
            point = BurstTarget();
        }
        else if (ridden)
        {
            //aim while the head is free, breathing, or taking off
            active = !ClipLeadsHead() || IsBreathing() || InState(s_takeoffHash);
            //the owner uses the rider's aim directly; others read the replicated one
            point = owner && _hasRiderAim
                ? _riderAimTarget
                : z.GetVec3(s_aimTargetKey, Vector3.zero);
            // A zero point means no aim at all, so the head aims 30 units straight ahead of the
            // body.
            if (point == Vector3.zero)
                point = _transform.position + _transform.forward * NoAimTargetDistance;
        }
        else if (owner)
        {
            //unridden owner: aim at the AI's target while breathing
            Character target = IsBreathing() && _ai != null ? _ai.GetTargetCreature() : null;
            active = target != null;
            point = active ? BodyAxisPoint(target.GetCenterPoint()) : Vector3.zero;
            // The point is queued even when inactive, so a zero is replicated and clients reading
            // it see no aim.
            QueueAimWrite(point);
        }
        else
        {
            //unridden client: the replicated target while breathing (zero = no aim)
            point = IsBreathing() ? z.GetVec3(s_aimTargetKey, Vector3.zero) : Vector3.zero;
            active = point != Vector3.zero;
        }

        _headAim.AimActive = active;
        _headAim.Precise = IsBreathing();
        _headAim.SteepDown = burstState;
        if (active)
            _headAim.AimTarget = point;

        UpdateLook(z, !ridden && !active);
        // Only the owner flushes, and flushing every frame retries a write that the throttle held
        // back in an earlier frame.
        if (owner)
            FlushAimWrite();
    }

    //Head look while unridden and not aiming, whenever no clip leads the head: the replicated
    //look target plus a turn lead.
    private void UpdateLook(ZDO zdo, bool free)
    {
        bool engage = free && !ClipLeadsHead();
        _headAim.LookActive = engage;
        if (!engage)
            return;

        Vector3 target = zdo.GetVec3(ZDOVars.s_lookTarget, Vector3.zero);
        _headAim.HasLookTarget = target != Vector3.zero;
        _headAim.LookTarget = target;
        _headAim.LookYaw = TurnLead();
    }

    /// <summary>A small yaw offset (degrees) into the current turn while moving on the ground,
    /// scaled down by the level's walk share.</summary>
    private float TurnLead()
    {
        if (!InState(s_movementGroundHash))
            return 0f;
        float speed = _animator.GetFloat(Character.s_turnSpeed);
        // Removes the dead zone while keeping the sign: -0.5 becomes -0.48, and anything within
        // ±0.02 becomes 0. For example, a turn speed of 1.02 gives 1.0 × 57.3 × 0.8 ≈ 45.8 degrees
        // when WalkShare is 0, and no lead when WalkShare is 1.
        speed = Mathf.Sign(speed) * Mathf.Max(0f, Mathf.Abs(speed) - TurnLeadDeadZone);
        return speed * Mathf.Rad2Deg * TurnLeadTime * (1f - _level.WalkShare());
    }

    /// <summary>True while attacking, unable to move, or eating.</summary>
    private bool ClipLeadsHead() =>
        _character.InAttack() || !_character.CanMove() || InState(s_eatHash);

    /// <summary>True while any breath clip is playing.</summary>
    private bool IsBreathing() =>
        InState(s_coldBreathHash) || InState(s_breathAirHash) || InState(s_fireBurstHash);

    /// <summary>A world point along the body's forward axis at the target's ground distance and
    /// height offset.</summary>
    private Vector3 BodyAxisPoint(Vector3 targetPoint)
    {
        // Example: a target 3 east, 4 north and 2 higher, with the body facing north, gives a
        // point 5 north and 2 up. The aim keeps the target's range and height but points straight
        // along the body.
        Vector3 d = targetPoint - _transform.position;
        return _transform.position
             + BodyForward() * new Vector2(d.x, d.z).magnitude
             + Vector3.up * d.y;
    }

    /// <summary>Burst aim: the target is picked once per burst (<see cref="FindBurstTarget"/>)
    /// and followed while alive; a dead target keeps its last point. Without a target the aim
    /// sits ahead of the body.</summary>
    private Vector3 BurstTarget()
    {
        if (!_burstChosen)
        {
            _burstChosen = true;
            _burstTarget = FindBurstTarget();
            _hasBurstTarget = _burstTarget != null;
        }
        // The null check also covers a target object destroyed mid-burst, which keeps its last
        // point just as a dead one does.
        if (_hasBurstTarget)
        {
            if (_burstTarget != null && !_burstTarget.IsDead())
                _burstPoint = BodyAxisPoint(_burstTarget.GetCenterPoint());
            return _burstPoint;
        }
        return _transform.position + BodyForward() * BurstDefaultDistance
             + Vector3.up * BurstDefaultHeight;
    }

    /// <summary>Burst targeting: the nearest enemy inside the burst range and within 40° of the
    /// body-forward facing.</summary>
    private Character FindBurstTarget()
    {
        Vector3 forward = BodyForward();
        Character best = null;
        float bestDistance = float.MaxValue;
        s_nearby.Clear();
        // The shared scratch list is cleared before and after the search, so no character
        // references stay in it between calls.
        Character.GetCharactersInRange(_transform.position, _burstTargetRange, s_nearby);
        foreach (Character candidate in s_nearby)
        {
            if (candidate == _character || candidate.IsDead() || !BaseAI.IsEnemy(_character, candidate))
                continue;

            // Distance and angle are measured flat, so height does not count. For example, a
            // candidate 10 ahead and 5 to the side is about 11.2 units away at 26.6 degrees,
            // inside the cone.
            Vector3 flat = Vector3.ProjectOnPlane(candidate.transform.position - _transform.position, Vector3.up);
            float distance = flat.magnitude;
            //a strict `<` keeps the first of equally near candidates
            if (distance < bestDistance && Vector3.Angle(forward, flat) <= BurstTargetAngle)
            {
                best = candidate;
                bestDistance = distance;
            }
        }
        s_nearby.Clear();
        return best;
    }

    private Vector3 BodyForward() => Vector3.ProjectOnPlane(_transform.forward, Vector3.up).normalized;

    /// <summary>
    /// True while the current or transitioning-to animator state is the given state. Reads the
    /// local Animator, cached per frame.
    /// </summary>
    private bool InState(int stateHash)
    {
        // With no animator, every state check is false, so breath, burst, eat, takeoff and
        // ground-move states are never seen.
        if (_animator == null)
            return false;
        if (_stateFrame != Time.frameCount)
        {
            _stateFrame = Time.frameCount;
            _currentState = _animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            // During a transition both ends count, so a state is reported from the moment the
            // blend into it starts until the blend out of it finishes.
            _nextState = _animator.IsInTransition(0) ? _animator.GetNextAnimatorStateInfo(0).shortNameHash : 0;
        }
        return _currentState == stateHash || _nextState == stateHash;
    }

    /// <summary>
    /// Queues the aim target for the ZDO. The write is throttled to one per AimWriteInterval
    /// and skipped when the stored target is already within the threshold.
    /// </summary>
    private void QueueAimWrite(Vector3 target)
    {
        _aimToWrite = target;
        _aimWritePending = true;
        FlushAimWrite();
    }

    private void FlushAimWrite()
    {
        if (!_aimWritePending || Time.time < _nextAimWriteTime || _nview == null || !_nview.IsOwner())
            return;
        ZDO z = _nview.GetZDO();
        if (z == null)
            return;
        // The pending flag clears before the threshold check, so a near-identical value is
        // discarded rather than retried.
        _aimWritePending = false;

        if ((z.GetVec3(s_aimTargetKey, Vector3.zero) - _aimToWrite).sqrMagnitude <= AimTargetWriteThreshold * AimTargetWriteThreshold)
            return;
        z.Set(s_aimTargetKey, _aimToWrite);
        // The throttle starts only after a real write, so discarded near-duplicates do not delay
        // the next real change.
        _nextAimWriteTime = Time.time + AimWriteInterval;
    }
}
