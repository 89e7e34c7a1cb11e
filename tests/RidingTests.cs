/*
 * Tests riding on the ground: seating and reins, walk and run speeds scaled by level, stamina use,
 * key hints, HUD and camera, eating, chopping bushes, stagger, and the pathfinding agent. Each
 * test spawns its dragon at its own x position so dragons from earlier tests, which stay in the
 * shared world, do not interfere. Input is sent once through SetControls and the world is then
 * ticked. Tests dismount with OnUseStop before destroying the dragon.
 */
using System.Linq;
using Dragonlands.Dragon;
using UnityEngine;
using Xunit;

namespace Dragonlands.Tests;

public class RidingTests
{
    [Fact]
    public void MountingSeatsTheRiderAndDrawsTheReinsUntilDismount()
    {
        Humanoid dragon = HostWorld.SpawnDragon(new Vector3(100f, 0f, 0f), tamed: true);
        Player rider = HostWorld.Mount(dragon);
        // Two ticks let the saddle seat the rider before the positions are compared.
        HostWorld.Tick(2);

        Transform seat = dragon.GetComponent<Tameable>().m_saddle.m_attachPoint;
        Assert.Equal(seat.position, rider.transform.position);
        var reins = rider.GetComponent<DragonReinsLine>();
        Assert.NotNull(reins);
        Assert.True(rider.GetComponentInChildren<LineRenderer>().positionCount > 0);

        dragon.GetComponent<Tameable>().m_saddle.OnUseStop(rider);
        // Object.Destroy takes effect at the end of a frame, so one tick has to pass before the
        // reins component and line read as null.
        HostWorld.Tick(1);
        Assert.Null(rider.GetComponent<DragonReinsLine>());
        Assert.Null(rider.GetComponentInChildren<LineRenderer>());
        Object.Destroy(dragon.gameObject);
    }

    /// <summary>
    /// The flags go to the jump, crouch and run positions of SetControls.
    /// </summary>
    private static void Input(Player rider, Vector3 move, bool run = false, bool jump = false, bool crouch = false) =>
        rider.SetControls(move, false, false, false, false, false, false, jump, crouch, run, false);

    /// <summary>
    /// Reads the forward-speed parameter that the animator is driven by.
    /// </summary>
    private static float Forward(Character character) => character.m_animator.GetFloat(Character.s_forwardSpeed);

    [Fact]
    public void RiderInputWalksAndRunsTheDragonAtItsStarSpeedOnly()
    {
        // At level 2 the speed factor is 1.075, so a walk at base speed 2 gives 2 × 1.075 = 2.15.
        Humanoid dragon = HostWorld.SpawnDragon(new Vector3(200f, 0f, 0f), tamed: true, level: 2);
        Humanoid second = HostWorld.SpawnDragon(new Vector3(200f, 0f, 30f), tamed: true); // spawned later, not ridden
        Player rider = HostWorld.Mount(dragon);
        rider.m_lookDirInput = Vector3.right;

        Input(rider, Vector3.forward);
        HostWorld.Tick(60);
        Assert.Equal(2f * 1.075f, dragon.m_currentVel.magnitude, 0.05f);
        Assert.True(dragon.transform.position.x > 202f);
        Assert.True((second.transform.position - new Vector3(200f, 0f, 30f)).magnitude < 0.05f); // only the ridden one answers
        Assert.Equal((0.9f, 0.8f), (dragon.transform.Find("Visual").localScale.x, second.transform.Find("Visual").localScale.x)); // sized by their stars
        // Dividing by the level factor gives the animator's value, 2.15 / 1.075 = 2, so the walk
        // animation plays at its base rate.
        Assert.Equal(Vector3.Dot(dragon.m_currentVel, dragon.transform.forward) / 1.075f, Forward(dragon), 0.01f);
        // The seated rider's own animator shows no forward speed.
        Assert.Equal(0f, Forward(rider));

        Input(rider, Vector3.forward, run: true);
        HostWorld.Tick(60);
        // The run at base speed 4 gives 4 × 1.075 = 4.3.
        Assert.Equal(4f * 1.075f, dragon.m_currentVel.magnitude, 0.05f);
        rider.m_lookDirInput = Vector3.forward; // a sideways key stops the run and turns it in place toward the view
        Input(rider, Vector3.right);
        HostWorld.Tick(60);
        Assert.Equal(0f, dragon.m_currentVel.magnitude, 0.05f);
        Assert.True(Vector3.Angle(Vector3.forward, dragon.transform.forward) < 1f);

        // The back key gives no reverse movement: the dragon stands still.
        Input(rider, Vector3.back);
        HostWorld.Tick(60);
        Assert.Equal(0f, dragon.m_currentVel.magnitude, 0.05f);

        // Anyone else walks, turns and animates as the host has it.
        var other = new GameObject("Boar", typeof(ZNetView), typeof(Rigidbody));
        new GameObject("Visual", typeof(Animator)).transform.SetParent(other.transform, false);
        other.AddComponent<ZSyncAnimation>();
        other.transform.position = new Vector3(230f, 0f, 0f);
        // A plain Character with no dragon parts checks that ordinary movement keeps base speed 2,
        // faces 90° toward +x and reports an unscaled animator forward of 2.
        Character boar = other.AddComponent<Character>();
        boar.SetMoveDir(Vector3.right);
        HostWorld.Tick(60);
        Assert.Equal(2f, boar.m_currentVel.magnitude, 0.05f);
        Assert.Equal(90f, boar.transform.eulerAngles.y, 0.05f);
        Assert.Equal(2f, Forward(boar), 0.05f);

        dragon.GetComponent<Tameable>().m_saddle.OnUseStop(rider);
        Object.Destroy(other);
        Object.Destroy(dragon.gameObject);
        Object.Destroy(second.gameObject);
    }

