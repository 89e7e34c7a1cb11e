using System.Linq;
using Dragonlands.Dragon;
using UnityEngine;
using Xunit;

namespace Dragonlands.Tests;

public class AttackTests
{
    private static readonly Vector3[] NoInput = new Vector3[0];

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
        Humanoid dragon = HostWorld.SpawnDragon(new Vector3(2000f, 0f, 0f), tamed: true);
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
        Controls(rider);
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
}
