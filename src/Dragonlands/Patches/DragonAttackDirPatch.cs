/*
 * Patches the base game's attack, movement, camera, HUD, input and pathfinding code so that a
 * character with a DragonRideControl behaves as a rideable flier. Most patches look up that
 * controller with TryGet or GetControl and fall through to vanilla when there is none. Breath hits
 * are filtered through DragonBreathHit's static state, which the trigger prefix opens and the
 * trigger finalizer closes around each vanilla trigger. AddHitPoint and FreezeFrame calls made
 * inside that window see the state. DragonAnimatorSpeeds brackets UpdateMotion the same way, and
 * rider input flows from SetControls and Sadle.ApplyControlls into the controller's Send methods
 * and the saddle's Controls RPC.
 */
using HarmonyLib;
using UnityEngine;

namespace Dragonlands.Patches
{
    /// <summary>
    /// Override the melee attack's direction and origin joint with the ridden creature's
    /// own, where its controller provides them.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.GetMeleeAttackDir))]
    internal static class DragonAttackDirPatch
    {
        /// <summary>
        /// Runs after vanilla has filled both out values, and overrides each one separately, so a
        /// controller that supplies only a direction keeps vanilla's origin joint.
        /// </summary>
        private static void Postfix(Attack __instance, ref Transform originJoint, ref Vector3 attackDir)
        {
            Humanoid character = __instance.m_character;
            if (!Dragon.DragonRideControl.TryGet(character, out Dragon.DragonRideControl ctrl))
                return;

            if (ctrl.TryGetAttackDirection(out Vector3 direction))
                attackDir = direction;
            if (ctrl.TryGetAttackOrigin(out Transform origin))
                originJoint = origin;
        }
    }

    /// <summary>
    /// Suppress the AI's own attack on a target while the creature's controller blocks it.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.DoAttack))]
    internal static class DragonAirAttackPatch
    {
        /// <summary>
        /// Returning false skips vanilla DoAttack and reports through __result that no attack was
        /// made; characters without a controller, or targets the controller doesn't block, get the
        /// normal attack.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, Character target, ref bool __result)
        {
            if (!Dragon.DragonRideControl.TryGet(__instance.m_character, out Dragon.DragonRideControl ctrl) || !ctrl.BlocksAiAttack(target))
                return true;

            __result = false;
            return false;
        }
    }

    /// <summary>
    /// A creature's fire attack pays for each trigger; a finished or unpaid trigger is skipped.
    /// While vanilla handles the trigger, its hits are filtered by <see cref="DragonBreathHit"/>,
    /// and Finalizer ends that filtering when vanilla finishes.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    internal static class DragonBreathTriggerPatch
    {
        private static bool Prefix(Attack __instance)
        {
            Humanoid character = __instance.m_character;
            // Non-creature attackers and the creature's non-fire attacks run vanilla's trigger
            // untouched.
            if (!Dragon.DragonRideControl.TryGet(character, out Dragon.DragonRideControl ctrl) ||
                !Dragon.DragonAttackTypes.IsFire(__instance))
                return true;

            // Returning false skips the whole vanilla trigger, so a finished attack or one the
            // controller won't pay for produces no hits at all.
            if (__instance.IsDone() || !ctrl.PayBreathHit(__instance))
                return false;

            // The state must be set before vanilla runs, because the AddHitPoint and FreezeFrame
            // prefixes read it during the trigger.
            DragonBreathHit.Begin(__instance, ctrl);
            return true;
        }

        /// <summary>
        /// A finalizer runs on every exit, including when the prefix skipped the original or the
        /// original threw, so a later attack is never filtered by stale state.
        /// </summary>
        private static void Finalizer() => DragonBreathHit.End();
    }

    /// <summary>Accept only the flame's hits, and only up to the first visible surface.</summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.AddHitPoint))]
    internal static class DragonBreathHitPointPatch
    {
        /// <summary>
        /// Attacks other than the active breath pass straight through; for the breath, returning
        /// false from Accept drops the hit point before vanilla records it.
        /// </summary>
        private static bool Prefix(Attack __instance, GameObject go, Collider collider, Vector3 point)
            => !DragonBreathHit.IsActive(__instance) || DragonBreathHit.Accept(go, collider, point);
    }

    /// <summary>
    /// Skip the melee freeze-frame on the ridden creature's own breath hits and notify its
    /// controller of the hit instead.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.FreezeFrame))]
    internal static class DragonBreathFreezeFramePatch
    {
        private static bool Prefix(Character __instance)
        {
            // Matches only the breathing creature itself while its trigger is active, so freeze
            // frames of other characters stay vanilla.
            if (!DragonBreathHit.IsActiveFor(__instance))
                return true;
            DragonBreathHit.OnHit();
            return false;
        }
    }

