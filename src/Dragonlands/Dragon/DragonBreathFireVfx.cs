/*
 * Breath flame effect that attaches to a mouth socket, follows it while unparented, and finally
 * fades itself out. The first parenting registers the instance in a static list under the nearest
 * Animator's transform, and ExtinguishFor matches on that transform to stop every flame of one
 * dragon. Each LateUpdate copies the socket pose, raycasts along the flame to place the ground
 * fire, and bends main-flame particles that dig into the ground. Extinguish detaches the object
 * and stops emission; Update then fades the lights and destroys the object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Dragonlands.Dragon
{
    /// <summary>
    /// The high order makes this script read the socket pose only after lower-ordered scripts have
    /// run their own LateUpdate for the frame.
    /// </summary>
    [DefaultExecutionOrder(10002)]
    internal class DragonBreathFireVfx : MonoBehaviour
    {
        private static readonly List<DragonBreathFireVfx> s_active = new List<DragonBreathFireVfx>();

        public static void ExtinguishFor(Transform owner, bool clear)
        {
            for (int i = s_active.Count - 1; i >= 0; i--)
            {
                DragonBreathFireVfx vfx = s_active[i];
                if (vfx != null && vfx._owner == owner) vfx.Extinguish(clear);
            }
        }

        [SerializeField] private ParticleSystem flames;
        [SerializeField] private Transform groundFire;
        [SerializeField] private LayerMask groundMask;
        [SerializeField] private float lightFadeSeconds = 1f;
        [SerializeField] private float groundRange = 32f;
        [SerializeField] private float slideSpeedFactor = 0.7f;
        [SerializeField] private float impactSmoothTime = 0.1f;
        [SerializeField] private float impactMaxSpeed = 40f;
        [SerializeField] private float impactLoseDelay = 0.2f;

        private ParticleSystem[] _systems;
        private ParticleSystem[] _groundSystems;
        private Light[] _lights;
        private float[] _lightStart;
        private LightFlicker[] _flickers;
        private Light _groundLight;
        private ParticleSystemRenderer _flamesRenderer;
        private ParticleSystem.Particle[] _buffer;
        private Transform _socket;
        private Transform _owner;
        private bool _following;
        private bool _hasGround;
        private Vector3 _groundPoint;
        private Vector3 _groundNormal;
        private Vector3 _impactVel;
        private float _missTime;
        private bool _fading;
        private float _lightFadeTimer;

        private void OnTransformParentChanged()
        {
            // Only the first parenting counts. Once a socket is stored, later parent changes are
            // ignored, including the unparenting done in LateUpdate, and so is any parenting after
            // fading has begun.
            if (_socket != null || _fading || transform.parent == null) return;
            _socket = transform.parent;
            _following = true;
            Animator animator = GetComponentInParent<Animator>();
            _owner = animator != null ? animator.transform : null;
            if (!s_active.Contains(this)) s_active.Add(this);
        }

        private void Start()
        {
            FindParts();
        }

        private void OnDestroy()
        {
            s_active.Remove(this);
        }

        private void FindParts()
        {
            // Extinguish can run before Start, so both it and LateUpdate also call this; the null
            // check makes every later call return at once.
            if (_systems != null) return;
            _systems = GetComponentsInChildren<ParticleSystem>();
            _groundSystems = groundFire != null ? groundFire.GetComponentsInChildren<ParticleSystem>() : new ParticleSystem[0];
            _lights = GetComponentsInChildren<Light>();
            _lightStart = new float[_lights.Length];
            _flickers = GetComponentsInChildren<LightFlicker>();
            _groundLight = groundFire != null ? groundFire.GetComponentInChildren<Light>() : null;
            if (_groundLight != null) _groundLight.enabled = false;
            if (flames != null) _flamesRenderer = flames.GetComponent<ParticleSystemRenderer>();
        }

        public void Extinguish(bool clear)
        {
            // Repeat calls stop here, so the recorded start intensities are never overwritten by
            // partly faded values.
            if (_fading) return;
            _fading = true;
            FindParts();
            // Detaches while keeping world pose, so the dying flame stays where it was instead of
            // following the mouth.
            transform.SetParent(null, true);
            for (int i = 0; i < _systems.Length; i++)
            {
                if (_systems[i] != null) _systems[i].Stop(true, clear
                    ? ParticleSystemStopBehavior.StopEmittingAndClear
                    : ParticleSystemStopBehavior.StopEmitting);
            }
            for (int i = 0; i < _flickers.Length; i++) if (_flickers[i] != null) _flickers[i].enabled = false;
            // Each light's intensity at this moment becomes the fade's starting value; a disabled
            // light records 0 and stays dark.
            for (int i = 0; i < _lights.Length; i++) if (_lights[i] != null) _lightStart[i] = _lights[i].enabled ? _lights[i].intensity : 0f;
        }

        private void LateUpdate()
        {
            if (!_fading && _following)
            {
                // If the socket has been destroyed, the flame extinguishes without clearing, so
                // its particles still die out.
                if (_socket == null) Extinguish(false);
                else
                {
                    // The object stays unparented and copies the socket's world pose every frame.
                    if (transform.parent != null) transform.SetParent(null, true);
                    transform.SetPositionAndRotation(_socket.position, _socket.rotation);
                }
            }

            // While fading, UpdateGround returns at once, but DeflectFlames keeps bending
            // particles onto the last known ground.
            FindParts();
            UpdateGround();
            DeflectFlames();
        }

        // The ground flame follows where the flame axis hits the ground.
        private void UpdateGround()
        {
            if (_fading) return;
            float dt = Time.deltaTime;
            RaycastHit hit;
            bool hitting = Physics.Raycast(transform.position, transform.forward, out hit, groundRange, groundMask, QueryTriggerInteraction.Ignore);
            if (hitting)
            {
                _missTime = 0f;
                if (!_hasGround)
                {
                    _groundPoint = hit.point;
                    _groundNormal = hit.normal;
                    _impactVel = Vector3.zero;
                }
                else if (dt > 0f)
                {
                    // SmoothDamp caps the ground point's speed at impactMaxSpeed and lags by about
                    // impactSmoothTime. The normal blends by 1 - exp(-10·dt), about 0.15 at dt =
                    // 0.016, which keeps the easing independent of frame rate.
                    _groundPoint = Vector3.SmoothDamp(_groundPoint, hit.point, ref _impactVel, impactSmoothTime, impactMaxSpeed, dt);
                    _groundNormal = Vector3.Slerp(_groundNormal, hit.normal, 1f - Mathf.Exp(-10f * dt)).normalized;
                }
                _hasGround = true;
            }
            else
            {
                // Ground is kept through short misses and dropped only after impactLoseDelay
                // seconds without a hit, so a raycast skimming edges does not toggle the ground
                // fire.
                _missTime += dt;
                if (_missTime > impactLoseDelay) _hasGround = false;
            }

            bool grounded = _hasGround;
            // _hasGround is updated even without a ground fire, so DeflectFlames still works.
            if (groundFire == null) return;
            if (grounded)
            {
                Vector3 axis = Vector3.ProjectOnPlane(transform.forward, _groundNormal);
                // When the flame points straight into the ground, its projected forward vanishes,
                // so the flame's up vector projected onto the ground gives the heading instead.
                if (axis.sqrMagnitude < 0.0001f) axis = Vector3.ProjectOnPlane(transform.up, _groundNormal);
                groundFire.SetPositionAndRotation(_groundPoint + _groundNormal * 0.1f, Quaternion.LookRotation(axis, _groundNormal));
            }
            for (int i = 0; i < _groundSystems.Length; i++)
            {
                ParticleSystem system = _groundSystems[i];
                if (system == null) continue;
                if (grounded && !system.isEmitting) system.Play(false);
                else if (!grounded && system.isEmitting) system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
            if (_groundLight != null) _groundLight.enabled = grounded;
        }

        // Main flame particles whose tip reaches into the ground while moving into it
        // are bent along the ground tangent; particles moving away are left alone.
        private void DeflectFlames()
        {
            if (!_hasGround || flames == null || _flamesRenderer == null) return;
            int max = flames.particleCount;
            if (max == 0) return;
            if (_buffer == null || _buffer.Length < max) _buffer = new ParticleSystem.Particle[Mathf.Max(max, 64)];
            int alive = flames.GetParticles(_buffer, max);
            float lengthScale = _flamesRenderer.lengthScale;
            float velocityScale = _flamesRenderer.velocityScale;
            bool modified = false;
            for (int i = 0; i < alive; i++)
            {
                Vector3 vel = _buffer[i].velocity;
                float spd = vel.magnitude;
                if (spd < 0.01f || Vector3.Dot(vel, _groundNormal) >= 0f) continue;
                Vector3 dir = vel / spd;
                // Approximates a stretched particle's rendered length from its size and speed; the
                // tip sits half that length ahead of the centre along the velocity.
                float len = _buffer[i].GetCurrentSize(flames) * lengthScale + spd * velocityScale;
                Vector3 tip = _buffer[i].position + dir * (len * 0.5f);
                if (Vector3.Dot(tip - _groundPoint, _groundNormal) > 0f) continue;
                Vector3 tangent = Vector3.ProjectOnPlane(vel, _groundNormal);
                // A particle moving straight into the ground has no tangent, so the flame's
                // forward projected onto the ground is used; if that also vanishes, the particle
                // is left alone.
                if (tangent.sqrMagnitude < 0.0001f) tangent = Vector3.ProjectOnPlane(transform.forward, _groundNormal);
                if (tangent.sqrMagnitude < 0.0001f) continue;
                // Example: a particle at speed 10 striking at 45 degrees keeps its tangent
                // direction and leaves at 10 × 0.7 = 7.
                _buffer[i].velocity = tangent.normalized * (spd * slideSpeedFactor);
                float above = Vector3.Dot(_buffer[i].position - _groundPoint, _groundNormal);
                if (above < 0.3f) _buffer[i].position += _groundNormal * (0.3f - above);
                modified = true;
            }
            if (modified) flames.SetParticles(_buffer, alive);
        }

        private void Update()
        {
            if (!_fading) return;
            _lightFadeTimer += Time.deltaTime;
            // t runs from 0 to 1 over lightFadeSeconds; with 1 second set and 0.5 seconds elapsed,
            // each light is at half its start intensity.
            float t = Mathf.Clamp01(_lightFadeTimer / lightFadeSeconds);
            for (int i = 0; i < _lights.Length; i++) if (_lights[i] != null) _lights[i].intensity = Mathf.Lerp(_lightStart[i], 0f, t);
            bool alive = false;
            for (int i = 0; i < _systems.Length; i++)
            {
                if (_systems[i] != null && _systems[i].IsAlive(false)) { alive = true; break; }
            }
            // Destroy after the light fade and once all particles have expired.
            bool lightsDone = _lights.Length == 0 || _lightFadeTimer >= lightFadeSeconds;
            if (!alive && lightsDone) Destroy(gameObject);
        }
    }
}
