// Stand-in for Unity's animation system: Animator with its parameters and a plain state player,
// StateMachineBehaviour callbacks, clips with their events, and ParentConstraint. No skinning or
// blending: a state is a clip that plays in time, a cross-fade is a timed transition between two.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HumanBodyBones { Hips, Spine, Chest, Neck, Head, LeftHand, RightHand, LeftFoot, RightFoot }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public int nameHash => Animator.StringToHash(name);
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip;
        public float weight;
    }

    public class AnimationEvent
    {
        public string functionName;
        public float time;
        public float floatParameter;
        public string stringParameter = "";
        public Object objectReferenceParameter;
        public AnimatorClipInfo animatorClipInfo;
    }

    public class AnimationClip : Object
    {
        public float length = 1f;
        public AnimationEvent[] events = new AnimationEvent[0];
        /// <summary>Stand-in setup: the clip's curves that drive the float parameter of the same name.</summary>
        public readonly Dictionary<string, AnimationCurve> curves = new Dictionary<string, AnimationCurve>();
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    /// <summary>Linear between the keys, held beyond the ends.</summary>
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                    return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time));
            return keys[keys.Length - 1].value;
        }
    }

    /// <summary>The controller: clips, parameters and the states of layer 0 with their behaviours.</summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        /// <summary>Stand-in setup: state name (a sub-state machine's state as "Machine.State") → (clip, behaviours, speed).</summary>
        public readonly Dictionary<string, (AnimationClip clip, StateMachineBehaviour[] behaviours, float speed)> states =
            new Dictionary<string, (AnimationClip, StateMachineBehaviour[], float)>();
        /// <summary>Stand-in setup: the state entered first, a trigger's name → the state it enters at once,
        /// and a state → the state it goes on to when its clip ends.</summary>
        public string defaultState;
        public readonly Dictionary<string, string> triggers = new Dictionary<string, string>();
        public readonly Dictionary<string, string> exits = new Dictionary<string, string>();
        /// <summary>Stand-in setup: from state (null = any state) → to state, on a trigger (null = at the end of the clip,
        /// "!name" = while the bool name is false), cross-faded.</summary>
        public readonly List<(string from, string trigger, string to, float duration)> transitions =
            new List<(string, string, string, float)>();
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash;
        public int fullPathHash;
        public float normalizedTime;
        public float speed;
        public float speedMultiplier;
        public float length;
    }

    public class StateMachineBehaviour : Object
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    public class Animator : Behaviour
    {
        // Runtime state: a clone starts from the controller's defaults.
        [NonSerialized] private Dictionary<int, float> _floats = new Dictionary<int, float>();
        [NonSerialized] private Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        [NonSerialized] private string _state, _next;
        [NonSerialized] private AnimatorStateInfo _current, _nextInfo;
        [NonSerialized] private float _transitionLeft;
        // Each animator's own copies of its controller's state behaviours, as Unity makes them.
        [NonSerialized] private Dictionary<string, StateMachineBehaviour[]> _behaviours;

        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1f;
        public bool isInitialized => runtimeAnimatorController != null;
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController?.parameters ?? new AnimatorControllerParameter[0];

        /// <summary>Deterministic FNV-1a hash of the name, as parameter and state ids.</summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in name ?? "") hash = (hash ^ c) * 16777619;
                return (int)hash;
            }
        }

        public void SetFloat(int id, float value) => _floats[id] = value;
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public float GetFloat(int id) => _floats.TryGetValue(id, out float v) ? v : 0f;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public void SetBool(int id, bool value) => _bools[id] = value;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public bool GetBool(int id) => _bools.TryGetValue(id, out bool v) && v;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public void SetTrigger(int id) => _bools[id] = true;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => _bools[id] = false;
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => _current;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => _next != null ? _nextInfo : default;
        public bool IsInTransition(int layerIndex) => _next != null;

        public StateMachineBehaviour[] GetBehaviours(int fullPathHash, int layerIndex) =>
            runtimeAnimatorController?.states.Keys.Where(name => StringToHash("Base Layer." + name) == fullPathHash)
                .SelectMany(Behaviours).ToArray() ?? new StateMachineBehaviour[0];

        private StateMachineBehaviour[] Behaviours(string stateName)
        {
            _behaviours ??= new Dictionary<string, StateMachineBehaviour[]>();
            if (!_behaviours.TryGetValue(stateName, out var own))
                _behaviours[stateName] = own = runtimeAnimatorController.states.TryGetValue(stateName, out var state) && state.behaviours != null
                    ? state.behaviours.Select(b => (StateMachineBehaviour)b.CloneObject()).ToArray() : new StateMachineBehaviour[0];
            return own;
        }

        public Transform GetBoneTransform(HumanBodyBones bone) => Utils.FindChild(transform, bone.ToString());

        /// <summary>Enters the state at once: exit callbacks of the old state, enter callbacks of the new.</summary>
        public void Play(string stateName, int layer = 0)
        {
            _next = null;
            if (_state != null) Callbacks(_state, _current, (b, a, i) => b.OnStateExit(a, i, 0));
            _state = stateName;
            _current = Info(stateName);
            Callbacks(_state, _current, (b, a, i) => b.OnStateEnter(a, i, 0));
        }

        /// <summary>Starts a transition that ends after the given seconds.</summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration)
        {
            _next = stateName;
            _nextInfo = Info(stateName);
            _transitionLeft = fixedTransitionDuration;
        }

        private AnimatorStateInfo Info(string stateName)
        {
            float stateSpeed = 1f, length = 1f;
            if (runtimeAnimatorController != null && runtimeAnimatorController.states.TryGetValue(stateName, out var state))
            {
                stateSpeed = state.speed;
                length = state.clip != null ? state.clip.length : 1f;
            }
            return new AnimatorStateInfo { shortNameHash = StringToHash(stateName.Substring(stateName.LastIndexOf('.') + 1)), fullPathHash = StringToHash("Base Layer." + stateName),
                speed = stateSpeed, speedMultiplier = 1f, length = length };
        }

        private void Callbacks(string stateName, AnimatorStateInfo info, Action<StateMachineBehaviour, Animator, AnimatorStateInfo> call)
        {
            if (runtimeAnimatorController != null)
                foreach (var behaviour in Behaviours(stateName)) call(behaviour, this, info);
        }

        private void Update()
        {
            if (runtimeAnimatorController == null) return;
            if (_state == null && runtimeAnimatorController.defaultState != null) Play(runtimeAnimatorController.defaultState);
            foreach (var trigger in runtimeAnimatorController.triggers)
                if (GetBool(trigger.Key)) { ResetTrigger(trigger.Key); Play(trigger.Value); }
            if (_state == null) return;
            float dt = Time.deltaTime * speed;
            float before = _current.normalizedTime * _current.length;
            _current.normalizedTime += dt * _current.speed * _current.speedMultiplier / Mathf.Max(0.0001f, _current.length);
            float after = _current.normalizedTime * _current.length;
            if (runtimeAnimatorController.states.TryGetValue(_state, out var state) && state.clip != null)
            {
                foreach (var evt in state.clip.events)
                    if (evt.time >= before && evt.time < after) Fire(evt, state.clip);
                foreach (var curve in state.clip.curves) SetFloat(curve.Key, curve.Value.Evaluate(after));
            }
            if (_next == null) Transition();
            Callbacks(_state, _current, (b, a, i) => b.OnStateUpdate(a, i, 0));
            if (_current.normalizedTime >= 1f && runtimeAnimatorController.exits.TryGetValue(_state, out string exit)) { Play(exit); return; }
            if (_next == null) return;
            _transitionLeft -= dt;
            if (_transitionLeft <= 0f) Play(_next);
        }

        // The first transition out of the state whose trigger is set (and then consumed), whose bool is set (or is false,
        // for "!name"), or whose clip has ended.
        private void Transition()
        {
            foreach (var t in runtimeAnimatorController.transitions)
            {
                if ((t.from != null && t.from != _state) || t.to == _state) continue;
                bool ifNot = t.trigger != null && t.trigger.StartsWith("!");
                if (t.trigger == null ? _current.normalizedTime < 1f : GetBool(ifNot ? t.trigger.Substring(1) : t.trigger) == ifNot) continue;
                if (t.trigger != null && !ifNot && !parameters.Any(p => p.name == t.trigger && p.type == AnimatorControllerParameterType.Bool))
                    ResetTrigger(t.trigger);
                CrossFadeInFixedTime(t.to, t.duration);
                return;
            }
        }

        // Calls the event's function on the animator's components, with or without the event.
        private void Fire(AnimationEvent evt, AnimationClip clip)
        {
            evt.animatorClipInfo = new AnimatorClipInfo { clip = clip, weight = 1f };
            foreach (var component in GetComponents<MonoBehaviour>())
            {
                MethodInfo method = component.GetType().GetMethod(evt.functionName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null) continue;
                method.Invoke(component, method.GetParameters().Length == 1 ? new object[] { evt } : null);
            }
        }
    }
}

namespace UnityEngine.Animations
{
    /// <summary>Keeps the translation offset of each source; moving the constrained object is not simulated.</summary>
    public class ParentConstraint : Behaviour
    {
        private readonly List<Vector3> _offsets = new List<Vector3>();
        public int sourceCount => _offsets.Count;
        public void AddSource(Vector3 translationOffset) => _offsets.Add(translationOffset);
        public Vector3 GetTranslationOffset(int index) => _offsets[index];
        public void SetTranslationOffset(int index, Vector3 value) => _offsets[index] = value;
    }
}