    /// <summary>
    /// Trace state for the creature's fire breath: hits are kept only inside a cone around
    /// the flame axis and only where they are visible from the flame's origin.
    /// </summary>
    internal static class DragonBreathHit
    {
        /// <summary>
        /// Non-null only between Begin and End; IsActive and IsActiveFor treat null as "no breath
        /// in progress".
        /// </summary>
        private static Attack s_attack = null!;
        private static Dragon.DragonRideControl s_ctrl = null!;
        private static Vector3 s_origin;
        private static Vector3 s_direction;
        private static bool s_hasFlameAxis;
        private static bool s_tamed;
        /// <summary>
        /// Built lazily on the first Visible call; zero means not yet built.
        /// </summary>
        private static int s_blockMask;
        /// <summary>
        /// Shared ray buffer: each cast considers at most 16 hits.
        /// </summary>
        private static readonly RaycastHit[] s_hits = new RaycastHit[16];
        /// <summary>
        /// Used as a half-angle: the cone radius grows by tan(7°), about 0.123 m, per metre along
        /// the axis.
        /// </summary>
        private const float FlameConeDeg = 7f;
        private const float FlameSize = 5.5f;
        private const float FlameStartScale = 0.12f;
        private const float FlameReach = 30f;
        private const float FlameMinRadius = 1f;
        /// <summary>
        /// Flame travel speed in metres per second, used to turn a distance along the axis into how
        /// long ago that flame left the origin.
        /// </summary>
        private const float FlameSpeed = 46f;

        internal static void Begin(Attack attack, Dragon.DragonRideControl ctrl)
        {
            s_attack = attack;
            s_ctrl = ctrl;
            // The cone test is used only when both an origin joint and a direction are available;
            // the short-circuit leaves s_direction unused otherwise.
            s_hasFlameAxis = ctrl.TryGetAttackOrigin(out Transform flame) && ctrl.TryGetAttackDirection(out s_direction);
            s_origin = s_hasFlameAxis ? flame.position : attack.GetAttackOrigin().position;
            // Stored once per trigger so that Accept can make a tamed creature's breath reject
            // every hit object that is not a Character.
            s_tamed = attack.m_character.IsTamed();
        }

        internal static void End()
        {
            // Only the references are cleared; origin, direction and flags keep their old values,
            // but nothing reads them while s_attack is null.
            s_attack = null!;
            s_ctrl = null!;
        }

        internal static bool IsActive(Attack attack) => s_attack != null && attack == s_attack;
        internal static bool IsActiveFor(Character character) => s_attack != null && character == s_attack.m_character;

        internal static void OnHit() => s_ctrl?.OnBreathHit();

        /// <summary>
        /// A hit passes if it lies inside the flame cone, when an axis is known, and the flame can
        /// see it. If the hit point itself is hidden, a character still counts when its centre
        /// point is visible, for example when the contact point lies just behind an edge.
        /// </summary>
        internal static bool Accept(GameObject go, Collider collider, Vector3 point)
        {
            Character target = go.GetComponent<Character>();
            if (target == null && s_tamed)
                return false;
            if (s_hasFlameAxis && !InFlame(collider, point))
                return false;
            return Visible(point, go) || (target != null && Visible(target.GetCenterPoint(), go));
        }

        private static bool InFlame(Collider collider, Vector3 point)
        {
            // Flame reaching the point left the origin earlier: use the axis of that time where the controller recorded one.
            Vector3 origin = s_origin;
            Vector3 axis = s_direction;
            // Example: a point 23 m along the current axis was reached by flame that left 23 / 46
            // = 0.5 s ago, so the axis the controller recorded half a second back is used instead
            // of the current one.
            float travel = Vector3.Dot(point - origin, s_direction);
            if (travel > 0f && s_ctrl != null && s_ctrl.TryGetPastAttackAxis(travel / FlameSpeed, out Vector3 pastOrigin, out Vector3 pastAxis))
            {
                origin = pastOrigin;
                axis = pastAxis;
            }

            // Projects the point onto the axis, clamped so points behind the origin map to the
            // origin itself.
            Vector3 axialPoint = origin + axis * Mathf.Max(0f, Vector3.Dot(point - origin, axis));
            // ClosestPoint is not supported on non-convex MeshColliders: keep the hit point there.
            if (collider != null && collider is not MeshCollider { convex: false })
                point = collider.ClosestPoint(axialPoint);
            float along = Vector3.Dot(point - origin, axis);
            // Anything level with or behind the origin is outside the flame.
            if (along <= 0f)
                return false;
            // Example: at along = 15 the radius is 15 × 0.123 ≈ 1.84 plus 2.75 × Lerp(0.12, 1,
            // 0.5) = 2.75 × 0.56 ≈ 1.54, so about 3.38 m. Lerp clamps past 30 m, leaving the size
            // term at 2.75.
            float radius = along * Mathf.Tan(FlameConeDeg * Mathf.Deg2Rad)
                + FlameSize * 0.5f * Mathf.Lerp(FlameStartScale, 1f, along / FlameReach);
            Vector3 nearest = origin + axis * along;
            // Near the mouth the formula gives less than a metre (about 0.74 m at along = 2), so
            // the 1 m floor keeps close targets hittable.
            return (point - nearest).magnitude <= Mathf.Max(radius, FlameMinRadius);
        }

