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
        HostWorld.Tick(2);

        Transform seat = dragon.GetComponent<Tameable>().m_saddle.m_attachPoint;
        Assert.Equal(seat.position, rider.transform.position);
        var reins = rider.GetComponent<DragonReinsLine>();
        Assert.NotNull(reins);
        Assert.True(rider.GetComponentInChildren<LineRenderer>().positionCount > 0);

        dragon.GetComponent<Tameable>().m_saddle.OnUseStop(rider);
        HostWorld.Tick(1);
        Assert.Null(rider.GetComponent<DragonReinsLine>());
        Assert.Null(rider.GetComponentInChildren<LineRenderer>());
        Object.Destroy(dragon.gameObject);
    }

    private static void Input(Player rider, Vector3 move, bool run = false, bool jump = false, bool crouch = false) =>
        rider.SetControls(move, false, false, false, false, false, false, jump, crouch, run, false);

    private static float Forward(Character character) => character.m_animator.GetFloat(Character.s_forwardSpeed);

    [Fact]
    public void RiderInputWalksAndRunsTheDragonAtItsStarSpeedOnly()
    {
        Humanoid dragon = HostWorld.SpawnDragon(new Vector3(200f, 0f, 0f), tamed: true, level: 2);
        Player rider = HostWorld.Mount(dragon);
        rider.m_lookDirInput = Vector3.right;

        Input(rider, Vector3.forward);
        HostWorld.Tick(60);
        Assert.Equal(2f * 1.075f, dragon.m_currentVel.magnitude, 0.05f);
        Assert.True(dragon.transform.position.x > 202f);
        Assert.Equal(Vector3.Dot(dragon.m_currentVel, dragon.transform.forward) / 1.075f, Forward(dragon), 0.01f);
        Assert.Equal(0f, Forward(rider));

        Input(rider, Vector3.forward, run: true);
        HostWorld.Tick(60);
        Assert.Equal(4f * 1.075f, dragon.m_currentVel.magnitude, 0.05f);

        Input(rider, Vector3.back);
        HostWorld.Tick(60);
        Assert.Equal(0f, dragon.m_currentVel.magnitude, 0.05f);

        // Anyone else walks, turns and animates as the host has it.
        var other = new GameObject("Boar", typeof(ZNetView), typeof(Rigidbody));
        new GameObject("Visual", typeof(Animator)).transform.SetParent(other.transform, false);
        other.AddComponent<ZSyncAnimation>();
        other.transform.position = new Vector3(230f, 0f, 0f);
        Character boar = other.AddComponent<Character>();
        boar.SetMoveDir(Vector3.right);
        HostWorld.Tick(60);
        Assert.Equal(2f, boar.m_currentVel.magnitude, 0.05f);
        Assert.Equal(90f, boar.transform.eulerAngles.y, 0.05f);
        Assert.Equal(2f, Forward(boar), 0.05f);

        dragon.GetComponent<Tameable>().m_saddle.OnUseStop(rider);
        Object.Destroy(other);
        Object.Destroy(dragon.gameObject);
    }
}
