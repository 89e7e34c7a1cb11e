/*
 * Bends a chain of neck and head bones after animation each frame so the head's aim axis points at
 * an aim target, a look yaw, or both. LateUpdate first stores the animated pose. It then solves a
 * body-relative direction from a pivot that puts the mouth, not the pivot, on the target, and
 * limits and smooths that direction's yaw and pitch. Finally it rotates the chain toward the
 * direction with a fading blend weight. The world aim direction and the aim axis position are
 * published as properties and kept in a short time-stamped ring buffer, which TryGetAimAxisAt
 * interpolates to say where the head pointed at a past time.
 */
using UnityEngine;

namespace Dragonlands.Dragon;

/// <summary>
/// An order of -900 runs this LateUpdate ahead of components with the default order of 0.
/// </summary>
[DefaultExecutionOrder(-900)]
internal class DragonHeadAim : MonoBehaviour
{
    /// <summary>
    /// Bones posed together; PoseChain gives the last entry a final correction so the aim axis
    /// lands exactly on the blended target direction.
    /// </summary>
    [SerializeField] private Transform[] chainBones;
    /// <summary>
    /// Per-bone share of yaw and pitch, matched to chainBones by index; a missing entry falls back
    /// to an equal share of 1/n.
    /// </summary>
    [SerializeField] private float[] chainWeights;
    /// <summary>
    /// Its position is treated as the mouth and its forward as the current head direction.
    /// </summary>
    [SerializeField] private Transform aimAxis;
    /// <summary>
    /// Point the aim direction is measured from; its offset is stored in this transform's local
    /// space at Awake.
    /// </summary>
    [SerializeField] private Transform aimPivot;

    /// <summary>
    /// True only in frames where LateUpdate computed an aim direction, because it is cleared at the
    /// start of every LateUpdate.
    /// </summary>
    public bool HasAimDirection { get; private set; }

    /// <summary>
    /// World direction given by the smoothed aim yaw and pitch; the chain reaches it fully only at
    /// full blend.
    /// </summary>
    public Vector3 AimDirection { get; private set; }

    /// <summary>
    /// Aim axis world position read after the chain was posed this frame.
    /// </summary>
    public Vector3 AimOrigin { get; private set; }

    /// <summary>
    /// Walks the history back from the newest sample to the first one at or before the requested
    /// time, then interpolates between that sample and the next newer one. Example with samples at
    /// 1.00, 1.01 and 1.02 and a time of 1.015: the older sample is 1.01, t is 0.5, and the result
    /// lies halfway to the 1.02 sample. A time past the newest sample clamps to it, and a time
    /// before all samples returns the oldest one. With no history it returns false along with the
    /// current properties.
    /// </summary>
    public bool TryGetAimAxisAt(float time, out Vector3 origin, out Vector3 direction)
    {
        origin = AimOrigin;
        direction = AimDirection;
        if (_axisCount == 0)
            return false;

        int index = _axisNewest;
        for (int age = 1; age < _axisCount; age++)
        {
            // Adding the buffer length before the modulo keeps the ring index non-negative.
            int older = (_axisNewest - age + AxisHistoryLength) % AxisHistoryLength;
            if (_axisTime[older] <= time)
            {
                float t = Mathf.InverseLerp(_axisTime[older], _axisTime[index], time);
                origin = Vector3.Lerp(_axisOrigin[older], _axisOrigin[index], t);
                direction = Vector3.Slerp(_axisDirection[older], _axisDirection[index], t);
                return true;
            }
            index = older;
        }

        origin = _axisOrigin[index];
        direction = _axisDirection[index];
        return true;
    }

    public bool AimActive { get; set; }
    /// <summary>
    /// Chooses the fast smoothing settings instead of the calm ones.
    /// </summary>
    public bool Precise { get; set; }
    /// <summary>
    /// Forces the wider flying limits for downward pitch even when the animator is not flying.
    /// </summary>
    public bool SteepDown { get; set; }
    public Vector3 AimTarget { get; set; }

    public bool LookActive { get; set; }
    public bool HasLookTarget { get; set; }
    public Vector3 LookTarget { get; set; }
    /// <summary>
    /// Body-relative yaw in degrees, used only when no look target is set.
    /// </summary>
    public float LookYaw { get; set; }

