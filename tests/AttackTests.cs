using System.Linq;
using Dragonlands.Dragon;
using UnityEngine;
using Xunit;

namespace Dragonlands.Tests;

public class AttackTests
{
    /// <summary>A creature as the host spawns one: net view, body, a collider on the character layer.</summary>
    private static Humanoid Target(Vector3 at)
    {
        var go = new GameObject("Target") { layer = LayerMask.NameToLayer("character") };
        go.transform.position = at;
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = 0.5f;
        capsule.height = 2f;
        capsule.center = Vector3.up;
        var target = go.AddComponent<Humanoid>();
        target.SetMaxHealth(500f);
        return target;
    }

    private static void Controls(Player rider, bool attack = false, bool secondary = false, bool block = false) =>
        rider.SetControls(Vector3.zero, attack, attack, secondary, false, false, block, false, false, false, false);

    private static void Done(Humanoid dragon, Player rider, params Character[] others)
    {
        if (rider != null) dragon.GetComponent<Tameable>().m_saddle.OnUseStop(rider);
        Object.Destroy(dragon.gameObject);
        foreach (Character other in others) Object.Destroy(other.gameObject);
    }

    [Fact]
    public void RiderAttacksPickTheDragonsAttackOnTheGroundAndInTheAir()
    {
        Humanoid dragon = HostWorld.SpawnDragon(new Vector3(1600f, 0f, -1600f), tamed: true);
        Player rider = HostWorld.Mount(dragon);
        Sadle saddle = dragon.GetComponent<Tameable>().m_saddle;
        HostWorld.Tick(2);

        Controls(rider, attack: true);
        Assert.Equal(DragonAttackTypes.FireBurst, dragon.m_currentAttack.m_attackAnimation);
        Assert.Equal(100f - 8f, saddle.GetStamina(), 3);
        Controls(rider, secondary: true); // a second attack while the burst runs is ignored
        Assert.Equal(DragonAttackTypes.FireBurst, dragon.m_currentAttack.m_attackAnimation);
        HostWorld.Tick(60);

        Controls(rider, secondary: true);
        Assert.Equal(DragonAttackTypes.Bite, dragon.m_currentAttack.m_attackAnimation);
        HostWorld.Tick(60);
        Controls(rider, attack: true, block: true);
        Assert.Equal(DragonAttackTypes.Breath, dragon.m_currentAttack.m_attackAnimation);
        Controls(rider); // letting go ends the held breath
        Assert.False(dragon.InAttack());

        dragon.m_flying = true;
        Controls(rider, secondary: true); // the bite is for the ground only
        Assert.False(dragon.InAttack());
        Controls(rider, attack: true);
        Assert.Equal(DragonAttackTypes.Breath, dragon.m_currentAttack.m_attackAnimation);
        Assert.True(dragon.InAttack());
        Controls(rider);
        dragon.m_flying = false;
        Done(dragon, rider);
    }