        private static bool Visible(Vector3 point, GameObject target)
        {
            if (s_blockMask == 0)
                s_blockMask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece");
            Vector3 delta = point - s_origin;
            // Shortening the ray by 0.2 m keeps the surface at the hit point itself from counting
            // as its own blocker.
            float distance = delta.magnitude - 0.2f;
            // A point within 0.2 m of the origin is accepted without a cast.
            if (distance <= 0f)
                return true;
            // RaycastNonAlloc returns hits in no particular order, so the loop below checks all of
            // them instead of stopping at the first.
            int count = Physics.RaycastNonAlloc(s_origin, delta.normalized, s_hits, distance, s_blockMask, QueryTriggerInteraction.Ignore);
            Transform dragon = s_ctrl != null ? s_ctrl.transform.root : null;
            for (int i = 0; i < count; i++)
            {
                Collider c = s_hits[i].collider;
                // Colliders on the creature's own hierarchy and on the target being tested are
                // ignored; any other solid hit blocks the flame.
                if (c.transform.root == dragon || Projectile.FindHitObject(c) == target)
                    continue;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// A ridden creature takes no backstab bonus.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    internal static class DragonBackstabPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Overwrites the backstab bonus with 1 before vanilla processes the hit, and only
            // while the controller reports the creature as ridden.
            if (hit != null && Dragon.DragonRideControl.TryGet(__instance, out Dragon.DragonRideControl ctrl) && ctrl.Ridden)
                hit.m_backstabBonus = 1f;
        }
    }

    /// <summary>
    /// While riding, pull the camera further back as speed builds (+6 at full speed factor),
    /// smoothed so it doesn't snatch.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraPosition))]
    internal static class DragonCameraDistancePatch
    {
        private const float CameraSpeedDistance = 6f;
        private const float SmoothTime = 1.2f;
        /// <summary>
        /// Current extra distance and SmoothDamp's velocity, kept between frames so the pull-back
        /// eases in and out over about 1.2 s.
        /// </summary>
        private static float s_extra;
        private static float s_extraVelocity;

        // __state keeps the unmodified distance so Finalizer can restore it
        private static void Prefix(GameCamera __instance, float dt, out float __state)
        {
            __state = __instance.m_distance;
            float target = 0f;
            Player player = Player.m_localPlayer;
            if (player != null && player.IsAttached())
            {
                // Example: a speed factor of 0.5 targets 0.5 × 6 = 3 m of extra distance; when
                // dismounted or on another saddle, the target is 0 and the extra eases back out.
                Dragon.DragonRideControl ctrl = Dragon.DragonRideControl.GetControl(player.GetDoodadController() as Sadle);
                if (ctrl != null)
                    target = ctrl.CameraSpeedFactor * CameraSpeedDistance;
            }
            // The dt floor keeps SmoothDamp from receiving a zero time step.
            s_extra = Mathf.SmoothDamp(s_extra, target, ref s_extraVelocity, SmoothTime, float.PositiveInfinity, Mathf.Max(dt, 0.0001f));
            // Snap the tail of the smoothing to zero
            if (s_extra < 0.001f)
                s_extra = 0f;
            __instance.m_distance += s_extra;
        }

        private static void Finalizer(GameCamera __instance, float __state)
        {
            // Restore after the camera used the distance, so the extra doesn't accumulate
            __instance.m_distance = __state;
        }
    }

    /// <summary>
    /// Notify the creature's controller when it takes off.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.TakeOff))]
    internal static class DragonTakeOffPatch
    {
        private static void Postfix(Character __instance)
        {
            // Runs after vanilla's take-off, so the controller sees the character already in its
            // take-off state.
            if (Dragon.DragonRideControl.TryGet(__instance, out Dragon.DragonRideControl ctrl))
                ctrl.OnTakeOff();
        }
    }

    /// <summary>
    /// A creature's landing goes through its controller instead of vanilla Land() -
    /// see DragonRideControl.RequestLanding.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Land))]
    internal static class DragonLandPatch
    {
        private static bool Prefix(Character __instance)
        {
            if (!Dragon.DragonRideControl.TryGet(__instance, out Dragon.DragonRideControl ctrl))
                return true;
            // Returning false skips vanilla Land entirely; the controller decides how and when the
            // landing happens.
            ctrl.RequestLanding();
            return false;
        }
    }

