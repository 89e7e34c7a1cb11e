using UnityEngine;

namespace Dragonlands.Dragon
{
    /// <summary>
    /// Plants the feet on the ground under each limb and holds them there while
    /// grounded. Runs in LateUpdate, after the Animator, so the bone rotations written
    /// here survive; DefaultExecutionOrder places it after sibling scripts.
    ///
    /// The per-limb IK weight follows an animator float parameter. When no wired
    /// parameter resolves on the animator, a height-based fallback stands in. While
    /// flying or in water the weight fades out.
    ///
    /// IK only runs while the mesh renderer is visible and the camera is close enough;
    /// otherwise the limb state is reset.
    /// </summary>
    [DefaultExecutionOrder(15000)]
    internal class DragonGroundIK : MonoBehaviour
    {
        /// <summary>
        /// Frame for the height-based fallback weight and for the foot tilt. When it is unset, this
        /// object's own transform is used.
        /// </summary>
        [SerializeField] private Transform characterRoot;
        [SerializeField] private LayerMask groundMask;

        /// <summary>
        /// limbUpper's length sets the limb count. limbLower, limbTip and the four float arrays are
        /// indexed without length checks, so each must be at least that long. limbProbe and
        /// limbWeightParam may be shorter.
        /// </summary>
        [SerializeField] private Transform[] limbUpper;
        [SerializeField] private Transform[] limbLower;
        [SerializeField] private Transform[] limbTip;

        /// <summary>Optional per-limb probe reference point; the tip is used when empty.</summary>
        [SerializeField] private Transform[] limbProbe;

        /// <summary>Animator float each limb's plant weight follows. Empty or unresolved
        /// falls back to the height-based weight.</summary>
        [SerializeField] private string[] limbWeightParam;

        /// <summary>Height (character-local units) over which the fallback weight fades out.</summary>
        [SerializeField] private float[] limbFootDownMax;

        /// <summary>Amount the ground target is raised by.</summary>
        [SerializeField] private float[] limbFootOffset;

        /// <summary>Height above the probe the ground cast starts from.</summary>
        [SerializeField] private float[] limbStepHeight;

        /// <summary>Distance a planted foot may drift from its lock point before releasing.</summary>
        [SerializeField] private float[] limbStabilizeDistance;

        /// <summary>
        /// weightGainSpeed moves the weight toward its target in both directions. weightLoseSpeed
        /// is an extra fade applied only on frames where the ground cast misses.
        /// </summary>
        [SerializeField] private float weightGainSpeed = 10f;
        [SerializeField] private float weightLoseSpeed = 4f;

        /// <summary>Beyond this camera distance IK is skipped entirely.</summary>
        [SerializeField] private float maxCameraDistance = 64f;

        /// <summary>Fraction of the summed limb length the IK will stretch across --
        /// the two-bone solver clamps the target to this radius.</summary>
        [SerializeField] private float maxReachFraction = 0.98f;

        /// <summary>How fast the bend-plane axis chases its target (1/s).</summary>
        [SerializeField] private float axisSmoothRate = 15f;

        /// <summary>How fast the resolved ground point/normal chase their targets (1/s).</summary>
        [SerializeField] private float groundPosSmoothRate = 20f;
        [SerializeField] private float normalSmoothRate = 9f;

        [SerializeField] private string flyingBoolParam = "flying";
        /// <summary>
        /// The in-water flag name is fixed, while the flying flag name is configurable.
        /// </summary>
        private static readonly int s_inWaterHash = Animator.StringToHash("inWater");

        private float[] _ikWeight;
        private bool[] _planted;
        private Vector3[] _plantPos;
        private Vector3[] _plantNormal;
        private int[] _weightParamHash;
        private Vector3[] _cachedAxis;
        private Vector3[] _smoothedGroundPos;
        private Vector3[] _smoothedNormal;
        private bool[] _groundSmoothInit;
        private int _limbCount;
        private Animator _animator;
        private Renderer _renderer;
        private int _flyingHash;
        private bool _paramsResolved;

        private void Awake()
        {
            _animator = GetComponent<Animator>();
            _renderer = GetComponentInChildren<SkinnedMeshRenderer>();
            _flyingHash = Animator.StringToHash(flyingBoolParam);
            _limbCount = limbUpper != null ? limbUpper.Length : 0;
            _ikWeight = new float[_limbCount];
            _planted = new bool[_limbCount];
            _plantPos = new Vector3[_limbCount];
            _plantNormal = new Vector3[_limbCount];
            _weightParamHash = new int[_limbCount];
            _cachedAxis = new Vector3[_limbCount];
            _smoothedGroundPos = new Vector3[_limbCount];
            _smoothedNormal = new Vector3[_limbCount];
            _groundSmoothInit = new bool[_limbCount];
        }

