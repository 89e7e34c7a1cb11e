// Stand-in for the host game's attacks, characters, AI, saddle and the rest of its creature code:
// the members src/ calls. Each method that a Harmony patch in src/ targets is a real, non-inlined method.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    [NonSerialized] public Humanoid m_character;
    [NonSerialized] public ItemDrop.ItemData m_weapon;
    public bool m_loopingAttack;
    public float m_attackRange = 2f;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_attackHitTime = 0.3f;
    public float m_attackDuration = 1f;
    public float m_damage = 10f;
    public float m_speedFactorRotation = 0.2f;
    private Rigidbody m_body;
    private ZSyncAnimation m_zanim;
    private float m_time;
    private float m_nextTrigger;
    private bool m_abort;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>
    /// Always returns true; it only stores the arguments and fires the animation trigger. The
    /// game's Start can refuse, for example for lack of stamina, and returns false then.
    /// </summary>
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_body = body;
        m_zanim = zanim;
        m_weapon = weapon;
        m_time = 0f;
        m_nextTrigger = m_attackHitTime;
        m_zanim?.SetTrigger(m_attackAnimation);
        return true;
    }

    /// <summary>The attack's clock: at the hit time it triggers (a looping attack again each hit time until aborted).</summary>
    public void Update(float dt)
    {
        if (IsDone()) return;
        m_time += dt;
        if (m_time < m_nextTrigger) return;
        m_nextTrigger = m_loopingAttack ? m_time + Mathf.Max(m_attackHitTime, 0.05f) : float.MaxValue;
        OnAttackTrigger();
    }

    public bool IsDone() => m_abort || (!m_loopingAttack && m_time >= m_attackDuration);
    public void Abort()
    {
        if (m_loopingAttack) m_zanim?.SetTrigger("attack_abort");
        m_abort = true;
    }

    /// <summary>
    /// This is the character's own transform. The game's attack can name an origin joint on the
    /// character's model instead.
    /// </summary>
    public Transform GetAttackOrigin() => m_character.transform;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_character == null || m_abort) return;
        DoMeleeAttack();
    }

    /// <summary>Hits every collider within range and angle of the attack direction, each object once.</summary>
    private void DoMeleeAttack()
    {
        GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir);
        Vector3 origin = originJoint.position;
        var hits = new List<HitPoint>();
        foreach (Collider collider in Physics.OverlapSphere(origin, m_attackRange + m_attackRayWidth))
        {
            if (collider.transform.root == m_character.transform.root) continue;
            Vector3 point = collider.ClosestPoint(origin);
            Vector3 delta = point - origin;
            if (delta.sqrMagnitude > 0.0001f && Vector3.Angle(attackDir, delta) > m_attackAngle * 0.5f) continue;
            GameObject go = Projectile.FindHitObject(collider);
            if (go != null) AddHitPoint(hits, go, collider, point, delta.magnitude, false);
        }
        foreach (HitPoint hit in hits)
        {
            if (!(hit.go.GetComponent<Character>() is Character target)) continue;
            var data = new HitData { m_point = hit.avgPoint, m_dir = attackDir };
            // The hit carries the fixed m_damage as blunt damage only, whereas the game builds the
            // hit's damage from the weapon.
            data.m_damage.m_blunt = m_damage;
            data.SetAttacker(m_character);
            target.Damage(data);
            m_character.FreezeFrame(0.15f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir)
    {
        originJoint = GetAttackOrigin();
        Vector3 forward = m_character.transform.forward;
        Vector3 aim = m_character.GetLookDir();
        forward.y = aim.y;
        attackDir = forward.normalized;
    }

    /// <summary>Adds the point to the entry of its object, or a new entry.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddHitPoint(List<HitPoint> list, GameObject go, Collider collider, Vector3 point, float distance, bool multiCollider)
    {
        HitPoint hit = list.Find(h => h.go == go);
        if (hit == null)
        {
            hit = new HitPoint { go = go, collider = collider, firstPoint = point };
            list.Add(hit);
        }
        hit.avgPoint = (hit.avgPoint * hit.count + point) / (hit.count + 1);
        hit.count++;
    }

    public class HitPoint
    {
        public GameObject go;
        public Collider collider;
        public Vector3 firstPoint;
        public Vector3 avgPoint;
        public int count;
    }
}

public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public ZDOID m_attacker;
    private Character m_attackerCharacter;

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null && attacker.m_nview != null && attacker.m_nview.IsValid() ? attacker.m_nview.GetZDO().m_uid : ZDOID.None;
    }

    public Character GetAttacker() => m_attackerCharacter;
}

public class Projectile : MonoBehaviour
{
    /// <summary>The object a collider belongs to: the nearest parent with a ZNetView, else the collider's own object.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        ZNetView nview = collider.GetComponentInParent<ZNetView>();
        return nview != null ? nview.gameObject : collider.gameObject;
    }
}
