/*
 * Coordinates a ridden or wild flying mount by building one helper per concern in Awake and
 * forwarding most queries and updates to them. A static map from Character to this component lets
 * other code find the controller for a creature or its saddle. Rider input is sent as RPCs by the
 * Send methods, and each receiver acts only on the owning peer. The owner also mirrors the flying
 * flag into the ZDO so that a new owner can resume it. UpdateFlight runs one flight tick in a
 * fixed order: takeoff state, input selection, takeoff hold, water touchdown, flight step, landing
 * approach.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Dragonlands.Dragon
{
    /// <summary>
    /// Execution order 10000 makes this component's Update and FixedUpdate run after components
    /// with a lower order value, so it reads state they set in the same frame.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal class DragonRideControl : MonoBehaviour
    {
        internal const float MaxPitchUp = 45f;
        internal const float MaxPitchDown = 55f;

        private Character _character;
        private MonsterAI _ai;
        private ZNetView _nview;
        private Rigidbody _body;
        private Animator _animator;
        private Sadle _sadle;
        private DragonGroundProbe _probe; // Bodenabstand

        private DragonLevelScaling _level; // Wachstums-Skalen
        private DragonAim _aim; // Zielfinden
        private DragonMountStamina _stamina; // Reitstamina
        private DragonRiderBreath _riderBreath; // Feueratem des Reiters
        private DragonFlightModel _flight;

        // === Abheben/Landen ===================
        private DragonTakeoffLanding _landing;

        // === wildes Fliegen (AI-gesteuert) ==========================================
        private DragonWildFlight _wild;
        private DragonRiderSeat _seat; // Reiter in Sitzpunkt + Blickrichtung

        /// <summary>
        /// Ownership as seen by the previous UpdateOwnership call. It starts false, so a peer that
        /// already owns the object runs OnOwnershipGained on its first Update or FixedUpdate.
        /// </summary>
        private bool _wasOwner;
        /// <summary>
        /// Resolved again in every Update from the saddle; null when nobody is seated within the
        /// saddle's use range.
        /// </summary>
        private Player _rider;
        /// <summary>
        /// Last jump-held state sent to the owner, so that SendJumpHeld sends only changes.
        /// </summary>
        private bool _jumpHeldSent;
        /// <summary>
        /// Player whose reins line currently exists; compared with _rider so the line is rebuilt
        /// only when the rider changes.
        /// </summary>
        private Player _reinsRider;

        /// <summary>
        /// Looks up the controller that Awake registered for a character. It returns false with a
        /// null control for a null character or an unregistered one, and the Count check skips the
        /// lookup while no controller exists.
        /// </summary>
        internal static bool TryGet(Character character, out DragonRideControl control)
        {
            control = null;
            return s_byCharacter.Count > 0
                && character != null
                && s_byCharacter.TryGetValue(character, out control);
        }

        /// <summary>
        /// Resolves the controller through the saddle's character; null for a null saddle or for a
        /// saddle whose creature has no registered controller.
        /// </summary>
        public static DragonRideControl GetControl(Sadle sadle)
        {
            return sadle != null && TryGet(sadle.m_character, out DragonRideControl control)
                ? control
                : null;
        }

        public static bool IsDragonSadle(Sadle sadle)
        {
            return GetControl(sadle) != null;
        }

        private bool IsOwner => _nview != null && _nview.IsOwner();

        internal float SpeedFactor => _level.SpeedFactor;

        internal float FlySpeedFactor => _level.FlySpeedFactor;

        internal float CameraSpeedFactor => _flight.CameraSpeedFactor;

        internal Transform AimOrigin => _aim.AimOrigin;

        internal bool TryGetAttackDirection(out Vector3 direction)
        {
            return _aim.TryGetAttackDirection(out direction);
        }

        internal bool TryGetAttackOrigin(out Transform origin)
        {
            return _aim.TryGetAttackOrigin(out origin);
        }

        internal bool TryGetPastAttackAxis(float age, out Vector3 origin, out Vector3 direction)
        {
            return _aim.TryGetPastAttackAxis(age, out origin, out direction);
        }

        public bool IsControlLocked => _landing.IsControlLocked;

        /// <summary>
        /// Passes the flight model's current flapping, climb rate and hover state to the stamina
        /// update, together with the saddle.
        /// </summary>
        internal void UpdateFlightStamina(Sadle sadle, float dt)
        {
            _stamina.UpdateFlight(sadle, _flight.Flapping, _flight.ClimbRate, _flight.Hovering, dt);
        }

        /// <summary>
        /// Returns false only when the rider's own breath attack could not pay for this hit and was
        /// aborted; any other attack passes as true.
        /// </summary>
        internal bool PayBreathHit(Attack attack)
        {
            return _riderBreath.PayHit(attack);
        }

        /// <summary>
        /// Camera shake is applied only when the current rider is the local player.
        /// </summary>
        internal void OnBreathHit()
        {
            _riderBreath.OnHit(IsLocal(_rider));
        }

        internal bool BlocksAiAttack(Character target)
        {
            return _wild.BlocksAiAttack(target);
        }

        internal float TurnTowards(float targetYawDeg, float maxRate, float baseRate, float dt)
        {
            return _flight.TurnTowards(targetYawDeg, maxRate, baseRate, _rider != null, dt);
        }

        /// <summary>
        /// Yaw coasting runs on every call, and the grounded update runs only while not flying.
        /// </summary>
        internal void AfterMotion(float dt)
        {
            _flight.CoastYaw(dt);
            if (!_character.IsFlying())
                _flight.UpdateGrounded(dt);
        }

        internal bool UpdateGroundTilt(float dt)
        {
            return _landing.UpdateGroundTilt(dt);
        }

        public void OnTakeoffDone()
        {
            _landing.OnTakeoffDone();
        }

        public void OnTouchdown()
        {
            // Only the owner reacts to touchdown; on other peers the call is ignored.
            if (!IsOwner)
            {
                return;
            }

            _landing.OnTouchdown();
        }

        /// <summary>
        /// Helpers are built in dependency order because each constructor captures the fields
        /// assigned before it. The probe and level scaling come before the flight model, and
        /// takeoff/landing and wild flight come after it. Reordering these constructors would pass
        /// null references.
        /// </summary>
        private void Awake()
        {
            _character = GetComponent<Character>();
            if (_character != null)
            {
                s_byCharacter[_character] = this;
            }
            _ai = GetComponent<MonsterAI>();
            _nview = GetComponent<ZNetView>();
            _body = GetComponent<Rigidbody>();
            _animator = GetComponentInChildren<Animator>();
            // The saddle comes from Tameable. Without one, _sadle stays null and the rider, breath
            // and seat helpers receive null.
            Tameable tameable = GetComponent<Tameable>();
            if (tameable != null)
            {
                _sadle = tameable.m_saddle;
            }

            _probe = new DragonGroundProbe(transform, _character);
            _level = new DragonLevelScaling(transform, _character, _ai, _animator);
            _aim = new DragonAim(transform, _ai, _nview, _animator, GetComponentInChildren<DragonHeadAim>());
            _stamina = new DragonMountStamina();
            _riderBreath = new DragonRiderBreath(transform, _character, _sadle);
            _flight = new DragonFlightModel(transform, _character, _body, _animator, _level, _probe);
            _landing = new DragonTakeoffLanding(transform, _character, _body, _animator, _probe, _flight, _stamina);
            _wild = new DragonWildFlight(transform, _character, _ai, _probe, _level, _flight, _landing);
            // Create returns null when the saddle, its attach point or the ZNetView is missing,
            // which is why Update checks _seat for null.
            _seat = DragonRiderSeat.Create(gameObject, _sadle, _nview);

            // RPC handlers are registered only when the network view is valid at this point;
            // otherwise this instance does not handle the calls made by the Send methods.
            if (_nview != null && _nview.IsValid())
            {
                _nview.Register("RPC_DragonJump", RPC_DragonJump);
                _nview.Register("RPC_DragonLand", RPC_DragonLand);
                _nview.Register("RPC_DragonHover", RPC_DragonHover);
                _nview.Register<bool>("RPC_DragonJumpHeld", RPC_DragonJumpHeld);
                _nview.Register("RPC_DragonAttack", RPC_DragonAttack);
                _nview.Register("RPC_DragonAttackRelease", RPC_DragonAttackRelease);
                _nview.Register<Vector3>("RPC_DragonAim", RPC_DragonAim);
            }
            else
            {
                Plugin.Log.LogWarning("DragonRideControl: ZNetView in Awake nicht valid -- RPCs nicht registriert.");
            }

            if (_character != null)
            {
                _character.m_onLevelSet += OnLevelSet;
            }
        }

        private void Start()
        {
            // Applies the current level once at Start, since the level may already have been set
            // before the subscription made in Awake.
            if (_character != null)
            {
                OnLevelSet(_character.GetLevel());
            }
        }

        private void OnLevelSet(int level)
        {
            _level.Apply(level);
        }

        /// <summary>
        /// Per-frame visual work (rider, seat, reins, head aim, flap blend, walk tempo) runs on
        /// every peer; only the owner applies the wild-flight AI values.
        /// </summary>
        private void Update()
        {
            // The rider is resolved before anything else uses it, so the following steps and
            // UpdateFlight all see the same rider.
            _rider = GetRider(_sadle);
            if (_seat != null)
            {
                _seat.Rider = _rider;
            }

            UpdateReins(_rider);

            _aim.UpdateHeadAimTarget(_rider != null);

            _flight.UpdateFlapBlend();

            _level.UpdateWalkTempo();

            if (_nview == null || !_nview.IsValid() || _character == null)
            {
                return;
            }

            if (!UpdateOwnership())
                return;

            _wild.ApplyAiValues();
        }

        private void FixedUpdate()
        {
            if (_nview == null || !_nview.IsValid() || _character == null)
            {
                return;
            }

            if (!UpdateOwnership())
                return;

            SyncFlyingState();
        }

        /// <summary>
        /// Removes the lookup entry first so that TryGet stops returning a destroyed controller,
        /// then removes the reins component from the rider.
        /// </summary>
        private void OnDestroy()
        {
            if (_character != null)
            {
                s_byCharacter.Remove(_character);
            }
            RemoveReins();
            if (_character != null)
            {
                _character.m_onLevelSet -= OnLevelSet;
            }
        }

        /// <summary>
        /// Edge detection: OnOwnershipGained runs only on a change from false to true, before
        /// _wasOwner is updated. Update and FixedUpdate both call this, and whichever runs first
        /// after ownership arrives handles the change.
        /// </summary>
        private bool UpdateOwnership()
        {
            bool owner = _nview.IsOwner();
            if (owner && !_wasOwner)
                OnOwnershipGained();

            _wasOwner = owner;
            return owner;
        }

        /// <summary>
        /// Writes only when the ZDO value differs from the local m_flying, which avoids a ZDO write
        /// on every physics step.
        /// </summary>
        private void SyncFlyingState()
        {
            ZDO zdo = _nview.GetZDO();
            if (zdo != null && zdo.GetBool(s_flyingKey) != _character.m_flying)
            {
                zdo.Set(s_flyingKey, _character.m_flying);
            }
        }

        // Neuer Owner uebernimmt den Flugzustand aus dem ZDO
        private void OnOwnershipGained()
        {
            // The previous sequence, stamina and air breath are reset first; then m_flying and the
            // flight model are set from the ZDO flag, which counts as false when there is no ZDO.
            ZDO zdo = _nview.GetZDO();
            bool flying = zdo != null && zdo.GetBool(s_flyingKey);
            _landing.ResetSequence();
            _stamina.Reset();
            _wild.EndAirBreath();
            _character.m_flying = flying;
            _flight.TakeOver(flying);
        }

        internal void OnTakeOff()
        {
            if (!IsOwner)
            {
                return;
            }

            _landing.OnTakeOff();
            _wild.OnTakeOff();
        }

        internal void RequestLanding()
        {
            // No landing is requested off the owner, while grounded, or during a wild air-breath
            // attack.
            if (!IsOwner || !_character.IsFlying() || _wild.InAirBreath)
            {
                return;
            }

            _landing.RequestLanding();
        }

        /// <summary>
        /// Returns false only when the animator, rigidbody or character is missing. Every other
        /// path returns true, including the early exits for the takeoff hold, a water touchdown and
        /// a finished landing.
        /// </summary>
        public bool UpdateFlight(float dt)
        {
            if (_animator == null || _body == null || _character == null)
            {
                return false;
            }

            _landing.UpdateTakeoffPhase();

            Player rider = _rider;
            bool ridden = rider != null;
            // Three cases: ridden; lone, meaning unridden and untamed and steered by wild-flight
            // AI; and tamed but unridden, which is sent into a landing approach below.
            bool lone = !ridden && !_character.IsTamed();

            Vector3 controlDir = Vector3.zero;
            Sadle.Speed speed = Sadle.Speed.NoChange;
            bool aiControl = false;
            if (lone)
            {
                // aiControl is false when the AI gives no input this tick; in that case controlDir
                // and speed are not used.
                aiControl = _wild.ReadAiInput(dt, out controlDir, out speed);
            }
            else
            {
                // Any wild air breath ends once the dragon is ridden or tamed.
                _wild.EndAirBreath();
            }

            if (!ridden && !lone)
            {
                _landing.LandWithoutRider(); // verlassen/gestorben -> sanfter Landeanflug
            }

            _flight.PrepareBody();
            _character.UpdateEyeRotation();

            // Takeoff hold: while the control lock runs, or while a lone dragon plays its takeoff
            // animation, normal steering and landing are skipped. If the gate ends flight because
            // jump was released, the method returns before the hold step.
            if (_landing.IsControlLocked || lone && _landing.InTakeoff)
            {
                if (_landing.IsControlLocked)
                {
                    _landing.UpdateTakeoffGate();
                }

                if (!_character.IsFlying())
                {
                    return true;
                }

                _flight.StepTakeoffHold(dt, IsLocal(rider));
                return true;
            }

            if (_landing.TouchdownOnWater())
            {
                return true;
            }

            // Inputs come from the saddle when ridden, from the wild-flight AI when aiControl is
            // set, and are neutral otherwise. Breathing parses as (ridden | aiControl) &&
            // InAttack, because | binds tighter than &&.
            FlightInput flap = new FlightInput
            {
                Ridden = ridden,
                AiControl = aiControl,
                LocalRider = IsLocal(rider),
                Speed = ridden
                    ? _sadle.m_speed
                    : aiControl
                        ? speed
                        : Sadle.Speed.NoChange,
                ControlDir = ridden
                    ? _sadle.m_controlDir
                    : aiControl
                        ? controlDir
                        : Vector3.zero,
                Skill = ridden ? _sadle.GetRiderSkill() : 0f,
                Exhausted = ridden && _stamina.FlapExhausted,
                TakeoffAnim = _landing.InTakeoff,
                Breathing = ridden | aiControl && _character.InAttack(),
                AirBreath = lone && _wild.InAirBreath,
                AirBreathFlap = _wild.AirBreathFlapping,
                AirBreathSpeed = _wild.AirBreathTargetSpeed,
                AirBreathSteer = _wild.AirBreathSteer,
            };

            // The step's flapping, hovering and altitude values feed the approach logic before
            // EndStep completes the step.
            FlightStep s = _flight.BeginStep(in flap, _landing.Phase, dt);

            // The flap-requested flag is true only for a ridden dragon at Run speed that is not
            // exhausted. A true return means the landing finished, so EndStep is skipped.
            if (_landing.UpdateApproach(ridden, s.Flapping || s.Hovering,
                ridden && flap.Speed == Sadle.Speed.Run && !flap.Exhausted,
                flap.TakeoffAnim, s.Altitude, dt,
                out FlareTarget flare))
            {
                return true;
            }

            _flight.EndStep(in flap, in s, _landing.Phase, in flare, dt);

            return true;
        }

        // === Abheben/Landen/Hovern ==
        internal void SendJump()
        {
            _jumpHeldSent = true;
            _nview.InvokeRPC("RPC_DragonJump");
        }

        /// <summary>
        /// Each Send method invokes the matching RPC below, and every receiver ignores the call
        /// unless this peer owns the dragon.
        /// </summary>
        internal void SendLand() => _nview.InvokeRPC("RPC_DragonLand");
        internal void SendAttack() => _nview.InvokeRPC("RPC_DragonAttack");
        internal void SendAttackRelease() => _nview.InvokeRPC("RPC_DragonAttackRelease");

        internal void SendAim(Vector3 target)
        {
            _nview.InvokeRPC("RPC_DragonAim", target);
        }

        internal void SendHover() => _nview.InvokeRPC("RPC_DragonHover");

        /// <summary>
        /// Polls both the keyboard and the gamepad jump button and sends only changes, so one RPC
        /// goes out per press or release.
        /// </summary>
        internal void SendJumpHeld()
        {
            bool held = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump");
            if (held == _jumpHeldSent)
            {
                return;
            }

            _jumpHeldSent = held;
            _nview.InvokeRPC("RPC_DragonJumpHeld", held);
        }

        // === RPC-Empfaenger: nur der Owner verarbeitet die Steuerung ============

        private void RPC_DragonJump(long sender)
        {
            if (!IsOwner || _character == null)
            {
                return;
            }

            _landing.OnJump();
        }

        private void RPC_DragonJumpHeld(long sender, bool held)
        {
            if (!IsOwner)
            {
                return;
            }

            _landing.SetJumpHeld(held);
        }

        private void RPC_DragonHover(long sender)
        {
            // Hover requires flight, no control lock and no landing phase, followed by a
            // successful stamina recovery check on the saddle. If any condition fails, the request
            // is dropped.
            if (!IsOwner || _character == null || !_character.IsFlying() || _landing.IsControlLocked
                || _landing.Phase != LandingPhase.None)
            {
                return;
            }

            if (!_stamina.TryRecover(_sadle))
            {
                return;
            }

            _flight.StartHover();
        }

        private void RPC_DragonLand(long sender)
        {
            // Accepted only while flying; the landing helper starts an approach if none is running
            // and marks it as explicit, so flapping no longer cancels it.
            if (!IsOwner || _character == null || !_character.IsFlying())
            {
                return;
            }

            _landing.Land();
        }

        private void RPC_DragonAttack(long sender)
        {
            if (!IsOwner || _character == null)
            {
                return;
            }

            // No breath attack is started during the post-takeoff lock or during the flare before
            // touchdown.
            if (_landing.IsControlLocked || _landing.Phase == LandingPhase.Flare)
            {
                return;
            }

            _riderBreath.Attack();
        }

        private void RPC_DragonAttackRelease(long sender)
        {
            if (!IsOwner)
            {
                return;
            }

            _riderBreath.Release();
        }

        private void RPC_DragonAim(long sender, Vector3 target)
        {
            if (!IsOwner)
            {
                return;
            }

            _aim.SetRiderTarget(target);
        }

        /// <summary>
        /// Rebuilds the reins only when the rider changes, removing the old line first. A rider
        /// without VisEquipment gets no line but is still stored, so the setup is not retried every
        /// frame.
        /// </summary>
        private void UpdateReins(Player rider)
        {
            if (rider == _reinsRider)
            {
                return;
            }

            RemoveReins();
            if (rider == null)
            {
                return;
            }

            var visual = rider.GetComponent<VisEquipment>();
            if (visual != null)
            {
                DragonReinsLine.Setup(
                    rider.gameObject,
                    transform,
                    visual.m_leftHand,
                    visual.m_rightHand);
            }

            _reinsRider = rider;
        }

        private void RemoveReins()
        {
            if (_reinsRider != null)
            {
                var reins = _reinsRider.GetComponent<DragonReinsLine>();
                if (reins != null)
                {
                    Destroy(reins);
                }
            }

            _reinsRider = null;
        }

        /// <summary>
        /// A saddle user of 0 means no rider. The first player whose network user ID matches
        /// decides the result: that player is returned only when within the saddle's use range,
        /// otherwise null, and no further players are checked.
        /// </summary>
        internal static Player GetRider(Sadle sadle)
        {
            if (sadle == null)
            {
                return null;
            }

            long riderId = sadle.GetUser();
            if (riderId == 0)
            {
                return null;
            }

            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && player.GetZDOID().UserID == riderId)
                {
                    return Vector3.Distance(player.transform.position, sadle.transform.position) < sadle.m_maxUseRange
                        ? player
                        : null;
                }
            }

            return null;
        }

        /// <summary>
        /// False when there is no local player, so a null rider is never treated as local.
        /// </summary>
        private static bool IsLocal(Player rider)
        {
            return Player.m_localPlayer != null && rider == Player.m_localPlayer;
        }

        /// <summary>
        /// ZDO key for the mirrored flying flag, which OnOwnershipGained reads on a new owner.
        /// </summary>
        private static readonly int s_flyingKey = "M2Dragon_Flying".GetStableHashCode();
        /// <summary>
        /// Filled in Awake and emptied in OnDestroy, keyed by the Character component on the same
        /// object.
        /// </summary>
        private static readonly Dictionary<Character, DragonRideControl> s_byCharacter = new();
    }
}