        /// <summary>Resolves each limb's wired parameter name to an animator hash.
        /// A missing name falls through to the height-based weight.</summary>
        private void ResolveWeightParams()
        {
            for (int i = 0; i < _limbCount; i++)
            {
                // A hash of 0 marks the limb as unwired, which selects the height-based fallback.
                _weightParamHash[i] = 0;
                string name = (limbWeightParam == null || i >= limbWeightParam.Length)
                    ? null : limbWeightParam[i];
                if (string.IsNullOrEmpty(name))
                    continue;
                int hash = Animator.StringToHash(name);
                // Only a Float parameter with a matching hash is accepted. A same-named bool or
                // int parameter is ignored.
                foreach (var p in _animator.parameters)
                {
                    if (p.nameHash == hash && p.type == AnimatorControllerParameterType.Float)
                    {
                        _weightParamHash[i] = hash;
                        break;
                    }
                }
                if (_weightParamHash[i] == 0)
                    Debug.LogWarning(
                        "[Dragonlands] DragonGroundIK: Kurven-Parameter '" + name +
                        "' fehlt im Animator -- Hoehen-Fallback.");
            }
            // Resolution runs once. Parameters that appear on the controller later are not picked
            // up.
            _paramsResolved = true;
        }

        private void LateUpdate()
        {
            if (_limbCount == 0 || _animator == null) return;
            // Parameters are not read before the animator is initialized, so resolution waits for
            // this point.
            if (!_animator.isInitialized) return;
            if (!_paramsResolved) ResolveWeightParams();

            // Resetting while culled makes the limbs start from the animated pose when they become
            // visible again.
            if (_renderer != null && !_renderer.isVisible)
            {
                ResetState();
                return;
            }

            var cam = Camera.main;
            // A maxCameraDistance of 0 or less disables the distance cull. Squared lengths are
            // compared, so 64 becomes 4096.
            if (cam != null && maxCameraDistance > 0f &&
                (transform.position - cam.transform.position).sqrMagnitude >
                    maxCameraDistance * maxCameraDistance)
            {
                ResetState();
                return;
            }

            float dt = Time.deltaTime;

            // While flying or in water the ground cast is skipped and the target weight stays 0,
            // so the weight fades out.
            bool liftedState = _animator.GetBool(_flyingHash) || _animator.GetBool(s_inWaterHash);
            Transform frame = characterRoot != null ? characterRoot : transform;
            // Authored lengths scale with the character's vertical scale.
            float scaleY = transform.lossyScale.y;

            for (int i = 0; i < _limbCount; i++)
            {
                var upper = limbUpper[i];
                var lower = limbLower[i];
                var tip = limbTip[i];
                if (upper == null || lower == null || tip == null)
                    continue;

                var probe = limbProbe != null && i < limbProbe.Length ? limbProbe[i] : null;
                Vector3 probeOrigin = probe != null ? probe.position : tip.position;
                // The per-limb values scale with the vertical scale. For example, a scale of 2 and
                // footDownMax 0.5 gives 1.0.
                float downMax   = limbFootDownMax[i]   * scaleY;
                float offset    = limbFootOffset[i]    * scaleY;
                float stepH     = limbStepHeight[i]    * scaleY;
                float stabilize = limbStabilizeDistance[i] * scaleY;

                // Ground under the limb: a short sphere cast down from above the probe.
                RaycastHit stepHit = default;
                // The cast starts stepH above the probe and travels 4*stepH, so it reaches 3*stepH
                // below it. With stepH 0.5 it covers +0.5 to -1.5. The 0.15 radius is not scaled.
                bool hasGround = !liftedState &&
                    Physics.SphereCast(probeOrigin + Vector3.up * stepH, 0.15f, Vector3.down,
                        out stepHit, stepH * 4f, groundMask);

                // Plant weight: the animator parameter if wired, else the probe's height
                // above the character frame. A probe below the hit ground forces full weight.
                float targetWeight = 0f;
                if (!liftedState)
                {
                    if (_weightParamHash[i] != 0)
                    {
                        // The wired parameter is clamped to 0..1.
                        targetWeight = Mathf.Clamp01(_animator.GetFloat(_weightParamHash[i]));
                    }
                    else
                    {
                        // Height is the probe's offset-lowered position along the frame's up axis,
                        // measured from the frame origin rather than from the ground hit, in world
                        // units like downMax. For example, height 0.25 with downMax 0.5 gives weight 0.5.
                        float probeHeight = frame.InverseTransformPoint(
                            probeOrigin - frame.up * offset).y * Mathf.Abs(frame.lossyScale.y);
                        targetWeight = 1f - Mathf.Clamp01(probeHeight / downMax);
                    }
                    if (hasGround && probeOrigin.y < stepHit.point.y) targetWeight = 1f;
                }

                // For example, speed 10 at dt 0.016 moves the weight 0.16 per frame, so a full
                // swing takes about 0.1 s.
                _ikWeight[i] = Mathf.MoveTowards(_ikWeight[i], targetWeight, weightGainSpeed * dt);
                // Dropping the lock and the smoothing here makes the next plant snap to a fresh
                // hit instead of easing in from stale positions.
                if (_ikWeight[i] <= 0.001f)
                {
                    _planted[i] = false;
                    _groundSmoothInit[i] = false;
                    continue;
                }

                // A missed cast leaves the pose untouched this frame and fades the weight on top
                // of the step above.
                if (!hasGround)
                {
                    _ikWeight[i] = Mathf.MoveTowards(_ikWeight[i], 0f, weightLoseSpeed * dt);
                    _planted[i] = false;
                    _groundSmoothInit[i] = false;
                    continue;
                }

                {
                    // Target the ground hit, raised by the limb's foot offset.
                    Vector3 footTarget = stepHit.point + Vector3.up * offset;
                    Vector3 surfaceNormal = stepHit.normal;

                    // Stabilize: while planted the foot target stays at its capture point.
                    // The lock releases once the ground hit has moved more than
                    // stabilizeDistance away from the plant point.
                    if (stabilize > 0f)
                    {
                        // The lock is captured only at full weight. Any partial weight drops it.
                        if (_ikWeight[i] >= 0.999f)
                        {
                            if (!_planted[i])
                            {
                                _plantPos[i] = footTarget;
                                _plantNormal[i] = surfaceNormal;
                                _planted[i] = true;
                            }
                            else if (Vector3.Distance(_plantPos[i], footTarget) > stabilize)
                            {
                                _planted[i] = false;
                            }
                            else
                            {
                                footTarget = _plantPos[i];
                                surfaceNormal = _plantNormal[i];
                            }
                        }
                        else
                        {
                            _planted[i] = false;
                        }
                    }

                    // The factor 1-exp(-rate*dt) makes the smoothing independent of frame rate.
                    // With rate 20 at 60 fps it is about 0.28. The first frame after a reset
                    // snaps.
                    _smoothedGroundPos[i] = !_groundSmoothInit[i]
                        ? footTarget
                        : Vector3.Lerp(_smoothedGroundPos[i], footTarget,
                            1f - Mathf.Exp(-groundPosSmoothRate * dt));
                    _smoothedNormal[i] = !_groundSmoothInit[i]
                        ? surfaceNormal
                        : Vector3.Slerp(_smoothedNormal[i], surfaceNormal,
                            1f - Mathf.Exp(-normalSmoothRate * dt)).normalized;
                    _groundSmoothInit[i] = true;

                    footTarget = _smoothedGroundPos[i];
                    surfaceNormal = _smoothedNormal[i];

                    Vector3 ik;
                    {
                        // Keep the tip's offset from the probe point.
                        ik = footTarget + (tip.position - probeOrigin);
                        // Bend plane normal from the current upper and lower bone directions.
                        Vector3 upperPos = upper.position;
                        Vector3 lowerPos = lower.position;
                        Vector3 tipPos = tip.position;
                        // The cross product's length is upperLen*lowerLen*sin(bend), so
                        // bendSine is the sine of the knee bend. 0.05 is about 2.9 degrees.
                        Vector3 axis = Vector3.Cross(lowerPos - upperPos, tipPos - lowerPos);
                        float upperLen = Vector3.Distance(upperPos, lowerPos);
                        float lowerLen = Vector3.Distance(lowerPos, tipPos);
                        float bendSine = axis.magnitude / Mathf.Max(upperLen * lowerLen, 1e-6f);
                        if (bendSine > 0.05f)
                        {
                            // Only a clearly bent limb updates the cached axis; a nearly
                            // straight one keeps the last direction.
                            Vector3 axisTarget = axis.normalized;
                            // A zero axis means none has been cached yet, so the first clear bend
                            // is taken directly.
                            _cachedAxis[i] = _cachedAxis[i] == Vector3.zero
                                ? axisTarget
                                : Vector3.Slerp(_cachedAxis[i], axisTarget,
                                    1f - Mathf.Exp(-axisSmoothRate * dt)).normalized;
                        }
                        // World up serves as the hinge until some bend has been seen.
                        Vector3 hinge = _cachedAxis[i] == Vector3.zero ? Vector3.up : _cachedAxis[i];

                        SolveTwoBone(upper, lower, tip, ik, _ikWeight[i], maxReachFraction, hinge);
                    }

                    // The tilt from the frame's up axis to the surface normal is applied at half
                    // the weight. At full weight the foot turns halfway onto the slope.
                    Quaternion tilt = Quaternion.FromToRotation(frame.up, surfaceNormal);
                    Transform foot = probe != null ? probe : tip;
                    // This runs after the solve, so it composes with the solved rotation.
                    foot.rotation = Quaternion.Slerp(Quaternion.identity, tilt, _ikWeight[i] * 0.5f) * foot.rotation;
                }
            }
        }

