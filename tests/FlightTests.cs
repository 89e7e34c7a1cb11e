using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dragonlands.Dragon;
using UnityEngine;
using Xunit;

namespace Dragonlands.Tests;

public class FlightTests
{
    public FlightTests()
    {
        ZInput.Held.Clear();
        if (Player.m_localPlayer?.GetDoodadController() is Sadle saddle) saddle.OnUseStop(Player.m_localPlayer);
    }

    private static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

    private static DragonTakeoffLanding Landing(Character dragon) => Field<DragonTakeoffLanding>(dragon.GetComponent<DragonRideControl>(), "_landing");

    /// <summary>The rider's input for the given frames, one SetControls per frame as the host sends it.</summary>
    private static void Ride(Player rider, int frames, Vector3 move, bool jump = false, bool crouch = false)
    {
        for (int i = 0; i < frames; i++)
        {
            rider.SetControls(move, false, false, false, false, false, false, jump && i == 0, crouch && i == 0, false, false);
            HostWorld.Tick(1);
        }
    }

    /// <summary>Mounted on the ground at x, the rider holds jump until the take-off has ended.</summary>
    private static (Humanoid, Player, Sadle) TakeOff(float x)
    {
        Humanoid dragon = HostWorld.SpawnDragon(new Vector3(x, 0f, 0f), tamed: true);
        Player rider = HostWorld.Mount(dragon);
        rider.m_lookDirInput = Vector3.forward;
        HostWorld.Tick(5);
        ZInput.Held.Add("Jump");
        Ride(rider, 80, Vector3.zero, jump: true);
        return (dragon, rider, dragon.GetComponent<Tameable>().m_saddle);
    }

    private static void Done(Humanoid dragon, Player rider, Sadle saddle)
    {
        ZInput.Held.Remove("Jump");
        saddle.OnUseStop(rider);
        HostWorld.Tick(1);
        Object.Destroy(dragon.gameObject);
    }

    [Fact]
    public void HeldJumpTakesOffThroughTheTakeoffAnimationAndLeavesTheDragonFlying()
    {
        Humanoid dragon = HostWorld.SpawnDragon(new Vector3(1000f, 0f, 0f), tamed: true);
        Player rider = HostWorld.Mount(dragon);
        Sadle saddle = dragon.GetComponent<Tameable>().m_saddle;
        DragonTakeoffLanding landing = Landing(dragon);
        HostWorld.Tick(5);
        Random.InitState(55); // the idle growl stays silent and the second take-off rolls a roar

        // Jump held only briefly: the release drops the take-off during its lock, and the dragon falls back.
        ZInput.Held.Add("Jump");
        Ride(rider, 20, Vector3.zero, jump: true);
        Assert.True(dragon.IsFlying() && landing.IsControlLocked && dragon.transform.position.y > 0.5f);
        ZInput.Held.Remove("Jump");
        Ride(rider, 100, Vector3.zero);
        Assert.False(dragon.IsFlying());
        Assert.Equal(0f, dragon.transform.position.y, 2);

        int roars = Object.FindObjectsOfType<ZSFX>().Count(s => s.name == DragonCreature.RoarSfx.name + "(Clone)");
        ZInput.Held.Add("Jump");
        Ride(rider, 1, Vector3.zero, jump: true);
        Assert.True(dragon.IsFlying() && landing.IsControlLocked && landing.InTakeoff);
        Assert.Equal(Sadle.Speed.Walk, saddle.m_speed);
        Ride(rider, 40, Vector3.zero);
        Assert.Equal(roars + 1, Object.FindObjectsOfType<ZSFX>().Count(s => s.name == DragonCreature.RoarSfx.name + "(Clone)"));
        // The hold climbs on the take-off clip's lift while the controls stay locked.
        Assert.True(landing.IsControlLocked);
        Assert.InRange(dragon.transform.position.y, 3f, 6f);
        Assert.InRange(dragon.m_body.linearVelocity.y, 8f, 10f);
        Ride(rider, 40, Vector3.zero);
        // TakeoffDone (1.4 s) unlocks before the 3 s limit; leaving the Takeoff state ends the take-off.
        Assert.False(landing.IsControlLocked);
        Assert.False(landing.InTakeoff);
        Assert.True(dragon.IsFlying());
        Assert.InRange(dragon.transform.position.y, 10f, 13f);
        Done(dragon, rider, saddle);
    }