    /// <summary>
    /// Rate per second for both blend weights; at 3 a weight goes from 0 to 1 in a third of a
    /// second.
    /// </summary>
    [SerializeField] private float blendRate = 3f;

    // Zeitkonstante und Geschwindigkeitsdeckel des Einschwingens pro Achse (Gier, Neigung).
    [SerializeField] private float aimSmoothTime = 0.06f;
    [SerializeField] private float aimMaxSpeed = 300f;

    /// <summary>
    /// Slower settings used whenever Precise is false, and always for the look yaw.
    /// </summary>
    private const float CalmAimSmoothTime = 0.25f;
    private const float CalmAimMaxSpeed = 90f;

    /// <summary>
    /// Soft and hard limits in degrees for SoftLimit: yaw on both sides, and upward pitch.
    /// </summary>
    [SerializeField] private float yawSoftDeg = 40f;
    [SerializeField] private float maxYawDeg = 60f;
    [SerializeField] private float pitchUpSoftDeg = 35f;
    [SerializeField] private float maxPitchUpDeg = 45f;

    /// <summary>
    /// Seconds the downward pitch limits take to move fully between their ground and flying values.
    /// </summary>
    private const float FlyingLimitBlendTime = 0.5f;

    /// <summary>
    /// Downward pitch limits on the ground and in flight; _flyingLimit interpolates between each
    /// pair.
    /// </summary>
    [SerializeField] private float pitchDownSoftDeg = 25f;
    [SerializeField] private float maxPitchDownDeg = 35f;
    [SerializeField] private float pitchDownSoftFlyingDeg = 45f;
    [SerializeField] private float maxPitchDownFlyingDeg = 60f;

    private Animator _animator;
    private static readonly int s_flyingHash = Animator.StringToHash("flying");
    private float _flyingLimit;

    /// <summary>
    /// Horizontal length of the head direction below which PoseChain applies no yaw, rising to full
    /// yaw at 0.5, since the yaw of a near-vertical vector swings wildly.
    /// </summary>
    private const float NearVerticalMin = 0.15f;
    private const float NearVerticalFull = 0.5f;

    /// <summary>
    /// Distances in units over which the aim moves from the pivot direction to the mouth-corrected
    /// direction.
    /// </summary>
    private const float MouthCorrectionMin = 2f;
    private const float MouthCorrectionFull = 6f;

    private SkinnedMeshRenderer _smr;

    private Transform _bodyRoot;
    /// <summary>
    /// Fixed rotation from this transform to the root, so the root's rotation can be rebuilt from
    /// transform.rotation each frame.
    /// </summary>
    private Quaternion _bodyFromThis;
    private Vector3 _pivotLocal;

    /// <summary>
    /// Mouth offset in this transform's local space at Awake, used as the rest offset for the first
    /// solve guess.
    /// </summary>
    private Vector3 _mouthLocal;

    private float _blend;
    private float _smoothedPitch;
    private float _smoothedYaw;
    private float _pitchVel;
    private float _yawVel;

    /// <summary>
    /// An unwrapped yaw may run this far past 180 degrees before wrapping, so a target passing
    /// behind the mount does not flip the head to the other side.
    /// </summary>
    private const float BackHysteresisDeg = 45f;
    private float _unwrappedYaw;
    private bool _hasUnwrappedYaw;

    // Ursprungspose aller Kettenbones pro Bild, um die Beugung als absolute Winkel aufzuschreiben.
    private Quaternion[] _base;

    /// <summary>
    /// Trial poses per frame in SolveFromMouth.
    /// </summary>
    private const int MouthSolveSteps = 3;

    /// <summary>
    /// 100 slots, sampled at most every 0.01 s, hold about one second of aim axis history.
    /// </summary>
    private const int AxisHistoryLength = 100;
    private const float AxisSampleInterval = 0.01f;

    private float _lookBlend;
    private float _lookYaw;
    private float _lookYawVel;
    private float _lookUnwrappedYaw;
    private bool _hasLookUnwrappedYaw;
    /// <summary>
    /// Look yaw in degrees below which no look pose is applied.
    /// </summary>
    private const float LookMinYaw = 0.05f;

