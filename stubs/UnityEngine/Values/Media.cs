// Stand-in for the Unity engine (UnityEngine.AudioSource, AudioClip, Animator, AnimatorStateInfo, RuntimeAnimatorController,
// StateMachineBehaviour, ParticleSystem, AssetBundle): no sound, clips or particles exist; each keeps the values it is given.
using System;
using System.Collections.Generic;
using System.Linq;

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

    // There are no clips or state machines: parameters are kept, and a played state runs for one second
    // of animator time (the length of an empty state), so its normalised time passes 1 after that.
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, object> _parameters = new Dictionary<int, object>();
        private int _state;
        private float _stateStart, _skipped;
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

        public void SetBool(string name, bool value) { _parameters[StringToHash(name)] = value; }
        public void SetBool(int id, bool value) { _parameters[id] = value; }
        public void SetInteger(string name, int value) { _parameters[StringToHash(name)] = value; }
        public void SetInteger(int id, int value) { _parameters[id] = value; }
        public void SetTrigger(string name) { _parameters[StringToHash(name)] = true; }
        public void SetTrigger(int id) { _parameters[id] = true; }

        public void Play(string stateName) { Play(StringToHash(stateName), -1, 0f); }
        public void Play(int stateNameHash) { Play(stateNameHash, -1, 0f); }
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            _state = stateNameHash;
            _stateStart = Time.time;
            _skipped = normalizedTime;
        }
        public void CrossFade(int stateNameHash, float transitionDuration) { Play(stateNameHash); }
        public void Stop() { }
        public void Update(float deltaTime) { _skipped += deltaTime * speed; }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            return new AnimatorStateInfo { shortNameHash = _state, normalizedTime = _skipped + (Time.time - _stateStart) * speed };
        }
        public T[] GetBehaviours<T>() where T : StateMachineBehaviour { return new T[0]; }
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
