using UnityEngine;

namespace Dragonlands.Dragon
{
    /// <summary>
    /// Client-only aim posing. Runs after the Animator and blends the head and a neck
    /// chain toward AimTarget while limiting the yaw and pitch deviation from the body.
    /// The aim direction is solved for the mouth rather than the pivot (see FromMouth
    /// and SolveFromMouth), smoothed, and recorded in a short history.
    /// </summary>
    [DefaultExecutionOrder(-900)]
    internal class DragonHeadAim : MonoBehaviour
    {
        [SerializeField] private Transform[] chainBones;
        [SerializeField] private float[] chainWeights;
        [SerializeField] private Transform aimAxis;
        [SerializeField] private Transform aimPivot;

        /// <summary>
        /// The blend moves blendRate per second, so 3 blends fully in about 0.33 s.
        /// </summary>
        [SerializeField] private float blendRate = 3f;
        [SerializeField] private float aimSmoothTime = 0.06f;
        [SerializeField] private float aimMaxSpeed = 300f;
        /// <summary>
        /// Each soft/max pair is linear up to soft, then eases toward max without reaching it.
        /// </summary>
        [SerializeField] private float yawSoftDeg = 40f;
        [SerializeField] private float maxYawDeg = 60f;
        [SerializeField] private float pitchUpSoftDeg = 35f;
        [SerializeField] private float maxPitchUpDeg = 45f;
        [SerializeField] private float pitchDownSoftDeg = 25f;
        [SerializeField] private float maxPitchDownDeg = 35f;
        [SerializeField] private float pitchDownSoftFlyingDeg = 45f;
        [SerializeField] private float maxPitchDownFlyingDeg = 60f;
        /// <summary>
        /// The pitch-down limits shift to the flying values over this many seconds.
        /// </summary>
        private const float FlyingLimitBlendTime = 0.5f;

        private Animator _animator;
        private float _flyingLimit;

        /// <summary>While the mesh is not visible the pose is skipped.</summary>
        private SkinnedMeshRenderer _smr;

        private Transform _bodyRoot;
        /// <summary>
        /// Captured once in Awake, so the root's rotation relative to this transform is taken as
        /// fixed.
        /// </summary>
        private Quaternion _bodyFromThis;
        private Vector3 _pivotLocal;

        private float _blend;
        private float _smoothedPitch;
        private float _smoothedYaw;
        private float _pitchVel;
        private float _yawVel;
        private const float BackHysteresisDeg = 45f;
        /// <summary>
        /// Each pass poses the chain, reads the mouth, and resets to the base pose.
        /// </summary>
        private const int MouthSolveSteps = 3;

        // Distance range over which FromMouth blends in the mouth correction.
        private const float MouthCorrectionMin = 2f;
        private const float MouthCorrectionFull = 6f;
        // Jaw axis history, so a query can ask where the jaw pointed at an earlier time.
        private const int AxisHistoryLength = 100;
        /// <summary>
        /// With samples at least 0.01 s apart, 100 entries cover at least about one second.
        /// </summary>
        private const float AxisSampleInterval = 0.01f;
        private readonly float[] _axisTime = new float[AxisHistoryLength];
        private readonly Vector3[] _axisOrigin = new Vector3[AxisHistoryLength];
        private readonly Vector3[] _axisDirection = new Vector3[AxisHistoryLength];
        private int _axisCount;
        /// <summary>
        /// Starting at -1 makes the first record land in slot 0.
        /// </summary>
        private int _axisNewest = -1;

        /// <summary>Whether the aim pose is blended in.</summary>
        public bool AimActive { get; set; }

        /// <summary>Jaw axis this frame (smoothed yaw/pitch), with the origin it was
        /// measured from. HasAimDirection is false while the pose is not applied.</summary>
        public Vector3 AimOrigin { get; private set; }
        public Vector3 AimDirection { get; private set; }
        public bool HasAimDirection { get; private set; }

