/*
 * Loads the dragon, its saddle, breath and death effects from an embedded asset bundle at startup
 * and registers them. It then finishes the setup each time GameData.ObjectDbReady fires, when the
 * game's own prefabs, materials and sounds can be looked up. Register must run first: it fills
 * Prefab, the sound and saddle fields, and the s_withPlaceholders list that ResolvePlaceholders
 * later walks. Most late steps keep a static flag or null check, so a repeated ready event does
 * not redo finished work, while a step that failed stays open and is tried again on the next
 * event. DragonFireWindowGuard is attached to both breath prefabs.
 */
using System.Collections.Generic;
using System.Reflection;
using ItemManager;
using SeldaTra.Assets;
using SeldaTra.Content;
using UnityEngine;

namespace Dragonlands.Dragon
{
    /// <summary>
    /// Registers the tamable dragon creature from the embedded asset bundle.
    /// </summary>
    internal static class DragonCreature
    {
        // Stars make it bigger / faster.
        private const float SizeNoStars = 0.8f;
        /// <summary>
        /// Levels map to stars as level minus one: SizeForLevel gives 0.8 at level 1, 0.9 at level
        /// 2 and full size 1 from level 3 on.
        /// </summary>
        private const float SizeOneStar = 0.9f;
        /// <summary>
        /// Speed factors follow the same steps but shrink toward 1. Walking is 1.15 at level 1,
        /// 1.075 at level 2 and 1 from level 3. Flying is 1.075, then 1.0375, then 1. Smaller
        /// dragons move faster.
        /// </summary>
        private const float SpeedNoStars = 1.15f;
        private const float SpeedOneStar = 1.075f;
        private const float FlySpeedNoStars = 1.075f;
        private const float FlySpeedOneStar = 1.0375f;

        /// <summary>
        /// Name of the embedded resource passed to EmbeddedResources.LoadBundle, also shown in the
        /// missing-asset log message.
        /// </summary>
        private const string BundleName = "m2dragon";
        /// <summary>
        /// Asset name of the dragon prefab inside the bundle, also passed to
        /// CreatureManager.Creature.
        /// </summary>
        private const string PrefabName = "M2Dragon";

        // The dragon's saddle item.
        private const string SaddlePrefabName = "SaddleM2Dragon";

        /// <summary>
        /// The death vfx prefab, registered as a networked prefab.
        /// </summary>
        private const string DeathVfxPrefabName = "M2Dragon_death_vfx";

        // The bridle's rope material and the line prefab it is drawn with.
        private const string ReinsRopeMaterialName = "ReinsRope";
        private const string ReinsLinePrefabName = "ReinsLine";

        // The fire breath: visual effect and audio.
        private const string BreathVfxPrefabName = "M2Dragon_breath_vfx_fire";
        /// <summary>
        /// Passed as FoodItems when the creature is set up.
        /// </summary>
        private const string TamingFood = "LoxMeat";

        private const string BreathSfxPrefabName = "M2Dragon_breath_sfx";
        private const string BreathSfxSource = "sfx_dragon_coldbreath_trailon";
        /// <summary>
        /// Breath sound prefab from the bundle; it receives its clips and mixer group later from
        /// BreathSfxSource.
        /// </summary>
        private static GameObject s_breathSfx;
        /// <summary>
        /// Set once ApplyBreathSfx has copied the clips, so later ready events skip it.
        /// </summary>
        private static bool s_breathSfxApplied;

        // Roar, growl and pet sounds: pitched-down copies of existing
        // sound prefabs.
        private const float VoicePitch = 0.8f;
        /// <summary>
        /// The roar, growl and bite copies are built in ResolvePlaceholders. They stay null while
        /// the source prefab can't be found, and they are retried on the next ready event.
        /// </summary>
        internal static GameObject RoarSfx { get; private set; }
        internal static GameObject GrowlSfx { get; private set; }
        /// <summary>
        /// Unlike GrowlSfx, this copy keeps its ZNetViews and is registered.
        /// </summary>
        internal static GameObject GrowlSfxNetworked { get; private set; }
        internal static GameObject BiteVoiceSfx { get; private set; }

