/*
 * Decides whether a ridden mount must stop because its head would hit an obstacle ahead. It sweeps
 * a sphere the size of the head capsule's radius forward from the body position at head height.
 * The sweep reaches past the head's forward reach by a margin plus a speed-based braking distance.
 * Once blocked, the mount stays blocked without casting until its forward speed drops to 0.1 or
 * below.
 */
using UnityEngine;

namespace Dragonlands.Dragon;

// Hält das Tier vor Felsbrocken, Felsnasen, Dächern und Zäunen an.
internal sealed class DragonHeadClearance
{
    private const string HeadCapsuleName = "M2_hit_head";

    private const float Margin = 0.2f;

    private const float StoppedSpeed = 0.1f;

    private static int s_obstacleMask;

    private readonly Transform _transform;
    private readonly Character _character;
    private readonly CapsuleCollider _head;

    private bool _braking;
    internal bool Blocked()
    {
        if (_head == null)
            return false;

        Vector3 forward = _transform.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.0001f)
            return false;
        forward.Normalize();

        // Only forward speed counts; moving backward gives 0.
        float forwardSpeed = Mathf.Max(0f, Vector3.Dot(_character.GetVelocity(), forward));

        if (_braking && forwardSpeed > StoppedSpeed)
            return true;

        Transform ht = _head.transform;
        float lossyScaleX = ht.lossyScale.x;
        float capsuleRadius = _head.radius * lossyScaleX;
        // Half the capsule length minus one radius, which is the half-length of its cylinder part,
        // scaled by lossyScale.x.
        float capsuleBody = Mathf.Max(0f, _head.height * 0.5f * lossyScaleX - capsuleRadius);
        Vector3 capDir = _head.direction == 0 ? ht.right : _head.direction == 1 ? ht.up : ht.forward;
        Vector3 headCenter = ht.TransformPoint(_head.center);

        Vector3 castOrigin = _transform.position;
        castOrigin.y = headCenter.y;
        // Head reach ahead of the body: the center's offset along forward plus the part of the
        // cylinder that points forward.
        float headReach = Vector3.Dot(headCenter - castOrigin, forward) + Mathf.Abs(Vector3.Dot(capDir, forward)) * capsuleBody;

        float castDistance = headReach + Margin + BrakingDistance(forwardSpeed);

        _braking = castDistance > 0f && Physics.SphereCast(castOrigin, capsuleRadius, forward,
                out _, castDistance, s_obstacleMask, QueryTriggerInteraction.Ignore);
        return _braking;
    }

    private float BrakingDistance(float speed)
    {
        float dt = Time.fixedDeltaTime;
        if (_character.IsSwimming() || _character.m_acceleration <= 0f)
            return speed * dt;

        // Example: speed 10, acceleration 5 and a fixed step of 0.02 give 100 × 0.02 / 10 + 0.2 =
        // 0.4.
        return speed * speed * dt / (2f * _character.m_acceleration) + speed * dt;
    }

    internal DragonHeadClearance(Transform transform, Character character)
    {
        _transform = transform;
        _character = character;

        Transform head = Utils.FindChild(transform, HeadCapsuleName);
        if (head != null) _head = head.GetComponent<CapsuleCollider>();
        if (_head == null) Plugin.Log.LogWarning("DragonHeadClearance: M2_hit_head fehlt, der Kopf haelt beim Reiten nicht vor Hindernissen.");

        // The mask is static and computed once for all instances.
        if (s_obstacleMask == 0)
            s_obstacleMask = LayerMask.GetMask("Default", "static_solid", "piece", "vehicle");
    }
}
