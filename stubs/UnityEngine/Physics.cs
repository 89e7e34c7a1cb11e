// Stand-in for the Unity engine's physics: colliders as axis-aligned boxes or spheres in world space,
// ray and sphere casts against them, layers, and a Rigidbody that integrates its velocity into its
// position on FixedUpdate. No physics engine: no contacts, no collision response.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112 }

    public struct LayerMask
    {
        private static readonly List<string> s_names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        /// <summary>
        /// An unknown name is added here as a new layer, up to 32, so GetMask registers it too;
        /// Unity returns -1 for a layer name that is not defined.
        /// </summary>
        public static int NameToLayer(string name)
        {
            int index = s_names.IndexOf(name);
            if (index >= 0) return index;
            if (s_names.Count >= 32) return -1;
            s_names.Add(name);
            return s_names.Count - 1;
        }
        public static string LayerToName(int layer) => layer >= 0 && layer < s_names.Count ? s_names[layer] : "";
        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        /// <summary>
        /// Works on the axis-aligned bounds for every shape, so sphere and capsule colliders count
        /// as boxes here and in OverlapSphere; Unity gives the point on the real shape.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
        public Vector3 ClosestPointOnBounds(Vector3 p) => bounds.ClosestPoint(p);
        internal virtual bool Cast(Ray ray, float radius, out float distance, out Vector3 normal) => Physics.CastBox(bounds, ray, radius, out distance, out normal);
    }

    public class PhysicsMaterial : Object { }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// Ignores the transform's rotation, so the box stays axis-aligned; Unity rotates the box,
        /// and its bounds enclose the rotated shape.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, size));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        private float WorldRadius => radius * Mathf.Max(Mathf.Abs(transform.lossyScale.x), Mathf.Max(Mathf.Abs(transform.lossyScale.y), Mathf.Abs(transform.lossyScale.z)));
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));
        internal override bool Cast(Ray ray, float castRadius, out float distance, out Vector3 normal)
        {
            Vector3 c = transform.TransformPoint(center);
            float r = WorldRadius + castRadius;
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction), q = oc.sqrMagnitude - r * r, disc = b * b - q;
            distance = 0f;
            normal = Vector3.up;
            if (disc < 0f) return false;
            float t = -b - Mathf.Sqrt(disc);
            // A ray that starts inside the sphere hits it at distance 0 here, unlike the box cast
            // and unlike Unity, which does not report colliders that enclose the cast's start.
            if (t < 0f) t = q <= 0f ? 0f : -b + Mathf.Sqrt(disc);
            if (t < 0f) return false;
            distance = t;
            normal = (ray.GetPoint(t) - c).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        /// <summary>
        /// The capsule is a box here and is cast as one; Unity uses the rounded capsule.
        /// </summary>
        public override Bounds bounds
        {
            get
            {
                Vector3 size = Vector3.one * (2f * radius);
                size[direction] = Mathf.Max(height, 2f * radius);
                return new Bounds(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, size));
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        /// <summary>The stand-in has no mesh data: the collider's size is set directly.</summary>
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.position, Vector3.Scale(transform.lossyScale, size));
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public float drag { get; set; }
        public float angularDrag { get; set; }
        public float linearDamping { get => drag; set => drag = value; }
        public float angularDamping { get => angularDrag; set => angularDrag = value; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>
        /// Moves the transform at once; Unity applies MovePosition during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            // Changes linearVelocity at once, using fixedDeltaTime; Unity gathers forces and
            // applies them in the next physics step.
            float dt = Time.fixedDeltaTime;
            linearVelocity += mode switch
            {
                ForceMode.Force => force / mass * dt,
                ForceMode.Acceleration => force * dt,
                ForceMode.Impulse => force / mass,
                _ => force
            };
        }
        /// <summary>
        /// Ignores mass and inertia and scales Impulse by the time step; Unity divides Force and
        /// Impulse torque by the inertia tensor and applies Impulse without the step.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => angularVelocity += mode == ForceMode.VelocityChange ? torque : torque * Time.fixedDeltaTime;
        public Vector3 GetPointVelocity(Vector3 point) => linearVelocity + Vector3.Cross(angularVelocity, point - worldCenterOfMass);
        public void WakeUp() { }
        public void Sleep() { }

        // Runs after the components' own FixedUpdate in the tick: integrates the velocity into the position.
        internal void Integrate(float dt)
        {
            // Drag, constraints and angularVelocity are not applied; Unity damps the velocities
            // and rotates the body by its angular velocity.
            if (isKinematic) return;
            if (useGravity) linearVelocity += Physics.gravity * dt;
            transform.position += linearVelocity * dt;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }

        private static IEnumerable<RaycastHit> Hits(Ray ray, float radius, float maxDistance, int mask, QueryTriggerInteraction triggers)
        {
            foreach (var collider in Object.FindObjectsOfType<Collider>())
            {
                if (!collider.enabled || (mask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                if (collider.Cast(ray, radius, out float distance, out Vector3 normal) && distance <= maxDistance)
                    yield return new RaycastHit { collider = collider, distance = distance, normal = normal, point = ray.GetPoint(distance) - normal * radius };
            }
        }

        private static bool Nearest(IEnumerable<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hit.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Nearest(Hits(new Ray(origin, direction), 0f, maxDistance, layerMask, q), out hit);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, q);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Nearest(Hits(new Ray(origin, direction), radius, maxDistance, layerMask, q), out hit);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out hit, maxDistance, layerMask, q);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(Hits(new Ray(origin, direction), 0f, maxDistance, layerMask, q), results);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(Hits(new Ray(origin, direction), radius, maxDistance, layerMask, q), results);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Hits(new Ray(origin, direction), 0f, maxDistance, layerMask, q).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (Collider c in OverlapSphere(position, radius, layerMask, q)) { if (n >= results.Length) break; results[n++] = c; }
            return n;
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore)
                && (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, q).Length > 0;

        private static int Fill(IEnumerable<RaycastHit> hits, RaycastHit[] results)
        {
            int n = 0;
            foreach (var h in hits) { if (n >= results.Length) break; results[n++] = h; }
            return n;
        }

        // Slab test of a ray against a box grown by the cast radius.
        internal static bool CastBox(Bounds box, Ray ray, float radius, out float distance, out Vector3 normal)
        {
            Vector3 min = box.min - Vector3.one * radius, max = box.max + Vector3.one * radius;
            float tMin = 0f, tMax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            distance = 0f;
            normal = Vector3.up;
            for (int i = 0; i < 3; i++)
            {
                float o = ray.origin[i], d = ray.direction[i];
                if (Mathf.Abs(d) < 1e-8f)
                {
                    if (o < min[i] || o > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o) / d, t2 = (max[i] - o) / d;
                float near = Mathf.Min(t1, t2), far = Mathf.Max(t1, t2);
                if (near > tMin) { tMin = near; axis = i; sign = -Mathf.Sign(d); }
                tMax = Mathf.Min(tMax, far);
                if (tMin > tMax) return false;
            }
            // A cast that starts inside the collider does not hit it, as in Unity.
            if (axis < 0) return false;
            distance = tMin;
            Vector3 n = Vector3.zero;
            n[axis] = sign;
            normal = n;
            return true;
        }
    }
}