        /// <summary>
        /// The dragon prefab as loaded from the bundle; set in RegisterCreature and then changed in
        /// place by the later steps.
        /// </summary>
        internal static GameObject Prefab { get; private set; }

        internal const float SpawnDistance = 30f;

        // Prefabs whose placeholder references are resolved once the
        // ObjectDB is ready (see MockReferences).
        private static readonly List<GameObject> s_withPlaceholders =
            new List<GameObject>();
        /// <summary>
        /// Becomes true only after a pass in which MockReferences.Resolve reported zero missing
        /// references over all listed prefabs.
        /// </summary>
        private static bool s_placeholdersResolved;
        /// <summary>
        /// Set by ApplyDeathSound after it appended the sound, so the death effects list grows only
        /// once.
        /// </summary>
        private static bool s_deathSoundApplied;

        // The saddle's leather: its own copy of the source material with a
        // different metal color.
        private const string SaddleSourceMaterial = "asksvinsaddle_mat";
        /// <summary>
        /// Written to the copied saddle material's _MetalColor property.
        /// </summary>
        private static readonly Color SaddleMetalColor =
            new Color(0.43f, 0.64f, 0.43f, 1f);
        private static GameObject s_saddlePrefab;
        /// <summary>
        /// The one copy used on both the dragon and the saddle item, made from the first matching
        /// material found.
        /// </summary>
        private static Material s_saddleMaterial;

        // Taming and petting particles are parented under a 'hearts' child;
        // height of its origin above the dragon's root.
        private const float HeartsHeight = 4.5f;
        /// <summary>
        /// Set after the tame effects are assigned. It stays false if any effect copy is missing,
        /// so the step runs again.
        /// </summary>
        private static bool s_tameEffectsApplied;

        // Valheim's creature shader, taken from the lox material.
        private const string CreatureShaderName = "Custom/Creature";
        private const string CreatureShaderSource = "lox";
        /// <summary>
        /// Set once ApplyCreatureShader has gone through the renderers; a failed template lookup
        /// leaves it false.
        /// </summary>
        private static bool s_creatureShaderApplied;

        /// <summary>
        /// Loaded from the bundle in Register; null, with an error logged, when the asset is
        /// missing.
        /// </summary>
        public static Material ReinsRopeMaterial { get; private set; }
        public static GameObject ReinsLinePrefab { get; private set; }

        /// <summary>
        /// Called once at startup. It loads what it can now and hooks ResolvePlaceholders to the
        /// ObjectDB ready event for the rest.
        /// </summary>
        public static void Register()
        {
            // The saddle item registers without a config section.
            Item.DefaultConfigurability = Configurability.Disabled;
            AssetBundle bundle = EmbeddedResources.LoadBundle(
                Assembly.GetExecutingAssembly(), BundleName);
            // Without the bundle nothing is registered, and ResolvePlaceholders is never
            // subscribed.
            if (bundle == null)
            {
                Plugin.Log.LogError(
                    $"Embedded resource '{BundleName}' nicht gefunden oder nicht ladbar.");
                return;
            }
            GameObject prefab = LoadAsset<GameObject>(bundle, PrefabName);
            // Without the dragon prefab the bundle is released, and none of the other assets or
            // the ready handler are set up.
            if (prefab == null)
            {
                bundle.Unload(false);
                return;
            }
            ReinsRopeMaterial = LoadAsset<Material>(bundle, ReinsRopeMaterialName);
            ReinsLinePrefab = LoadAsset<GameObject>(bundle, ReinsLinePrefabName);

            // The breath vfx is not registered here, but it is listed so its placeholder
            // references are resolved later.
            GameObject fireVfx = LoadAsset<GameObject>(bundle, BreathVfxPrefabName);
            if (fireVfx != null)
            {
                s_withPlaceholders.Add(fireVfx);
                // A stray instance outside the fire state removes itself.
                fireVfx.AddComponent<DragonFireWindowGuard>();
            }

            // Kept in a field because ApplyBreathSfx fills in its clips once the source sound can
            // be found.
            s_breathSfx = LoadAsset<GameObject>(bundle, BreathSfxPrefabName);
            if (s_breathSfx != null)
            {
                s_breathSfx.AddComponent<DragonFireWindowGuard>();
            }

            RegisterCreature(bundle, prefab);
            RegisterSaddleItem(bundle);
            RegisterDeathVfx(bundle);
            // Unload(false) releases the bundle but keeps the assets already loaded from it, so
            // the fields above stay usable.
            bundle.Unload(false);
            // Subscribed last, after all prefabs are in s_withPlaceholders, since the handler
            // walks that list.
            GameData.ObjectDbReady += ResolvePlaceholders;
        }

