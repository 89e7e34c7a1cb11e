/*
 * Harmony patches that hand game behaviour to a DragonRideControl whenever the patched character
 * or saddle has one, and leave every other character on the vanilla path. Rider input flows from
 * Player.SetControls and Sadle.ApplyControlls into the control as commands, the "Controls" RPC and
 * an aim target, and Sadle.UpdateRiding then applies the control direction to the dragon. For
 * breath, the OnAttackTrigger prefix fills DragonBreathHit's static state. The AddHitPoint and
 * FreezeFrame patches consult that state during the same trigger, and the finalizer clears it.
 * DragonAnimatorSpeeds follows the same pattern: its scaling state lives only for one UpdateMotion
 * call.
 */
using System;
using Dragonlands.Dragon;
using HarmonyLib;
using UnityEngine;

namespace Dragonlands.Patches
{
    /// <summary>Melee hits come from the dragon's attack origin, in the direction its control steers.</summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.GetMeleeAttackDir))]
    internal static class DragonAttackDirPatch
    {
        /// <summary>
        /// Runs after vanilla has computed both values; each one is replaced only when the control
        /// supplies it, so origin and direction can fall back to vanilla independently.
        /// </summary>
        private static void Postfix(Attack __instance, ref Transform originJoint, ref Vector3 attackDir)
        {
            Humanoid character = __instance.m_character;
            if (!DragonRideControl.TryGet(character, out DragonRideControl ctrl))
                return;
            if (ctrl.TryGetAttackDirection(out Vector3 direction))
                attackDir = direction;
            if (ctrl.TryGetAttackOrigin(out Transform origin))
                originJoint = origin;
        }
    }