    /// <summary>
    /// Flight physics for a creature: on the owner, its controller runs the flight update,
    /// and vanilla's is skipped when the controller handled it.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateFlying))]
    internal static class DragonUpdateFlyingPatch
    {
        private static bool Prefix(Character __instance, float dt)
        {
            if (!Dragon.DragonRideControl.TryGet(__instance, out Dragon.DragonRideControl ctrl))
                return true;
            // Non-owners keep vanilla flight, and on the owner UpdateFlight's return value says
            // whether vanilla should be skipped.
            if (__instance.m_nview == null || !__instance.m_nview.IsOwner())
                return true;
            return !ctrl.UpdateFlight(dt);
        }
    }

    /// <summary>
    /// Replaces vanilla rotation for the creature. It aims at the look yaw when the character
    /// always rotates with the camera or is not moving, and at the move direction otherwise. The
    /// controller's TurnTowards then receives the attack-scaled turn speed, the base speed and dt,
    /// and its value becomes the method's result.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateRotation))]
    internal static class DragonUpdateRotationPatch
    {
        private static bool Prefix(Character __instance, float turnSpeed, float dt, ref float __result)
        {
            if (!Dragon.DragonRideControl.TryGet(__instance, out Dragon.DragonRideControl ctrl))
                return true;

            Quaternion desired = (__instance.AlwaysRotateCamera() || __instance.m_moveDir == Vector3.zero)
                ? __instance.m_lookYaw
                : Quaternion.LookRotation(__instance.m_moveDir);
            __result = ctrl.TurnTowards(desired.eulerAngles.y, turnSpeed * __instance.GetAttackSpeedFactorRotation(), turnSpeed, dt);
            return false;
        }
    }

    /// <summary>
    /// On the owner, the creature's controller takes over the body tilt: in flight it tilts
    /// the body itself, on the ground it may hold the tilt since the last ground touch.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateGroundTilt))]
    internal static class DragonGroundTiltPatch
    {
        /// <summary>
        /// The triple-underscore parameter is Harmony's injection of the private m_lastGroundTouch
        /// field.
        /// </summary>
        private static bool Prefix(Character __instance, float dt, float ___m_lastGroundTouch)
        {
            if (!Dragon.DragonRideControl.TryGet(__instance, out Dragon.DragonRideControl ctrl) || !__instance.m_nview.IsOwner())
                return true;
            if (__instance.m_flying)
                return !ctrl.UpdateGroundTilt(dt);
            // On the ground, vanilla tilt runs unless HoldGroundTilt, given the last ground-touch
            // time, reports that it is holding the tilt.
            return !ctrl.HoldGroundTilt(___m_lastGroundTouch);
        }
    }

    /// <summary>While flying, route the swimming update through the flight controller.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateSwimming))]
    internal static class DragonUpdateSwimmingPatch
    {
        private static bool Prefix(Character __instance, float dt)
        {
            // Only while flying; a creature that is actually swimming, and any non-owner, keep
            // vanilla swimming.
            if (!__instance.m_flying || !Dragon.DragonRideControl.TryGet(__instance, out Dragon.DragonRideControl ctrl))
                return true;
            if (__instance.m_nview == null || !__instance.m_nview.IsOwner())
                return true;
            return !ctrl.UpdateFlight(dt);
        }
    }

    /// <summary>
    /// Bracket UpdateMotion so the animator speed floats it writes can be adjusted
    /// (see <see cref="DragonAnimatorSpeeds"/>), then let the creature's controller follow up.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
    internal static class DragonUpdateMotionPatch
    {
        /// <summary>
        /// Begin must run before UpdateMotion so that the SetFloat calls it makes are adjusted, and
        /// the finalizer clears the state on every exit.
        /// </summary>
        private static void Prefix(Character __instance) => DragonAnimatorSpeeds.Begin(__instance);
        private static void Postfix(Character __instance, float dt)
        {
            // Runs after vanilla motion, so AfterMotion sees the values UpdateMotion just wrote.
            if (Dragon.DragonRideControl.TryGet(__instance, out Dragon.DragonRideControl ctrl))
                ctrl.AfterMotion(dt);
        }
        private static void Finalizer() => DragonAnimatorSpeeds.End();
    }