        /// <summary>Jaw axis at a given time, interpolated from the recorded history.
        /// False when there is no history.</summary>
        public bool TryGetAimAxisAt(float time, out Vector3 origin, out Vector3 direction)
        {
            origin = AimOrigin;
            direction = AimDirection;
            if (_axisCount == 0) return false;

            int newer = _axisNewest;
            // Walks from newest to oldest and blends the first sample at or before the time with
            // the one after it. A time older than every sample returns the oldest sample, and a
            // single sample is returned as is.
            for (int n = 1; n < _axisCount; n++)
            {
                int i = (_axisNewest - n + AxisHistoryLength) % AxisHistoryLength;
                if (_axisTime[i] <= time)
                {
                    // InverseLerp clamps, so a time after the newest sample yields the newest
                    // sample.
                    float f = Mathf.InverseLerp(_axisTime[i], _axisTime[newer], time);
                    origin = Vector3.Lerp(_axisOrigin[i], _axisOrigin[newer], f);
                    direction = Vector3.Slerp(_axisDirection[i], _axisDirection[newer], f);
                    return true;
                }
                newer = i;
            }
            origin = _axisOrigin[newer];
            direction = _axisDirection[newer];
            return true;
        }

        private void RecordAimAxis()
        {
            float now = Time.time;
            if (_axisCount > 0 && now - _axisTime[_axisNewest] < AxisSampleInterval) return;
            _axisNewest = (_axisNewest + 1) % AxisHistoryLength;
            _axisTime[_axisNewest] = now;
            _axisOrigin[_axisNewest] = AimOrigin;
            _axisDirection[_axisNewest] = AimDirection;
            // The count saturates at the buffer length, after which the oldest slot is
            // overwritten.
            _axisCount = Mathf.Min(_axisCount + 1, AxisHistoryLength);
        }

        private float LimitYaw(float relYawDeg) =>
            SoftLimit(relYawDeg, yawSoftDeg, maxYawDeg);
        private float LimitPitch(float relPitchDeg) =>
            relPitchDeg >= 0f
                ? SoftLimit(relPitchDeg, pitchUpSoftDeg, maxPitchUpDeg)
                : SoftLimit(relPitchDeg,
                    Mathf.Lerp(pitchDownSoftDeg, pitchDownSoftFlyingDeg, _flyingLimit),
                    Mathf.Lerp(maxPitchDownDeg, maxPitchDownFlyingDeg, _flyingLimit));

        // DeltaAngle folds each new raw yaw into the nearest equivalent of the running
        // value, so the yaw does not jump at the +-180 wrap.
        private bool _hasUnwrappedYaw;
        private float _unwrappedYaw;

        private float UnwrapYaw(float rawDeg)
        {
            if (!_hasUnwrappedYaw)
            {
                _unwrappedYaw = rawDeg;
                _hasUnwrappedYaw = true;
                return _unwrappedYaw;
            }
            _unwrappedYaw += Mathf.DeltaAngle(_unwrappedYaw, rawDeg);
            // The fold keeps the value within +-225, so a yaw behind the body stays on its current
            // side for an extra 45 degrees. For example, running 170 with raw -170 gives 190,
            // which the yaw limit holds on the positive side.
            if (_unwrappedYaw > 225f) _unwrappedYaw -= 360f;
            else if (_unwrappedYaw < -225f) _unwrappedYaw += 360f;
            return _unwrappedYaw;
        }

        /// <summary>Linear up to the soft threshold, then asymptotically on toward the max.</summary>
        private static float SoftLimit(float value, float soft, float max)
        {
            float a = Mathf.Abs(value);
            // When max is not above soft, this is a hard clamp.
            if (a <= soft || max <= soft)
                return Mathf.Sign(value) * Mathf.Min(a, max);
            float span = max - soft;
            // For example, soft 40, max 60 and value 60 give 40 + 20*(1-e^-1), about 52.6.
            return Mathf.Sign(value) * (soft + span * (1f - Mathf.Exp(-(a - soft) / span)));
        }

        private void Awake()
        {
            _smr = GetComponentInChildren<SkinnedMeshRenderer>();
            _animator = GetComponent<Animator>();
            _bodyRoot = transform.root;
            _bodyFromThis = Quaternion.Inverse(transform.rotation) * _bodyRoot.rotation;
            // Pivot and mouth are stored in this transform's space from the pose at Awake.
            if (aimPivot != null) _pivotLocal = transform.InverseTransformPoint(aimPivot.position);
            if (aimAxis != null) _mouthLocal = transform.InverseTransformPoint(aimAxis.position);
        }

        private Vector3 _mouthLocal;

