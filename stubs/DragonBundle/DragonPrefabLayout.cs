// Stand-in for the missing art bundle m2dragon's content (the plug-in embeds a blank placeholder):
// this puts together the layout that the bundle's assets carry: the dragon prefab's components, bones and animator, the
// saddle item, the reins line and the breath effects. It adds what the bundle holds, nothing more.
using System.Linq;
using System.Reflection;
using Dragonlands.Dragon;
using UnityEngine;
using UnityEngine.Animations;

namespace DragonBundle;

public static class DragonPrefabLayout
{
    /// <summary>Hooks the placeholder bundle so that each asset gets its layout when loaded.</summary>
    public static void Install() => AssetBundle.OnAssetCreated = Build;

    /// <summary>
    /// A real AssetBundle returns prefabs with their components already deserialized. Here every
    /// GameObject asset passes through this switch after it is created, and one whose name matches
    /// no case gets nothing added.
    /// </summary>
    public static void Build(Object asset)
    {
        if (!(asset is GameObject go)) return;
        switch (go.name)
        {
            case "M2Dragon": Dragon(go); break;
            case "SaddleM2Dragon": go.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_saddle_m2dragon"; break;
            case "M2Dragon_death_vfx": go.AddComponent<ZNetView>(); break;
            case "ReinsLine": go.AddComponent<LineRenderer>(); break;
            case "M2Dragon_breath_vfx_fire":
                var flames = Child(go.transform, "flames", Vector3.zero).gameObject.AddComponent<ParticleSystem>();
                Child(go.transform, "light", Vector3.zero).gameObject.AddComponent<Light>().gameObject.AddComponent<LightFlicker>();
                Set(go.AddComponent<DragonBreathFireVfx>(), "flames", flames);
                Set(go.GetComponent<DragonBreathFireVfx>(), "groundFire", Child(go.transform, "groundFire", Vector3.zero));
                s_fireVfxEvents.ForEach(e => e.objectReferenceParameter = go);
                break;
            case "M2Dragon_breath_sfx":
                go.AddComponent<ZSFX>().gameObject.AddComponent<AudioSource>();
                s_fireSfxEvents.ForEach(e => e.objectReferenceParameter = go);
                break;
        }
    }