    /// <summary>See <see cref="DragonUpdateMotionPatch"/>.</summary>
    [HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetFloat), new System.Type[] { typeof(int), typeof(float) })]
    internal static class DragonAnimatorSpeeds
    {
        private static float s_factor = 1f;
        private static ZSyncAnimation s_zanim = null!;
        /// <summary>True while a riding player's own animator should read as idle even though the
        /// creature is walking (see <see cref="Begin"/>).</summary>
        private static bool s_riderPose;

        internal static void Begin(Character character)
        {
            if (Dragon.DragonRideControl.TryGet(character, out Dragon.DragonRideControl ctrl))
            {
                // Divide the forward speed by the creature's speed factor so the animation matches its pace
                s_factor = character.m_flying ? ctrl.FlySpeedFactor : ctrl.SpeedFactor;
                s_riderPose = false;
                // With a factor of exactly 1 no animator is captured, so the SetFloat prefix does
                // nothing; characters that match neither branch also leave s_zanim at null from
                // the last End.
                s_zanim = s_factor != 1f ? character.m_zanim : null!;
            }
            else if (character == Player.m_localPlayer
                && Player.m_localPlayer.GetDoodadController() is Sadle sadle
                && Dragon.DragonRideControl.IsDragonSadle(sadle))
            {
                // The rider keeps an idle riding pose: zero its own locomotion floats.
                s_riderPose = true;
                // s_factor is left as it is here, because the rider-pose branch in Prefix returns
                // before the division.
                s_zanim = character.m_zanim;
            }
        }

        internal static void End()
        {
            s_zanim = null!;
            s_riderPose = false;
        }

        private static void Prefix(ZSyncAnimation __instance, int hash, ref float value)
        {
            // Only the animator captured in Begin is touched, so SetFloat calls for other
            // characters during the same window stay vanilla.
            if (s_zanim == null || __instance != s_zanim)
                return;
            if (s_riderPose)
            {
                if (hash == Character.s_forwardSpeed || hash == Character.s_sidewaySpeed || hash == Character.s_turnSpeed)
                    value = 0f;
                return;
            }
            if (hash == Character.s_forwardSpeed)
                value /= s_factor;
        }
    }

    /// <summary>
    /// The ship HUD's wind indicator belongs to a ship. While a creature is flown (and no
    /// ship is controlled), show the creature's heading relative to the camera and the wind
    /// relative to the creature instead, with the ship's controls hidden.
    /// </summary>
    [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateShipHud))]
    internal static class DragonHudWindPatch
    {
        /// <summary>
        /// Set while the ship controls are hidden for a flight, so they are restored once, on the
        /// first HUD update after the flight ends.
        /// </summary>
        private static bool s_shipControlsHidden;

        private static bool Prefix(Hud __instance, Player player, float dt)
        {
            if (!IsDragonFlight(player, out Character character))
            {
                // Restore the ship controls hidden during the flight
                if (s_shipControlsHidden)
                {
                    __instance.m_shipControlsRoot.SetActive(true);
                    s_shipControlsHidden = false;
                }
                // Returning true leaves the ship HUD to vanilla when not flying a creature.
                return true;
            }
            // While the HUD is hidden the update is skipped, without running vanilla either.
            if (!__instance.IsVisible())
                return false;

            // Show the ship HUD without the ship's own controls
            if (!s_shipControlsHidden)
            {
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

            Transform ride = character.transform;
            Camera mainCamera = Utils.GetMainCamera();
            // The creature's forward direction is expressed in camera space and its yaw negated
            // for the UI's z rotation, so the arrow points up when the creature faces the way the
            // camera looks.
            float arrow = mainCamera == null ? 0f : -Utils.YawFromDirection(mainCamera.transform.InverseTransformDirection(ride.forward));
            // The same is done for the wind direction, measured against the creature's heading.
            float wind = EnvMan.instance == null ? 0f : -Utils.YawFromDirection(ride.InverseTransformDirection(EnvMan.instance.GetWindDir()));
            __instance.m_shipWindIndicatorRoot.localRotation = Quaternion.Euler(0f, 0f, arrow);
            __instance.m_shipWindIconRoot.localRotation = Quaternion.Euler(0f, 0f, wind);
            float windAngleFactor = 1f;
            if (EnvMan.instance != null)
            {
                // biting is 1 for wind blowing straight at the creature's front and -1 for wind
                // straight from behind.
                float biting = Vector3.Dot(EnvMan.instance.GetWindDir(), -ride.forward);
                // Example: a crosswind (biting 0) gives Lerp(0.7, 1, 1) = 1, a pure white icon; a
                // tailwind (biting -1) gives 0.7. As biting rises through 0.75–0.8 toward a
                // headwind, the second factor fades windAngleFactor toward 0, the plain wind icon colour.
                windAngleFactor = Mathf.Lerp(0.7f, 1f, 1f - Utils.Abs(biting)) * (1f - Utils.LerpStep(0.75f, 0.8f, biting));
            }
            __instance.m_shipWindIcon.color = Color.Lerp(Hud.s_shipWindIconColor, Color.white, windAngleFactor);
            return false;
        }

        private static bool IsDragonFlight(Player player, out Character character)
        {
            character = null!;
            // A controlled ship takes precedence
            if (player.GetControlledShip() != null)
                return false;
            if (!(player.GetDoodadController() is Sadle sadle) || Dragon.DragonRideControl.GetControl(sadle) == null)
                return false;
            character = sadle.m_character;
            // Riding a creature on the ground does not count; only a flying creature takes over
            // the wind display.
            return character != null && character.IsFlying();
        }
    }

    /// <summary>
    /// While riding a creature, replace the key hints with the creature's own panel;
    /// otherwise hide that panel and defer to the base game's hints.
    /// </summary>
    [HarmonyPatch(typeof(KeyHints), nameof(KeyHints.UpdateHints))]
    internal static class DragonKeyHintsPatch
    {
        private static bool Prefix(KeyHints __instance, bool __runOriginal)
        {
            Player player = Player.m_localPlayer;
            Sadle sadle = player != null ? player.GetDoodadController() as Sadle : null;
            // __runOriginal carries earlier prefixes' decision to skip. Returning it unchanged
            // keeps that decision, and the creature panel stays hidden whenever the player is not
            // riding a creature or hints shouldn't show.
            if (!__runOriginal || Dragon.DragonRideControl.GetControl(sadle) == null || !ShowsHints(__instance, player))
            {
                Dragon.DragonKeyHints.SetVisible(false, false);
                return __runOriginal;
            }
            // If the panel can't be built, the base game's hints are shown instead.
            if (!Dragon.DragonKeyHints.EnsureBuilt(__instance))
            {
                Dragon.DragonKeyHints.SetVisible(false, false);
                return __runOriginal;
            }
            __instance.DisableAll(); // disable every reference the original would have, so defaults can't peek out behind
            // The second argument says whether the creature is flying, so the panel can show the
            // flight bindings.
            Dragon.DragonKeyHints.SetVisible(true, sadle.m_character != null && sadle.m_character.IsFlying());
            return false;
        }

        /// <summary>
        /// Any of these conditions that hides hints in the base game also hides the creature panel.
        /// </summary>
        private static bool ShowsHints(KeyHints hints, Player player) => hints.m_keyHintsEnabled
            && !player.IsDead()
            && !Game.IsPaused()
            && (Chat.instance == null || !Chat.instance.IsChatDialogWindowVisible())
            && !InventoryGui.IsVisible()
            && (Hud.instance == null || !Hud.instance.m_radialMenu.Active)
            && !player.InPlaceMode();
    }

    /// <summary>
    /// Register a pathfinding agent for the creatures: a copy of the huge agent's settings
    /// with a 3 m radius.
    /// </summary>
    [HarmonyPatch(typeof(Pathfinding), nameof(Pathfinding.SetupAgents))]
    internal static class DragonPathAgentPatch
    {
        private const float Radius = 3f;
        private const Pathfinding.AgentType DragonAgent = (Pathfinding.AgentType)64;

        private static void Postfix(Pathfinding __instance)
        {
            // Runs after vanilla's agent setup and registers the new agent type with the HugeSize
            // agent's settings; the returned settings object then gets the smaller radius.
            Pathfinding.AgentSettings settings = __instance.AddAgent(DragonAgent, __instance.GetSettings(Pathfinding.AgentType.HugeSize));
            settings.m_build.agentRadius = Radius;
        }
    }

    /// <summary>
    /// Rider controls on a creature: jump/crouch/attack are repurposed as
    /// jump or hover/land/fire. Applies only while the local player rides a creature's saddle.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class DragonPlayerSetControlsPatch
    {
        private static bool s_attackHeld; // last frame's attack hold, for sending the release

        /// <summary>
        /// Runs before other SetControls prefixes, so they already see the flags this prefix
        /// clears.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(
            Player __instance,
            Vector3 movedir,
            ref bool attack,
            ref bool attackHold,
            ref bool secondaryAttack,
            ref bool secondaryAttackHold,
            bool blockHold,
            ref bool jump,
            ref bool crouch)
        {
            // Only the local player's own input is remapped.
            if (__instance != Player.m_localPlayer)
                return;

            Sadle sadle = __instance.GetDoodadController() as Sadle;
            Dragon.DragonRideControl ctrl = Dragon.DragonRideControl.GetControl(sadle);
            if (ctrl == null)
                return;

            bool flying = sadle.m_character != null && sadle.m_character.IsFlying();

            if (jump)
            {
                // Each consumed flag is cleared so the player doesn't also jump, crouch or attack
                // while mounted.
                jump = false;
                // Backward + jump while flying hovers
                if (flying && movedir.z < -0.5f)
                    ctrl.SendHover();
                else
                    ctrl.SendJump(flying);
            }

            if (crouch)
            {
                crouch = false;
                ctrl.SendLand();
            }

            if (attack)
            {
                attack = false;
                // In flight, or on the ground while blocking, a press fires the breath; otherwise
                // it fires the burst.
                ctrl.SendAttack(flying || blockHold ? "attack_breath" : "attack_fire_burst");
            }

            // The release is sent once, on the frame the hold changes from held to released.
            if (s_attackHeld && !attackHold)
                ctrl.SendAttackRelease();
            s_attackHeld = attackHold;
            // Vanilla's attackHold would keep re-firing the creature's primary attack for as long as it stays held
            attackHold = false;

            if (secondaryAttack)
            {
                secondaryAttack = false;
                ctrl.SendAttack("attack_bite");
            }

            secondaryAttackHold = false; // vanilla holds keep re-firing the creature's alt attack; primary hold is already stripped above
        }
    }

    /// <summary>
    /// Reset the player's ground contact when attaching to a creature.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.AttachStart))]
    internal static class DragonAttachStartPatch
    {
        private static void Postfix(Player __instance, GameObject colliderRoot)
        {
            if (colliderRoot != null && Dragon.DragonRideControl.TryGet(colliderRoot.GetComponent<Character>(), out _))
                __instance.ResetGroundContact();
        }
    }

    /// <summary>
    /// Saddle controls for a creature: the crosshair target is sent as the aim, and in flight
    /// the heading follows the rider's view (pitch clamped, smoothed) with a speed from
    /// the movement keys.
    /// </summary>
    [HarmonyPatch(typeof(Sadle), nameof(Sadle.ApplyControlls))]
    internal static class DragonSadleApplyControllsPatch
    {
        private const float DirectionSmoothing = 4f;
        /// <summary>
        /// Starts far away, but the first call still sends, because s_nextAimSendTime starts at 0
        /// and the time check fails.
        /// </summary>
        private static Vector3 s_lastSentAimTarget = new(float.MaxValue, 0f, 0f);
        private static float s_nextAimSendTime;
        private const float AimRayDistance = 80f;
        private static int s_aimRayMask;
        private static readonly RaycastHit[] s_aimHits = new RaycastHit[16];
        /// <summary>
        /// Smoothed flight heading; zero means "no previous heading", so the next target is taken
        /// directly.
        /// </summary>
        private static Vector3 s_smoothedDir;
        /// <summary>
        /// True after a frame that sent Run, so the next non-running frame steps down to Walk once.
        /// </summary>
        private static bool s_sprintSent;

        // Pitch limits for steering by the view
        private static float MinPitchDeg => -55f;
        private static float MaxPitchDeg => 45f;

        /// <summary>
        /// Feeds the local player's crosshair target to the creature, which steers its flame
        /// toward it. Resent when the aim moves or after 0.25 s. Called from ApplyControlls.
        /// </summary>
        private static void SendAim(Dragon.DragonRideControl ctrl)
        {
            Transform flame = ctrl.AimOrigin;
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (flame == null || cam == null)
                return;
            // Ignore hits closer than the flame origin along the view
            float minDist = Mathf.Max(0f, Vector3.Dot(flame.position - cam.position, cam.forward)) + 1f;
            Vector3 target = CrosshairTarget(cam.position, cam.forward, ctrl.transform.root, minDist);
            // Resent when the aim swings by 0.5° or more, or once 0.25 s has passed since the last
            // send.
            if (Vector3.Angle(s_lastSentAimTarget - cam.position, target - cam.position) < 0.5f && Time.time < s_nextAimSendTime)
                return;
            s_lastSentAimTarget = target;
            s_nextAimSendTime = Time.time + 0.25f;
            ctrl.SendAim(target);
        }

        /// <summary>
        /// The crosshair's world point - one ray from the camera against the geometry, nearest
        /// hit past the creature's own body.
        /// </summary>
        private static Vector3 CrosshairTarget(Vector3 camPos, Vector3 camFwd, Transform dragonRoot, float minDist)
        {
            // Built lazily on the first call; zero means not yet built.
            if (s_aimRayMask == 0)
                s_aimRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character", "character_net", "character_ghost", "character_noenv", "hitbox");
            int count = Physics.RaycastNonAlloc(camPos, camFwd, s_aimHits, AimRayDistance, s_aimRayMask, QueryTriggerInteraction.Ignore);
            float dist = AimRayDistance;
            Transform playerRoot = Player.m_localPlayer != null ? Player.m_localPlayer.transform.root : null;
            // Hits come back unordered, so the loop keeps the smallest qualifying distance,
            // skipping the creature, the local player and anything closer than minDist.
            for (int i = 0; i < count; i++)
            {
                Transform hitRoot = s_aimHits[i].collider.transform.root;
                if (hitRoot == dragonRoot || hitRoot == playerRoot || s_aimHits[i].distance < minDist)
                    continue;
                if (s_aimHits[i].distance < dist)
                    dist = s_aimHits[i].distance;
            }
            // With no qualifying hit the target is the point 80 m along the view.
            return camPos + camFwd * dist;
        }

        private static bool Prefix(Sadle __instance, Vector3 moveDir, Vector3 lookDir, bool run, bool block)
        {
            Dragon.DragonRideControl ctrl = Dragon.DragonRideControl.GetControl(__instance);
            if (ctrl == null)
                return true;

            // The aim is sent on every call, on the ground as well as in flight.
            SendAim(ctrl);
            Character character = __instance.m_character;
            if (character == null || !character.IsFlying())
            {
                // On the ground the smoothing and sprint state are reset so the next flight starts
                // fresh, and vanilla saddle controls run.
                s_smoothedDir = Vector3.zero;
                s_sprintSent = false;
                return true;
            }

            if (Player.m_localPlayer == null)
                return false;

            ctrl.SendJumpHeld();
            bool wantsPitch = moveDir.z > 0.5f || run || block; // forward, run or block steer toward the view
            ctrl.SendSteering(wantsPitch);

            if (ctrl.IsControlLocked)
            {
                // While control is locked, keep the creature's current heading
                s_smoothedDir = character.transform.forward;
                // Storing the creature's heading lets smoothing resume from it when the lock ends,
                // instead of from a stale direction.
                return false;
            }

            Vector3 dir = Vector3.zero;
            if (wantsPitch)
            {
                // Project onto the horizontal plane, then rotate by the clamped pitch of the view
                Vector3 yawPlane = lookDir;
                yawPlane.y = 0f;
                if (yawPlane.sqrMagnitude < 0.0001f)
                    yawPlane = character.transform.forward;
                yawPlane.Normalize();
                // Example: looking 70° up clamps to 45°, giving a heading of half horizontal view
                // direction and half up, each weighted by 0.707.
                float pitchDeg = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(lookDir.normalized.y, -1f, 1f)) * Mathf.Rad2Deg, MinPitchDeg, MaxPitchDeg);
                float pitchRad = pitchDeg * Mathf.Deg2Rad;
                Vector3 target = (yawPlane * Mathf.Cos(pitchRad) + Vector3.up * Mathf.Sin(pitchRad)).normalized;
                if (s_smoothedDir == Vector3.zero)
                    s_smoothedDir = target;
                // Frame-rate independent easing: at 60 fps t ≈ 0.065 per frame, and after one
                // second about 98% of the gap (1 − e^-4) is closed.
                float t = 1f - Mathf.Exp(-DirectionSmoothing * Time.deltaTime);
                s_smoothedDir = Vector3.Slerp(s_smoothedDir, target, t).normalized;
                dir = s_smoothedDir;
            }
            else
            {
                // Coasting: maintain current heading exactly
                Vector3 current = character.transform.forward;
                s_smoothedDir = current;
                current.y = 0f;
                // If the creature points straight up or down, dir stays zero.
                if (current.sqrMagnitude > 0.0001f)
                    dir = current.normalized;
            }

            Sadle.Speed speed;
            // Pulling back stops, run sprints, and forward or the first frame after a sprint
            // walks; otherwise the speed is left unchanged.
            if (moveDir.z < -0.5f)
                speed = Sadle.Speed.Stop;
            else if (run)
                speed = Sadle.Speed.Run;
            else if (moveDir.z > 0.5f || s_sprintSent)
                speed = Sadle.Speed.Walk; // after running, step back down to walking
            else
                speed = Sadle.Speed.NoChange;
            // Example: a frame with run sends Run and sets the flag; the next frame without keys
            // sends Walk and clears it; the frame after sends NoChange.
            s_sprintSent = speed == Sadle.Speed.Run;

            float factor = Player.m_localPlayer.GetSkills().GetSkillFactor(Skills.SkillType.Ride);
            // Replaces vanilla's control send, passing the heading, the speed as an int and the
            // rider's Ride skill factor.
            __instance.m_nview.InvokeRPC("Controls", dir, (int)speed, factor);
            return false;
        }
    }

    /// <summary>Dragon spawners use a spawn distance of 30.</summary>
    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Awake))]
    internal static class DragonSpawnDistancePatch
    {
        /// <summary>
        /// Low priority runs this after other postfixes, so its value of 30 is the one that stays.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(SpawnSystem __instance)
        {
            // If the dragon is not registered, the spawners are left untouched.
            if (Dragon.DragonCreature.Prefab == null)
                return;
            foreach (SpawnSystemList list in __instance.m_spawnLists)
                foreach (SpawnSystem.SpawnData spawn in list.m_spawners)
                    if (spawn.m_prefab == Dragon.DragonCreature.Prefab)
                        spawn.m_spawnDistance = Dragon.DragonCreature.SpawnDistance;
        }
    }
}
