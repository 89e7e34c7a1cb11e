/*
 * Decides where the dragon's head aims and shares that aim target with other clients through one
 * ZDO vector. UpdateHeadAimTarget picks a target from the rider's input, the AI's breath target or
 * the synced value, depending on riding and ownership, and passes it to DragonHeadAim. Only the
 * owner writes the ZDO, and QueueAimWrite and FlushAimWrite throttle those writes. A zero vector
 * means "no target" both locally and in the ZDO.
 */
using UnityEngine;

namespace Dragonlands.Dragon
{
    internal sealed class DragonAim
    {
        private static readonly int s_aimTargetKey = "M2Dragon_AimTarget".GetStableHashCode();
        /// <summary>
        /// A write is skipped when the stored target is within this distance of the new one, so
        /// small jitter sends nothing over the network.
        /// </summary>
        private const float AimTargetWriteThreshold = 0.05f;
        private const float AimWriteInterval = 0.1f;
        /// <summary>
        /// When the dragon is ridden and has no known target, the head aims this many units
        /// straight ahead of the body.
        /// </summary>
        private const float NoAimTargetDistance = 30f;
        private static readonly int s_coldBreathHash = Animator.StringToHash("cold breath");
        private static readonly int s_breathAirHash = Animator.StringToHash("breath_air");
        private static readonly int s_eatHash = Animator.StringToHash("Eat");
        private readonly Transform _transform;
        private readonly MonsterAI _ai;
        private readonly ZNetView _nview;
        private readonly Animator _animator;
        private readonly DragonHeadAim _headAim;
        private Vector3 _riderAimTarget;
        private bool _hasRiderAim;
        private Vector3 _aimToWrite;
        private bool _aimWritePending;
        private float _nextAimWriteTime;
        private Transform _aimOrigin;
        private Transform _attackOrigin;

        internal DragonAim(Transform transform, MonsterAI ai, ZNetView nview, Animator animator, DragonHeadAim headAim)
        {
            _transform = transform;
            _ai = ai;
            _nview = nview;
            _animator = animator;
            _headAim = headAim;
        }

        internal Transform AimOrigin
        {
            get
            {
                // The first successful depth-first search is cached; while no MouthSocket child
                // exists, the search repeats on every access and returns null.
                if (_aimOrigin == null) _aimOrigin = Utils.FindChild(_transform, "MouthSocket", Utils.IterativeSearchType.DepthFirst);
                return _aimOrigin;
            }
        }

        internal bool TryGetAttackDirection(out Vector3 direction)
        {
            direction = Vector3.zero;
            if (_headAim == null || !_headAim.AimActive || !_headAim.HasAimDirection) return false;
            direction = _headAim.AimDirection;
            return true;
        }

        internal bool TryGetAttackOrigin(out Transform origin)
        {
            origin = null;
            if (!TryGetAttackDirection(out Vector3 direction)) return false;
            // One child transform is created lazily and reused, so every caller gets the same
            // object, moved again on each call.
            if (_attackOrigin == null)
            {
                _attackOrigin = new GameObject("M2Dragon_AttackOrigin").transform;
                _attackOrigin.SetParent(_transform, false);
            }

            _attackOrigin.SetPositionAndRotation(_headAim.AimOrigin, Quaternion.LookRotation(direction));
            origin = _attackOrigin;
            return true;
        }

        internal bool TryGetPastAttackAxis(float age, out Vector3 origin, out Vector3 direction)
        {
            origin = Vector3.zero;
            direction = Vector3.zero;
            return _headAim != null && _headAim.AimActive && _headAim.TryGetAimAxisAt(Time.time - age, out origin, out direction);
        }

        internal void SetRiderTarget(Vector3 target)
        {
            _riderAimTarget = target;
            _hasRiderAim = true;
            QueueAimWrite(target);
        }

        internal void UpdateHeadAimTarget(bool ridden)
        {
            if (!ridden) _hasRiderAim = false;
            if (_headAim == null) return;
            ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            if (zdo == null)
            {
                _headAim.AimActive = false;
                return;
            }

            bool owns = _nview.IsOwner();
            bool active;
            Vector3 target;
            if (ridden)
            {
                active = !IsEating();
                // The owner's latest rider target wins; other clients, or an owner with no rider
                // input yet, use the synced value, and a zero result falls back to a point ahead.
                target = owns && _hasRiderAim ? _riderAimTarget : zdo.GetVec3(s_aimTargetKey, Vector3.zero);
                if (target == Vector3.zero) target = _transform.position + _transform.forward * NoAimTargetDistance;
            }
            else if (owns)
            {
                // The AI target drives the head only while a breath state plays on layer 0;
                // otherwise the owner queues zero, which clears the synced target so remote copies
                // deactivate too.
                Character targetCreature = IsBreathing() && _ai != null ? _ai.GetTargetCreature() : null;
                active = targetCreature != null;
                target = active ? BodyAxisPoint(targetCreature.GetCenterPoint()) : Vector3.zero;
                QueueAimWrite(target);
            }
            else
            {
                target = IsBreathing() ? zdo.GetVec3(s_aimTargetKey, Vector3.zero) : Vector3.zero;
                active = target != Vector3.zero;
            }

            _headAim.AimActive = active;
            if (active) _headAim.AimTarget = target;
            if (owns) FlushAimWrite();
        }

        private bool IsBreathing()
        {
            if (_animator == null) return false;
            int hash = _animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            return hash == s_coldBreathHash || hash == s_breathAirHash;
        }

        /// <summary>
        /// Returns a point along the body's horizontal heading at the target's horizontal distance
        /// and height, so the head aims along the body rather than sideways. Example: body at
        /// origin facing +z, target (3, 2, 4) gives horizontal distance 5 and result (0, 2, 5).
        /// </summary>
        private Vector3 BodyAxisPoint(Vector3 targetPoint)
        {
            Vector3 horizontal = targetPoint - _transform.position;
            Vector3 bodyHeading = Vector3.ProjectOnPlane(_transform.forward, Vector3.up).normalized;
            return _transform.position
                + bodyHeading * new Vector2(horizontal.x, horizontal.z).magnitude
                + Vector3.up * horizontal.y;
        }

        private bool IsEating()
        {
            if (_animator == null) return false;
            return _animator.GetCurrentAnimatorStateInfo(0).shortNameHash == s_eatHash
                || _animator.IsInTransition(0) && _animator.GetNextAnimatorStateInfo(0).shortNameHash == s_eatHash;
        }

        private void QueueAimWrite(Vector3 target)
        {
            _aimToWrite = target;
            _aimWritePending = true;
            FlushAimWrite();
        }

        private void FlushAimWrite()
        {
            if (!_aimWritePending || Time.time < _nextAimWriteTime
                || _nview == null || !_nview.IsOwner()) return;
            ZDO zdo = _nview.GetZDO();
            if (zdo == null) return;
            // Pending is cleared before the threshold test, so a near-identical value is dropped
            // without starting a new interval; only a real write resets the timer. Example: stored
            // (0,0,10) and queued (0,0,10.03) are 0.03 apart, under 0.05, so nothing is written.
            _aimWritePending = false;
            if (Vector3.Distance(zdo.GetVec3(s_aimTargetKey, Vector3.zero), _aimToWrite) <= AimTargetWriteThreshold) return;
            zdo.Set(s_aimTargetKey, _aimToWrite);
            _nextAimWriteTime = Time.time + AimWriteInterval;
        }
    }
}