        /// <summary>
        /// Re-origin a direction that was solved as if its ray started at the pivot,
        /// but actually starts at the mouth. The correction blends in between
        /// MouthCorrectionMin and MouthCorrectionFull of corrected distance.
        /// </summary>
        private static Vector3 FromMouth(Vector3 fromPivot, Vector3 mouthRest)
        {
            if (fromPivot.sqrMagnitude < 0.0001f)
                return fromPivot;
            float yaw = Mathf.Atan2(fromPivot.x, fromPivot.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Atan2(fromPivot.y,
                new Vector2(fromPivot.x, fromPivot.z).magnitude) * Mathf.Rad2Deg;
            // The mouth's rest offset is turned to this direction, and the remainder points from
            // the turned mouth to the target.
            Vector3 correction = fromPivot - Quaternion.Euler(-pitch, yaw, 0f) * mouthRest;
            // target behind the mouth: keep the pivot direction
            if (Vector3.Dot(correction, fromPivot) <= 0f)
                return fromPivot.normalized;
            // Below 2 units the pivot direction is kept. From 6 units on, the mouth-based
            // direction is used fully.
            float weight = Mathf.SmoothStep(0f,
                1f, Mathf.InverseLerp(MouthCorrectionMin, MouthCorrectionFull, correction.magnitude));
            return Vector3.Lerp(fromPivot.normalized, correction.normalized, weight);
        }

        private void LateUpdate()
        {
            HasAimDirection = false;
            if (chainBones == null || chainBones.Length == 0 || aimAxis == null || aimPivot == null)
                return;
            if (_smr != null && !_smr.isVisible)
            {
                // History is cleared while hidden, so TryGetAimAxisAt reports none until recording
                // resumes.
                _axisCount = 0;
                return;
            }
            float dt = Time.deltaTime;
            bool flying = _animator != null && _animator.GetBool(s_flyingHash);
            _flyingLimit = Mathf.MoveTowards(_flyingLimit, flying ? 1f : 0f, dt / FlyingLimitBlendTime);
            _blend = Mathf.MoveTowards(_blend, AimActive ? 1f : 0f, blendRate * dt);
            // The eased weight is used for posing, while _blend itself moves linearly.
            float w = Mathf.SmoothStep(0f, 1f, _blend);

            // The base pose is captured from this frame's animator output before any posing.
            // ResetToBase in the solve returns to it.
            CaptureBasePose();
            if (w <= 0.001f)
            {
                // Once blended out, yaw unwrapping restarts from the next raw reading.
                _hasUnwrappedYaw = false;
                _axisCount = 0;
                return;
            }

            Quaternion body = transform.rotation * _bodyFromThis;
            Quaternion bodyInverse = Quaternion.Inverse(body);
            Vector3 pivot = transform.TransformPoint(_pivotLocal);

            Vector3 dir = SolveFromMouth(body, bodyInverse, pivot);

            // Skip dt<=0: smoothing needs a positive time step.
            if (dir.sqrMagnitude > 0.0001f && dt > 0f)
            {
                // The yaw is unwrapped before limiting, so the limit sees the +-225 range.
                float yaw = LimitYaw(UnwrapYaw(Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg));
                float pitch = LimitPitch(
                    Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg);
                _smoothedYaw = Mathf.SmoothDampAngle(_smoothedYaw, yaw, ref _yawVel,
                    aimSmoothTime, aimMaxSpeed, dt);
                _smoothedPitch = Mathf.SmoothDampAngle(_smoothedPitch, pitch, ref _pitchVel,
                    aimSmoothTime, aimMaxSpeed, dt);
            }

            // Pitch is negated because a positive rotation about Unity's X axis tips forward
            // downward.
            Vector3 local = Quaternion.Euler(-_smoothedPitch, _smoothedYaw, 0f) * Vector3.forward;
            dir = body * local;
            AimDirection = dir;
            HasAimDirection = true;

            PoseChain(body, dir, w);
            // The origin is read after posing, so it is the posed mouth position.
            AimOrigin = aimAxis.position;
            RecordAimAxis();
        }

        /// <summary>World point the head turns toward.</summary>
        public Vector3 AimTarget { get; set; }

        /// <summary>
        /// Solves the body-local aim direction so that the mouth, not the pivot, points
        /// at the target: poses the chain, measures where the mouth ended up, resets,
        /// and corrects the direction over a few passes.
        /// </summary>
        private Vector3 SolveFromMouth(Quaternion body, Quaternion bodyInverse, Vector3 pivot)
        {
            Vector3 toTarget = bodyInverse * (AimTarget - pivot);
            Vector3 local = FromMouth(toTarget, bodyInverse * (transform.TransformPoint(_mouthLocal) - pivot));
            if (local.sqrMagnitude < 0.0001f)
                return local;

            for (int i = 0; i < MouthSolveSteps; i++)
            {
                // The trial passes pose at full weight and within the limits, independent of the
                // current blend.
                PoseChain(body, body * LimitDirection(local), 1f);
                Vector3 actualMouth = aimAxis.position;
                // back to the base pose before the next pass
                ResetToBase();

                Vector3 actualToTarget = bodyInverse * (AimTarget - actualMouth);
                float needed = actualToTarget.magnitude;
                // target coincides with the mouth: already aimed, pose stands
                if (needed < 0.0001f)
                    break;
                Vector3 want = toTarget.normalized;
                // The measured mouth direction is blended in only while the target is still ahead
                // of the pivot direction.
                if (Vector3.Dot(actualToTarget, toTarget) > 0f)
                {
                    float settle = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(2f, 6f, needed));
                    want = Vector3.Slerp(want, actualToTarget / needed, settle);
                }
                // The step fraction is needed/(needed+pivot-to-mouth distance). For example, 10
                // and 2 give about 0.83.
                local = Vector3.Slerp(local.normalized, want,
                    needed / (needed + (pivot - actualMouth).magnitude));
            }
            return local;
        }

