// Stand-in for the host game's characters and creatures: Character, Humanoid, Player, the AIs,
// taming, the saddle, animation sync, skills and inventory. The members src/ calls; each method a
// Harmony patch in src/ targets is a real, non-inlined method, reached by the plain call flow below.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Models characters, creatures, their AI, taming and the saddle on a single peer. Each physics
/// frame, the owner's Character.FixedUpdate checks for ground under the character with a short
/// downward raycast. UpdateMotion then picks flying, swimming or walking, blends m_currentVel
/// toward the move direction and feeds the animator through ZSyncAnimation. MonsterAI.FixedUpdate
/// and Sadle.FixedUpdate steer that motion by writing SetMoveDir, SetRun and SetLookDir (and
/// TakeOff, Land or StartAttack), so the next movement step reads what they set. Health, tamed
/// state, level, stamina and the saddle user live in the ZDO while the ZNetView is valid, and in
/// plain fields otherwise. Damage and stagger go through RPCs that Awake registers only when a ZDO
/// exists.
/// </summary>
public class Character : MonoBehaviour
{
    public static readonly int s_forwardSpeed = Animator.StringToHash("forward_speed");
    public static readonly int s_sidewaySpeed = Animator.StringToHash("sideway_speed");
    public static readonly int s_turnSpeed = Animator.StringToHash("turn_speed");
    public static readonly int s_flying = Animator.StringToHash("flying");
    public static readonly int s_onGround = Animator.StringToHash("onGround");
    public static readonly int s_inWater = Animator.StringToHash("inWater");
    public static readonly int s_encumbered = Animator.StringToHash("encumbered");
    private static readonly List<Character> s_characters = new List<Character>();