    [Fact]
    public void AimFollowsTheRidersTargetTheBurstEnemyAndTheAiTargetAndBendsTheNeck()
    {
        Humanoid dragon = HostWorld.SpawnDragon(new Vector3(1700f, 0f, -1600f), tamed: true);
        Player rider = HostWorld.Mount(dragon);
        var head = dragon.GetComponentInChildren<DragonHeadAim>();
        Transform mouth = dragon.transform.Find("Visual/Neck1/Neck2/Head/MouthSocket");
        Humanoid enemy = Target(dragon.transform.position + new Vector3(8f, 0f, 12f));
        var camera = new GameObject("GameCamera").AddComponent<GameCamera>();
        camera.enabled = false; // the rider's view, held still: over the dragon, onto the enemy ahead to the right
        camera.transform.position = dragon.transform.position + new Vector3(0f, 5f, -4f);
        camera.transform.LookAt(enemy.GetCenterPoint());
        HostWorld.Tick(2);
        Controls(rider);
        HostWorld.Tick(30);

        Assert.True(head.AimActive);
        Assert.True((head.AimTarget - enemy.GetCenterPoint()).magnitude < 1f); // on the enemy
        var probe = new Attack { m_character = dragon };
        probe.GetMeleeAttackDir(out Transform origin, out Vector3 dir);
        Assert.True(Vector3.Angle(dir, head.AimTarget - mouth.position) < 6f); // past the neck's soft yaw limit of 40 degrees
        Assert.True(Vector3.Angle(mouth.forward, dir) < 3f);
        Assert.Equal(origin.position, mouth.position);
        Assert.True(Vector3.Angle(dragon.transform.forward, mouth.forward) > 30f); // the neck turned, the body did not

        // Burst: the nearest enemy ahead, chosen once; one that comes nearer later is not taken.
        Controls(rider, attack: true);
        HostWorld.Tick(8);
        Humanoid nearer = Target(dragon.transform.position + new Vector3(0f, 0f, 6f));
        HostWorld.Tick(8);
        Assert.Equal(dragon.transform.position + dragon.transform.forward * new Vector2(8f, 12f).magnitude + Vector3.up, head.AimTarget);
        HostWorld.Tick(80);
        Object.Destroy(enemy.gameObject);
        Object.Destroy(nearer.gameObject);
        // No enemy at all: the burst aims 8 m ahead and 1 m up.
        Controls(rider, attack: true);
        HostWorld.Tick(8);
        Assert.Equal(dragon.transform.position + dragon.transform.forward * 8f + Vector3.up, head.AimTarget);
        HostWorld.Tick(80);

        // Unridden: the AI's target while breathing, written to the ZDO; a client aims at the ZDO value.
        dragon.GetComponent<Tameable>().m_saddle.OnUseStop(rider);
        Humanoid prey = Target(dragon.transform.position + new Vector3(-6f, 0f, 8f));
        var ai = dragon.GetComponent<MonsterAI>();
        ai.SetTargetCreature(prey); // 10 m away: the breath is the first weapon that reaches
        HostWorld.Tick(50); // the dragon breathes and has turned to it
        Assert.Equal(DragonAttackTypes.Breath, dragon.m_currentAttack.m_attackAnimation);
        Vector3 bodyAxis = dragon.transform.position + dragon.transform.forward * 10f + Vector3.up; // its range and height, along the body
        Assert.True((head.AimTarget - bodyAxis).magnitude < 0.01f);
        ZDO zdo = dragon.GetComponent<ZNetView>().GetZDO();
        int key = "M2Dragon_AimTarget".GetStableHashCode();
        Assert.True((head.AimTarget - zdo.GetVec3(key, Vector3.zero)).magnitude <= 0.05f); // written for the clients
        zdo.SetOwner(2);
        zdo.Set(key, bodyAxis + Vector3.up);
        HostWorld.Tick(1);
        Assert.Equal(bodyAxis + Vector3.up, head.AimTarget);
        zdo.SetOwner(ZNet.LocalUid);
        dragon.m_currentAttack.Abort();

        // Anyone else's melee direction stays the game's own.
        new Attack { m_character = prey }.GetMeleeAttackDir(out Transform preyOrigin, out Vector3 preyDir);
        Assert.Equal((prey.transform, prey.transform.forward), (preyOrigin, preyDir));
        Object.Destroy(camera.gameObject);
        Done(dragon, null, prey);
    }

    [Fact]
    public void FireBreathHitsAlongTheAimInItsWindowWithItsEffectsAndPaysStamina()
    {
        Humanoid dragon = HostWorld.SpawnDragon(new Vector3(1800f, 0f, -1600f), tamed: true);
        Player rider = HostWorld.Mount(dragon);
        Sadle saddle = dragon.GetComponent<Tameable>().m_saddle;
        var events = dragon.GetComponentInChildren<DragonAnimEvents>();
        Transform mouth = dragon.transform.Find("Visual/Neck1/Neck2/Head/MouthSocket");
        Vector3 at = dragon.transform.position;
        Humanoid ahead = Target(at + new Vector3(1f, 0f, 10f)), behind = Target(at + new Vector3(0f, 0f, -6f)), far = Target(at + new Vector3(0f, 0f, 26f));
        var camera = new GameObject("GameCamera").AddComponent<GameCamera>();
        camera.enabled = false;
        camera.transform.position = at + new Vector3(0f, 5f, -4f);
        HostWorld.Tick(2);

        Controls(rider, attack: true, block: true); // held on the ground with block: the breath
        HostWorld.Tick(12);
        Assert.True(events.InFireState);
        var vfx = Object.FindObjectsOfType<DragonBreathFireVfx>().Single();
        Assert.Equal(mouth.position, vfx.transform.position);
        Assert.Single(Object.FindObjectsOfType<ZSFX>().Where(s => s.name == "M2Dragon_breath_sfx(Clone)"));
        HostWorld.Tick(20); // two hits of 30, each paid with 2 stamina
        Assert.Equal((440f, 500f, 500f), (ahead.GetHealth(), behind.GetHealth(), far.GetHealth()));
        Assert.True(camera.m_shakeIntensity > 0f); // the hit shakes the rider's camera instead of freezing the frame

        Controls(rider); // released: the window closes and the flames go
        HostWorld.Tick(12);
        Assert.False(events.InFireState);
        Assert.False(vfx);
        Assert.Empty(Object.FindObjectsOfType<ZSFX>().Where(s => s.name == "M2Dragon_breath_sfx(Clone)"));
        // A flame attached outside the window is removed at once.
        AnimationEvent attach = dragon.GetComponentInChildren<Animator>().runtimeAnimatorController.animationClips.Single(c => c.name == "Breath").events[0];
        dragon.GetComponentInChildren<AnimationEffect>().Attach(attach);
        Assert.Equal("M2Dragon_breath_vfx_fire", attach.objectReferenceParameter.name);
        Assert.Empty(Object.FindObjectsOfType<DragonBreathFireVfx>());

        // Without the stamina for a hit, the breath ends unpaid and hits nothing.
        Controls(rider, attack: true, block: true);
        HostWorld.Tick(12);
        saddle.SetStamina(0f);
        HostWorld.Tick(8);
        Assert.False(dragon.InAttack());
        Assert.Equal(440f, ahead.GetHealth());
        Controls(rider);
        Object.Destroy(camera.gameObject);
        Done(dragon, rider, ahead, behind, far);
    }