    [Fact]
    public void RunningSpendsMountStaminaAndAnExhaustedMountWalksUntilRested()
    {
        // Level 3 has factor 1, so the speeds below are the base 2 and 4.
        Humanoid dragon = HostWorld.SpawnDragon(new Vector3(300f, 0f, 0f), tamed: true, level: 3);
        Player rider = HostWorld.Mount(dragon);
        Sadle saddle = dragon.GetComponent<Tameable>().m_saddle;
        saddle.SetStamina(5f);

        Input(rider, Vector3.forward, run: true);
        HostWorld.Tick(20);
        // 20 ticks are 0.4 s; going from 5 to 1 stamina means running drains 10 per second.
        Assert.Equal(1f, saddle.GetStamina(), 0.01f);
        HostWorld.Tick(60);
        Assert.Equal(0f, saddle.GetStamina());
        // With stamina at 0, the run input only walks, at 2.
        Assert.Equal(2f, dragon.m_currentVel.magnitude, 0.05f);
        Assert.Equal(1f, dragon.transform.Find("Visual").localScale.x);

        Input(rider, Vector3.back);
        HostWorld.Tick(50);
        // One second of standing refills from 0 to 10, after which the run at 4 works again.
        Assert.Equal(10f, saddle.GetStamina(), 0.01f);
        Input(rider, Vector3.forward, run: true);
        HostWorld.Tick(30);
        Assert.Equal(4f, dragon.m_currentVel.magnitude, 0.05f);

        saddle.OnUseStop(rider);
        Object.Destroy(dragon.gameObject);
    }

    [Fact]
    public void KeyHintsHudAndCameraFollowTheRiddenDragonOnly()
    {
        // The UI, HUD and camera exist before the dragon is spawned and mounted, so the riding
        // code finds them.
        var ui = new GameObject("UI");
        KeyHints hints = ui.AddComponent<KeyHints>();
        Hud hud = ui.AddComponent<Hud>();
        GameCamera camera = new GameObject("GameCamera").AddComponent<GameCamera>();
        Humanoid dragon = HostWorld.SpawnDragon(new Vector3(400f, 0f, 0f), tamed: true);
        // The player stands 20 m away without mounting, so no ride hints are expected.
        Player rider = HostWorld.LocalPlayer(new Vector3(420f, 0f, 0f));
        HostWorld.Tick(1);
        Assert.Null(GameObject.Find("M2Dragon_RideHints"));
        Assert.True(hints.m_combatHints.activeSelf);

        HostWorld.Mount(dragon);
        HostWorld.Tick(1);
        Transform panel = GameObject.Find("M2Dragon_RideHints").transform;
        // Collects the label of each active row under the keyboard panel, in child order.
        string[] Shown() => panel.Find("Keyboard").Cast<Transform>().Where(r => r.gameObject.activeSelf)
            .Select(r => r.Find("Text").GetComponent<TMPro.TMP_Text>().text).ToArray();
        Assert.Equal(new[] { "Take off", "Fire burst", "Fire breath", "Bite", "Dismount" }, Shown());
        Assert.False(hints.m_combatHints.activeSelf);
        Assert.False(hud.m_shipHudRoot.activeSelf);
        // Calling the camera once lets it pick up the mounted distance of 4.
        camera.GetCameraPosition(0.02f, out Vector3 grounded, out _);
        Assert.Equal(4f, camera.m_distance);

        rider.m_lookDirInput = Vector3.forward;
        ZInput.Held.Add("Jump");
        Input(rider, Vector3.zero, jump: true);
        // Holding jump for 80 ticks (1.6 s) gets the dragon airborne, and the hints switch to the
        // seven flight rows.
        HostWorld.Tick(80);
        ZInput.Held.Remove("Jump");
        Assert.Equal(new[] { "Flap / climb", "Sprint", "Brake", "Hover", "Land", "Fire breath", "Dismount" }, Shown());
        Assert.True(hud.m_shipHudRoot.activeSelf);
        // In flight the ship HUD root is shown but its controls root is hidden; dismounting
        // reverses both.
        Assert.False(hud.m_shipControlsRoot.activeSelf);

        dragon.GetComponent<Tameable>().m_saddle.OnUseStop(rider);
        HostWorld.Tick(1);
        // The panel is kept but deactivated, which is why the reference taken earlier still works.
        Assert.False(panel.gameObject.activeSelf);
        Assert.False(hud.m_shipHudRoot.activeSelf);
        Assert.True(hud.m_shipControlsRoot.activeSelf);
        Object.Destroy(ui);
        Object.Destroy(camera.gameObject);
        Object.Destroy(dragon.gameObject);
    }