    [Fact]
    public void FlappingClimbsAndPaysStaminaGlidingSinksAndTheRiderSteers()
    {
        (Humanoid dragon, Player rider, Sadle saddle) = TakeOff(1100f);
        DragonFlightModel flight = Field<DragonFlightModel>(dragon.GetComponent<DragonRideControl>(), "_flight");

        // Jump held: climb flaps, 2.5 stamina per wing beat of 0.8 s.
        float y = dragon.transform.position.y, stamina = saddle.GetStamina();
        Ride(rider, 160, Vector3.forward);
        Assert.True(dragon.transform.position.y > y + 5f);
        Assert.Equal(stamina - 2.5f * 4, saddle.GetStamina(), 1);

        // Released: level with the view, the dragon glides, sinking slowly and holding its speed.
        ZInput.Held.Remove("Jump");
        Ride(rider, 100, Vector3.forward);
        y = dragon.transform.position.y;
        Ride(rider, 100, Vector3.forward);
        Assert.InRange(y - dragon.transform.position.y, 0.5f, 3f);
        Assert.InRange(flight.FlySpeed, 7f, 12f);
        // Zero input holds the heading; the wind sound follows the airspeed.
        Vector3 heading = dragon.transform.forward;
        Ride(rider, 50, Vector3.zero);
        Assert.True(Vector3.Angle(heading, dragon.transform.forward) < 1f);
        AudioSource wind = dragon.GetComponentsInChildren<AudioSource>().Single(s => s.name == "M2Dragon_WindSound");
        Assert.True(wind.isPlaying);
        Assert.Equal(Mathf.InverseLerp(4f, 32f, flight.FlySpeed), wind.volume, 1);

        // Looking right and up steers: the body yaws toward the view and the nose comes up.
        rider.m_lookDirInput = new Vector3(1f, 0.5f, 0f).normalized;
        Ride(rider, 25, Vector3.forward);
        Assert.True(dragon.m_currentTurnVel > 0.05f && dragon.transform.forward.y > 0.1f);
        Ride(rider, 150, Vector3.forward);
        Assert.True(dragon.transform.forward.x > 0.8f);

        // Flap stamina spent low over the ground: the beat is refused and an approach begins.
        rider.m_lookDirInput = new Vector3(1f, -0.8f, 0f).normalized;
        for (int i = 0; i < 500 && dragon.transform.position.y > 7f; i++) Ride(rider, 1, Vector3.forward);
        saddle.SetStamina(1f);
        ZInput.Held.Add("Jump");
        Ride(rider, 1, Vector3.zero, jump: true);
        Ride(rider, 2, Vector3.zero);
        Assert.Equal(1f, saddle.GetStamina());
        Assert.Equal(LandingPhase.Approach, Landing(dragon).Phase);
        Done(dragon, rider, saddle);
    }

    [Fact]
    public void CrouchBringsTheRiddenDragonDownThroughApproachRoundOutAndFlare()
    {
        Random.InitState(5); // the flare rolls a roaring landing
        (Humanoid dragon, Player rider, Sadle saddle) = TakeOff(1200f);
        int roars = Object.FindObjectsOfType<ZSFX>().Count(s => s.name == DragonCreature.RoarSfx.name + "(Clone)");
        DragonTakeoffLanding landing = Landing(dragon);
        ZInput.Held.Remove("Jump");
        Ride(rider, 50, Vector3.forward);

        // Character.Land goes to the dragon's landing; a second request during one changes nothing.
        dragon.Land();
        Assert.Equal(LandingPhase.Approach, landing.Phase);
        Assert.True(dragon.IsFlying());
        var phases = new List<LandingPhase>();
        for (int i = 0; i < 600 && dragon.IsFlying(); i++)
        {
            Ride(rider, 1, Vector3.zero, crouch: i == 10);
            if (phases.Count == 0 || phases[^1] != landing.Phase) phases.Add(landing.Phase);
        }
        Assert.Equal(new[] { LandingPhase.Approach, LandingPhase.RoundOut, LandingPhase.Flare, LandingPhase.None }, phases);
        Assert.Equal(roars + 1, Object.FindObjectsOfType<ZSFX>().Count(s => s.name == DragonCreature.RoarSfx.name + "(Clone)"));
        Assert.False(dragon.IsFlying());
        Assert.Equal(Sadle.Speed.Stop, saddle.m_speed);
        Assert.InRange(dragon.transform.position.y, 0f, 0.9f);

        // Back to walking: on the ground, a crouch does not start another landing, and forward walks.
        Ride(rider, 20, Vector3.zero, crouch: true);
        Assert.True(dragon.IsOnGround());
        Assert.Equal(LandingPhase.None, landing.Phase);
        float z = dragon.transform.position.z;
        Ride(rider, 50, Vector3.forward);
        Assert.True(dragon.transform.position.z > z + 1f);
        Assert.InRange(dragon.transform.position.y, -0.01f, 0.2f);
        Done(dragon, rider, saddle);
    }

