/*
 * Harmony prefixes take over parts of the saddle for creatures that have a dragon ride control,
 * and leave every other saddle to vanilla. The riding prefix picks one case per call: fall through
 * to vanilla, hold still and eat on the ground, turn toward a blocked head's direction, or steer
 * flight. The stamina prefix skips vanilla stamina in flight, because the riding prefix updates
 * flight stamina itself.
 */
using HarmonyLib;
using UnityEngine;

namespace Dragonlands.Patches;

// Replaces Sadle.UpdateRiding for dragons. Airborne, the rider's control direction becomes the
// look direction and the run setting; grounded without input, the dragon holds still and eats
// food in reach. Everything else falls through to the vanilla method.
[HarmonyPatch(typeof(Sadle), "UpdateRiding")]
internal static class DragonSadleUpdateRidingPatch
{
    /// <summary>
    /// Returning true runs the vanilla UpdateRiding. Returning false skips it, and __result then
    /// stands as its return value.
    /// </summary>
    private static bool Prefix(Sadle __instance, float dt, ref bool __result)
    {
        Dragon.DragonRideControl c = Dragon.DragonRideControl.GetControl(__instance);
        if (c == null)
            return true;

        Character ch = __instance.m_character;
        if (ch == null)
            return true;

        //only an active seat on a tamed dragon with a valid rider steers
        if (!__instance.isActiveAndEnabled || !ch.IsTamed() || !__instance.HaveValidUser())
        {
            CalmUnderRider(__instance.m_monsterAI, false);
            return true;
        }

        CalmUnderRider(__instance.m_monsterAI, true);

        //grounded — hold still unless the player is asking to move
        if (!ch.IsFlying())
        {
            // A Stop speed and a zero control vector both count as no input. For example, a rider
            // with Walk selected but no direction held still gets a dragon that holds still.
            if (__instance.m_speed == Sadle.Speed.Stop || __instance.m_controlDir.magnitude == 0f)
            {
                HoldStill(__instance, ch);
                EatInReach(__instance, ch, dt);
                __result = true;
                return false;
            }

            //turning and unblocked moves are left to the vanilla walk; a blocked head only
            //turns the body toward the control direction
            if (__instance.m_speed == Sadle.Speed.Turn || !c.HeadBlocked())
                return true;

            HoldStill(__instance, ch);
            __instance.m_monsterAI.LookTowards(__instance.m_controlDir);
            __result = true;
            return false;
        }

        //airborne with nothing steering, or with the controls locked — hold still
        if (c.IsControlLocked || __instance.m_controlDir.magnitude == 0f)
        {
            HoldStill(__instance, ch);
            __result = true;
            return false;
        }

        c.UpdateFlightStamina(__instance, dt);

        //the control direction steers the flight; run speed flies fast
        bool run = __instance.m_speed == Sadle.Speed.Run;
        Vector3 dir = __instance.m_controlDir.normalized;
        ch.SetLookDir(dir, 0f);
        ch.SetMoveDir(Vector3.zero);
        ch.SetRun(run);

        //keep the base AI's own movement randomization away from the flight move direction
        __instance.m_monsterAI.ResetRandomMovement();
        __result = true;
        return false;
    }

    /// <summary>
    /// While the dragon is ridden, the AI is un-alerted and made unalertable; once unridden, it
    /// becomes alertable again. Each branch writes only when the flag differs, so calling this
    /// every frame changes nothing.
    /// </summary>
    private static void CalmUnderRider(MonsterAI ai, bool ridden)
    {
        if (ai == null)
            return;
        if (ridden && ai.m_canBeAlerted)
        {
            ai.SetAlerted(false);
            ai.m_canBeAlerted = false;
        }
        else if (!ridden && !ai.m_canBeAlerted)
            ai.m_canBeAlerted = true;
    }

    private static void HoldStill(Sadle sadle, Character character)
    {
        sadle.m_monsterAI.StopMoving();
        character.SetRun(false);
        sadle.m_monsterAI.ResetRandomMovement();
    }

    //the ridden stand-in for the AI's own eating: food within consume range is eaten while the
    //dragon stands still under its rider
    private static void EatInReach(Sadle sadle, Character character, float dt)
    {
        MonsterAI ai = sadle.m_monsterAI;

        //a consume target outside reach is dropped so the dragon does not walk toward it
        ItemDrop target = ai.m_consumeTarget;
        // The distance is measured on the XZ plane, so height differences do not count. A target
        // exactly at consume range is also dropped.
        if (target != null && Utils.DistanceXZ(target.transform.position, character.transform.position) >= ai.m_consumeRange)
            ai.m_consumeTarget = null;

        //search for food only within reach, then restore the search range
        float savedSearchRange = ai.m_consumeSearchRange;
        // The swap lasts for this one call only, so the AI's own unridden eating keeps its
        // configured search range.
        ai.m_consumeSearchRange = ai.m_consumeRange;
        ai.UpdateConsumeItem(character as Humanoid, dt);
        ai.m_consumeSearchRange = savedSearchRange;
    }
}

// Vanilla saddle stamina is skipped while a dragon flies; flight stamina is updated in UpdateRiding.
[HarmonyPatch(typeof(Sadle), "UpdateStamina")]
internal static class DragonSadleUpdateStaminaPatch
{
    /// <summary>
    /// Returns true, letting vanilla stamina run, for saddles without a dragon control, for a
    /// saddle with no character, and for a dragon on the ground.
    /// </summary>
    private static bool Prefix(Sadle __instance)
    {
        if (Dragon.DragonRideControl.GetControl(__instance) == null)
            return true;
        Character ch = __instance.m_character;
        return ch == null || !ch.IsFlying();
    }
}