    [Fact]
    public void ARiddenStandingDragonEatsItsFoodInReachOnly()
    {
        Humanoid dragon = HostWorld.SpawnDragon(new Vector3(900f, 0f, 0f), tamed: true);
        Player rider = HostWorld.Mount(dragon);
        GameObject Meat(Vector3 at) => Object.Instantiate(ObjectDB.instance.GetItemPrefab("LoxMeat"), at, Quaternion.identity);
        // The near meat lies about 1.41 m away and the far meat 4 m away, which is still inside
        // the AI's 5 m search.
        GameObject near = Meat(new Vector3(901f, 0f, 1f)), far = Meat(new Vector3(900f, 0f, 4f)); // the AI would search 5 m
        HostWorld.Tick(5);
        // A destroyed Unity object converts to false, so this checks that the near meat was eaten
        // within five ticks.
        Assert.False(near);
        Assert.True(far);

        dragon.GetComponent<Tameable>().m_saddle.OnUseStop(rider);
        Object.Destroy(far);
        Object.Destroy(dragon.gameObject);
    }

    private static Destructible Bush(Vector3 at)
    {
        var bush = new GameObject("Bush");
        bush.transform.position = at;
        // DropOnDestroyed is added before Destructible, so the bush's drops can be counted.
        bush.AddComponent<DropOnDestroyed>();
        return bush.AddComponent<Destructible>();
    }

    [Fact]
    public void ARiddenRunningDragonChopsBushesWithoutDropsAndAnUnriddenOneDoesNot()
    {
        Humanoid dragon = HostWorld.SpawnDragon(new Vector3(500f, 0f, 0f), tamed: true);
        Destructible spared = Bush(new Vector3(500f, 0f, 3f));
        var drops = spared.GetComponent<DropOnDestroyed>();
        dragon.SetRun(true);
        HostWorld.Tick(2);
        Assert.True(spared);
        // An unridden running dragon leaves the bush standing and keeps its run-damage object
        // inactive.
        Assert.False(dragon.GetComponent<MovementDamage>().m_runDamageObject.activeSelf);

        Player rider = HostWorld.Mount(dragon);
        Input(rider, Vector3.forward, run: true);
        HostWorld.Tick(2);
        Assert.False(spared);
        // The ridden run destroys the bush 3 m ahead within two ticks and drops nothing.
        Assert.Equal(0, drops.m_dropped);

        // Anyone else's chop still drops.
        Destructible other = Bush(new Vector3(600f, 0f, 0f));
        drops = other.GetComponent<DropOnDestroyed>();
        var hit = new HitData();
        hit.m_damage.m_damage = 5f;
        hit.SetAttacker(rider);
        other.Damage(hit);
        // A hit whose attacker is the rider himself still drops once, so only the dragon's chop
        // drops nothing.
        Assert.Equal(1, drops.m_dropped);

        dragon.GetComponent<Tameable>().m_saddle.OnUseStop(rider);
        Object.Destroy(dragon.gameObject);
    }

    [Fact]
    public void TheDragonStaggersInPlaceOnTheGroundNotInFlightAndGetsItsOwnPathAgent()
    {
        Humanoid dragon = HostWorld.SpawnDragon(new Vector3(700f, 0f, 0f), tamed: false);
        var animator = dragon.m_animator;
        dragon.Stagger(Vector3.right * 5f);
        // On the ground a stagger sets the trigger but leaves no horizontal velocity.
        Assert.Equal(Vector3.zero, new Vector3(dragon.m_body.linearVelocity.x, 0f, dragon.m_body.linearVelocity.z));
        Assert.True(animator.GetBool("stagger"));
        // Resetting the trigger lets the flying case below show that no new trigger was set.
        animator.ResetTrigger("stagger");
        dragon.m_flying = true;
        dragon.Stagger(Vector3.right * 5f);
        Assert.False(animator.GetBool("stagger"));

        Player player = HostWorld.LocalPlayer(new Vector3(800f, 0f, 0f));
        player.m_body.linearVelocity = Vector3.zero;
        player.Stagger(Vector3.right * 5f);
        // The player is still pushed by the full 5 along x.
        Assert.Equal(5f, player.m_body.linearVelocity.x);

        var pathfinding = new GameObject("Pathfinding").AddComponent<Pathfinding>();
        // The agent type cast from 64 gets a radius of 3, larger than HugeSize's 2.
        Assert.Equal(3f, pathfinding.GetSettings((Pathfinding.AgentType)64).m_build.agentRadius);
        Assert.Equal(2f, pathfinding.GetSettings(Pathfinding.AgentType.HugeSize).m_build.agentRadius);
        Object.Destroy(pathfinding.gameObject);
        Object.Destroy(dragon.gameObject);
    }
}