    public ZNetView m_nview;
    public Rigidbody m_body;
    public Animator m_animator;
    public ZSyncAnimation m_zanim;
    public BaseAI m_baseAI;
    public GameObject m_visual;
    public Action<int> m_onLevelSet;
    public string m_name = "";
    public bool m_flying;
    public bool m_tamed;
    public float m_health = 10f;
    public float m_crouchSpeed = 2f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 2f;
    public float m_runSpeed = 4f;
    public float m_swimSpeed = 2f;
    public float m_acceleration = 1f;
    public bool m_canSwim = true;
    public float m_maxAirAltitude = -10000f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public float m_turnSpeed = 300f;
    public float m_currentTurnVel;
    public float m_currentTurnVelChange;
    public Vector3 m_groundTiltNormal = Vector3.up;
    public Quaternion m_tiltRotCached = Quaternion.identity;
    public float m_flyTurnSpeed = 12f;
    public float m_swimDepth = 2f;
    public bool m_run;
    public Vector3 m_moveDir;
    public Vector3 m_lookDir = Vector3.forward;
    public Quaternion m_lookYaw = Quaternion.identity;
    public Vector3 m_currentVel;
    public bool m_swimming;
    private float m_lastGroundTouch = 1f;
    private bool m_dead;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_animator = GetComponentInChildren<Animator>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        Transform visual = transform.Find("Visual");
        m_visual = visual != null ? visual.gameObject : null;
        SetLookDir(transform.forward); // looks where it was spawned facing
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<Vector3>("RPC_Stagger", RPC_Stagger);
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    /// <summary>Each physics frame the owner moves the character (UpdateMotion -> flying, swimming or walking).</summary>
    public virtual void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        UpdateGroundContact(Time.fixedDeltaTime);
        UpdateMotion(Time.fixedDeltaTime);
    }

    /// <summary>The host's collision contact, plainly: a character that reaches the ground under it
    /// (another object's collider) stands on it and stops falling, flying or not.</summary>
    private void UpdateGroundContact(float dt)
    {
        float ground = float.NegativeInfinity;
        foreach (RaycastHit hit in Physics.RaycastAll(transform.position + Vector3.up, Vector3.down, 1.2f))
            if (hit.collider.transform.root != transform.root) ground = Mathf.Max(ground, hit.point.y);
        bool contact = transform.position.y <= ground + 0.2f;
        m_lastGroundTouch = contact ? 0f : m_lastGroundTouch + dt;
        if (!contact) return;
        transform.position = new Vector3(transform.position.x, Mathf.Max(transform.position.y, ground), transform.position.z);
        if (m_body != null && m_body.linearVelocity.y < 0f) m_body.linearVelocity = new Vector3(m_body.linearVelocity.x, 0f, m_body.linearVelocity.z);
    }

    public static List<Character> GetAllCharacters() => s_characters;
    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
            if (Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion(float dt)
    {
        if (m_flying) UpdateFlying(dt);
        else if (IsSwimming()) UpdateSwimming(dt);
        else UpdateWalking(dt);
        UpdateGroundTilt(dt);
        m_zanim?.SetFloat(s_forwardSpeed, Vector3.Dot(m_currentVel, transform.forward));
        m_zanim?.SetFloat(s_sidewaySpeed, Vector3.Dot(m_currentVel, transform.right));
        m_zanim?.SetBool(s_flying, m_flying);
        m_zanim?.SetBool(s_onGround, IsOnGround());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFlying(float dt)
    {
        float speed = m_run ? m_flyFastSpeed : m_flySlowSpeed;
        m_currentVel = Vector3.Lerp(m_currentVel, m_moveDir * speed, Mathf.Clamp01(dt * 2f));
        if (m_body != null) m_body.linearVelocity = m_currentVel;
        UpdateRotation(m_flyTurnSpeed, dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSwimming(float dt)
    {
        m_currentVel = Vector3.Lerp(m_currentVel, m_moveDir * m_swimSpeed, Mathf.Clamp01(dt * 2f));
        if (m_body != null) m_body.linearVelocity = new Vector3(m_currentVel.x, m_body.linearVelocity.y, m_currentVel.z);
        UpdateRotation(m_turnSpeed, dt);
    }

    public void UpdateWalking(float dt)
    {
        Vector3 move = m_moveDir;
        move.y = 0f;
        m_currentVel = Vector3.Lerp(m_currentVel, move * (m_run ? m_runSpeed : m_speed), Mathf.Clamp01(dt * m_acceleration * 10f));
        if (m_body != null) m_body.useGravity = true;
        if (m_body != null) m_body.linearVelocity = new Vector3(m_currentVel.x, m_body.linearVelocity.y, m_currentVel.z);
        m_maxAirAltitude = IsOnGround() ? transform.position.y : Mathf.Max(m_maxAirAltitude, transform.position.y);
        UpdateRotation(m_turnSpeed, dt);
    }

    /// <summary>Turns toward the look yaw (or the move direction) at turnSpeed degrees per second; returns the angle left.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float UpdateRotation(float turnSpeed, float dt)
    {
        Quaternion target = AlwaysRotateCamera() || m_moveDir == Vector3.zero ? m_lookYaw : Quaternion.LookRotation(m_moveDir);
        float speed = turnSpeed * GetAttackSpeedFactorRotation();
        transform.rotation = Quaternion.RotateTowards(transform.rotation, target, speed * dt);
        return Quaternion.Angle(transform.rotation, target);
    }

    /// <summary>Tilts the visual toward the ground normal and syncs the tilt when it changed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGroundTilt(float dt)
    {
        if (m_visual == null || m_nview == null || !m_nview.IsValid()) return;
        Quaternion tilt = Quaternion.Slerp(m_visual.transform.localRotation, Quaternion.FromToRotation(Vector3.up, transform.InverseTransformDirection(m_groundTiltNormal)), Mathf.Clamp01(dt * 5f));
        m_visual.transform.localRotation = tilt;
        if (tilt.Equals(m_tiltRotCached)) return;
        m_tiltRotCached = tilt;
        m_nview.GetZDO().Set(ZDOVars.s_tiltrot, tilt);
    }

    /// <summary>Turns the eyes (the look direction) toward the look yaw; a creature has no separate head here.</summary>
    public void UpdateEyeRotation() => m_lookDir = m_lookYaw * Vector3.forward;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeOff()
    {
        m_flying = true;
        m_zanim?.SetBool(s_flying, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Land()
    {
        m_flying = false;
        m_zanim?.SetBool(s_flying, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FreezeFrame(float duration)
    {
        // The speed returns to 1 on the very next line, so the duration is ignored and no freeze
        // lasts. The host game holds the animator near standstill for the given duration before
        // restoring it.
        m_zanim?.SetSpeed(0.01f);
        m_zanim?.SetSpeed(1f);
    }

    /// <summary>A hit goes to the owner as the RPC_Damage RPC.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead || hit == null) return;
        // Only the total damage times the backstab bonus lowers health here. The host game also
        // applies the character's damage modifiers, blocking and other effects before health
        // changes.
        float damage = hit.GetTotalDamage() * hit.m_backstabBonus;
        SetHealth(GetHealth() - damage);
        if (hit.m_staggerMultiplier > 0f) Stagger(hit.m_dir);
    }

    public void Stagger(Vector3 forceDirection)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Stagger", forceDirection);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        if (m_body != null) m_body.linearVelocity += forceDirection;
        m_zanim?.SetTrigger("stagger");
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public void SetHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
        else m_health = health;
        if (health <= 0f) m_dead = true;
    }
    public float GetMaxHealth() => m_health;
    public void SetMaxHealth(float health) => m_health = health;
    public virtual bool IsDead() => m_dead;
    public bool IsFlying() => m_flying;
    public bool IsSwimming() => m_swimming;
    public bool IsOnGround() => m_lastGroundTouch < 0.2f;
    public void ResetGroundContact() => m_lastGroundTouch = 1f;
    public bool IsTamed() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed) : m_tamed;
    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }
    public virtual bool IsPlayer() => false;
    public int GetLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 1) : 1;
    public void SetLevel(int level)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level);
        m_onLevelSet?.Invoke(level);
    }
    public virtual bool AlwaysRotateCamera() => false;
    public virtual bool InAttack() => false;
    public virtual bool StartAttack(Character target, bool secondaryAttack) => false;
    public virtual float GetTimeSinceLastAttack() => float.MaxValue;
    public bool CanMove() => !m_dead && !InAttack();
    public virtual float GetAttackSpeedFactorRotation() => 1f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : m_currentVel;
    public Vector3 GetMoveDir() => m_moveDir;
    public Vector3 GetLookDir() => m_lookDir;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    public bool IsRunning() => m_run;

    /// <summary>Looks along dir; the yaw is its horizontal part.</summary>
    public void SetLookDir(Vector3 dir, float turnSpeed = 0f)
    {
        if (dir.sqrMagnitude <= 0.0001f) return;
        m_lookDir = dir.normalized;
        dir.y = 0f;
        if (dir.sqrMagnitude > 0.0001f) m_lookYaw = Quaternion.LookRotation(dir.normalized);
    }
}

