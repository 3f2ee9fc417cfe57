// Stand-in for the Unity engine (UnityEngine.AudioSource, AudioClip, Animator, AnimatorStateInfo, RuntimeAnimatorController,
// StateMachineBehaviour, ParticleSystem, AssetBundle): no sound, clips or particles exist; each keeps the values it is given.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public class AudioClip : Object { }

    // Placeholder clips have no length: a source plays until it is stopped.
    public class AudioSource : Behaviour
    {
        private bool _playing, _paused;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public bool isPlaying { get { return _playing; } }
        public void Play() { _playing = true; _paused = false; }
        public void Stop() { _playing = _paused = false; }
        public void Pause() { _paused = _playing; _playing = false; }
        public void UnPause() { _playing = _playing || _paused; _paused = false; }
    }

    public class RuntimeAnimatorController : Object { }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public bool IsName(string name) { return Animator.StringToHash(name) == shortNameHash; }
    }

    public abstract class StateMachineBehaviour : Object
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    // There are no clips. A played state runs for one second of animator time (the length of an empty
    // state), so its normalised time passes 1 after that. The state machine is the plainest form of the
    // animator controller, given per animator field in the manifest ("animators": "Type.field" ->
    // { "behaviours": { type: [states carrying it] }, "enable": [states entered when enabled],
    // "CONDITIONS": [states entered] }). CONDITIONS are joined by '&': "Name" (a trigger set, a bool
    // set true, or a state played), "!Name" (a bool set false), "Name=3" (an integer's value). When a
    // parameter changes and every condition of a key that names it holds, that key's states are
    // queued (a trigger is used up); one queued state is entered each frame, calling the behaviours
    // of the state left (OnStateExit) and of the state entered (OnStateEnter) with its hash. When the
    // animator is enabled it enters its "enable" states, then those of each key of bools and integers
    // that holds, then those of the triggers set while it was off.
    public class Animator : Behaviour
    {
        private Dictionary<int, object> _parameters = new Dictionary<int, object>();
        private int _state;
        private float _stateStart, _skipped;
        private List<int> _queue = new List<int>();
        private List<int> _pending = new List<int>();
        private HashSet<int> _triggers = new HashSet<int>();
        private Dictionary<int, List<StateMachineBehaviour>> _behaviours;
        private int _frame = -2;
        internal string controller;
        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (char ch in name ?? "")
            {
                crc ^= (byte)ch;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return (int)~crc;
        }

        public void SetBool(string name, bool value) { SetBool(StringToHash(name), value); }
        public void SetBool(int id, bool value) { Set(id, value); }
        public void SetInteger(string name, int value) { SetInteger(StringToHash(name), value); }
        public void SetInteger(int id, int value) { Set(id, value); }
        public void SetTrigger(string name) { SetTrigger(StringToHash(name)); }
        public void SetTrigger(int id)
        {
            _parameters[id] = true;
            _triggers.Add(id);
            if (Entry == null) return;
            if (Running) Changed(id, false); else if (go != null && go.activeInHierarchy) _pending.Add(id);
        }

        public void Play(string stateName) { Play(StringToHash(stateName), -1, 0f); }
        public void Play(int stateNameHash) { Play(stateNameHash, -1, 0f); }
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            if (Entry == null)
            {
                _state = stateNameHash;
                _stateStart = Time.time;
            }
            else if (Running)
            {
                _queue.Add(stateNameHash);
                Changed(stateNameHash, true);
            }
            _skipped = normalizedTime;
        }
        public void CrossFade(int stateNameHash, float transitionDuration) { Play(stateNameHash); }
        public void Stop() { }
        public void Update(float deltaTime) { _skipped += deltaTime * speed; }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            return new AnimatorStateInfo { shortNameHash = _state, normalizedTime = _skipped + (Time.time - _stateStart) * speed };
        }

        public T[] GetBehaviours<T>() where T : StateMachineBehaviour
        {
            if (_behaviours == null)
            {
                _behaviours = new Dictionary<int, List<StateMachineBehaviour>>();
                foreach (JProperty type in (Entry?["behaviours"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                    foreach (JToken state in type.Value)
                    {
                        int hash = StringToHash((string)state);
                        if (!_behaviours.ContainsKey(hash)) _behaviours[hash] = new List<StateMachineBehaviour>();
                        _behaviours[hash].Add((StateMachineBehaviour)Activator.CreateInstance(EngineHost.ResolveType(type.Name), true));
                    }
            }
            return _behaviours.Values.SelectMany(b => b).OfType<T>().ToArray();
        }

        JObject Entry { get { return controller == null ? null : Resources.Manifest["animators"]?[controller] as JObject; } }

        // Playing: enabled on an active object, and stepped by the engine last frame (else it starts anew).
        bool Running { get { return enabledFlag && go != null && go.activeInHierarchy && _frame >= Time.frameCount - 1; } }

        void Set(int id, object value)
        {
            object old = Value(id);
            bool changed = old == null || !old.Equals(value);
            _parameters[id] = value;
            if (changed && Entry != null && Running) Changed(id, false);
        }

        IEnumerable<JProperty> Keys()
        {
            return Entry?.Properties().Where(k => k.Name != "behaviours" && k.Name != "enable" && k.Name != "parameters") ?? Enumerable.Empty<JProperty>();
        }

        // A parameter's value: the one set, else the controller's default ("parameters": name -> bool or integer), else none.
        object Value(int id)
        {
            if (_parameters.TryGetValue(id, out object value)) return value;
            JToken preset = (Entry?["parameters"] as JObject)?.Properties().FirstOrDefault(p => StringToHash(p.Name) == id)?.Value;
            return preset == null ? null : preset.Type == JTokenType.Boolean ? (object)(bool)preset : (int)preset;
        }

        // Whether every condition of the key holds; names: one of them is the changed parameter (or the played state) id.
        bool Holds(string key, int id, bool played, out bool names, out bool trigger)
        {
            names = trigger = false;
            bool holds = true;
            foreach (string condition in key.Split('&').Select(c => c.Trim()))
            {
                string[] parts = condition.TrimStart('!').Split('=');
                int hash = StringToHash(parts[0]);
                object value = Value(hash);
                names |= hash == id;
                trigger |= _triggers.Contains(hash);
                if (parts.Length > 1) holds &= value is int i && i == int.Parse(parts[1]);
                else if (condition.StartsWith("!")) holds &= !(value is bool b && b);
                else holds &= value is bool b && b || played && hash == id;
            }
            return holds;
        }

        void Changed(int id, bool played)
        {
            foreach (JProperty key in Keys().ToList())
                if (Holds(key.Name, id, played, out bool names, out _) && names) Queue(key);
        }

        void Levels()
        {
            foreach (JProperty key in Keys().ToList())
                if (Holds(key.Name, 0, false, out _, out bool trigger) && !trigger) Queue(key);
        }

        // The key's states queued; its triggers used up.
        void Queue(JProperty key)
        {
            foreach (JToken state in key.Value) _queue.Add(StringToHash((string)state));
            foreach (string condition in key.Name.Split('&'))
            {
                int hash = StringToHash(condition.Trim());
                if (_triggers.Contains(hash)) _parameters[hash] = false;
            }
        }

        internal static void StepAll()
        {
            foreach (GameObject o in EngineHost.objects.ToArray())
                if (o.live)
                    foreach (Component c in o.components.ToArray())
                        if (c is Animator a && !a.destroyed && a.enabledFlag) a.Step();
        }

        void Step()
        {
            if (Entry == null) return;
            if (_frame < Time.frameCount - 1)
            {
                // Enabled: the controller starts anew.
                _queue.Clear();
                _state = 0;
                foreach (JToken state in Entry["enable"] ?? new JArray()) _queue.Add(StringToHash((string)state));
                _frame = Time.frameCount;
                Levels();
                foreach (int trigger in _pending) if (_parameters[trigger] is bool set && set) Changed(trigger, false);
                _pending.Clear();
            }
            _frame = Time.frameCount;
            if (_queue.Count == 0) return;
            int next = _queue[0];
            _queue.RemoveAt(0);
            GetBehaviours<StateMachineBehaviour>();
            if (_state != 0 && _behaviours.TryGetValue(_state, out var leaving))
                foreach (StateMachineBehaviour b in leaving) EngineHost.Guard(() => b.OnStateExit(this, GetCurrentAnimatorStateInfo(0), 0));
            _state = next;
            _stateStart = Time.time;
            _skipped = 0f;
            if (_behaviours.TryGetValue(next, out var entering))
                foreach (StateMachineBehaviour b in entering) EngineHost.Guard(() => b.OnStateEnter(this, GetCurrentAnimatorStateInfo(0), 0));
        }

        internal override Component CloneRaw()
        {
            var copy = (Animator)base.CloneRaw();
            copy._parameters = new Dictionary<int, object>(_parameters);
            copy._queue = new List<int>();
            copy._pending = new List<int>();
            copy._triggers = new HashSet<int>(_triggers);
            copy._behaviours = null;
            copy._frame = -2;
            return copy;
        }
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        // As in the engine, these act on the child systems too.
        public void Play() { foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) p.isPlaying = true; }
        public void Stop() { foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) p.isPlaying = false; }
        public void Clear() { }
        public void Clear(bool withChildren) { }
    }

    // A bundle holds the assets it was built with (none, for a blank placeholder).
    public class AssetBundle : Object
    {
        private readonly List<Object> _assets;
        public AssetBundle(string name, IEnumerable<Object> assets) { this.name = name; _assets = new List<Object>(assets ?? new Object[0]); }
        public Object LoadAsset(string assetName) { return _assets.FirstOrDefault(a => a != null && a.name == assetName); }
        public Object[] LoadAllAssets() { return _assets.Where(a => a != null).ToArray(); }
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object a in _assets) Destroy(a);
            _assets.Clear();
        }
    }
}