        /// <summary>Drops weights and plant locks; called when culled.</summary>
        private void ResetState()
        {
            // The plant positions and the cached hinge axes are kept across a reset.
            for (int i = 0; i < _limbCount; i++)
            {
                _ikWeight[i] = 0f;
                _planted[i] = false;
                _groundSmoothInit[i] = false;
            }
        }

        /// <summary>Two-bone solve blending the chain from its current pose toward the
        /// target by weight; the target distance is clamped to the reachable range.</summary>
        private static void SolveTwoBone(Transform upper, Transform lower, Transform tip, Vector3 targetPos, float weight, float maxReachFraction, Vector3 axis)
        {
            Vector3 upperPos = upper.position;
            Vector3 lowerPos = lower.position;
            Vector3 tipPos = tip.position;

            // The weight blends the target point from the current tip, not the bone rotations.
            Vector3 target = Vector3.Lerp(tipPos, targetPos, Mathf.Clamp01(weight));

            float upperLen = Vector3.Distance(upperPos, lowerPos);
            float lowerLen = Vector3.Distance(lowerPos, tipPos);
            // The fraction is clamped to 0.5..0.999 whatever is configured. For example, lengths 1
            // and 1 at 0.98 give a reach of 1.96.
            float maxReach = (upperLen + lowerLen) * Mathf.Clamp(maxReachFraction, 0.5f, 0.999f);
            // Staying just above |upper-lower| keeps the triangle from collapsing. For example,
            // lengths 1.0 and 0.6 give 0.405.
            float minReach = Mathf.Abs(upperLen - lowerLen) * 1.01f + 0.001f;

            Vector3 toTarget = target - upperPos;
            float targetDist = Mathf.Clamp(toTarget.magnitude, minReach, maxReach);
            // target coincides with the root: aim is undefined, pose stands.
            if (toTarget.sqrMagnitude < 1e-8f)
                return;
            target = upperPos + toTarget.normalized * targetDist;
            toTarget = target - upperPos;

            Vector3 toTip = tipPos - upperPos;
            float currentReach = toTip.magnitude;

            // Both results are knee angles, opposite the root-to-tip side. Their difference is the
            // flex applied about the hinge axis.
            float currentAngle = TriangleAngle(currentReach, upperLen, lowerLen);
            float targetAngle = TriangleAngle(targetDist, upperLen, lowerLen);

            lower.rotation = Quaternion.AngleAxis((currentAngle - targetAngle) * Mathf.Rad2Deg, axis) * lower.rotation;

            // aim from the tip's own position AFTER the flex above (the tip rides
            // through the lower bone's rotation), not the pre-flex snapshot.
            Vector3 aim = tip.position - upperPos;
            if (aim.sqrMagnitude > 1e-8f)
                upper.rotation = Quaternion.FromToRotation(aim, toTarget) * upper.rotation;
        }

        /// <summary>Interior angle opposite aLen, via the law of cosines.</summary>
        private static float TriangleAngle(float aLen, float bLen, float cLen)
        {
            // The current reach is not clamped, so float error or an out-of-range reach can push
            // the cosine past +-1. The clamp keeps Acos from returning NaN.
            float cos = (bLen * bLen + cLen * cLen - aLen * aLen) / (bLen * cLen) / 2f;
            cos = Mathf.Clamp(cos, -1f, 1f);
            return Mathf.Acos(cos);
        }
    }
}