        /// <summary>
        /// Lists the prefab and every item it carries for placeholder resolution, then sets up
        /// spawning and star sizes.
        /// </summary>
        private static void RegisterCreature(AssetBundle bundle, GameObject prefab)
        {
            Prefab = prefab;
            s_withPlaceholders.Add(prefab);
            Humanoid humanoid = prefab.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                // Both default items and random weapons may hold bundle items that carry
                // placeholder references.
                GameObject[][] itemGroups =
                {
                    humanoid.m_defaultItems,
                    humanoid.m_randomWeapon
                };
                foreach (GameObject[] group in itemGroups)
                {
                    if (group == null)
                    {
                        continue;
                    }
                    foreach (GameObject item in group)
                    {
                        // Nulls and already listed items are skipped, so an item found in both
                        // groups is resolved only once per pass.
                        if (item == null || s_withPlaceholders.Contains(item))
                        {
                            continue;
                        }
                        s_withPlaceholders.Add(item);
                    }
                }
            }
            // The dragon spawns in the center area of the Plains, between altitude 1 and 1000. A
            // spawn check runs every 600, with a chance of 5 and at most one dragon at a time. Its
            // configuration section is turned off like the saddle's.
            var creature = new CreatureManager.Creature(bundle, PrefabName)
            {
                ConfigurationEnabled = false,
                FoodItems = TamingFood,
                Biome = Heightmap.Biome.Plains,
                SpecificSpawnArea = CreatureManager.SpawnArea.Center,
                RequiredAltitude = new CreatureManager.Range(1f, 1000f),

                SpawnChance = 5f,
                CheckSpawnInterval = 600,
                Maximum = 1,

                CanHaveStars = true
            };
            // Stars size the dragon up in discrete steps.
            ApplyStarSizes(prefab);
        }

        /// <summary>
        /// Level 1 is a creature with no stars. Example: a two-star dragon has level 3, fails both
        /// tests and gets full size 1.
        /// </summary>
        internal static float SizeForLevel(int level)
        {
            return level <= 1 ? SizeNoStars
                : level == 2 ? SizeOneStar
                : 1f;
        }

        internal static float SpeedForLevel(int level)
        {
            return level <= 1 ? SpeedNoStars
                : level == 2 ? SpeedOneStar
                : 1f;
        }

        internal static float FlySpeedForLevel(int level)
        {
            return level <= 1 ? FlySpeedNoStars
                : level == 2 ? FlySpeedOneStar
                : 1f;
        }

        /// <summary>
        /// Replaces the prefab's level setups with two entries: the first, for level 2, at 0.9 and
        /// the second, for level 3, at 1. The LevelEffects transform itself is scaled to 0.8, so a
        /// dragon with no stars keeps the small base size.
        /// </summary>
        private static void ApplyStarSizes(GameObject prefab)
        {
            LevelEffects effects = prefab.GetComponentInChildren<LevelEffects>(
                true);
            // Without LevelEffects no scaling happens, so every dragon keeps the prefab's own
            // size.
            if (effects == null)
            {
                Plugin.Log.LogWarning(
                    "LevelEffects fehlt im Prefab -- alle Drachen haben volle Groesse.");
                return;
            }
            effects.m_mainRender = null;
            effects.m_levelSetups = new List<LevelEffects.LevelSetup>
            {
                new LevelEffects.LevelSetup { m_scale = SizeForLevel(2) },
                new LevelEffects.LevelSetup { m_scale = SizeForLevel(3) }
            };
            effects.transform.localScale = Vector3.one * SizeForLevel(1);
        }