    private int _axisCount;
    private readonly float[] _axisTime = new float[AxisHistoryLength];
    private readonly Vector3[] _axisOrigin = new Vector3[AxisHistoryLength];
    private readonly Vector3[] _axisDirection = new Vector3[AxisHistoryLength];
    /// <summary>
    /// Starts at -1 so the first recorded sample lands in slot 0.
    /// </summary>
    private int _axisNewest = -1;

    /// <summary>
    /// The offsets are measured once, in the Awake pose, and reused as rest values.
    /// </summary>
    private void Awake()
    {
        _smr = GetComponentInChildren<SkinnedMeshRenderer>();
        _animator = GetComponent<Animator>();
        _bodyRoot = transform.root;
        _bodyFromThis = Quaternion.Inverse(transform.rotation) * _bodyRoot.rotation;
        if (aimPivot != null) _pivotLocal = transform.InverseTransformPoint(aimPivot.position);
        if (aimAxis != null) _mouthLocal = transform.InverseTransformPoint(aimAxis.position);
    }

    private void RecordAimAxis()
    {
        float now = Time.time;
        // Skips samples closer than AxisSampleInterval to the newest one, so the buffer spans time
        // rather than frames.
        if (_axisCount > 0 && now - _axisTime[_axisNewest] < AxisSampleInterval) return;
        _axisNewest = (_axisNewest + 1) % AxisHistoryLength;
        _axisTime[_axisNewest] = now;
        _axisOrigin[_axisNewest] = AimOrigin;
        _axisDirection[_axisNewest] = AimDirection;
        // The count saturates at the buffer length, after which the oldest samples are
        // overwritten.
        _axisCount = Mathf.Min(_axisCount + 1, AxisHistoryLength);
    }

    private float LimitYaw(float relYawDeg)
    {
        return SoftLimit(relYawDeg, yawSoftDeg, maxYawDeg);
    }

    private float LimitPitch(float relPitchDeg)
    {
        // The downward limits slide from ground to flying values as _flyingLimit goes from 0 to 1.
        if (relPitchDeg < 0f)
            return SoftLimit(relPitchDeg, Mathf.Lerp(pitchDownSoftDeg, pitchDownSoftFlyingDeg, _flyingLimit),
                    Mathf.Lerp(maxPitchDownDeg, maxPitchDownFlyingDeg, _flyingLimit));

        return SoftLimit(relPitchDeg, pitchUpSoftDeg, maxPitchUpDeg);
    }

    /// <summary>
    /// Adds the shortest signed step to the new raw yaw, so the result stays continuous across
    /// ±180. Example: unwrapped 170 and raw -170 give a step of 20 and a result of 190, not -170.
    /// Only beyond 225 or below -225 does it jump back by 360. The first call after a reset takes
    /// the raw value.
    /// </summary>
    private static float UnwrapYaw(float rawDeg, ref float unwrapped, ref bool hasUnwrapped)
    {
        if (!hasUnwrapped)
        {
            unwrapped = rawDeg;
            hasUnwrapped = true;
            return unwrapped;
        }

        unwrapped += Mathf.DeltaAngle(unwrapped, rawDeg);
        if (unwrapped > 180f + BackHysteresisDeg) unwrapped -= 360f;
        else if (unwrapped < -180f - BackHysteresisDeg) unwrapped += 360f;
        return unwrapped;
    }

    private static float SoftLimit(float value, float soft, float max)
    {
        // Oberhalb der weichen Grenze annähert sich die Ausgabe der Obergrenze asymptotisch,
        // sodass kein Punkt mit Knick zwischen folgen und festsetzen entsteht.
        float abs = Mathf.Abs(value);
        if (abs <= soft || max <= soft)
            return Mathf.Sign(value) * Mathf.Min(abs, max);
        // Example with soft 40 and max 60: 30 passes through unchanged, 50 gives 40 + 20 × (1 −
        // e^−0.5) ≈ 47.9, and large values approach 60 without reaching it. When max is not above
        // soft, the result is a hard clamp at max.
        float rest = max - soft;
        return Mathf.Sign(value) * (soft + rest * (1f - Mathf.Exp(-(abs - soft) / rest)));
    }