public class Humanoid : Character
{
    public Attack m_currentAttack;
    public Attack m_previousAttack;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_defaultItem;
    public GameObject[] m_defaultItems = Array.Empty<GameObject>();
    public GameObject[] m_randomWeapon = Array.Empty<GameObject>();
    public EffectList m_deathEffects = new EffectList();
    public Inventory m_inventory = new Inventory();
    public VisEquipment m_visEquipment;

    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    /// <summary>A spawned creature gets its default items, as the host gives them.</summary>
    public virtual void Start()
    {
        foreach (GameObject item in m_defaultItems)
            m_inventory.AddItem(item.GetComponent<ItemDrop>().m_itemData.Clone());
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_defaultItem;

    /// <summary>
    /// Any item becomes the right-hand item and true is returned, with no checks, and
    /// triggerEquipEffects is ignored. The host game picks the slot by the item's type and can
    /// refuse to equip.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        m_rightItem = item;
        return true;
    }

    /// <summary>Starts the current weapon's attack (unless one is running); Update then runs it.</summary>
    public override bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_currentAttack != null && !m_currentAttack.IsDone()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, m_body, m_zanim, weapon)) return false;
        m_previousAttack = m_currentAttack;
        m_currentAttack = attack;
        m_lastAttackTime = weapon.m_lastAttackTime = Time.time;
        return true;
    }

    private float m_lastAttackTime = -1000f;
    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();
    public override float GetTimeSinceLastAttack() => Time.time - m_lastAttackTime;

    public virtual void Update()
    {
        m_currentAttack?.Update(Time.deltaTime);
    }
}