    [Fact]
    public void ALoadedGlideTouchesDownOnGroundContactAndTheLandedDragonFallsFromALedge()
    {
        // A plateau 2 high along the glide, its side edge 4 right of the course.
        var plateau = new GameObject("plateau").AddComponent<BoxCollider>();
        plateau.size = new Vector3(8f, 2f, 100f);
        plateau.transform.position = new Vector3(1250f, 1f, 70f);
        (Humanoid dragon, Player rider, Sadle saddle) = TakeOff(1250f);

        // A heavy load, no flapping and the nose a little down: the shallow glide meets the plateau and lands on it.
        ZInput.Held.Remove("Jump");
        rider.GetInventory().m_totalWeight = 300f;
        rider.m_lookDirInput = new Vector3(0f, -0.1f, 1f).normalized;
        for (int i = 0; i < 800 && dragon.IsFlying(); i++) Ride(rider, 1, Vector3.forward);
        rider.GetInventory().m_totalWeight = 0f;
        Assert.False(dragon.IsFlying());
        Assert.InRange(dragon.transform.position.y, 1.95f, 2.2f);

        // Walked off the side edge, the landed dragon falls to the ground below.
        rider.m_lookDirInput = Vector3.right;
        for (int i = 0; i < 500 && dragon.transform.position.x < 1255f; i++) Ride(rider, 1, Vector3.forward);
        Ride(rider, 50, Vector3.zero);
        Assert.InRange(dragon.transform.position.y, -0.01f, 0.2f);
        Object.Destroy(plateau.gameObject);
        Done(dragon, rider, saddle);
    }

    [Fact]
    public void AWildDragonsAiTakesOffWandersAloftAndLands()
    {
        Random.InitState(9);
        Humanoid dragon = HostWorld.SpawnDragon(new Vector3(1300f, 0f, 0f), tamed: false);
        var ai = dragon.GetComponent<MonsterAI>();
        DragonTakeoffLanding landing = Landing(dragon);
        ai.m_groundDuration = 1f;
        ai.m_airDuration = 12f;
        HostWorld.Tick(10);
        Assert.True(ai.m_randomFly);
        Assert.Equal((5f, 4f), (ai.m_randomMoveInterval, ai.m_randomMoveRange));

        HostWorld.Tick(50);
        // Aloft the AI wanders wide and far, on a fresh target; no rider means the take-off never locks.
        Assert.True(dragon.IsFlying());
        Assert.False(landing.IsControlLocked);
        Assert.Equal((25f, 50f), (ai.m_randomMoveInterval, ai.m_randomMoveRange));
        Vector3 target = ai.m_randomMoveTarget;
        Assert.Equal(50f, Vector3.Distance(new Vector3(target.x, 0f, target.z), new Vector3(1300f, 0f, 0f)), 0);
        HostWorld.Tick(400);
        Assert.True(dragon.transform.position.y > 5f);
        Vector3 flat = Vector3.ProjectOnPlane(target - dragon.transform.position, Vector3.up);
        float angle = Vector3.Angle(Vector3.ProjectOnPlane(dragon.transform.forward, Vector3.up), flat);
        HostWorld.Tick(100);
        flat = Vector3.ProjectOnPlane(target - dragon.transform.position, Vector3.up);
        Assert.True(Vector3.Angle(Vector3.ProjectOnPlane(dragon.transform.forward, Vector3.up), flat) < angle);

        // A combat target raises the minimum altitude.
        ai.m_targetStatic = new GameObject("target").AddComponent<StaticTarget>();
        HostWorld.Tick(1);
        Assert.Equal(10f, ai.m_flyAltitudeMin);
        Object.Destroy(ai.m_targetStatic.gameObject);
        ai.m_targetStatic = null;

        // After its air time the AI lands: the dragon's own approach brings it down, and the wild values return.
        for (int i = 0; i < 1500 && dragon.IsFlying(); i++) HostWorld.Tick(1);
        Assert.False(dragon.IsFlying());
        Assert.InRange(dragon.transform.position.y, 0f, 0.9f);
        Assert.Equal((5f, 4f, 3f), (ai.m_randomMoveInterval, ai.m_randomMoveRange, ai.m_flyAltitudeMin));

        // Tamed, it keeps to the ground near home.
        dragon.SetTamed(true);
        HostWorld.Tick(200);
        Assert.False(ai.m_randomFly || dragon.IsFlying());
        Assert.Equal((60f, 10f), (ai.m_randomMoveInterval, ai.m_randomMoveRange));
        Object.Destroy(dragon.gameObject);
    }