    [Fact]
    public void WildDragonInTheAirAttacksOnlyWithItsAirBreath()
    {
        Humanoid dragon = HostWorld.SpawnDragon(new Vector3(1900f, 8f, -1600f), tamed: false);
        Humanoid prey = Target(new Vector3(1900f, 0f, -1583f));
        var ai = dragon.GetComponent<MonsterAI>();
        HostWorld.Tick(1);
        dragon.m_flying = true; // aloft when the prey comes into view
        ai.SetTargetCreature(prey);
        HostWorld.Tick(1); // the AI takes the breath, which reaches the prey, and its attack is held back in flight

        Assert.False(dragon.InAttack());
        Assert.False(ai.DoAttack(prey, false));
        ai.SetAlerted(true);
        HostWorld.Tick(100); // the air pass starts the breath once aimed at the prey within 30 m
        Assert.Equal(DragonAttackTypes.Breath, dragon.m_currentAttack.m_attackAnimation);
        Assert.True(dragon.InAttack());

        dragon.m_currentAttack.Abort();
        Assert.True(ai.DoAttack(null, false)); // without a target nothing is held back
        dragon.m_currentAttack.Abort();
        Done(dragon, null, prey);
    }

    [Fact]
    public void RiddenDragonTakesNoBackstabBonus()
    {
        Humanoid dragon = HostWorld.SpawnDragon(new Vector3(1500f, 0f, -1500f), tamed: true);
        Humanoid other = Target(new Vector3(1500f, 0f, -1490f));
        float Damage(Character character)
        {
            var hit = new HitData { m_backstabBonus = 3f, m_staggerMultiplier = 0f };
            hit.m_damage.m_slash = 2f;
            float before = character.GetHealth();
            character.Damage(hit);
            return before - character.GetHealth();
        }

        Assert.Equal(6f, Damage(dragon));
        Player rider = HostWorld.Mount(dragon);
        HostWorld.Tick(1);
        Assert.Equal(2f, Damage(dragon));
        Assert.Equal(6f, Damage(other)); // anyone else keeps it
        Done(dragon, rider, other);
    }

    [Fact]
    public void AnimEventVoicesPlayAndTheChancedGrowlOnlyOnTheOwner()
    {
        Random.InitState(1);
        Humanoid dragon = HostWorld.SpawnDragon(new Vector3(1400f, 0f, -1500f), tamed: true);
        Player rider = HostWorld.Mount(dragon);
        var events = dragon.GetComponentInChildren<DragonAnimEvents>();
        int Count(GameObject sfx) => Object.FindObjectsOfType<ZSFX>().Count(s => s.name == sfx.name + "(Clone)");
        int bites = Count(DragonCreature.BiteVoiceSfx), growls = Count(DragonCreature.GrowlSfxNetworked), localGrowls = Count(DragonCreature.GrowlSfx);
        HostWorld.Tick(2);

        Controls(rider, secondary: true);
        HostWorld.Tick(30); // the bite clip's voice event
        Assert.Equal(bites + 1, Count(DragonCreature.BiteVoiceSfx));
        HostWorld.Tick(1000); // the idle clip's growl, at a chance of 0.5: the owner plays the networked one
        Assert.True(Count(DragonCreature.GrowlSfxNetworked) > growls);
        Assert.Equal(localGrowls, Count(DragonCreature.GrowlSfx));
        var chance = new AnimationEvent { floatParameter = 0.9999f, animatorClipInfo = new AnimatorClipInfo { weight = 1f } };
        events.BiteVoice(chance); // a chance on a voice without a networked sound plays nothing
        Assert.Equal(bites + 1, Count(DragonCreature.BiteVoiceSfx));

        ZDO zdo = dragon.GetComponent<ZNetView>().GetZDO();
        zdo.SetOwner(2);
        growls = Count(DragonCreature.GrowlSfxNetworked);
        HostWorld.Tick(1000);
        Assert.Equal(growls, Count(DragonCreature.GrowlSfxNetworked)); // a client rolls no chance
        zdo.SetOwner(ZNet.LocalUid);
        Done(dragon, rider);
    }

    private static ItemDrop.ItemData Weapon(Humanoid dragon, string attack) =>
        dragon.GetInventory().GetAllItems().First(i => i.m_shared.m_attack.m_attackAnimation == attack);
}
