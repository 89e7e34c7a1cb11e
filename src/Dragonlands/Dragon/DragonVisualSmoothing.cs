/*
 * Runs before other scripts (execution order -1000) on a child of the physics-driven body. Each
 * frame it writes a local rotation that cancels the parent's current rotation and substitutes a
 * lagged blend, so the child's world rotation trails the body by up to one fixed step.
 */
using UnityEngine;

namespace Dragonlands.Dragon;

// Renders the visual at a rotation interpolated between the parent's last two fixed-step rotations.
[DefaultExecutionOrder(-1000)]
internal class DragonVisualSmoothing : MonoBehaviour
{
    private Transform _parent;
    private Quaternion _restLocal, _prev, _cur;
    private float _curFixedTime;
    private bool _hasState;

    private void Awake()
    {
        _parent = transform.parent;
        _restLocal = transform.localRotation;
    }

    private void OnDisable()
    {
        // Restores the rest pose and forces a fresh start on the next enable.
        transform.localRotation = _restLocal;
        _hasState = false;
    }

    private void LateUpdate()
    {
        if (_parent == null)
            return;
        Quaternion parentRotation = _parent.rotation;

        float fixedDt = Time.fixedDeltaTime;
        if (!_hasState)
        {
            _cur = _prev = parentRotation;
            _curFixedTime = Time.fixedTime;
            _hasState = true;
        }
        else if (Time.fixedTime != _curFixedTime)
        {
            // When several fixed steps passed since the last frame, _prev is estimated one step
            // before the newest: for 3 steps it lies 2/3 of the way from the old rotation to the
            // new one.
            int steps = Mathf.Max(1, Mathf.RoundToInt((Time.fixedTime - _curFixedTime) / fixedDt));
            _prev = steps == 1 ? _cur : Quaternion.Slerp(_cur, parentRotation, (steps - 1f) / steps);
            _cur = parentRotation;
            _curFixedTime = Time.fixedTime;
        }
        else if (Quaternion.Angle(parentRotation, _cur) > 0.01f)
            _cur = _prev = parentRotation; // the parent turned outside a fixed step: snap to it

        // Fraction of the current fixed step that has elapsed: 0.01 s into a 0.02 s step gives
        // 0.5.
        float f = fixedDt > 0f ? Mathf.Clamp01((Time.time - _curFixedTime) / fixedDt) : 1f;
        Quaternion visual = Quaternion.Slerp(_prev, _cur, f);
        // Since world = parent × local, this yields a world rotation of visual × rest.
        transform.localRotation = Quaternion.Inverse(parentRotation) * visual * _restLocal;
    }
}
