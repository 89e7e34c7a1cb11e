/*
 * Attaches to a dragon and acts as the hub for its flight, riding and attack helpers. Awake builds
 * the helpers, which share the same character, body, animator and saddle, and registers RPCs that
 * carry a rider's jump, land, hover, steer, attack and aim requests; each handler acts only on the
 * network owner. Update resolves the rider from the saddle user on every peer, and on the owner it
 * also applies AI values, while FixedUpdate mirrors the flying flag into the ZDO so a new owner
 * can resume it. UpdateFlight gathers rider or AI input into a FlightInput and runs the flight
 * model and landing logic for one step. DragonRiderAttack starts an attack by matching an
 * animation name to an inventory weapon and charges saddle stamina for fire.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Dragonlands.Dragon;

/// <summary>
/// Unity runs this component's Update and FixedUpdate after components with a lower execution order
/// value.
/// </summary>
[DefaultExecutionOrder(10000)]
internal class DragonRideControl : MonoBehaviour
{
    /// <summary>
    /// Key of the ZDO bool that holds the flying state, hashed from a fixed name so every peer
    /// computes the same key.
    /// </summary>
    private static readonly int s_flyingKey = StringExtensionMethods.GetStableHashCode("M2Dragon_Flying");
    /// <summary>
    /// Shared by all dragons: an entry is added in Awake when a Character exists and removed in
    /// OnDestroy.
    /// </summary>
    private static readonly Dictionary<Character, DragonRideControl> s_byCharacter = new();

    internal const float MaxPitchUp = 45f;    // climb, nose up
    internal const float MaxPitchDown = 55f;  // dive, nose down

    private Character _character;
    private MonsterAI _ai;
    private ZNetView _nview;
    private Rigidbody _body;
    private Animator _animator;
    private Sadle _sadle;
    private DragonGroundProbe _probe;
    private DragonLevelScaling _level;
    private DragonAim _aim;
    private DragonMountStamina _stamina;
    private DragonRiderAttack _riderAttack;
    private DragonFlightModel _flight;
    private DragonTakeoffLanding _landing;
    private DragonWildFlight _wild;
    private DragonFlapInput _flap;
    private DragonRiderSeat _seat;
    private DragonFlightWindSound _windSound;
    private DragonHeadClearance _headClearance;

    /// <summary>
    /// True only when the saddle's character has a registered control.
    /// </summary>
    public static bool IsDragonSadle(Sadle sadle) => GetControl(sadle) != null;

    public static DragonRideControl GetControl(Sadle sadle)
    {
        return sadle != null && TryGet(sadle.m_character, out DragonRideControl control) ? control : null;
    }

    internal static bool TryGet(Character character, out DragonRideControl control)
    {
        control = null;
        // The Count check skips the lookup when no dragon is registered; on any false result
        // control stays null.
        return s_byCharacter.Count > 0 && character != null && s_byCharacter.TryGetValue(character, out control);
    }

    /// <summary>
    /// Without a net view this is false, so every owner-gated method does nothing.
    /// </summary>
    internal bool IsOwner => _nview != null && _nview.IsOwner();
    internal bool Ridden => _rider != null;
    internal float SpeedFactor => _level.SpeedFactor;
    internal float FlySpeedFactor => _level.FlySpeedFactor;
    internal float CameraSpeedFactor => _flight.CameraSpeedFactor;
    internal Transform AimOrigin => _aim.AimOrigin;
    internal bool TryGetAttackDirection(out Vector3 direction) => _aim.TryGetAttackDirection(out direction);
    internal bool TryGetAttackOrigin(out Transform origin) => _aim.TryGetAttackOrigin(out origin);
    internal bool TryGetPastAttackAxis(float age, out Vector3 origin, out Vector3 direction) => _aim.TryGetPastAttackAxis(age, out origin, out direction);
    internal bool HeadBlocked() => _headClearance.Blocked();
    public bool IsControlLocked => _landing.IsControlLocked;

    /// <summary>
    /// Gliding is passed as neither flapping nor hovering.
    /// </summary>
    internal void UpdateFlightStamina(Sadle sadle, float dt) => _stamina.UpdateFlight(sadle, _flight.Sprinting, _flight.Hovering, !_flight.Flapping && !_flight.Hovering, _flight.RidgeLiftShare, _flight.HeadwindNow, dt);
    internal bool PayBreathHit(Attack attack) => _riderAttack.PayHit(attack);
    internal void OnBreathHit() => _riderAttack.OnHit(IsLocal(_rider));
    internal bool BlocksAiAttack(Character target) => _wild.BlocksAiAttack(target);
    internal float TurnTowards(float targetYawDeg, float maxRate, float baseRate, float dt) => _flight.TurnTowards(targetYawDeg, maxRate, baseRate, _rider != null, dt);
    /// <summary>
    /// Yaw coasting runs every call, and the grounded update only runs when the character is not
    /// flying.
    /// </summary>
    internal void AfterMotion(float dt)
    {
        _flight.CoastYaw(dt);
        if (!_character.IsFlying()) _flight.UpdateGrounded(dt);
    }

    internal bool UpdateGroundTilt(float dt) => _landing.UpdateGroundTilt(dt);
    internal bool HoldGroundTilt(float sinceGroundTouch) => _landing.HoldGroundTilt(sinceGroundTouch);
    public void OnTakeoffDone() => _landing.OnTakeoffDone();
    public void OnTouchdown()
    {
        // Only the owner advances the landing state, so other peers ignore touchdown events.
        if (!IsOwner) return;
        _landing.OnTouchdown();
    }

    private void Awake()
    {
        _character = GetComponent<Character>();
        if (_character != null) s_byCharacter[_character] = this;
        _ai = GetComponent<MonsterAI>();
        _nview = GetComponent<ZNetView>();
        _body = GetComponent<Rigidbody>();
        _animator = GetComponentInChildren<Animator>();
        // Without a Tameable the saddle stays null, and the helpers and seat receive null.
        Tameable tameable = GetComponent<Tameable>();
        if (tameable != null) _sadle = tameable.m_saddle;
        // The order of construction matters: _probe and _level come before _aim and _flight,
        // _flight and _stamina come before _landing, and _landing and _flap come before _wild.
        // Moving a line up would pass null dependencies.
        _probe = new DragonGroundProbe(transform, _character);
        _level = new DragonLevelScaling(transform, _character, _ai, _animator);
        _aim = new DragonAim(transform, _character, _ai, _nview, _animator, _level, GetComponentInChildren<DragonHeadAim>());
        _stamina = new DragonMountStamina();
        _riderAttack = new DragonRiderAttack(transform, _character, _sadle);
        _flight = new DragonFlightModel(transform, _character, _body, _animator, _level, _probe);
        _landing = new DragonTakeoffLanding(transform, _character, _body, _animator, _probe, _flight, _stamina, _sadle);
        _flap = new DragonFlapInput(_animator);
        _wild = new DragonWildFlight(transform, _character, _ai, _probe, _level, _flight, _landing, _flap);
        _seat = DragonRiderSeat.Create(gameObject, _sadle, _nview);
        _windSound = new DragonFlightWindSound(transform);
        _headClearance = new DragonHeadClearance(transform, _character);
        // When the view is not valid the RPCs are never registered here, so the Send methods reach
        // no handler on this object.
        if (_nview != null && _nview.IsValid())
        {
            _nview.Register("RPC_DragonJump", RPC_DragonJump);
            _nview.Register("RPC_DragonLand", RPC_DragonLand);
            _nview.Register("RPC_DragonHover", RPC_DragonHover);
            _nview.Register<bool>("RPC_DragonJumpHeld", RPC_DragonJumpHeld);
            _nview.Register<bool>("RPC_DragonSteer", RPC_DragonSteer);
            _nview.Register<string>("RPC_DragonAttack", RPC_DragonAttack);
            _nview.Register("RPC_DragonAttackRelease", RPC_DragonAttackRelease);
            _nview.Register<Vector3>("RPC_DragonAim", RPC_DragonAim);
        }
        else
        {
            Plugin.Log.LogWarning("DragonRideControl: ZNetView in Awake nicht valid -- RPCs nicht registriert.");
        }
        // Subscribed here and removed in OnDestroy, so level changes rescale speeds through
        // _level.Apply.
        if (_character != null) _character.m_onLevelSet += OnLevelSet;
    }

    private void Start()
    {
        // Applies the current level once, so scaling holds even if m_onLevelSet never fires later.
        if (_character != null) OnLevelSet(_character.GetLevel());
    }

    private void OnLevelSet(int level) => _level.Apply(level);

    private void Update()
    {
        // The rider is refreshed every frame on every peer, before the seat, reins, head aim and
        // wind sound read it.
        _rider = GetRider(_sadle);
        if (_seat != null) _seat.Rider = _rider;
        UpdateReins(_rider);
        _aim.UpdateHeadAimTarget(_rider != null);
        _level.UpdateWalkTempo();
        // Wind sound plays only for the local player while they ride a flying dragon.
        _windSound.Update(_rider != null && IsLocal(_rider) && _character != null && _character.IsFlying(), _flight.FlySpeed, Time.deltaTime);
        // Everything below runs only on the owner of a valid net view.
        if (_nview == null || !_nview.IsValid() || _character == null) return;
        if (!UpdateOwnership()) return;
        _wild.ApplyAiValues();
    }

    private void FixedUpdate()
    {
        if (_nview == null || !_nview.IsValid() || _character == null) return;
        if (!UpdateOwnership()) return;
        SyncFlyingState();
    }

    private void OnDestroy()
    {
        if (_character != null) s_byCharacter.Remove(_character);
        RemoveReins();
        if (_character != null) _character.m_onLevelSet -= OnLevelSet;
    }

    private bool UpdateOwnership()
    {
        // Detects the moment ownership is gained by comparing with _wasOwner. Update and
        // FixedUpdate both call this, so whichever runs first after a change triggers
        // OnOwnershipGained once.
        bool owner = _nview.IsOwner();
        if (owner && !_wasOwner) OnOwnershipGained();
        _wasOwner = owner;
        return owner;
    }

    private void SyncFlyingState()
    {
        ZDO zdo = _nview.GetZDO();
        // Writes only when the stored value differs, so a steady state adds no ZDO write on each
        // physics step.
        if (zdo != null && zdo.GetBool(s_flyingKey, defaultValue: false) != _character.m_flying) zdo.Set(s_flyingKey, _character.m_flying);
    }

    private void OnOwnershipGained()
    {
        ZDO zdo = _nview.GetZDO();
        // A new owner reads the flag the previous owner synced, clears its local landing, stamina,
        // flap and air-breath state, and then takes over the flying state in both the character
        // and the flight model.
        bool syncedFlying = zdo != null && zdo.GetBool(s_flyingKey, defaultValue: false);
        _landing.ResetSequence();
        _stamina.Reset();
        _flap.Reset();
        _wild.EndAirBreath();
        _character.m_flying = syncedFlying;
        _flight.TakeOver(syncedFlying);
    }

    internal void OnTakeOff()
    {
        if (!IsOwner) return;
        _landing.OnTakeOff();
        _wild.OnTakeOff();
        // When a rider takes off, the saddle speed drops back to Walk.
        if (_rider != null && _sadle != null) _sadle.m_speed = Sadle.Speed.Walk;
    }
    internal void RequestLanding()
    {
        // A landing request is refused while a wild air breath is running.
        if (!IsOwner || !_character.IsFlying() || _wild.InAirBreath) return;
        _landing.RequestLanding();
    }

    public bool UpdateFlight(float dt)
    {
        // Returns false only when a core component is missing, and true otherwise, even on steps
        // that do nothing.
        if (_animator == null || _body == null || _character == null) return false;
        _landing.UpdateTakeoffPhase();
        Player rider = _rider;
        bool ridden = rider != null;
        // Carry weight comes from the rider's inventory and is 0 without a rider.
        float carryWeight = ridden ? rider.GetInventory().GetTotalWeight() : 0f;
        if (ridden && _character.IsFlying())
        {
            // Beats are allowed only outside a control lock, exhaustion, an attack and hovering.
            // Each beat that starts must be paid from saddle stamina or it is cancelled.
            _flap.Step(dt, !_landing.IsControlLocked && !_stamina.FlapExhausted && !_character.InAttack() && !_flight.Hovering, _flight.FlapTempo);
            if (_flap.BeatStarted && !_stamina.PayBeat(_sadle)) _flap.CancelBeat();
        }
        else _flap.Reset();
        // AI steers only an unridden, untamed dragon. A tamed dragon without a rider is made to
        // land, and any air breath is ended.
        bool aiControl = !ridden && !_character.IsTamed();
        Vector3 aiControlDir = Vector3.zero;
        Sadle.Speed aiSpeed = Sadle.Speed.NoChange;
        bool aiMoving = false;
        if (aiControl) aiMoving = _wild.ReadAiInput(dt, out aiControlDir, out aiSpeed);
        else _wild.EndAirBreath();
        if (!ridden && !aiControl) _landing.LandWithoutRider();
        _flight.PrepareBody();
        _character.UpdateEyeRotation();
        // During a control lock or an AI takeoff, only the takeoff hold is stepped, and a grounded
        // dragon does nothing more.
        if (_landing.IsControlLocked || (aiControl && _landing.InTakeoff))
        {
            if (_landing.IsControlLocked) _landing.UpdateTakeoffGate();
            if (!_character.IsFlying()) return true; // wir fliegen nicht...also wir machen nichts. kein Takeoff
            _flight.StepTakeoffHold(dt, IsLocal(rider), aiControl, carryWeight);
            return true;
        }
        if (_landing.TouchdownOnWater()) return true;
        // Rider values take precedence, AI values are used only while the AI is moving, and
        // neutral values apply otherwise. For example, stamina 30 of 120 gives StaminaFraction
        // 0.25, and a max of 0 gives 1. Breathing parses as (ridden or aiMoving) and in attack.
        FlightInput input = new()
        {
            Ridden = ridden,
            AiControl = aiMoving,
            LocalRider = IsLocal(rider),
            Speed = ridden ? _sadle.m_speed : aiMoving ? aiSpeed : Sadle.Speed.NoChange,
            ClimbFlap = ridden && _flap.Active,
            Sprint = ridden ? _sadle.m_speed == Sadle.Speed.Run : aiMoving && aiSpeed == Sadle.Speed.Run && _character.m_run,
            StaminaFraction = ridden && _sadle.GetMaxStamina() > 0f ? _sadle.GetStamina() / _sadle.GetMaxStamina() : 1f,
            ControlDir = ridden ? _sadle.m_controlDir : aiMoving ? aiControlDir : Vector3.zero,
            Steering = ridden && _steering,
            Skill = ridden ? _sadle.GetRiderSkill() : 0f,
            CarryWeight = carryWeight,
            Exhausted = ridden && _stamina.FlapExhausted,
            TakeoffAnim = _landing.InTakeoff,
            Breathing = ridden | aiMoving && _character.InAttack(),
            AirBreath = aiControl && _wild.InAirBreath,
            AirBreathFlap = _wild.AirBreathFlapping,
            AirBreathSpeed = _wild.AirBreathTargetSpeed,
            AirBreathSteer = _wild.AirBreathSteer,
            ModerPower = ridden && rider.GetSEMan().HaveStatusAttribute(StatusEffect.StatusAttribute.SailingPower),
        };
        // BeginStep runs first. UpdateApproach can then finish the step by returning true, in
        // which case EndStep is skipped.
        FlightStep step = _flight.BeginStep(input, _landing.Phase, dt);
        if (_landing.UpdateApproach(ridden, step.Flapping || step.Hovering, ridden && (input.ClimbFlap || input.Sprint) && !input.Exhausted, input.TakeoffAnim, step.Altitude, step.LoadShare, dt, out FlareTarget flareTarget)) return true;
        _flight.EndStep(input, step, _landing.Phase, flareTarget, dt);
        return true;
    }

    internal void SendJump(bool flying)
    {
        // A ground jump marks held as already sent, so SendJumpHeld will not resend true while the
        // button stays down.
        if (!flying) _jumpHeldSent = true;
        _nview.InvokeRPC("RPC_DragonJump");
    }
    internal void SendLand() => _nview.InvokeRPC("RPC_DragonLand");
    internal void SendAttack(string attack) => _nview.InvokeRPC("RPC_DragonAttack", attack);
    internal void SendAttackRelease() => _nview.InvokeRPC("RPC_DragonAttackRelease");
    internal void SendAim(Vector3 target) => _nview.InvokeRPC("RPC_DragonAim", target);
    internal void SendHover() => _nview.InvokeRPC("RPC_DragonHover");

    private bool _jumpHeldSent;
    private bool _steeringSent;
    private bool _steering;

    /// <summary>
    /// Reads the local keyboard or gamepad jump button.
    /// </summary>
    internal bool JumpHeld => ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump");

    internal void SendJumpHeld()
    {
        bool held = JumpHeld;
        // Sends only on change, so holding the button produces one RPC per press and one per
        // release.
        if (held == _jumpHeldSent) return;
        _jumpHeldSent = held;
        _nview.InvokeRPC("RPC_DragonJumpHeld", held);
    }

    internal void SendSteering(bool steering)
    {
        if (steering == _steeringSent) return;
        _steeringSent = steering;
        _nview.InvokeRPC("RPC_DragonSteer", steering);
    }

    private void RPC_DragonJump(long sender)
    {
        // The sender id is ignored; any peer's request is accepted once this instance owns the
        // dragon.
        if (!IsOwner || _character == null) return;
        bool flying = _character.IsFlying();
        _landing.OnJump();
        // In flight a jump asks for a single beat; on the ground it sets flapping as held.
        if (flying) _flap.RequestBeat();
        else _flap.SetHeld(true);
    }

    private void RPC_DragonJumpHeld(long sender, bool held)
    {
        if (!IsOwner) return;
        _landing.SetJumpHeld(held);
        _flap.SetHeld(held);
    }

    private void RPC_DragonSteer(long sender, bool steering)
    {
        if (!IsOwner) return;
        _steering = steering;
    }

    private void RPC_DragonHover(long sender)
    {
        // Hover needs flight, no control lock, no landing phase and a successful stamina recovery
        // check.
        if (!IsOwner || _character == null || !_character.IsFlying() || _landing.IsControlLocked || _landing.Phase != LandingPhase.None || !_stamina.TryRecover(_sadle)) return;
        _flight.StartHover();
    }

    private void RPC_DragonLand(long sender)
    {
        if (!IsOwner || _character == null || !_character.IsFlying()) return;
        _landing.Land();
    }

    private void RPC_DragonAttack(long sender, string attack)
    {
        // Attacks are refused during a control lock or the flare phase of a landing.
        if (!IsOwner || _character == null || _landing.IsControlLocked || _landing.Phase == LandingPhase.Flare) return;
        _riderAttack.Start(attack);
    }

    private void RPC_DragonAttackRelease(long sender)
    {
        if (!IsOwner) return;
        _riderAttack.Release();
    }

    private void RPC_DragonAim(long sender, Vector3 target)
    {
        if (!IsOwner) return;
        _aim.SetRiderTarget(target);
    }

    private bool _wasOwner;
    private Player _rider;

    internal static Player GetRider(Sadle sadle)
    {
        if (sadle == null) return null;
        long user = sadle.GetUser();
        if (user == 0) return null;
        // The first player whose ZDOID user matches is decisive: it is returned only when within
        // the saddle's use range, and otherwise the result is null without checking other players.
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null || player.GetZDOID().UserID != user) continue;
            return Vector3.Distance(player.transform.position, sadle.transform.position) < sadle.m_maxUseRange ? player : null;
        }
        return null;
    }

    private Player _reinsRider;

    private void UpdateReins(Player rider)
    {
        // Reins are rebuilt only when the rider changes. Dedicated servers skip the line but still
        // record the rider, so RemoveReins can clean up later.
        if (rider == _reinsRider) return;
        RemoveReins();
        if (rider == null) return;
        if (!ZNet.instance.IsDedicated()) DragonReinsLine.Setup(rider, transform);
        _reinsRider = rider;
    }

    private void RemoveReins()
    {
        if (_reinsRider != null)
        {
            // The line lives on the rider, so it is looked up there and destroyed.
            DragonReinsLine line = _reinsRider.GetComponent<DragonReinsLine>();
            if (line != null) Destroy(line);
        }
        _reinsRider = null;
    }

    private static bool IsLocal(Player rider) => Player.m_localPlayer != null && rider == Player.m_localPlayer;
}

/// <summary>
/// Starts, ends and charges the rider-chosen attacks of a Humanoid dragon, using static stamina
/// rules from DragonMountStamina.
/// </summary>
internal sealed class DragonRiderAttack
{
    private const float BreathHitCameraShake = 0.2f;

    private readonly Transform _transform;
    private readonly Character _character;
    private readonly Sadle _sadle;
    private Attack _riderAttack;

    internal DragonRiderAttack(Transform transform, Character character, Sadle sadle)
    {
        _transform = transform;
        _character = character;
        _sadle = sadle;
    }

    internal void Start(string attack)
    {
        // A start is refused while another attack runs, while swimming off the ground, for a
        // ground-only attack in flight, or when no weapon matches.
        if (!(_character is Humanoid humanoid) || humanoid.InAttack()) return;
        if (_character.IsSwimming() && !_character.IsOnGround()) return;
        if (DragonAttackTypes.GroundOnly(attack) && _character.IsFlying()) return;
        ItemDrop.ItemData weapon = FindItem(humanoid, attack);
        if (weapon == null) return;
        Attack weaponAttack = weapon.m_shared.m_attack;
        bool fire = DragonAttackTypes.IsFire(weaponAttack);
        bool continuous = weaponAttack.m_loopingAttack;
        // A fire attack needs stamina before it starts. A burst is paid once, after StartAttack
        // succeeds; a looping breath is paid per hit through PayHit.
        if (fire && !DragonMountStamina.CanAffordFire(_sadle, continuous)) return;
        // The matching weapon is equipped without equip effects when it is not already in hand.
        if (humanoid.GetCurrentWeapon() != weapon) humanoid.EquipItem(weapon, triggerEquipEffects: false);
        if (!humanoid.StartAttack(null, secondaryAttack: false)) return;
        // The started attack is kept so PayHit can tell the rider's own attack from others.
        _riderAttack = humanoid.m_currentAttack;
        _riderAttack.m_speedFactorRotation = 1f;
        if (fire && !continuous) DragonMountStamina.PayFireBurst(_sadle);
    }

    private static ItemDrop.ItemData FindItem(Humanoid humanoid, string attack)
    {
        foreach (ItemDrop.ItemData data in humanoid.GetInventory().GetAllItems())
        {
            // Returns the first weapon whose attack animation name equals the requested string.
            if (data.IsWeapon() && data.m_shared.m_attack.m_attackAnimation == attack) return data;
        }
        return null;
    }

    internal void Release()
    {
        Humanoid humanoid = _character as Humanoid;
        // Only a looping attack is aborted; a one-shot attack runs to its end.
        if (humanoid != null && humanoid.m_currentAttack != null && humanoid.m_currentAttack.m_loopingAttack) humanoid.m_currentAttack.Abort();
    }

    internal bool PayHit(Attack attack)
    {
        // Attacks other than the stored one, and non-looping ones, pass free. The rider's looping
        // breath is aborted and reports false once a hit cannot be paid.
        if (attack != _riderAttack || !attack.m_loopingAttack) return true;
        if (DragonMountStamina.PayBreathHit(_sadle)) return true;
        attack.Abort();
        return false;
    }

    internal void OnHit(bool localRider)
    {
        float cameraShake = BreathHitCameraShake;
        // The shake uses a fixed strength of 0.2 and a range of 50 around the dragon, and only for
        // the local rider when a game camera exists.
        if (cameraShake > 0f & localRider && GameCamera.instance != null) GameCamera.instance.AddShake(_transform.position, 50f, cameraShake, action: false);
    }
}