    private static void Dragon(GameObject go)
    {
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = 1.5f;
        capsule.height = 4f;
        capsule.center = new Vector3(0f, 2f, 0f);
        go.AddComponent<ZSyncAnimation>();

        // The visual: animator, level scaling, anim events, head aim and ground IK, with the bones.
        Transform visual = Child(go.transform, "Visual", Vector3.zero);
        visual.gameObject.AddComponent<LevelEffects>();
        visual.gameObject.AddComponent<AnimationEffect>();
        // A creature's body and hit colliders sit on the host's character and hitbox layers.
        go.layer = LayerMask.NameToLayer("character");
        Child(visual, "M2_hit_head", new Vector3(0f, 3.5f, 4f)).gameObject.AddComponent<CapsuleCollider>().gameObject.layer = LayerMask.NameToLayer("hitbox");
        Child(visual, "M2_hit_body", new Vector3(0f, 2f, 0f)).gameObject.AddComponent<CapsuleCollider>().gameObject.layer = LayerMask.NameToLayer("hitbox");
        Transform neck1 = Child(visual, "Neck1", new Vector3(0f, 3f, 2f));
        Transform neck2 = Child(neck1, "Neck2", new Vector3(0f, 0.3f, 1f));
        Transform head = Child(neck2, "Head", new Vector3(0f, 0.2f, 1f));
        Transform mouth = Child(head, "MouthSocket", new Vector3(0f, 0f, 0.8f));
        Child(visual, "ReinAnchor_Left", new Vector3(-0.3f, 3.2f, 3.5f));
        Child(visual, "ReinAnchor_Right", new Vector3(0.3f, 3.2f, 3.5f));
        Child(visual, "ReinGuide_Left", new Vector3(-0.3f, 3f, 1.5f));
        Child(visual, "ReinGuide_Right", new Vector3(0.3f, 3f, 1.5f));

        var animator = visual.gameObject.AddComponent<Animator>();
        animator.runtimeAnimatorController = Controller();
        visual.gameObject.AddComponent<DragonAnimEvents>();
        Set(visual.GetComponent<DragonAnimEvents>(), "mouthAnchor", mouth);
        var headAim = visual.gameObject.AddComponent<DragonHeadAim>();
        Set(headAim, "chainBones", new[] { neck1, neck2, head });
        Set(headAim, "chainWeights", new[] { 0.3f, 0.3f, 0.4f });
        Set(headAim, "aimAxis", mouth);
        Set(headAim, "aimPivot", neck1);

        string[] limbs = { "FrontLeft", "FrontRight", "BackLeft", "BackRight" };
        var upper = new Transform[4]; var lower = new Transform[4]; var tip = new Transform[4]; var probe = new Transform[4];
        for (int i = 0; i < 4; i++)
        {
            var at = new Vector3(i % 2 == 0 ? -1f : 1f, 2f, i < 2 ? 1.5f : -1.5f);
            upper[i] = Child(visual, limbs[i] + "Upper", at);
            // The knee bent forward, the foot (its ankle, the foot offset over the sole) under the hip, the probe at the foot.
            lower[i] = Child(upper[i], limbs[i] + "Lower", new Vector3(0f, -1f, 0.5f));
            tip[i] = Child(lower[i], limbs[i] + "Foot", new Vector3(0f, -0.9f, -0.5f));
            probe[i] = Child(tip[i], limbs[i] + "Probe", Vector3.zero);
        }
        var ik = visual.gameObject.AddComponent<DragonGroundIK>();
        Set(ik, "characterRoot", go.transform);
        Set(ik, "groundMask", (LayerMask)Physics.DefaultRaycastLayers);
        Set(ik, "limbUpper", upper); Set(ik, "limbLower", lower); Set(ik, "limbTip", tip); Set(ik, "limbProbe", probe);
        Set(ik, "limbWeightParam", new[] { "ik_fl", "ik_fr", "ik_bl", "ik_br" });
        Set(ik, "limbFootDownMax", new[] { 0.6f, 0.6f, 0.6f, 0.6f });
        Set(ik, "limbFootOffset", new[] { 0.1f, 0.1f, 0.1f, 0.1f });
        Set(ik, "limbStepHeight", new[] { 0.4f, 0.4f, 0.4f, 0.4f });
        Set(ik, "limbStabilizeDistance", new[] { 0.5f, 0.5f, 0.5f, 0.5f });
        Child(visual, "Body", Vector3.zero).gameObject.AddComponent<DragonVisualSmoothing>();

        var humanoid = go.AddComponent<Humanoid>();
        humanoid.m_name = "$enemy_m2dragon";
        humanoid.m_flying = false;
        humanoid.m_defaultItems = new[]
        {
            Weapon(DragonAttackTypes.Bite, 60f), Weapon(DragonAttackTypes.Breath, 30f), Weapon(DragonAttackTypes.FireBurst, 50f)
        };
        go.AddComponent<MonsterAI>();
        var tameable = go.AddComponent<Tameable>();
        Transform seat = Child(go.transform, "Saddle", new Vector3(0f, 3f, 0f));
        tameable.m_saddle = seat.gameObject.AddComponent<Sadle>();
        tameable.m_saddle.m_attachPoint = Child(seat, "AttachPoint", new Vector3(0f, 0.5f, 0f));
        var run = go.AddComponent<MovementDamage>();
        run.m_runDamageObject = Child(go.transform, "RunDamage", new Vector3(0f, 1f, 3f)).gameObject;
        go.AddComponent<DragonRideControl>();
        // The flight wind loop comes with the dragon's assets; DragonFlightWindSound looks it up by name.
        new AudioClip { name = "M2Dragon_wind_sfx" };
    }

    // The fire clips' events that attach the bundle's breath vfx and sound to the mouth.
    private static readonly System.Collections.Generic.List<AnimationEvent> s_fireVfxEvents = new(), s_fireSfxEvents = new();

    private static AnimationEvent[] FireEvents()
    {
        var vfx = new AnimationEvent { functionName = "Attach", stringParameter = "MouthSocket", time = 0.1f };
        var sfx = new AnimationEvent { functionName = "Attach", stringParameter = "MouthSocket", time = 0.1f };
        s_fireVfxEvents.Add(vfx);
        s_fireSfxEvents.Add(sfx);
        return new[] { vfx, sfx };
    }