/// <summary>What a player steers while attached (a saddle, a ship's rudder).</summary>
public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public IDoodadController m_doodadController;
    public Skills m_skills;
    public SEMan m_seman = new SEMan();
    public bool m_attached;
    public Transform m_attachPoint;
    public GameObject m_attachedToShip;
    public Vector3 m_lookDirInput = Vector3.forward;
    private bool m_placeMode;

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        if (m_localPlayer == null) m_localPlayer = this;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public Skills GetSkills() => m_skills;
    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Transform GetAttachPoint() => m_attachPoint;
    public bool IsAttached() => m_attached;
    public IDoodadController GetDoodadController() => m_doodadController;
    public Ship GetControlledShip() => m_doodadController?.GetControlledComponent() as Ship;
    public bool InPlaceMode() => m_placeMode;

    public void SetDoodadController(IDoodadController controller) => m_doodadController = controller;

    /// <summary>The player's input for one frame: while a doodad is controlled, it gets the movement.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (m_doodadController != null && m_doodadController.IsValid())
        {
            m_doodadController.ApplyControlls(movedir, m_lookDirInput, run, autoRun, blockHold);
            return;
        }
        SetMoveDir(transform.rotation * movedir);
        SetRun(run);
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
        if (jump && IsOnGround() && m_body != null) m_body.linearVelocity += Vector3.up * 8f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        // Only the attach point and the animation flag are used here; colliderRoot, hideWeapons,
        // isBed, onShip, detachOffset and cameraPos are ignored. The host game uses them when it
        // attaches the player.
        if (m_attached) return;
        m_attached = true;
        m_attachPoint = attachPoint;
        m_zanim?.SetBool(attachAnimation, true);
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        m_attached = false;
        m_attachPoint = null;
        m_doodadController = null;
    }
}

/// <summary>The status effects on a character.</summary>
public class SEMan
{
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public void AddStatusEffect(StatusEffect effect) => m_statusEffects.Add(effect);
    public bool HaveStatusAttribute(StatusEffect.StatusAttribute value) => m_statusEffects.Any(se => (se.m_attributes & value) != 0);
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Run = 102, Jump = 100, Ride = 110 }
    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;
    public void SetSkillLevel(SkillType skill, float level) => m_levels[skill] = level;
    public float GetSkillFactor(SkillType skill) => Mathf.Clamp01(GetSkillLevel(skill) / 100f);
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    /// <summary>The items' weight; the item stand-in carries none, so it is set directly.</summary>
    public float m_totalWeight;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);
    public float GetTotalWeight() => m_totalWeight;
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
}

/// <summary>Sends animator parameters to the character's animator (one peer, so straight through).</summary>
public class ZSyncAnimation : MonoBehaviour
{
    public Animator m_animator;

    private void Awake() => m_animator = GetComponentInChildren<Animator>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFloat(int hash, float value)
    {
        if (m_animator == null) return;
        m_animator.SetFloat(hash, value);
    }
    public void SetFloat(string name, float value) => SetFloat(Animator.StringToHash(name), value);
    public void SetBool(int hash, bool value) { if (m_animator != null) m_animator.SetBool(hash, value); }
    public void SetBool(string name, bool value) => SetBool(Animator.StringToHash(name), value);
    public void SetTrigger(string name) { if (m_animator != null) m_animator.SetTrigger(name); }
    public void SetSpeed(float speed) { if (m_animator != null) m_animator.speed = speed; }
}