        /// <summary>Applies the yaw and pitch limits to a body-local direction.</summary>
        private Vector3 LimitDirection(Vector3 local)
        {
            float yaw = LimitYaw(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg);
            float pitch = LimitPitch(
                Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg);
            return Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;
        }

        /// <summary>Back to the captured base pose.</summary>
        private void ResetToBase()
        {
            for (int i = 0; i < chainBones.Length; i++)
                if (chainBones[i] != null) chainBones[i].localRotation = _base[i];
        }

        private void PoseChain(Quaternion body, Vector3 targetDir, float weight)
        {
            // Forward is read before any bone in this call is rotated.
            Vector3 fwd = aimAxis.forward;
            Quaternion bodyInverse = Quaternion.Inverse(body);
            Vector3 localFwd = bodyInverse * fwd;
            Vector3 localTarget = bodyInverse * targetDir;

            float yaw = 0f;
            Vector3 flatFwd = new Vector3(localFwd.x, 0f, localFwd.z);
            Vector3 flatTgt = new Vector3(localTarget.x, 0f, localTarget.z);
            if (flatFwd.sqrMagnitude > 0.0001f && flatTgt.sqrMagnitude > 0.0001f)
                yaw = Vector3.SignedAngle(flatFwd, flatTgt, Vector3.up);

            // Asin of y is valid here because both directions are unit length.
            float currentPitch = Mathf.Asin(Mathf.Clamp(localFwd.y, -1f, 1f)) * Mathf.Rad2Deg;
            float targetPitch = Mathf.Asin(Mathf.Clamp(localTarget.y, -1f, 1f)) * Mathf.Rad2Deg;
            float pitch = targetPitch - currentPitch;

            Vector3 chainAxis = body * Vector3.up;
            Vector3 chainPerpendicular = body * (flatTgt.sqrMagnitude > 0.0001f
                ? Vector3.Cross(Vector3.up, flatTgt.normalized)
                : Vector3.right);

            for (int i = 0; i < chainBones.Length; i++)
            {
                Transform bone = chainBones[i];
                if (bone == null) continue;
                // A missing weight falls back to an equal 1/n share. The shares are not
                // normalized.
                float share = chainWeights != null && i < chainWeights.Length
                    ? chainWeights[i] : 1f / chainBones.Length;
                bone.rotation = Quaternion.AngleAxis(yaw * share * weight, chainAxis)
                    * Quaternion.AngleAxis(-pitch * share * weight, chainPerpendicular)
                    * bone.rotation;
            }

            // The last bone is then turned so the aim axis matches the blended direction, taking
            // up whatever the shares left.
            Transform tip = chainBones[chainBones.Length - 1];
            if (tip != null)
            {
                Vector3 desired = Vector3.Slerp(fwd, targetDir, weight);
                tip.rotation = Quaternion.FromToRotation(aimAxis.forward, desired) * tip.rotation;
            }
        }

        private Quaternion[] _base;
        private static readonly int s_flyingHash = Animator.StringToHash("flying");

        private void CaptureBasePose()
        {
            // The buffer is reallocated only when the chain length changes.
            if (_base == null || _base.Length != chainBones.Length)
                _base = new Quaternion[chainBones.Length];
            for (int i = 0; i < chainBones.Length; i++)
                if (chainBones[i] != null) _base[i] = chainBones[i].localRotation;
        }
    }
}