        /// <summary>
        /// Returns null when the asset is missing or of another type. The error is logged here, and
        /// each caller decides whether to stop.
        /// </summary>
        private static T LoadAsset<T>(AssetBundle bundle, string name) where T : Object
        {
            T asset = bundle.LoadAsset<T>(name);
            if (asset == null)
            {
                Plugin.Log.LogError($"'{name}' fehlt im Bundle '{BundleName}'.");
            }
            return asset;
        }

        // The saddle item, crafted at the workbench.
        private static void RegisterSaddleItem(AssetBundle bundle)
        {
            GameObject saddle = LoadAsset<GameObject>(
                bundle, SaddlePrefabName);
            // A missing saddle leaves no saddle item registered; ApplySaddleItem later warns about
            // it.
            if (saddle == null)
            {
                return;
            }
            s_withPlaceholders.Add(saddle);
            s_saddlePrefab = saddle;
            // Built from the bundle prefab and crafted at the workbench, with 3 passed as the
            // station argument. It costs 15 BlackMetal, 20 LinenThread and 6 LoxPelt.
            var item = new Item(saddle, false);
            item.Crafting.Add(
                CraftingTable.Workbench, 3);
            item.RequiredItems.Add("BlackMetal", 15);
            item.RequiredItems.Add("LinenThread", 20);
            item.RequiredItems.Add("LoxPelt", 6);
        }

        /// <summary>
        /// Registers the death vfx prefab from the bundle.
        /// </summary>
        private static void RegisterDeathVfx(AssetBundle bundle)
        {
            GameObject source = LoadAsset<GameObject>(bundle, DeathVfxPrefabName);
            if (source == null)
            {
                return;
            }
            // Registered so it can be spawned over the network, and also listed for placeholder
            // resolution.
            Prefabs.Register(source);
            s_withPlaceholders.Add(source);
        }

        /// <summary>
        /// Adds a pitched-down death sound to the dragon's death effects.
        /// </summary>
        private static void ApplyDeathSound()
        {
            // A finished run or a missing prefab both give null here, which ends the method at the
            // check below.
            Humanoid humanoid = s_deathSoundApplied || Prefab == null
                ? null
                : Prefab.GetComponent<Humanoid>();
            if (humanoid == null)
            {
                return;
            }
            // A networked copy pitched by VoicePitch; for example, a pitch range of 1.0 to 1.2
            // becomes 0.8 to 0.96.
            GameObject sound = EffectCopy(
                "sfx_dragon_death", "M2Dragon_death_sfx", VoicePitch, true);
            if (sound == null)
            {
                return;
            }
            // The existing death effects are kept: the sound is appended as the last entry, and
            // the array is rebuilt from the list.
            var effects = new List<EffectList.EffectData>(
                humanoid.m_deathEffects.m_effectPrefabs)
            {
                new EffectList.EffectData { m_prefab = sound }
            };
            humanoid.m_deathEffects.m_effectPrefabs = effects.ToArray();
            // Only set on success, so a missing sfx_dragon_death is looked up again on the next
            // ready event.
            s_deathSoundApplied = true;
        }