    /// <summary>
    /// Approximates the pivot direction that puts the mouth, rather than the pivot, on the target.
    /// The rest mouth offset is rotated by the target's yaw and pitch and subtracted from the
    /// target vector, which leaves the vector from that mouth to the target.
    /// </summary>
    private static Vector3 FromMouth(Vector3 fromPivot, Vector3 mouthRest)
    {
        if (fromPivot.sqrMagnitude < 0.0001f)
            return fromPivot;

        Vector3 direction = fromPivot.normalized;
        float yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
        float pitch = Mathf.Atan2(direction.y,
                new Vector2(direction.x, direction.z).magnitude) * Mathf.Rad2Deg;
        // Pitch is negated because a positive x rotation in Unity tips forward downward.
        Vector3 correction = fromPivot - Quaternion.Euler(-pitch, yaw, 0f) * mouthRest;
        // A correction pointing away from the target means the target lies between pivot and
        // mouth, so the plain direction is used.
        if (Vector3.Dot(correction, fromPivot) <= 0f)
            return fromPivot.normalized;

        // Below 2 units the pivot direction is kept and above 6 the corrected direction is used,
        // with a smooth blend between.
        float correctionBlend = Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(MouthCorrectionMin, MouthCorrectionFull, correction.magnitude));
        return Vector3.Lerp(direction, correction.normalized, correctionBlend);
    }

    private void LateUpdate()
    {
        // Cleared first so that any early return leaves the flag false for this frame.
        HasAimDirection = false;
        if (chainBones == null || chainBones.Length == 0 || aimAxis == null || aimPivot == null)
            return;

        // While the mesh is off screen nothing is posed and the history is dropped, so
        // TryGetAimAxisAt reports no history.
        if (_smr != null && !_smr.isVisible)
        {
            _axisCount = 0;
            return;
        }

        float dt = Time.deltaTime;

        bool flying = _animator != null && _animator.GetBool(s_flyingHash);
        // A step of dt/0.5 makes the full switch take half a second.
        _flyingLimit = Mathf.MoveTowards(_flyingLimit,
                flying || SteepDown ? 1f : 0f, dt / FlyingLimitBlendTime);

        _blend = Mathf.MoveTowards(_blend, AimActive ? 1f : 0f, blendRate * dt);
        _lookBlend = Mathf.MoveTowards(_lookBlend, LookActive ? 1f : 0f, blendRate * dt);
        // SmoothStep eases the linear blend weights in and out.
        float blend = Mathf.SmoothStep(0f, 1f, _blend);
        float lookBlend = Mathf.SmoothStep(0f, 1f, _lookBlend);

        // Must run before any posing, because the mouth solve restores the chain to this pose
        // after each trial.
        CaptureBasePose();

        bool aimPose = blend > 0.001f;
        bool lookPose = lookBlend > 0.001f;

        // Once aim has fully faded out, yaw unwrapping restarts and the history is cleared.
        if (!aimPose)
        {
            _hasUnwrappedYaw = false;
            _axisCount = 0;
        }

        if (!lookPose)
        {
            _hasLookUnwrappedYaw = false;
            _lookYaw = 0f;
            _lookYawVel = 0f;
        }

        if (!aimPose && !lookPose)
            return;

        // Rebuilds the root rotation from the stored offset; all yaw and pitch below are measured
        // in this body frame.
        Quaternion body = transform.rotation * _bodyFromThis;
        Quaternion bodyInverse = Quaternion.Inverse(body);
        Vector3 pivot = transform.TransformPoint(_pivotLocal);

        Vector3 aim = Vector3.zero;
        if (aimPose)
        {
            Vector3 fromPivot = SolveFromMouth(body, bodyInverse, pivot);
            if (fromPivot.sqrMagnitude > 0.0001f && dt > 0f)
            {
                // Yaw is unwrapped before it is limited, so a target behind the mount keeps its
                // side until the hysteresis is passed.
                float yaw = LimitYaw(UnwrapYaw(Mathf.Atan2(fromPivot.x, fromPivot.z) * Mathf.Rad2Deg,
                        ref _unwrappedYaw, ref _hasUnwrappedYaw));
                float pitch = LimitPitch(Mathf.Atan2(fromPivot.y,
                        new Vector2(fromPivot.x, fromPivot.z).magnitude) * Mathf.Rad2Deg);

                // SmoothDampAngle per axis, using the fast or calm time constant and speed cap.
                float smoothTime = Precise ? aimSmoothTime : CalmAimSmoothTime;
                float maxSpeed = Precise ? aimMaxSpeed : CalmAimMaxSpeed;
                _smoothedYaw = Mathf.SmoothDampAngle(_smoothedYaw, yaw, ref _yawVel, smoothTime, maxSpeed, dt);
                _smoothedPitch = Mathf.SmoothDampAngle(_smoothedPitch, pitch, ref _pitchVel, smoothTime, maxSpeed, dt);
            }

            // When the solve gives no direction or dt is 0, the previous smoothed angles are
            // reused.
            Quaternion aimRot = Quaternion.Euler(-_smoothedPitch, _smoothedYaw, 0f);
            aim = body * (aimRot * Vector3.forward);
            AimDirection = aim;
            HasAimDirection = true;
        }

        if (lookPose)
        {
            // The look yaw moves only while LookActive; while fading out it holds its last value
            // and only the blend drops.
            if (LookActive && dt > 0f)
                _lookYaw = Mathf.SmoothDamp(_lookYaw, LimitYaw(LookTargetYaw(bodyInverse, pivot)), ref _lookYawVel,
                        CalmAimSmoothTime, CalmAimMaxSpeed, dt);
            // The look direction is the current aim axis forward turned by the look yaw about body
            // up.
            if (Mathf.Abs(_lookYaw) > LookMinYaw)
                PoseChain(body, body * (Quaternion.AngleAxis(_lookYaw, Vector3.up) * (bodyInverse * aimAxis.forward)),
                        lookBlend);
        }

        // Aim is posed after look and starts from the look-bent chain, so at full aim blend it
        // sets the head direction on its own.
        if (aimPose)
        {
            PoseChain(body, aim, blend);
            // Read after posing so the origin matches the bent chain.
            AimOrigin = aimAxis.position;
            RecordAimAxis();
        }
    }

    /// <summary>
    /// Returns a body-relative yaw in degrees. That is the LookYaw property when no target is set,
    /// and the current smoothed value when the target is straight above or below the pivot.
    /// Otherwise it is the unwrapped horizontal angle to the target.
    /// </summary>
    private float LookTargetYaw(Quaternion bodyInverse, Vector3 pivot)
    {
        if (!HasLookTarget)
        {
            _hasLookUnwrappedYaw = false;
            return LookYaw;
        }

        Vector3 localTarget = bodyInverse * (LookTarget - pivot);
        if (localTarget.x * localTarget.x + localTarget.z * localTarget.z < 0.0001f)
            return _lookYaw;

        return UnwrapYaw(Mathf.Atan2(localTarget.x, localTarget.z) * Mathf.Rad2Deg,
                ref _lookUnwrappedYaw, ref _hasLookUnwrappedYaw);
    }

    /// <summary>
    /// Refines the FromMouth guess by trial. Each step poses the chain fully toward the limited
    /// guess, reads where the mouth actually ends up, and restores the base pose. It then turns the
    /// guess toward the target by a share of distance/(distance + radius). Example: with the mouth
    /// 1 unit off the target and 3 units from the pivot, the guess moves a quarter of the way. The
    /// returned vector is not limited; the caller applies the limits.
    /// </summary>
    private Vector3 SolveFromMouth(Quaternion body, Quaternion bodyInverse, Vector3 pivot)
    {
        Vector3 target = bodyInverse * (AimTarget - pivot);
        Vector3 fromPivot = FromMouth(target, bodyInverse * (transform.TransformPoint(_mouthLocal) - pivot));
        if (fromPivot.sqrMagnitude < 0.0001f)
            return fromPivot;

        for (int step = 0; step < MouthSolveSteps; step++)
        {
            PoseChain(body, body * LimitDirection(fromPivot), 1f);
            Vector3 mouth = aimAxis.position;
            // Restores the animated pose so no trial pose stays on the bones.
            ResetToBase();

            Vector3 offset = bodyInverse * (AimTarget - mouth);
            float distance = offset.magnitude;
            if (distance < 0.0001f)
                break;

            Vector3 desired = target.normalized;

            // The mouth-to-target direction counts only while the mouth is short of the target
            // along the target direction, weighted over distances from 2 to 6.
            if (Vector3.Dot(offset, target) > 0f)
            {
                float correctionBlend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(MouthCorrectionMin,
                        MouthCorrectionFull, distance));
                desired = Vector3.Slerp(target.normalized, offset / distance, correctionBlend);
            }

            float radius = (mouth - pivot).magnitude;
            fromPivot = Vector3.Slerp(fromPivot.normalized, desired, distance / (distance + radius));
        }

        return fromPivot;
    }

    /// <summary>
    /// Applies the yaw and pitch limits to a body-local vector and returns the unit direction; yaw
    /// is not unwrapped here.
    /// </summary>
    private Vector3 LimitDirection(Vector3 local)
    {
        float yaw = LimitYaw(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg);
        float pitch = LimitPitch(Mathf.Atan2(local.y,
                new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg);

        return Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;
    }

    // Jede Kette auf ihre Ursprungsbeugung zurück, bevor die Vorsuche oder der reale Lauf
    // die Gelenke wieder auflädt.
    private void ResetToBase()
    {
        for (int i = 0; i < chainBones.Length; i++)
            if (chainBones[i] != null) chainBones[i].localRotation = _base[i];
    }

    /// <summary>
    /// Measures the yaw and pitch from the aim axis forward to targetDir in the body frame and
    /// spreads them, scaled by weight, over the chain bones. Each bone turns about body up and
    /// about a horizontal axis perpendicular to the target. Yaw comes from the flattened vectors
    /// and pitch from the difference of elevation angles. The last bone then gets a direct rotation
    /// that puts the aim axis on the slerp toward targetDir, which absorbs what the split left
    /// over.
    /// </summary>
    private void PoseChain(Quaternion body, Vector3 targetDir, float weight)
    {
        Vector3 refDir = aimAxis.forward;

        Quaternion invBody = Quaternion.Inverse(body);
        Vector3 cur = invBody * refDir;
        Vector3 tgt = invBody * targetDir;

        float yaw = 0f;
        Vector3 curFlat = new Vector3(cur.x, 0f, cur.z);
        Vector3 tgtFlat = new Vector3(tgt.x, 0f, tgt.z);
        if (curFlat.sqrMagnitude > 0.0001f && tgtFlat.sqrMagnitude > 0.0001f)
            yaw = Vector3.SignedAngle(curFlat, tgtFlat, Vector3.up) *
                  Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(NearVerticalMin, NearVerticalFull, curFlat.magnitude));
        // The clamp keeps Asin's input within -1..1.
        float pitch = (Mathf.Asin(Mathf.Clamp(tgt.y, -1f, 1f)) - Mathf.Asin(Mathf.Clamp(cur.y, -1f, 1f))) * Mathf.Rad2Deg;

        Vector3 upAxis = body * Vector3.up;
        // When the target points straight up or down, its flattened vector has no direction, so
        // body right is used instead.
        Vector3 rightAxis = body * (tgtFlat.sqrMagnitude > 0.0001f
                ? Vector3.Cross(Vector3.up, tgtFlat.normalized)
                : Vector3.right);

        for (int i = 0; i < chainBones.Length; i++)
        {
            Transform bone = chainBones[i];
            if (bone == null) continue;
            float w = chainWeights != null && i < chainWeights.Length ? chainWeights[i] : 1f / chainBones.Length;
            Quaternion delta = Quaternion.AngleAxis(yaw * w * weight, upAxis) *
                               Quaternion.AngleAxis(-pitch * w * weight, rightAxis);
            // Pre-multiplying applies delta about world axes, whatever the bone's own orientation.
            bone.rotation = delta * bone.rotation;
        }

        Transform lastBone = chainBones[chainBones.Length - 1];
        if (lastBone != null)
        {
            // refDir was read before the loop, so the slerp starts from the unbent direction.
            Vector3 head = Vector3.Slerp(refDir, targetDir, weight);
            lastBone.rotation = Quaternion.FromToRotation(aimAxis.forward, head) * lastBone.rotation;
        }
    }

    /// <summary>
    /// Stores local rotations and reallocates the array only when the chain length changes; null
    /// bones keep their slot but are skipped here and in ResetToBase.
    /// </summary>
    private void CaptureBasePose()
    {
        if (_base == null || _base.Length != chainBones.Length)
            _base = new Quaternion[chainBones.Length];

        for (int i = 0; i < chainBones.Length; i++)
            if (chainBones[i] != null) _base[i] = chainBones[i].localRotation;
    }
}
