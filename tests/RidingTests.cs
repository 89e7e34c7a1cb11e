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
}