        /// <summary>
        /// Runs on every ObjectDbReady event. The shader, saddle item and breath sound steps come
        /// first, followed by the sound copies, the tame effects and the death sound. The
        /// placeholder pass comes next. The saddle color runs last, so it sees the renderers'
        /// materials as the placeholder pass leaves them.
        /// </summary>
        private static void ResolvePlaceholders()
        {
            ApplyCreatureShader();
            ApplySaddleItem();
            ApplyBreathSfx();
            // Local copies (not registered: no ZNetView of their own).
            if (RoarSfx == null)
            {
                RoarSfx = EffectCopy(
                    "sfx_dragon_alerted", "M2Dragon_roar_sfx", VoicePitch);
            }
            if (GrowlSfx == null)
            {
                GrowlSfx = EffectCopy(
                    "sfx_dragon_idle", "M2Dragon_growl_sfx", VoicePitch);
            }
            if (BiteVoiceSfx == null)
            {
                BiteVoiceSfx = EffectCopy(
                    "sfx_dragon_alerted", "M2Dragon_bite_sfx", VoicePitch);
            }
            // Networked copy (registered), played by the owner only.
            if (GrowlSfxNetworked == null)
            {
                GrowlSfxNetworked = EffectCopy(
                    "sfx_dragon_idle", "M2Dragon_growl_net_sfx", VoicePitch, true);
            }
            ApplyTameEffects();
            ApplyDeathSound();
            if (!s_placeholdersResolved)
            {
                // Counts missing references over every listed prefab. Unless the count is zero,
                // the whole pass is redone on the next event. Example: one unresolved reference on
                // the saddle keeps the flag false, and all prefabs go through Resolve again.
                int missing = 0;
                foreach (GameObject prefab in s_withPlaceholders)
                {
                    missing += MockReferences.Resolve(prefab);
                }
                s_placeholdersResolved = missing == 0;
            }
            ApplySaddleColor();
        }

