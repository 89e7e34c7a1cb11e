/*
 * Smooths the child model's world rotation between physics steps. Each LateUpdate records the
 * parent's rotation once per fixed step and interpolates between the last two records by how far
 * Time.time lies past Time.fixedTime. It then sets a local rotation that cancels the parent's
 * current rotation. OnDisable restores the rest rotation and forces a fresh start.
 */
using UnityEngine;

namespace Dragonlands.Dragon
{
    // Interpoliert die Rotation des Modellkinds zwischen den FixedUpdate-Schritten des Elternobjekts.
    [DefaultExecutionOrder(-1000)]
    internal class DragonVisualSmoothing : MonoBehaviour
    {
        private Transform _parent;
        /// <summary>
        /// Local rotation at Awake, reapplied as an offset on top of the smoothed rotation.
        /// </summary>
        private Quaternion _restLocal;
        private Quaternion _prev;
        private Quaternion _cur;
        private float _curFixedTime;
        private bool _hasState;

        private void Awake()
        {
            _parent = transform.parent;
            _restLocal = transform.localRotation;
        }

        private void OnDisable()
        {
            transform.localRotation = _restLocal;
            _hasState = false;
        }

        private void LateUpdate()
        {
            if (_parent == null)
            {
                return;
            }

            Quaternion rot = _parent.rotation;
            float fixedDt = Time.fixedDeltaTime;

            if (!_hasState)
            {
                _cur = _prev = rot;
                _curFixedTime = Time.fixedTime;
                _hasState = true;
            }
            else if (Time.fixedTime != _curFixedTime)
            {
                // When several fixed steps passed since the last record, _prev becomes the
                // rotation one step before the new one along the slerp. After 3 steps, for
                // example, it lies 2/3 of the way from the old rotation.
                int steps = Mathf.Max(1, Mathf.RoundToInt((Time.fixedTime - _curFixedTime) / fixedDt));
                _prev = steps == 1 ? _cur : Quaternion.Slerp(_cur, rot, (steps - 1f) / steps);
                _cur = rot;
                _curFixedTime = Time.fixedTime;
            }
            else if (Quaternion.Angle(rot, _cur) > 0.01f)
            {
                // Sprung innerhalb desselben Fixed-Schritts: ohne Interpolation uebernehmen
                _cur = _prev = rot;
            }

            // Fraction of a fixed step that has elapsed: 0.01 s past the step with 0.02 s steps
            // gives 0.5.
            float alpha = fixedDt > 0f
                ? Mathf.Clamp01((Time.time - _curFixedTime) / fixedDt)
                : 1f;
            Quaternion interpolated = Quaternion.Slerp(_prev, _cur, alpha);

            // Inverse(rot) cancels the parent's rotation, so the child's world rotation becomes
            // the interpolated rotation times the rest offset.
            transform.localRotation = Quaternion.Inverse(rot) * interpolated * _restLocal;
        }
    }
}