    /// <summary>AI attacks that the dragon's control blocks are skipped.</summary>
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.DoAttack))]
    internal static class DragonAirAttackPatch
    {
        /// <summary>
        /// Returning false skips vanilla DoAttack, and __result = false reports that no attack was
        /// made; all non-dragon monsters and unblocked targets run vanilla.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, Character target, ref bool __result)
        {
            if (!DragonRideControl.TryGet(__instance.m_character, out DragonRideControl ctrl) ||
                !ctrl.BlocksAiAttack(target))
                return true;
            __result = false;
            return false;
        }
    }

    /// <summary>Breath keeps using the native Attack trigger, paid for per hit by the dragon's control.</summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    internal static class DragonBreathTriggerPatch
    {
        /// <summary>
        /// A dragon attack that is already done, or whose hit the control refuses to pay for, skips
        /// the whole trigger so no hits occur. Otherwise Begin records the breath state and vanilla
        /// OnAttackTrigger runs with the hit-point and freeze-frame patches reading it.
        /// </summary>
        private static bool Prefix(Attack __instance)
        {
            Humanoid character = __instance.m_character;
            if (!DragonRideControl.TryGet(character, out DragonRideControl ctrl))
                return true;
            if (__instance.IsDone() || !ctrl.PayBreathHit(__instance))
                return false;
            DragonBreathHit.Begin(__instance, ctrl);
            return true;
        }

        /// <summary>
        /// Harmony runs a finalizer even when the prefix skipped the original or the original
        /// threw, so the breath state never leaks into a later, unrelated attack.
        /// </summary>
        private static void Finalizer() => DragonBreathHit.End();
    }

    /// <summary>Screens entities discovered by Attack.OnAttackTrigger's hit probes while breath is active.</summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.AddHitPoint))]
    internal static class DragonBreathHitPointPatch
    {
        /// <summary>
        /// Hit points of any attack other than the one recorded by Begin pass through unscreened;
        /// returning false drops the hit point.
        /// </summary>
        private static bool Prefix(Attack __instance, GameObject go, Collider? collider, Vector3 point) =>
            !DragonBreathHit.IsActive(__instance) || DragonBreathHit.Accept(go, collider, point);
    }

    /// <summary>While breath is active, the attacker's freeze frame is replaced by the breath-hit callback.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.FreezeFrame))]
    internal static class DragonBreathFreezeFramePatch
    {
        /// <summary>
        /// Only the attacking dragon is matched, so freeze frames on anyone else stay vanilla; for
        /// the dragon, OnBreathHit runs in place of the freeze.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            if (!DragonBreathHit.IsActiveFor(__instance))
                return true;
            DragonBreathHit.OnHit();
            return false;
        }
    }

    /// <summary>
    /// Static state for at most one breath trigger at a time, valid between Begin and End; a second
    /// Begin before End would overwrite it.
    /// </summary>
    internal static class DragonBreathHit
    {
        /// <summary>
        /// Shared ray buffer: Visible sees at most 16 hits per ray.
        /// </summary>
        private static readonly RaycastHit[] s_hits = new RaycastHit[16];
        private static Attack? s_attack;
        private static DragonRideControl? s_ctrl;
        private static Vector3 s_origin;
        private static Vector3 s_direction;
        /// <summary>
        /// False when the control gave no origin or direction; Accept then skips the cone test and
        /// checks only line of sight.
        /// </summary>
        private static bool s_hasFlameAxis;
        /// <summary>
        /// Read once per trigger; a tamed dragon's breath only accepts objects that carry a
        /// Character.
        /// </summary>
        private static bool s_tamed;
        /// <summary>
        /// Computed lazily on the first Visible call; zero means not yet computed.
        /// </summary>
        private static int s_blockMask;

        /// <summary>
        /// The cone's half-angle: radius grows by tan(7°) ≈ 0.123 per unit of depth.
        /// </summary>
        private const float FlameConeDeg = 7f;
        private const float FlameSize = 5.5f;
        /// <summary>
        /// Fraction of the flame size used at depth 0; it reaches full size at FlameReach.
        /// </summary>
        private const float FlameStartScale = 0.12f;
        private const float FlameReach = 30f;
        private const float FlameMinRadius = 1f;
        /// <summary>
        /// Converts depth to flame age: a point 23 units along the beam is tested against the axis
        /// from 0.5 s earlier.
        /// </summary>
        private const float FlameSpeed = 46f;

        /// <summary>
        /// TryGetAttackDirection runs only if TryGetAttackOrigin succeeds, so s_direction may keep
        /// a stale value, but then s_hasFlameAxis is false and it is never read.
        /// </summary>
        internal static void Begin(Attack attack, DragonRideControl ctrl)
        {
            s_attack = attack;
            s_ctrl = ctrl;
            s_hasFlameAxis = ctrl.TryGetAttackOrigin(out Transform origin) &&
                             ctrl.TryGetAttackDirection(out s_direction);
            s_origin = s_hasFlameAxis ? origin.position : attack.GetAttackOrigin().position;
            s_tamed = attack.m_character.IsTamed();
        }

        /// <summary>
        /// The other fields stay stale after End; they are only read while s_attack is set.
        /// </summary>
        internal static void End()
        {
            s_attack = null;
            s_ctrl = null;
        }

        internal static bool IsActive(Attack attack) => s_attack != null && attack == s_attack;
        internal static bool IsActiveFor(Character character) => s_attack != null && character == s_attack.m_character;

        internal static void OnHit() => s_ctrl?.OnBreathHit();

        /// <summary>
        /// Checks run cheapest-first: tamed breath rejects non-characters, then the cone test, then
        /// line of sight. A character whose hit point is hidden still counts if its centre point is
        /// visible.
        /// </summary>
        internal static bool Accept(GameObject go, Collider? collider, Vector3 point)
        {
            Character? character = go.GetComponent<Character>();
            if (character == null && s_tamed)
                return false;
            if (s_hasFlameAxis && !InFlame(collider, point))
                return false;
            return Visible(point, go) || (character != null && Visible(character.GetCenterPoint(), go));
        }

        /// <summary>
        /// Point within a cone around the flame axis. Example: at depth 10 the radius is 10·0.123 +
        /// 2.75·Lerp(0.12, 1, 0.33) ≈ 1.23 + 1.14 = 2.37. At depth 30 and beyond, the Lerp clamps,
        /// giving 3.68 + 2.75 = 6.43. At depth 1 it is about 0.53, which is raised to
        /// FlameMinRadius 1.
        /// </summary>
        private static bool InFlame(Collider? collider, Vector3 point)
        {
            Vector3 origin = s_origin, direction = s_direction;
            // Flame farther along the beam left the mouth earlier; test it against the axis of that moment.
            float depth = Vector3.Dot(point - s_origin, s_direction);
            if (depth > 0f && s_ctrl != null &&
                s_ctrl.TryGetPastAttackAxis(depth / FlameSpeed, out Vector3 pastOrigin, out Vector3 pastDirection))
            {
                origin = pastOrigin;
                direction = pastDirection;
            }
            // Nearest point on the chosen axis, clamped to start at the origin, so points behind
            // the mouth project onto the origin.
            Vector3 nearest = origin + direction * Mathf.Max(0f, Vector3.Dot(point - origin, direction));
            // Unity's Collider.ClosestPoint only supports convex mesh colliders, so for a
            // non-convex MeshCollider the raw hit point is kept. Otherwise the collider surface
            // point nearest the axis is tested, letting large bodies count when any part of them
            // is in the flame.
            if (collider != null && (!(collider is MeshCollider mesh) || mesh.convex))
                point = collider.ClosestPoint(nearest);
            depth = Vector3.Dot(point - origin, direction);
            // Anything at or behind the origin plane of the chosen axis is outside the flame.
            if (depth <= 0f)
                return false;
            float radius = depth * Mathf.Tan(FlameConeDeg * Mathf.Deg2Rad) +
                           FlameSize * 0.5f * Mathf.Lerp(FlameStartScale, 1f, depth / FlameReach);
            Vector3 axisPoint = origin + direction * depth;
            return (point - axisPoint).magnitude <= Mathf.Max(radius, FlameMinRadius);
        }

        /// <summary>
        /// Rays start at s_origin, the current mouth position, even when InFlame tested against a
        /// past axis.
        /// </summary>
        private static bool Visible(Vector3 point, GameObject target)
        {
            if (s_blockMask == 0)
                s_blockMask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece");
            Vector3 segment = point - s_origin;
            // Stops 0.2 short so the target's own surface near the point does not block; points
            // within 0.2 of the origin count as visible without a ray.
            float length = segment.magnitude - 0.2f;
            if (length <= 0f)
                return true;
            int count = Physics.RaycastNonAlloc(s_origin, segment.normalized, s_hits, length, s_blockMask,
                QueryTriggerInteraction.Ignore);
            Transform? ownRoot = s_ctrl != null ? s_ctrl.transform.root : null;
            // Hit order from RaycastNonAlloc does not matter: any hit that is neither part of the
            // dragon's own hierarchy nor resolves to the target blocks the view.
            for (int i = 0; i < count; ++i)
            {
                Collider hit = s_hits[i].collider;
                if (hit.transform.root == ownRoot || Projectile.FindHitObject(hit) == target)
                    continue;
                return false;
            }
            return true;
        }
    }

    /// <summary>Framing push for the dragon; delta-based so scrolling and mods are unaffected.</summary>
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraPosition))]
    internal static class DragonCameraDistancePatch
    {
        /// <summary>
        /// Pull-back distance at CameraSpeedFactor 1; a factor of 0.5 targets 2 extra units.
        /// </summary>
        private const float CameraSpeedDistance = 4f;
        private const float SmoothTime = 1.2f;
        /// <summary>
        /// The smoothed push persists across frames; s_extraVelocity is SmoothDamp's state.
        /// </summary>
        private static float s_extra;
        private static float s_extraVelocity;

        /// <summary>
        /// The original distance goes into __state and the finalizer writes it back. The push
        /// therefore only affects this call's result and never accumulates in m_distance, leaving
        /// scroll zoom and other mods' changes intact.
        /// </summary>
        private static void Prefix(GameCamera __instance, float dt, out float __state)
        {
            __state = __instance.m_distance;
            float target = 0f;
            Player? local = Player.m_localPlayer;
            if (local != null && local.IsAttached())
            {
                DragonRideControl? ctrl = DragonRideControl.GetControl(local.GetDoodadController() as Sadle);
                if (ctrl != null)
                    target = ctrl.CameraSpeedFactor * CameraSpeedDistance;
            }
            // The push decays smoothly toward 0 once the local player is no longer riding a
            // dragon; dt is kept positive so SmoothDamp always advances.
            s_extra = Mathf.SmoothDamp(s_extra, target, ref s_extraVelocity, SmoothTime,
                float.PositiveInfinity, Mathf.Max(dt, 0.0001f));
            // Snaps the tail of the decay to exactly zero.
            if (s_extra < 0.001f)
                s_extra = 0f;
            __instance.m_distance += s_extra;
        }

        private static void Finalizer(GameCamera __instance, float __state) => __instance.m_distance = __state;
    }

    /// <summary>Tells the dragon's control when it takes off.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.TakeOff))]
    internal static class DragonTakeOffPatch
    {
        /// <summary>
        /// Runs after vanilla TakeOff has completed.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            if (DragonRideControl.TryGet(__instance, out DragonRideControl ctrl))
                ctrl.OnTakeOff();
        }
    }

    /// <summary>Landing is requested through the dragon's control instead of the vanilla landing.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Land))]
    internal static class DragonLandPatch
    {
        /// <summary>
        /// Vanilla Land never runs for a dragon; the control decides when and how to land.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            if (!DragonRideControl.TryGet(__instance, out DragonRideControl ctrl))
                return true;
            ctrl.RequestLanding();
            return false;
        }
    }

    /// <summary>On the owner, the dragon's control drives the flight body.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateFlying))]
    internal static class DragonUpdateFlyingPatch
    {
        /// <summary>
        /// Only the network owner simulates flight; on other clients vanilla runs. UpdateFlight
        /// returning false hands the frame back to vanilla.
        /// </summary>
        private static bool Prefix(Character __instance, float dt)
        {
            if (!DragonRideControl.TryGet(__instance, out DragonRideControl ctrl))
                return true;
            if (__instance.m_nview == null || !__instance.m_nview.IsOwner())
                return true;
            return !ctrl.UpdateFlight(dt);
        }
    }

    /// <summary>
    /// Dragon turning is always done by the control. The target yaw is the look yaw when the camera
    /// always steers or there is no move direction, and the move direction otherwise. The zero
    /// check also avoids LookRotation of a zero vector.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateRotation))]
    internal static class DragonUpdateRotationPatch
    {
        private static bool Prefix(Character __instance, float turnSpeed, float dt, ref float __result)
        {
            if (!DragonRideControl.TryGet(__instance, out DragonRideControl ctrl))
                return true;
            Quaternion viewYaw = __instance.AlwaysRotateCamera() || __instance.m_moveDir == Vector3.zero
                ? __instance.m_lookYaw
                : Quaternion.LookRotation(__instance.m_moveDir);
            // Two speeds are passed: one scaled by the attack rotation factor and the base turn
            // speed; TurnTowards's value becomes vanilla's return value.
            __result = ctrl.TurnTowards(viewYaw.eulerAngles.y, turnSpeed * __instance.GetAttackSpeedFactorRotation(),
                turnSpeed, dt);
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UpdateGroundTilt))]
    internal static class DragonGroundTiltPatch
    {
        /// <summary>
        /// Ground tilt is taken over only for a flying dragon on its owner, and only when
        /// UpdateGroundTilt reports it handled the tilt.
        /// </summary>
        private static bool Prefix(Character __instance, float dt)
        {
            if (!__instance.m_flying || !__instance.m_nview.IsOwner() ||
                !DragonRideControl.TryGet(__instance, out DragonRideControl ctrl))
                return true;
            return !ctrl.UpdateGroundTilt(dt);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UpdateSwimming))]
    internal static class DragonUpdateSwimmingPatch
    {
        /// <summary>
        /// A flying dragon over water goes through the same flight update as in the air rather than
        /// vanilla swimming.
        /// </summary>
        private static bool Prefix(Character __instance, float dt)
        {
            if (!__instance.m_flying || !DragonRideControl.TryGet(__instance, out DragonRideControl ctrl))
                return true;
            if (__instance.m_nview == null || !__instance.m_nview.IsOwner())
                return true;
            return !ctrl.UpdateFlight(dt);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
    internal static class DragonUpdateMotionPatch
    {
        /// <summary>
        /// Begin scopes the animator scaling to SetFloat calls made during this UpdateMotion; the
        /// finalizer clears it even if UpdateMotion throws.
        /// </summary>
        private static void Prefix(Character __instance) => DragonAnimatorSpeeds.Begin(__instance);

        private static void Postfix(Character __instance, float dt)
        {
            if (DragonRideControl.TryGet(__instance, out DragonRideControl ctrl))
                ctrl.AfterMotion(dt);
        }

        private static void Finalizer() => DragonAnimatorSpeeds.End();
    }

    /// <summary>The dragon's forward-speed animation is scaled; the local rider's movement floats stay at zero.</summary>
    [HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetFloat), typeof(int), typeof(float))]
    internal static class DragonAnimatorSpeeds
    {
        /// <summary>
        /// Read only in the dragon branch, where Begin always sets it; in the rider branch it may
        /// be stale but is unused.
        /// </summary>
        private static float s_factor = 1f;
        private static ZSyncAnimation? s_zanim;
        private static bool s_riderPose;

        /// <summary>
        /// A dragon with a speed factor of 1 leaves s_zanim null, so the SetFloat prefix does
        /// nothing. The rider branch applies only to the local player seated on a dragon saddle.
        /// </summary>
        internal static void Begin(Character character)
        {
            if (DragonRideControl.TryGet(character, out DragonRideControl ctrl))
            {
                s_factor = character.m_flying ? ctrl.FlySpeedFactor : ctrl.SpeedFactor;
                s_riderPose = false;
                s_zanim = s_factor != 1f ? character.m_zanim : null;
            }
            else if (character == Player.m_localPlayer &&
                     Player.m_localPlayer!.GetDoodadController() is Sadle sadle &&
                     DragonRideControl.IsDragonSadle(sadle))
            {
                s_riderPose = true;
                s_zanim = character.m_zanim;
            }
        }

        internal static void End()
        {
            s_zanim = null;
            s_riderPose = false;
        }

        /// <summary>
        /// Only the animator recorded by Begin is touched. With s_factor 2, a vanilla forward speed
        /// of 8 is sent as 4, so the walk or fly cycle plays at a pace matching the scaled
        /// movement.
        /// </summary>
        private static void Prefix(ZSyncAnimation __instance, int hash, ref float value)
        {
            if (s_zanim == null || __instance != s_zanim)
                return;
            if (s_riderPose)
            {
                if (hash == Character.s_forwardSpeed || hash == Character.s_sidewaySpeed ||
                    hash == Character.s_turnSpeed)
                    value = 0f;
                return;
            }
            if (hash == Character.s_forwardSpeed)
                value /= s_factor;
        }
    }

    /// <summary>Dragon hud: the ship wind indicators read the flight heading instead.</summary>
    [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateShipHud))]
    internal static class DragonHudWindPatch
    {
        /// <summary>
        /// Tracks the hidden state so the SetActive calls happen once per transition instead of
        /// every frame, and the controls root is re-enabled when dragon flight ends.
        /// </summary>
        private static bool s_shipControlsHidden;

        /// <summary>
        /// Returning false replaces the whole vanilla ship hud update during dragon flight; while
        /// the hud is hidden nothing is updated.
        /// </summary>
        private static bool Prefix(Hud __instance, Player player, float dt)
        {
            if (!IsDragonFlight(player, out Character character))
            {
                if (s_shipControlsHidden)
                {
                    __instance.m_shipControlsRoot.SetActive(true);
                    s_shipControlsHidden = false;
                }
                return true;
            }
            if (!__instance.IsVisible())
                return false;
            if (!s_shipControlsHidden)
            {
                // Shows the ship hud root but hides all rudder, sail and control widgets, leaving
                // only the wind indicator in use.
                __instance.m_shipHudRoot.SetActive(true);
                __instance.m_rudderSlow.SetActive(false);
                __instance.m_rudderForward.SetActive(false);
                __instance.m_rudderFastForward.SetActive(false);
                __instance.m_rudderBackward.SetActive(false);
                __instance.m_rudderLeft.SetActive(false);
                __instance.m_rudderRight.SetActive(false);
                __instance.m_fullSail.SetActive(false);
                __instance.m_halfSail.SetActive(false);
                __instance.m_rudder.SetActive(false);
                __instance.m_shipRudderIndicator.gameObject.SetActive(false);
                __instance.m_shipControlsRoot.SetActive(false);
                s_shipControlsHidden = true;
            }

            Transform dragon = character.transform;
            Camera? camera = Utils.GetMainCamera();
            // Both angles are negated because they drive UI rotation about Z. Heading is the
            // dragon's forward in camera space; wind is the wind direction in the dragon's space.
            // Without a camera or EnvMan the angle falls back to 0.
            float heading = camera == null
                ? 0f
                : -Utils.YawFromDirection(camera.transform.InverseTransformDirection(dragon.forward));
            float wind = EnvMan.instance == null
                ? 0f
                : -Utils.YawFromDirection(dragon.InverseTransformDirection(EnvMan.instance.GetWindDir()));
            __instance.m_shipWindIndicatorRoot.localRotation = Quaternion.Euler(0f, 0f, heading);
            __instance.m_shipWindIconRoot.localRotation = Quaternion.Euler(0f, 0f, wind);

            // dot compares the wind with the dragon's backward vector. The first factor is 1 at
            // dot 0 and 0.7 at dot ±1; the LerpStep factor then acts across the 0.75–0.8 range of
            // dot. The result blends the icon from its base colour (0) toward white (1).
            float tailwind = 1f;
            if (EnvMan.instance != null)
            {
                float dot = Vector3.Dot(EnvMan.instance.GetWindDir(), -dragon.forward);
                tailwind = Mathf.Lerp(0.7f, 1f, 1f - Utils.Abs(dot)) *
                           (1f - Utils.LerpStep(0.75f, 0.8f, dot));
            }
            __instance.m_shipWindIcon.color = Color.Lerp(Hud.s_shipWindIconColor, Color.white, tailwind);
            return false;
        }

        /// <summary>
        /// A controlled ship takes precedence, so normal ship hud logic keeps working; the out
        /// value is only meaningful when true is returned.
        /// </summary>
        private static bool IsDragonFlight(Player player, out Character character)
        {
            character = null!;
            if (player.GetControlledShip() != null)
                return false;
            Sadle? sadle = player.GetDoodadController() as Sadle;
            if (DragonRideControl.GetControl(sadle) == null)
                return false;
            character = sadle!.m_character;
            return character != null && character.IsFlying();
        }
    }

    /// <summary>Rider input on a dragon sadle goes to the dragon's control as one-shot commands.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class DragonPlayerSetControlsPatch
    {
        /// <summary>
        /// Last frame's attack-hold state, used to send a release only on the frame the hold ends.
        /// </summary>
        private static bool s_attackHeld;

        /// <summary>
        /// Only the local player's input is intercepted. Each consumed input is cleared so the
        /// player itself does nothing with it.
        /// </summary>
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool jump, ref bool crouch)
        {
            if (__instance != Player.m_localPlayer)
                return;
            Sadle? sadle = __instance.GetDoodadController() as Sadle;
            DragonRideControl? ctrl = DragonRideControl.GetControl(sadle);
            if (ctrl == null)
                return;
            if (jump)
            {
                jump = false;
                // An encumbered rider cannot send a jump from the ground, but can while the dragon
                // is flying or has no character.
                if (sadle!.m_character == null || sadle.m_character.IsFlying() || !__instance.IsEncumbered())
                    ctrl.SendJump();
            }
            if (crouch)
            {
                crouch = false;
                ctrl.SendLand();
            }
            if (attack)
            {
                attack = false;
                ctrl.SendAttack();
            }
            // The release is sent on the falling edge of attackHold, i.e. held last frame and not
            // now; attackHold is then cleared for the player.
            if (s_attackHeld && !attackHold)
                ctrl.SendAttackRelease();
            s_attackHeld = attackHold;
            attackHold = false;
            if (secondaryAttack)
                secondaryAttack = false;
        }
    }

    /// <summary>
    /// Carried-rider flight: the rider sends the crosshair target, and while flying sends the
    /// control direction, clamped to this mod's pitch limits, over the sadle's "Controls" RPC.
    /// </summary>
    [HarmonyPatch(typeof(Sadle), nameof(Sadle.ApplyControlls))]
    internal static class DragonSadleApplyControllsPatch
    {
        /// <summary>
        /// The first call always sends, because Time.time is not below the initial next-send time
        /// of 0.
        /// </summary>
        private static Vector3 s_lastSentAimTarget = new Vector3(float.MaxValue, 0f, 0f);
        private static readonly RaycastHit[] s_aimHits = new RaycastHit[16];
        private static Vector3 s_smoothedDir;
        private static bool s_hoverRunHeld;
        private static float s_nextAimSendTime;
        private static float MinPitchDeg
        {
            get => -55f;
        }

        private static float MaxPitchDeg
        {
            get => 45f;
        }

        /// <summary>
        /// Exponential smoothing rate: at 60 fps each frame moves about 6.5% toward the target,
        /// roughly 63% in 0.25 s.
        /// </summary>
        private const float DirectionSmoothing = 4f;
        private const float AimRayDistance = 80f;
        private static int s_aimRayMask;

        /// <summary>Sends the crosshair target once it moves or a quarter second has passed.</summary>
        private static void SendAim(DragonRideControl ctrl)
        {
            // Sends only when the aim moves at least 0.5° or 0.25 s has passed since the last
            // send. minDist places the ray start 1 unit past the rider's depth along the camera,
            // so objects between camera and rider are ignored.
            Transform? rider = ctrl.AimOrigin;
            Transform? cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (rider == null || cam == null)
                return;
            float minDist = Mathf.Max(0f, Vector3.Dot(rider.position - cam.position, cam.forward)) + 1f;
            Vector3 target = CrosshairTarget(cam.position, cam.forward, ctrl.transform.root, minDist);
            if (Vector3.Angle(s_lastSentAimTarget - cam.position, target - cam.position) < 0.5f &&
                Time.time < s_nextAimSendTime)
                return;
            s_lastSentAimTarget = target;
            s_nextAimSendTime = Time.time + 0.25f;
            ctrl.SendAim(target);
        }

        /// <summary>
        /// The nearest thing the crosshair ray strikes beyond minDist, ignoring the dragon and the
        /// local player.
        /// </summary>
        private static Vector3 CrosshairTarget(Vector3 camPos, Vector3 camFwd, Transform dragonRoot, float minDist)
        {
            // The mask is built lazily once; zero means not yet built.
            if (s_aimRayMask == 0)
                s_aimRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain",
                    "vehicle", "character", "character_net", "character_ghost", "character_noenv", "hitbox");
            int hits = Physics.RaycastNonAlloc(camPos, camFwd, s_aimHits, AimRayDistance, s_aimRayMask,
                QueryTriggerInteraction.Ignore);
            float dist = AimRayDistance;
            Transform? player = Player.m_localPlayer != null ? Player.m_localPlayer.transform.root : null;
            // RaycastNonAlloc returns hits unordered, so the loop takes the minimum distance. With
            // no accepted hit the target sits at AimRayDistance; hits beyond the 16-slot buffer
            // are not seen.
            for (int i = 0; i < hits; ++i)
            {
                Transform root = s_aimHits[i].collider.transform.root;
                if (root == dragonRoot || root == player || s_aimHits[i].distance < minDist)
                    continue;
                if (s_aimHits[i].distance < dist)
                    dist = s_aimHits[i].distance;
            }
            return camPos + camFwd * dist;
        }

        /// <summary>
        /// Flow: the aim is always sent. On the ground vanilla runs. Locked control only sends
        /// jump-held. Otherwise a smoothed pitch-limited direction and a speed go out over the
        /// "Controls" RPC, and vanilla is skipped.
        /// </summary>
        private static bool Prefix(Sadle __instance, Vector3 moveDir, Vector3 lookDir, bool run, bool block)
        {
            DragonRideControl? ctrl = DragonRideControl.GetControl(__instance);
            if (ctrl == null)
                return true;
            SendAim(ctrl);
            Character? character = __instance.m_character;
            // Resetting the smoothing makes the next flight start by snapping to its first target
            // instead of slerping from an old direction.
            if (character == null || !character.IsFlying())
            {
                s_smoothedDir = Vector3.zero;
                s_hoverRunHeld = false;
                return true;
            }
            // With no local player, vanilla is still skipped and nothing is sent.
            if (Player.m_localPlayer == null)
                return false;

            if (Player.m_localPlayer.IsEncumbered())
                run = false;

            if (ctrl.IsControlLocked)
            {
                // Seeding with the dragon's facing makes steering resume from where it points once
                // the lock ends.
                s_smoothedDir = character.transform.forward;
                ctrl.SendJumpHeld();
                return false;
            }

            Sadle.Speed speed;
            // Hover latch: back plus run sets it; releasing run or pushing forward clears it.
            // While it is set and only run is still held, run is suppressed, so letting go of back
            // after a hover does not switch to Run speed.
            if (moveDir.z < -0.5f && run)
                s_hoverRunHeld = true;
            else if (!run || moveDir.z > 0.5f)
                s_hoverRunHeld = false;
            else if (s_hoverRunHeld)
                run = false;

            // Held forward, run or block steer toward the camera's pitch, clamped to the climb limits.
            Vector3 controlDir = Vector3.zero;
            // Without forward, run or block, controlDir stays zero, which makes the UpdateRiding
            // patch fall back to vanilla.
            bool pitchKey = moveDir.z > 0.5f || run || block;
            if (pitchKey)
            {
                Vector3 horizontal = lookDir;
                horizontal.y = 0f;
                // Looking straight up or down leaves no horizontal part, so the dragon's forward
                // supplies the heading.
                if (horizontal.sqrMagnitude < 0.0001f)
                    horizontal = character.transform.forward;
                horizontal.Normalize();
                // Example: lookDir.y 0.9 gives asin ≈ 64°, clamped to 45°, so the target is
                // horizontal·0.707 + up·0.707.
                float camPitch = Mathf.Clamp(
                    Mathf.Asin(Mathf.Clamp(lookDir.normalized.y, -1f, 1f)) * Mathf.Rad2Deg,
                    MinPitchDeg, MaxPitchDeg);
                float pitchRad = camPitch * Mathf.Deg2Rad;
                Vector3 target = horizontal * Mathf.Cos(pitchRad) + Vector3.up * Mathf.Sin(pitchRad);
                target = target.normalized;
                // A zero vector marks "no history", so the first frame takes the target directly.
                if (s_smoothedDir == Vector3.zero)
                    s_smoothedDir = target;
                s_smoothedDir = Vector3.Slerp(s_smoothedDir, target,
                    1f - Mathf.Exp(-DirectionSmoothing * Time.deltaTime)).normalized;
                controlDir = s_smoothedDir;
            }

            // Precedence: back means Stop (even with run), then run, then forward Walk, then block
            // Turbo.
            if (moveDir.z < -0.5f) speed = Sadle.Speed.Stop;
            else if (run) speed = Sadle.Speed.Run;
            else if (moveDir.z > 0.5f) speed = Sadle.Speed.Walk;
            else if (block) speed = Sadle.Speed.Turbo;
            else speed = Sadle.Speed.NoChange;
            float skillFactor = Player.m_localPlayer.GetSkills().GetSkillFactor(Skills.SkillType.Ride);
            __instance.m_nview.InvokeRPC("Controls", controlDir, (int)speed, skillFactor);
            // Hover is sent after the RPC, on every frame that back and run are held together.
            if (moveDir.z < -0.5f && run)
                ctrl.SendHover();
            return false;
        }
    }

    /// <summary>
    /// Flying with a valid rider: the dragon looks along the control direction, or holds still
    /// while its control is locked.
    /// </summary>
    [HarmonyPatch(typeof(Sadle), nameof(Sadle.UpdateRiding))]
    internal static class DragonSadleUpdateRidingPatch
    {
        /// <summary>
        /// Vanilla runs unless the dragon flies, the saddle is active, the dragon is tamed and a
        /// valid user rides.
        /// </summary>
        private static bool Prefix(Sadle __instance, float dt, ref bool __result)
        {
            DragonRideControl? ctrl = DragonRideControl.GetControl(__instance);
            if (ctrl == null)
                return true;
            Character? character = __instance.m_character;
            if (character == null || !character.IsFlying())
                return true;
            if (!__instance.isActiveAndEnabled || !character.IsTamed() || !__instance.HaveValidUser())
                return true;
            // While locked, the dragon is stopped and its random movement reset each frame;
            // vanilla riding is skipped with true as the result.
            if (ctrl.IsControlLocked)
            {
                __instance.m_monsterAI.StopMoving();
                character.SetRun(false);
                __instance.m_monsterAI.ResetRandomMovement();
                __result = true;
                return false;
            }

            // A zero control direction, sent when no pitch key is held, leaves steering to
            // vanilla.
            if (__instance.m_controlDir.magnitude == 0f)
                return true;
            ctrl.UpdateFlightStamina(__instance, dt);
            bool run = __instance.m_speed == Sadle.Speed.Run;
            Vector3 controlDir = __instance.m_controlDir.normalized;
            // The dragon only looks along the control direction with a zero move direction, so the
            // flight code, not the move direction, carries it.
            character.SetLookDir(controlDir, 0f);
            character.SetMoveDir(Vector3.zero);
            character.SetRun(run);
            __instance.m_monsterAI.ResetRandomMovement();
            __result = true;
            return false;
        }
    }

    /// <summary>The vanilla sadle stamina update is skipped while the dragon flies.</summary>
    [HarmonyPatch(typeof(Sadle), nameof(Sadle.UpdateStamina))]
    internal static class DragonSadleUpdateStaminaPatch
    {
        /// <summary>
        /// Vanilla stamina runs for non-dragon saddles and for a dragon on the ground; in flight,
        /// UpdateFlightStamina in the riding patch takes its place.
        /// </summary>
        private static bool Prefix(Sadle __instance)
        {
            if (DragonRideControl.GetControl(__instance) == null)
                return true;
            Character? character = __instance.m_character;
            return character == null || !character.IsFlying();
        }
    }

    /// <summary>Dragon spawners use a spawn distance of 30.</summary>
    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Awake))]
    internal static class DragonSpawnDistancePatch
    {
        /// <summary>
        /// Low priority makes this postfix run after normal-priority ones, so its distance
        /// overrides values they set.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(SpawnSystem __instance)
        {
            // Nothing to match before the dragon prefab exists.
            if (DragonCreature.Prefab == null)
                return;
            foreach (SpawnSystemList list in __instance.m_spawnLists)
                foreach (SpawnSystem.SpawnData spawn in list.m_spawners)
                    if (spawn.m_prefab == DragonCreature.Prefab)
                        spawn.m_spawnDistance = 30f;
        }
    }
}