    [Fact]
    public void FeetPlantHeadStopsVisualTrailsAndCameraPullsBackInFlight()
    {
        // No ground under the probes: nothing plants and the altitude reads as unknown.
        Humanoid falling = HostWorld.SpawnDragon(new Vector3(2500f, 50f, 0f), tamed: true);
        HostWorld.Tick(20);
        Assert.All(Field<bool[]>(falling.GetComponentInChildren<DragonGroundIK>(), "_planted"), Assert.False);
        Assert.Equal(new Vector3(0f, -0.9f, -0.5f), Utils.FindChild(falling.transform, "FrontLeftFoot").localPosition);
        Assert.Equal(1000f, Field<DragonGroundProbe>(falling.GetComponent<DragonRideControl>(), "_probe").GetAltitude());
        Object.Destroy(falling.gameObject);

        // Standing on a slab 0.1 high, the front feet over a step 0.12 higher, the back feet over a dip down
        // to the ground: the Idle curves plant each foot its offset (0.1 at the size 0.8) over the ground under it.
        var slab = new GameObject("slab").AddComponent<BoxCollider>();
        slab.size = new Vector3(6f, 0.1f, 1.6f);
        slab.transform.position = new Vector3(1400f, 0.05f, 0f);
        var step = new GameObject("step").AddComponent<BoxCollider>();
        step.size = new Vector3(6f, 0.22f, 3f);
        step.transform.position = new Vector3(1400f, 0.11f, 2.3f);
        Humanoid dragon = HostWorld.SpawnDragon(new Vector3(1400f, 0.1f, 0f), tamed: true);
        var ik = dragon.GetComponentInChildren<DragonGroundIK>();
        HostWorld.Tick(20);
        Assert.All(Field<bool[]>(ik, "_planted"), Assert.True);
        foreach (string limb in new[] { "FrontLeft", "FrontRight", "BackLeft", "BackRight" })
            Assert.Equal(limb.StartsWith("Front") ? 0.3f : 0.08f, Utils.FindChild(dragon.transform, limb + "Foot").position.y, 0.01f);
        Object.Destroy(slab.gameObject);
        Object.Destroy(step.gameObject);

        // Ridden toward a wall, the head stops the dragon short of it.
        var wall = new GameObject("wall").AddComponent<BoxCollider>();
        wall.size = new Vector3(6f, 6f, 1f);
        wall.transform.position = new Vector3(1400f, 3f, 8f);
        Player rider = HostWorld.Mount(dragon);
        rider.m_lookDirInput = Vector3.forward;
        Sadle saddle = dragon.GetComponent<Tameable>().m_saddle;
        Ride(rider, 200, Vector3.forward);
        Assert.InRange(dragon.transform.position.z, 3.5f, 5f);
        Assert.True(dragon.m_body.linearVelocity.z < 0.1f);
        Object.Destroy(wall.gameObject);

        // Flying: the feet lift, the body trails the turning hull by one physics step, and the camera pulls back.
        var camera = new GameObject("GameCamera").AddComponent<GameCamera>();
        ZInput.Held.Add("Jump");
        Ride(rider, 80, Vector3.zero, jump: true);
        rider.m_lookDirInput = Vector3.right;
        Transform visual = dragon.m_visual.transform, body = visual.Find("Body");
        Quaternion before = visual.rotation;
        Ride(rider, 1, Vector3.forward);
        Assert.True(Quaternion.Angle(before, visual.rotation) > 0.01f);
        Assert.True(Quaternion.Angle(before, body.rotation) < 0.01f);
        Ride(rider, 150, Vector3.forward);
        Assert.All(Field<float[]>(ik, "_ikWeight"), w => Assert.Equal(0f, w));
        float behind = Vector3.Distance(camera.transform.position, rider.transform.position + Vector3.up * 2f);
        Assert.InRange(behind, 4.5f, 10f);
        Object.Destroy(camera.gameObject);
        Done(dragon, rider, saddle);
    }
}