    // The bundle's controller: the clips with their events and curves (wing lift, the ground IK's
    // weights), the take-off and landing transitions and the fire states carrying FireBreathStateBehaviour.
    private static RuntimeAnimatorController Controller()
    {
        AnimationClip Clip(string name, float length, params AnimationEvent[] events) =>
            new AnimationClip { name = name, length = length, events = events };
        var flap = Clip("Flap", 2.4f, new AnimationEvent { functionName = "WingFlap", time = 0.4f });
        var land = Clip("Land", 2f, new AnimationEvent { functionName = "Touchdown", time = 1.2f });
        var takeoff = Clip("Takeoff", 1.5f, new AnimationEvent { functionName = "TakeoffDone", time = 1.4f });
        // The roaring take-off and landing (the code's roar_takeoff and roar_land), and the idle's chanced growl.
        var roarLand = Clip("Land_roar", 2f, new AnimationEvent { functionName = "Roar", time = 0.3f }, land.events[0]);
        var roarTakeoff = Clip("Takeoff_roar", 1.5f, new AnimationEvent { functionName = "Roar", time = 0.2f }, takeoff.events[0]);
        var idle = Clip("Idle", 2f, new AnimationEvent { functionName = "Growl", time = 1f, floatParameter = 0.5f });
        // The wing-beat lift of the three beats of Flap and the jump of Takeoff; the feet stand down in Idle.
        flap.curves["LiftCurve"] = new AnimationCurve(Enumerable.Range(0, 7).Select(k => new Keyframe(k * 0.4f, k % 2)).ToArray());
        takeoff.curves["LiftCurve"] = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.3f, 1f), new Keyframe(1.2f, 1f), new Keyframe(1.5f, 0.5f));
        roarTakeoff.curves["LiftCurve"] = takeoff.curves["LiftCurve"];
        foreach (string ik in new[] { "ik_fl", "ik_fr", "ik_bl", "ik_br" }) idle.curves[ik] = new AnimationCurve(new Keyframe(0f, 1f));
        var breath = Clip("Breath", 3f, FireEvents());
        var burst = Clip("FireBurst", 1.5f, FireEvents());
        var controller = new RuntimeAnimatorController
        {
            animationClips = new[] { idle, Clip("Walk", 1f), flap, land, takeoff, breath, burst, Clip("Bite", 1f, new AnimationEvent { functionName = "BiteVoice", time = 0.3f }), roarLand, roarTakeoff },
            parameters = new[] { "ik_fl", "ik_fr", "ik_bl", "ik_br", "LiftCurve" }
                .Select(n => new AnimatorControllerParameter { name = n, type = AnimatorControllerParameterType.Float })
                .Concat(new[] { "flying", "roar_takeoff", "roar_land" }.Select(n => new AnimatorControllerParameter { name = n, type = AnimatorControllerParameterType.Bool })).ToArray(),
            defaultState = "Idle"
        };
        controller.triggers["fly_takeoff"] = "Takeoff";
        controller.triggers["fly_land"] = "Land";
        controller.exits["Takeoff"] = "Flap";
        controller.exits["Flap"] = "Flap";
        controller.exits["Idle"] = "Idle";
        controller.exits["Land"] = "Idle";
        controller.exits["Roar.Takeoff"] = "Flap";
        controller.exits["Roar.Land"] = "Idle";
        controller.transitions.Add(("Takeoff", "roar_takeoff", "Roar.Takeoff", 0f));
        controller.transitions.Add(("Land", "roar_land", "Roar.Land", 0f));
        // Out of the flight states once the flying flag drops (a dropped take-off).
        controller.transitions.Add(("Takeoff", "!flying", "Idle", 0.2f));
        controller.transitions.Add(("Roar.Takeoff", "!flying", "Idle", 0.2f));
        controller.transitions.Add(("Flap", "!flying", "Idle", 0.2f));
        controller.states["Idle"] = (idle, null, 1f);
        controller.states["Flap"] = (flap, null, 1f);
        controller.states["Land"] = (land, null, 1f);
        controller.states["Takeoff"] = (takeoff, null, 1f);
        controller.states["Roar.Takeoff"] = (roarTakeoff, null, 1f);
        controller.states["Roar.Land"] = (roarLand, null, 1f);
        controller.states["cold breath"] = (breath, new StateMachineBehaviour[] { new FireBreathStateBehaviour() }, 1f);
        controller.states["fire_burst"] = (burst, new StateMachineBehaviour[] { new FireBreathStateBehaviour() }, 1f);
        controller.states["bite"] = (controller.animationClips[7], null, 1f);
        controller.transitions.Add((null, DragonAttackTypes.Breath, "cold breath", 0.1f));
        controller.transitions.Add((null, DragonAttackTypes.FireBurst, "fire_burst", 0.1f));
        controller.transitions.Add((null, DragonAttackTypes.Bite, "bite", 0.1f));
        controller.transitions.Add(("cold breath", "attack_abort", "Idle", 0.2f));
        controller.transitions.Add(("fire_burst", null, "Idle", 0.2f));
        controller.transitions.Add(("bite", null, "Idle", 0.2f));
        return controller;
    }

    // A bundled weapon item: its attack plays the animation state of the same name.
    private static GameObject Weapon(string attack, float damage)
    {
        var parking = new GameObject("AssetBundle.Items");
        parking.SetActive(false);
        var item = new GameObject("M2Dragon_" + attack);
        item.transform.SetParent(parking.transform, false);
        var shared = item.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = attack;
        shared.m_attack.m_attackAnimation = attack;
        shared.m_attack.m_damage = damage;
        shared.m_attack.m_attackRange = shared.m_aiAttackRange = attack == DragonAttackTypes.Bite ? 4f : 20f;
        shared.m_attack.m_loopingAttack = attack == DragonAttackTypes.Breath;
        return item;
    }

    private static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        return child;
    }

    // Serialized private fields of the bundle's components.
    private static void Set(object component, string field, object value) =>
        component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(component, value);
}