public class BaseAI : MonoBehaviour
{
    public static int m_solidRayMask;
    public Character m_character;
    public ZNetView m_nview;
    public Character m_targetCreature;
    public bool m_canBeAlerted = true;
    public bool m_alerted;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveUpdateTimer;
    public float m_flyAltitudeMin = 3f;
    public float m_flyAltitudeMax = 10f;
    public StaticTarget m_targetStatic;
    public float m_viewRange = 50f;
    public float m_randomMoveRange = 4f;
    public Vector3 m_randomMoveTarget;
    public bool m_randomFly;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        if (m_solidRayMask == 0) m_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    }

    /// <summary>Friends are the same side: tamed creatures and players, or untamed creatures among themselves.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b) return false;
        bool aFriendly = a.IsPlayer() || a.IsTamed(), bFriendly = b.IsPlayer() || b.IsTamed();
        return aFriendly != bFriendly;
    }

    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert && m_canBeAlerted;
    public void StopMoving() => m_character?.SetMoveDir(Vector3.zero);
    public void ResetRandomMovement() => m_randomMoveTarget = transform.position;
    public void LookTowards(Vector3 dir) => m_character?.SetLookDir(dir);

    public void MoveTowards(Vector3 dir, bool run)
    {
        m_character?.SetMoveDir(dir.normalized);
        m_character?.SetRun(run);
    }

    public Character GetTargetCreature() => m_targetCreature;
    public StaticTarget GetStaticTarget() => m_targetStatic;
    /// <summary>
    /// This is a fixed false in this stub, unlike the host game, which reports true while a flier
    /// is taking off.
    /// </summary>
    public bool IsTakingOff() => false;

    /// <summary>Within view range and no solid between the eyes and the target's centre.</summary>
    public bool CanSeeTarget(Character target)
    {
        Vector3 eye = m_character != null ? m_character.GetCenterPoint() : transform.position;
        Vector3 delta = target.GetCenterPoint() - eye;
        return delta.magnitude <= m_viewRange && !Physics.Raycast(eye, delta.normalized, delta.magnitude, m_solidRayMask);
    }
    public void SetTargetCreature(Character target) => m_targetCreature = target;
}

public class MonsterAI : BaseAI
{
    public ItemDrop m_consumeTarget;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    public float m_minAttackInterval;

    /// <summary>The owner's AI each physics frame: with a target in range, attack it.</summary>
    public void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    public float m_groundDuration = 10f;
    public float m_airDuration = 10f;
    private float m_randomFlyTimer;

    public void UpdateAI(float dt)
    {
        if (m_character == null || m_character.IsDead()) return;
        if (m_targetCreature == null) { if (m_randomFly) RandomFly(dt); return; }
        float distance = Vector3.Distance(m_targetCreature.transform.position, transform.position);
        ItemDrop.ItemData weapon = SelectBestAttack(m_character as Humanoid, distance);
        if (weapon != null && distance <= weapon.m_shared.m_aiAttackRange) DoAttack(m_targetCreature, false);
    }

    /// <summary>The AI's weapon, plainly: the first of the creature's weapons whose AI attack range reaches the
    /// target is equipped; while an attack runs, or when none reaches, the current one stays.</summary>
    private ItemDrop.ItemData SelectBestAttack(Humanoid humanoid, float distance)
    {
        if (humanoid == null || humanoid.InAttack()) return humanoid?.GetCurrentWeapon();
        ItemDrop.ItemData weapon = humanoid.GetInventory().GetAllItems().FirstOrDefault(i => i.IsWeapon()
            && distance <= i.m_shared.m_aiAttackRange && distance >= i.m_shared.m_aiAttackRangeMin);
        if (weapon != null) humanoid.EquipItem(weapon);
        return humanoid.GetCurrentWeapon();
    }

