/*
 * Checks what starting the plug-in leaves in the host: Harmony patches on three host methods, the
 * dragon and its death effect in the net scene, the saddle item tied to the dragon's Tameable, one
 * Plains spawn entry, and the pet, tamed, sound and death effects. A theory then pins the size,
 * ground speed and fly speed per star level.
 */
using System.Linq;
using Dragonlands.Dragon;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Dragonlands.Tests;

public class PluginStartTests
{
    [Fact]
    public void StartingThePluginPatchesTheHostAndRegistersTheDragon()
    {
        // Start only builds the world the first time, so this test passes whichever test runs
        // first.
        HostWorld.Start();
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Contains("Sadle.UpdateRiding", patched);
        Assert.Contains("SpawnSystem.Awake", patched);
        Assert.Contains("Attack.GetMeleeAttackDir", patched);

        GameObject dragon = ZNetScene.instance.GetPrefab("M2Dragon");
        Assert.Same(DragonCreature.Prefab, dragon);
        Assert.NotNull(ZNetScene.instance.GetPrefab("M2Dragon_death_vfx"));
        GameObject saddle = ObjectDB.instance.GetItemPrefab("SaddleM2Dragon");
        Assert.Same(saddle.GetComponent<ItemDrop>(), dragon.GetComponent<Tameable>().m_saddleItem);

        // Single fails if the dragon has no spawner entry or more than one.
        SpawnSystem.SpawnData spawn = HostWorld.Spawns.m_spawnLists.SelectMany(l => l.m_spawners).Single(s => s.m_prefab == dragon);
        Assert.Equal((Heightmap.Biome.Plains, 5f, 1, DragonCreature.SpawnDistance), (spawn.m_biome, spawn.m_spawnChance, spawn.m_maxSpawned, spawn.m_spawnDistance));

        var tameable = dragon.GetComponent<Tameable>();
        Assert.Equal(new[] { "M2Dragon_hearts", "M2Dragon_pet_sfx" }, tameable.m_petEffect.m_effectPrefabs.Select(e => e.m_prefab.name));
        Assert.Equal(4.5f, tameable.m_tamedEffect.m_effectPrefabs[0].m_prefab.transform.Find("hearts").localPosition.y);
        Assert.NotNull(DragonCreature.GrowlSfxNetworked.GetComponent<ZNetView>());
        // The growl sound carries a ZNetView; the bite voice carries none.
        Assert.Null(DragonCreature.BiteVoiceSfx.GetComponent<ZNetView>());
        Assert.Equal(0.8f, DragonCreature.BiteVoiceSfx.GetComponent<ZSFX>().m_maxPitch, 3);
        Assert.Equal("M2Dragon_death_sfx", dragon.GetComponent<Humanoid>().m_deathEffects.m_effectPrefabs.Last().m_prefab.name);
    }

    /// <summary>
    /// Levels 0 and 1 share values, and level 3 is neutral. Ground speed falls 0.075 per level, and
    /// in each row fly speed lies halfway between ground speed and 1, for example (1.15 + 1) / 2 =
    /// 1.075.
    /// </summary>
    [Theory]
    [InlineData(0, 0.8f, 1.15f, 1.075f)]
    [InlineData(1, 0.8f, 1.15f, 1.075f)]
    [InlineData(2, 0.9f, 1.075f, 1.0375f)]
    [InlineData(3, 1f, 1f, 1f)]
    public void StarsSizeAndSpeedTheDragonPerLevel(int level, float size, float speed, float flySpeed)
    {
        Assert.Equal((size, speed, flySpeed), (DragonCreature.SizeForLevel(level), DragonCreature.SpeedForLevel(level), DragonCreature.FlySpeedForLevel(level)));
    }
}