        // Both prefabs share the saddle leather material: it gets its own
        // colored copy.
        private static void ApplySaddleColor()
        {
            // Either root is null when its bundle asset was missing, and it is skipped then.
            foreach (GameObject root in new[] { Prefab, s_saddlePrefab })
            {
                if (root == null)
                {
                    continue;
                }
                foreach (Renderer renderer in
                    root.GetComponentsInChildren<Renderer>(true))
                {
                    // sharedMaterials returns a copy of the array, so a change only takes effect
                    // when the array is assigned back below.
                    Material[] materials = renderer.sharedMaterials;
                    bool changed = false;
                    for (int i = 0; i < materials.Length; i++)
                    {
                        if (materials[i] == null
                            || materials[i].name != SaddleSourceMaterial)
                        {
                            continue;
                        }
                        // The copy is made once, from the first asksvinsaddle_mat found. Replaced
                        // slots then carry the copy's own name, so later runs no longer match
                        // them, and the source material keeps its color.
                        if (s_saddleMaterial == null)
                        {
                            s_saddleMaterial =
                                new Material(materials[i]);
                            s_saddleMaterial.name =
                                "M2Dragon_saddle_mat";
                            s_saddleMaterial.SetColor(
                                "_MetalColor", SaddleMetalColor);
                        }
                        materials[i] = s_saddleMaterial;
                        changed = true;
                    }
                    if (changed)
                    {
                        renderer.sharedMaterials = materials;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on every ready event without a flag, so the link always points at the item prefab
        /// in the current ObjectDB.
        /// </summary>
        private static void ApplySaddleItem()
        {
            Tameable tameable = Prefab != null
                ? Prefab.GetComponent<Tameable>()
                : null;
            if (tameable == null || ObjectDB.instance == null)
            {
                return;
            }
            GameObject item = ObjectDB.instance.GetItemPrefab(
                SaddlePrefabName);
            // Set to null when the item is missing, which clears any earlier link.
            tameable.m_saddleItem = item != null
                ? item.GetComponent<ItemDrop>()
                : null;
            if (tameable.m_saddleItem == null)
            {
                Plugin.Log.LogWarning(
                    $"Sattel-Item '{SaddlePrefabName}' nicht in ObjectDB gefunden -- Drache nicht sattelbar.");
            }
        }

        /// <summary>
        /// Copy of an existing effect prefab under a voice pitch. Copies
        /// that are not networked lose their ZNetViews; networked copies
        /// are registered.
        /// </summary>
        private static GameObject EffectCopy(
            string source, string name, float pitch, bool networked = false)
        {
            // Returns null with a warning when the source prefab is missing. Callers keep their
            // field null and may try again.
            GameObject original = Prefabs.Find(source);
            if (original == null)
            {
                Plugin.Log.LogWarning(
                    $"'{source}' nicht gefunden -- '{name}' fehlt.");
                return null;
            }
            GameObject copy = Prefabs.Clone(original, name);
            // ZNetViews are removed at once with DestroyImmediate, before the copy is returned.
            if (!networked)
            {
                foreach (ZNetView view in
                    copy.GetComponentsInChildren<ZNetView>(true))
                {
                    Object.DestroyImmediate(view);
                }
            }
            // Both pitch bounds of every ZSFX in the copy are scaled. Example: with pitch 0.8, a
            // range of 0.9 to 1.1 becomes 0.72 to 0.88; a pitch of 1 leaves it unchanged.
            foreach (ZSFX sfx in copy.GetComponentsInChildren<ZSFX>(true))
            {
                sfx.m_minPitch *= pitch;
                sfx.m_maxPitch *= pitch;
            }
            // Registered only after the pitch change, so the registered prefab carries the new
            // pitch.
            if (networked)
            {
                Prefabs.Register(copy);
            }
            return copy;
        }

        /// <summary>
        /// Pet, soothe and tamed effects, with the hearts raised above the
        /// dragon's root.
        /// </summary>
        private static void ApplyTameEffects()
        {
            Tameable tameable = Prefab != null
                ? Prefab.GetComponent<Tameable>()
                : null;
            if (s_tameEffectsApplied || tameable == null)
            {
                return;
            }
            GameObject hearts = EffectCopy(
                "fx_asksvin_soothed", "M2Dragon_hearts",
                1f, true);
            GameObject tamed = EffectCopy(
                "fx_asksvin_tamed", "M2Dragon_tamed", 1f, true);
            GameObject purr = EffectCopy(
                "sfx_dragon_idle", "M2Dragon_pet_sfx", VoicePitch,
                true);
            // If any copy is missing, the effects are left as they were and the flag stays false,
            // so the step is tried again on the next ready event.
            if (hearts == null || tamed == null || purr == null)
            {
                return;
            }
            // Moving each copy's 'hearts' child 4.5 up places the particles above the dragon
            // instead of at its root. A copy without that child is still used.
            foreach (GameObject fx in new[] { hearts, tamed })
            {
                Transform heartsChild = fx.transform.Find("hearts");
                if (heartsChild != null)
                {
                    heartsChild.localPosition = Vector3.up * HeartsHeight;
                }
                else
                {
                    Plugin.Log.LogWarning(
                        $"{fx.name} ohne 'hearts' -- Herzchen bleiben an der Wurzel.");
                }
            }
            // Each list is replaced, not extended: petting plays hearts and the pitched purr,
            // soothing plays only hearts, and taming plays only the tamed effect.
            tameable.m_petEffect.m_effectPrefabs = new[]
            {
                new EffectList.EffectData { m_prefab = hearts },
                new EffectList.EffectData { m_prefab = purr }
            };
            tameable.m_sootheEffect.m_effectPrefabs = new[]
            {
                new EffectList.EffectData { m_prefab = hearts }
            };
            tameable.m_tamedEffect.m_effectPrefabs = new[]
            {
                new EffectList.EffectData { m_prefab = tamed }
            };
            s_tameEffectsApplied = true;
        }

        /// <summary>
        /// Gives each ZSFX of the breath sfx the clips and mixer group of
        /// its counterpart in the source sound prefab.
        /// </summary>
        private static void ApplyBreathSfx()
        {
            if (s_breathSfxApplied || s_breathSfx == null)
            {
                return;
            }
            GameObject source = Prefabs.Find(BreathSfxSource);
            if (source == null)
            {
                Plugin.Log.LogWarning(
                    $"'{BreathSfxSource}' nicht gefunden -- Feueratem bleibt stumm.");
                return;
            }
            // The root ZSFX is matched to the source root. Every other ZSFX is matched to the
            // source child of the same name found by Transform.Find. ZSFX without a counterpart
            // keep their clips and are logged.
            foreach (ZSFX sfx in s_breathSfx.GetComponentsInChildren<ZSFX>(true))
            {
                Transform match = sfx.transform == s_breathSfx.transform
                    ? source.transform
                    : source.transform.Find(sfx.name);
                ZSFX sfxSource = match != null
                    ? match.GetComponent<ZSFX>()
                    : null;
                if (sfxSource == null)
                {
                    Plugin.Log.LogWarning(
                        $"{BreathSfxSource}: kein Gegenstueck fuer '{sfx.name}'.");
                    continue;
                }
                // The clip array is shared with the source by reference.
                sfx.m_audioClips = sfxSource.m_audioClips;
                AudioSource target = sfx.GetComponent<AudioSource>();
                AudioSource reference = sfxSource.GetComponent<AudioSource>();
                if (target != null && reference != null)
                {
                    // The mixer group is taken over too, so the breath plays through the same
                    // mixer group as the source.
                    target.outputAudioMixerGroup =
                        reference.outputAudioMixerGroup;
                }
            }
            // Set even when some ZSFX had no counterpart; those are not retried.
            s_breathSfxApplied = true;
        }

        /// <summary>
        /// One-time switch of the dragon model's materials to Valheim's
        /// creature shader.
        /// </summary>
        private static void ApplyCreatureShader()
        {
            if (s_creatureShaderApplied || Prefab == null)
            {
                return;
            }
            // The template is only accepted when its shader is named Custom/Creature. Otherwise
            // the flag stays false, and the lookup repeats on the next ready event.
            Material template = AssetLookup.Find<Material>(CreatureShaderSource);
            if (template == null || template.shader == null
                || template.shader.name != CreatureShaderName)
            {
                Plugin.Log.LogWarning(
                    $"Valheims '{CreatureShaderName}' ueber '{CreatureShaderSource}' nicht gefunden -- naechster Versuch beim naechsten Weltstart.");
                return;
            }
            int changed = 0;
            foreach (Renderer renderer in
                Prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are left out, so fire and particle materials keep their
                // shaders.
                if (renderer is ParticleSystemRenderer)
                {
                    continue;
                }
                // Shared materials are changed in place, so every renderer that shares a material
                // sees the new shader. A material used on two renderers is counted twice in the
                // log.
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material == null || !NeedsCreatureShader(material.shader))
                    {
                        continue;
                    }
                    // In-place: keeps textures and the per-renderer
                    // material arrays.
                    material.shader = template.shader;
                    changed++;
                }
            }
            // Set after the loop whatever the count, so even zero replaced materials ends the
            // step.
            s_creatureShaderApplied = true;
            Plugin.Log.LogInfo(
                $"{changed} Materialien auf Valheims '{CreatureShaderName}' umgestellt.");
        }

        // Only missing, creature and error shaders get replaced: fire and
        // particle materials bring their own.
        private static bool NeedsCreatureShader(Shader shader)
        {
            // A shader already named Custom/Creature is swapped as well, for the game's own
            // instance taken from the template.
            return shader == null || shader.name == CreatureShaderName || shader.name == "Hidden/InternalErrorShader";
        }
    }

    /// <summary>
    /// Destroys the vfx instance when it is parented outside an active
    /// fire state.
    /// </summary>
    internal class DragonFireWindowGuard : MonoBehaviour
    {
        /// <summary>
        /// Unity calls this when the object's parent changes. An unparented instance is left alone.
        /// An instance whose new parent has a DragonAnimEvents on it or above it that is not in the
        /// fire state is destroyed. One with no DragonAnimEvents found stays.
        /// </summary>
        private void OnTransformParentChanged()
        {
            Transform parent = transform.parent;
            if (parent == null)
            {
                return;
            }
            // GetComponentInParent searches the parent itself first, then its ancestors.
            DragonAnimEvents events = parent.GetComponentInParent<DragonAnimEvents>();
            if (events != null && !events.InFireState)
            {
                Object.Destroy(gameObject);
            }
        }
    }
}