    /// <summary>An idle flier takes off after m_groundDuration and lands after m_airDuration; in the air it heads for
    /// a random point m_randomMoveRange away, m_flyAltitudeMin..Max over the ground, new when the timer runs out
    /// (each m_randomMoveInterval).</summary>
    private void RandomFly(float dt)
    {
        m_randomFlyTimer += dt;
        bool flying = m_character.IsFlying();
        if (m_randomFlyTimer > (flying ? m_airDuration : m_groundDuration))
        {
            m_randomFlyTimer = 0f;
            if (flying) m_character.Land(); else m_character.TakeOff();
            return;
        }
        if (!flying) return;
        m_randomMoveUpdateTimer -= dt;
        if (m_randomMoveUpdateTimer <= 0f)
        {
            m_randomMoveUpdateTimer = m_randomMoveInterval;
            Vector3 target = transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * m_randomMoveRange;
            float ground = Physics.Raycast(target + Vector3.up * 1000f, Vector3.down, out RaycastHit hit, 2000f, m_solidRayMask) ? hit.point.y : 0f;
            m_randomMoveTarget = new Vector3(target.x, ground + UnityEngine.Random.Range(m_flyAltitudeMin, m_flyAltitudeMax), target.z);
        }
        MoveTowards(m_randomMoveTarget - transform.position, false);
        LookTowards(m_randomMoveTarget - transform.position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DoAttack(Character target, bool isFriend)
    {
        if (!(m_character is Humanoid humanoid) || humanoid.InAttack()) return false;
        LookTowards(target != null ? target.transform.position - transform.position : transform.forward);
        return humanoid.StartAttack(target, false);
    }

    /// <summary>Picks the nearest edible item within the search range, and eats it within the consume range.</summary>
    public bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_consumeItems.Count == 0) return false;
        if (m_consumeTarget == null)
            m_consumeTarget = FindObjectsOfType<ItemDrop>()
                .Where(i => m_consumeItems.Any(c => c.m_itemData.m_shared.m_name == i.m_itemData.m_shared.m_name))
                .Where(i => Vector3.Distance(i.transform.position, transform.position) < m_consumeSearchRange)
                .OrderBy(i => Vector3.Distance(i.transform.position, transform.position)).FirstOrDefault();
        if (m_consumeTarget == null) return false;
        if (Vector3.Distance(m_consumeTarget.transform.position, transform.position) > m_consumeRange) return true;
        Destroy(m_consumeTarget.gameObject);
        m_consumeTarget = null;
        return true;
    }
}

public class Tameable : MonoBehaviour
{
    public float m_tamingTime = 1800f;
    public float m_fedDuration = 600f;
    public Sadle m_saddle;
    public ItemDrop m_saddleItem;
    public Character m_character;
    public MonsterAI m_monsterAI;
    public EffectList m_petEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();
    public EffectList m_tamedEffect = new EffectList();

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
    }

    /// <summary>
    /// This is a fixed false in this stub, unlike the host game, which compares the time since the
    /// last feeding with m_fedDuration.
    /// </summary>
    public bool IsHungry() => false;
    public void Tame() => m_character?.SetTamed(true);
}

/// <summary>A saddle on a creature: the rider's controls arrive by the Controls RPC, and each
/// physics frame UpdateRiding steers the creature and UpdateStamina spends its stamina.</summary>
public class Sadle : MonoBehaviour, IDoodadController
{
    public enum Speed { Stop, Walk, Run, Turn, NoChange }

