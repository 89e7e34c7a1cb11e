// Small working replacement for CreatureManager, the outside creature registration library (no
// registry serves it): the creature's prefab, loaded from the bundle by name, is added to each
// ZNetScene as it wakes, and a spawn entry with the set values to each SpawnSystem as it wakes
// (Harmony prefixes on both Awake methods, so the scene indexes the prefab and the spawn lists
// hold the entry before other mods' postfixes run). The taming food (item names, comma-separated) is looked
// up in each ObjectDB as it wakes and given to the creature's AI as the items it eats. Configuration is held as given.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CreatureManager
{
    public enum SpawnArea { Center, Edge, Everywhere }

    public struct Range
    {
        public float min;
        public float max;
        public Range(float min, float max) { this.min = min; this.max = max; }
    }

    public class Creature
    {
        private static readonly List<Creature> s_registered = new List<Creature>();
        private static SpawnSystemList s_spawnList;

        public readonly GameObject Prefab;
        public bool ConfigurationEnabled;
        public string FoodItems;
        public Heightmap.Biome Biome;
        public SpawnArea SpecificSpawnArea;
        public Range RequiredAltitude;
        public float SpawnChance;
        public int CheckSpawnInterval;
        public int Maximum;
        public bool CanHaveStars;

        public Creature(AssetBundle bundle, string prefabName)
        {
            Prefab = bundle.LoadAsset<GameObject>(prefabName);
            if (s_registered.Count == 0)
            {
                var harmony = new Harmony("CreatureManager");
                harmony.Patch(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.Awake)), prefix: new HarmonyMethod(typeof(Creature), nameof(AddToScene)));
                harmony.Patch(AccessTools.Method(typeof(SpawnSystem), nameof(SpawnSystem.Awake)), prefix: new HarmonyMethod(typeof(Creature), nameof(AddToSpawnSystem)));
                harmony.Patch(AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.Awake)), postfix: new HarmonyMethod(typeof(Creature), nameof(SetFood)));
            }
            s_registered.Add(this);
        }

        private static void AddToScene(ZNetScene __instance)
        {
            foreach (Creature creature in s_registered)
                if (!__instance.m_prefabs.Contains(creature.Prefab)) __instance.m_prefabs.Add(creature.Prefab);
        }

        private static void SetFood(ObjectDB __instance)
        {
            foreach (Creature creature in s_registered)
            {
                MonsterAI ai = creature.Prefab.GetComponent<MonsterAI>();
                if (ai == null || string.IsNullOrEmpty(creature.FoodItems)) continue;
                List<ItemDrop> food = creature.FoodItems.Split(',').Select(name => __instance.GetItemPrefab(name.Trim())?.GetComponent<ItemDrop>())
                    .Where(item => item != null).ToList();
                if (food.Count > 0) ai.m_consumeItems = food; // an object database without these items leaves the list
            }
        }

        // One spawn list for all creatures, built when the first SpawnSystem wakes.
        private static void AddToSpawnSystem(SpawnSystem __instance)
        {
            if (s_spawnList == null)
            {
                s_spawnList = new GameObject("CreatureManager.Spawns").AddComponent<SpawnSystemList>();
                Object.DontDestroyOnLoad(s_spawnList.gameObject);
                foreach (Creature c in s_registered)
                    s_spawnList.m_spawners.Add(new SpawnSystem.SpawnData
                    {
                        m_name = c.Prefab.name,
                        m_prefab = c.Prefab,
                        m_biome = c.Biome,
                        m_biomeArea = c.SpecificSpawnArea == SpawnArea.Center ? Heightmap.BiomeArea.Median : c.SpecificSpawnArea == SpawnArea.Edge ? Heightmap.BiomeArea.Edge : Heightmap.BiomeArea.Everything,
                        m_minAltitude = c.RequiredAltitude.min,
                        m_maxAltitude = c.RequiredAltitude.max,
                        m_spawnChance = c.SpawnChance,
                        m_spawnInterval = c.CheckSpawnInterval,
                        m_maxSpawned = c.Maximum,
                        m_maxLevel = c.CanHaveStars ? 3 : 1
                    });
            }
            if (!__instance.m_spawnLists.Contains(s_spawnList)) __instance.m_spawnLists.Add(s_spawnList);
        }
    }
}