    public Character m_character;
    public ZNetView m_nview;
    public Tameable m_tambable;
    public MonsterAI m_monsterAI;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_lox";
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_swimStaminaDrain = 10f;
    public float m_staminaRegen = 10f;
    public float m_maxUseRange = 10f;
    public Speed m_speed;
    public Vector3 m_controlDir;
    public float m_rideSkill;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_nview = m_character != null ? m_character.GetComponent<ZNetView>() : GetComponentInParent<ZNetView>();
        m_tambable = GetComponentInParent<Tameable>();
        m_monsterAI = GetComponentInParent<MonsterAI>();
        if (m_nview != null && m_nview.GetZDO() != null)
            m_nview.Register<Vector3, int, float>("Controls", RPC_Controls);
    }

    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        UpdateStamina(dt);
        UpdateRiding(dt);
    }

    private void RPC_Controls(long sender, Vector3 rideDir, int rideSpeed, float skill)
    {
        if (rideSpeed != (int)Speed.NoChange) m_speed = (Speed)rideSpeed;
        m_controlDir = rideDir;
        m_rideSkill = skill;
    }

    /// <summary>Rider input: the heading and speed go to the owner through the Controls RPC.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        if (Player.m_localPlayer == null) return;
        Speed speed = moveDir.z > 0.5f ? (run ? Speed.Run : Speed.Walk) : moveDir.z < -0.5f ? Speed.Stop : moveDir.x != 0f ? Speed.Turn : Speed.NoChange;
        Vector3 dir = lookDir;
        dir.y = 0f;
        float skill = Player.m_localPlayer.GetSkills() != null ? Player.m_localPlayer.GetSkills().GetSkillFactor(Skills.SkillType.Ride) : 0f;
        m_nview.InvokeRPC("Controls", dir.normalized, (int)speed, skill);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UpdateRiding(float dt)
    {
        if (!isActiveAndEnabled || m_character == null || !HaveValidUser()) return false;
        if (m_speed == Speed.Stop || m_controlDir.magnitude == 0f)
        {
            m_monsterAI?.StopMoving();
            return true;
        }
        if (m_speed == Speed.Turn) { m_monsterAI?.StopMoving(); m_monsterAI?.LookTowards(m_controlDir); } // stands and turns
        else m_monsterAI?.MoveTowards(m_controlDir, m_speed == Speed.Run && HaveStamina()); // an exhausted mount walks
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStamina(float dt)
    {
        bool draining = m_speed == Speed.Run || (m_character != null && m_character.IsSwimming());
        float stamina = GetStamina() + (draining ? -m_runStaminaDrain : m_staminaRegen) * dt;
        SetStamina(Mathf.Clamp(stamina, 0f, m_maxStamina));
    }

    public float GetStamina() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_stamina, m_maxStamina) : m_maxStamina;
    public void SetStamina(float stamina) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_stamina, stamina); }
    public float GetMaxStamina() => m_maxStamina;
    public void UseStamina(float v) => SetStamina(Mathf.Max(0f, GetStamina() - v));
    public bool HaveStamina(float amount = 0f) => GetStamina() > amount;
    public float GetRiderSkill() => m_rideSkill;

    public long GetUser() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user) : 0L;
    public bool HaveValidUser() => GetUser() != 0L;

    /// <summary>The local player mounts: it attaches to the saddle and steers it.</summary>
    public bool Interact(Player player)
    {
        if (HaveValidUser() || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_user, ZNet.LocalUid);
        player.AttachStart(m_attachPoint != null ? m_attachPoint : transform, m_character != null ? m_character.gameObject : gameObject,
            false, false, false, m_attachAnimation, m_detachOffset);
        player.SetDoodadController(this);
        return true;
    }

    public void OnUseStop(Player player)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
        player.AttachStop();
    }

    public Component GetControlledComponent() => m_character;
    public Vector3 GetPosition() => transform.position;
    public bool IsValid() => this;
}

/// <summary>A building or object an AI can target.</summary>
public class StaticTarget : MonoBehaviour
{
    public Vector3 GetCenter() => transform.position;
}

/// <summary>Scales a creature's body by its level (stars): each setup beyond level 1 sets the scale.</summary>
public class LevelEffects : MonoBehaviour
{
    public Renderer m_mainRender;
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
    public Character m_character;

    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f;
    }

    private void Start()
    {
        m_character = GetComponentInParent<Character>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        if (level > 1 && level - 2 < m_levelSetups.Count) transform.localScale = Vector3.one * m_levelSetups[level - 2].m_scale;
    }
}
