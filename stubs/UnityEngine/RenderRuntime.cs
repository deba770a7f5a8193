// Stand-in for UnityEngine (renderers, assets, UI, input), not the real library.
// Animation, audio, rigidbody, camera, input, PlayerPrefs, fonts: plain data with small real behaviour.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate }
    public enum TextAnchor { UpperLeft, MiddleCenter }

    public class AnimationClip : Object
    {
        private List<(string path, Type type, string property, AnimationCurve curve)> _curves =
            new List<(string, Type, string, AnimationCurve)>();

        public AnimationClip() { }

        public bool empty => _curves.Count == 0;
        // Muscle/root curves are bound to the Animator type, as in a humanoid clip.
        public bool humanMotion => _curves.Exists(c => c.type == typeof(Animator));
        public float length
        {
            get
            {
                float end = 0f;
                foreach (var c in _curves)
                    foreach (Keyframe k in c.curve.keys) end = Math.Max(end, k.time);
                return end;
            }
        }

        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            _curves.RemoveAll(c => c.path == relativePath && c.type == type && c.property == propertyName);
            if (curve != null) _curves.Add((relativePath, type, propertyName, curve));
        }

        // Writes the Transform curves ("localPosition.x", "localRotation.z", "localScale.y") at the given time onto
        // the bones under go; humanoid (Animator-bound) curves have no bones to move here.
        public void SampleAnimation(GameObject go, float time)
        {
            // Only Transform curves for localPosition, localRotation and localScale are written in
            // this stub, and any other property is skipped; Unity's SampleAnimation also applies
            // curves bound to other components and properties.
            foreach (var c in _curves)
            {
                Transform t = c.type != typeof(Transform) ? null : c.path.Length == 0 ? go.transform : go.transform.Find(c.path);
                int axis = "xyzw".IndexOf(c.property[c.property.Length - 1]);
                if (t == null || axis < 0) continue;
                float value = c.curve.Evaluate(time);
                if (c.property.StartsWith("localRotation.", StringComparison.Ordinal))
                {
                    Quaternion q = t.localRotation;
                    float[] f = { q.x, q.y, q.z, q.w };
                    f[axis] = value;
                    float n = Mathf.Sqrt(f[0] * f[0] + f[1] * f[1] + f[2] * f[2] + f[3] * f[3]);
                    if (n > 0f) t.localRotation = new Quaternion(f[0] / n, f[1] / n, f[2] / n, f[3] / n);
                }
                else if (axis < 3)
                {
                    bool scale = c.property.StartsWith("localScale.", StringComparison.Ordinal);
                    Vector3 v = scale ? t.localScale : t.localPosition;
                    v[axis] = value;
                    if (scale) t.localScale = v; else t.localPosition = v;
                }
            }
        }

        protected internal override Object CloneAsset()
        {
            var c = (AnimationClip)base.CloneAsset();
            c._curves = new List<(string, Type, string, AnimationCurve)>(_curves);
            return c;
        }
    }

    public class RuntimeAnimatorController : Object
    {
        private AnimationClip[] _clips;

        public RuntimeAnimatorController(params AnimationClip[] clips) { _clips = clips != null ? (AnimationClip[])clips.Clone() : Array.Empty<AnimationClip>(); }

        public virtual AnimationClip[] animationClips => (AnimationClip[])_clips.Clone();

        protected internal override Object CloneAsset()
        {
            var c = (RuntimeAnimatorController)base.CloneAsset();
            c._clips = (AnimationClip[])_clips.Clone();
            return c;
        }
    }

    // Plays the base controller with some of its clips swapped.
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private Dictionary<AnimationClip, AnimationClip> _overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public AnimationClip this[AnimationClip original]
        {
            get => original != null && _overrides.TryGetValue(original, out AnimationClip c) ? c : null;
            set { if (original != null) { if (value == null) _overrides.Remove(original); else _overrides[original] = value; } }
        }

        public override AnimationClip[] animationClips
        {
            get
            {
                AnimationClip[] clips = BaseClips();
                for (int i = 0; i < clips.Length; i++) clips[i] = this[clips[i]] ?? clips[i];
                return clips;
            }
        }

        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            if (overrides == null) throw new ArgumentNullException(nameof(overrides));
            overrides.Clear();
            foreach (AnimationClip c in BaseClips())
                if (c != null) overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(c, this[c]));
        }

        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            if (overrides == null) throw new ArgumentNullException(nameof(overrides));
            foreach (var kv in overrides) this[kv.Key] = kv.Value;
        }

        private AnimationClip[] BaseClips() =>
            runtimeAnimatorController != null ? runtimeAnimatorController.animationClips : Array.Empty<AnimationClip>();

        protected internal override Object CloneAsset()
        {
            var c = (AnimatorOverrideController)base.CloneAsset();
            c._overrides = new Dictionary<AnimationClip, AnimationClip>(_overrides);
            return c;
        }
    }

    // Stores its parameters (by name hash); Update consumes triggers, advances its clock and plays its
    // controller's clips (looped) onto the bones below it.
    public class Animator : Behaviour
    {
        private sealed class State
        {
            public readonly Dictionary<int, object> Values = new Dictionary<int, object>();
            public readonly HashSet<int> Triggers = new HashSet<int>();
        }
        private State _state;
        private int _stateOwner;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        public float speed { get; set; } = 1f;
        public float playbackTime { get; private set; }

        // A copy made by Instantiate starts with fresh parameters, as in Unity.
        private State Params
        {
            get
            {
                if (_state == null || _stateOwner != GetInstanceID()) { _state = new State(); _stateOwner = GetInstanceID(); }
                return _state;
            }
        }

        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char ch in name ?? "") { h ^= ch; h *= 16777619; }
                return (int)h;
            }
        }

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => Params.Values[id] = value;
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => Params.Values[id] = value;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) => Params.Triggers.Add(id);

        public void Rebind()
        {
            _state = new State();
            _stateOwner = GetInstanceID();
            playbackTime = 0f;
        }

        public void Update(float deltaTime)
        {
            // Triggers are cleared on every Update here, whether used or not, whereas Unity's
            // Animator keeps a trigger set until a transition consumes it or ResetTrigger clears
            // it.
            Params.Triggers.Clear();
            playbackTime += deltaTime * speed;
            // Every clip of the controller is sampled at once on the same clock, with no states,
            // transitions or blending, unlike Unity, which plays the states of the controller's
            // state machine.
            if (runtimeAnimatorController != null)
                foreach (AnimationClip clip in runtimeAnimatorController.animationClips)
                    if (clip != null) clip.SampleAnimation(gameObject, clip.length > 0f ? playbackTime % clip.length : 0f);
        }
    }

    public class AudioClip : Object
    {
        private AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples < 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Invalid AudioClip description.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }
    }

    // No sound: tracks what would be playing by Time.time and the clip length.
    public class AudioSource : Behaviour
    {
        private float _startTime = float.NegativeInfinity, _oneShotEnd = float.NegativeInfinity;
        private bool _playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;

        public bool isPlaying
        {
            get
            {
                if (!enabled || !gameObject.activeInHierarchy) return false;
                if (Time.time < _oneShotEnd) return true;
                if (!_playing || clip == null) return false;
                return loop || (Time.time - _startTime) * Math.Abs(pitch) < clip.length;
            }
        }

        public void Play()
        {
            if (!enabled || !gameObject.activeInHierarchy) return;
            _playing = true;
            _startTime = Time.time;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        /// <summary>
        /// volumeScale is ignored in this stub; in Unity it scales the loudness of the one-shot.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || !enabled || !gameObject.activeInHierarchy) return;
            float p = Math.Abs(pitch);
            if (p > 0f) _oneShotEnd = Math.Max(_oneShotEnd, Time.time + clip.length / p);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public bool useGravity { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1080 in this stub; Unity reports the actual height of the screen or window.
        /// </summary>
        public static int height { get; private set; } = 1080;
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreRender;

        public float fieldOfView { get; set; } = 60f;
        public RenderTexture targetTexture { get; set; }
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public int scaledPixelHeight => pixelHeight;

        // Enabled cameras in active scene objects, oldest first.
        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (Camera c in Resources.FindObjectsOfTypeAll<Camera>())
                    if (c != null && c.enabled && c.gameObject.activeInHierarchy) list.Add(c);
                return list.ToArray();
            }
        }

        // Called by the frame loop after LateUpdate, once per rendering camera.
        internal static void FireOnPreRender()
        {
            CameraCallback callback = onPreRender;
            if (callback == null) return;
            foreach (Camera cam in allCameras)
            {
                foreach (CameraCallback handler in callback.GetInvocationList())
                {
                    try { handler(cam); }
                    catch (Exception e) { Console.Error.WriteLine(e); }
                }
            }
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    // Keys are set by the host between frames; GetKeyDown/GetKeyUp hold for the frame after the change.
    public static class Input
    {
        private static readonly Dictionary<KeyCode, (bool down, int downFrame, int upFrame)> s_keys =
            new Dictionary<KeyCode, (bool, int, int)>();

        public static void SetKey(KeyCode key, bool down)
        {
            lock (s_keys)
            {
                s_keys.TryGetValue(key, out var k);
                if (!s_keys.ContainsKey(key)) k = (false, int.MinValue, int.MinValue);
                if (k.down == down) return;
                if (down) k = (true, Time.frameCount, k.upFrame);
                else k = (false, k.downFrame, Time.frameCount);
                s_keys[key] = k;
            }
        }

        public static bool GetKey(KeyCode key)
        {
            lock (s_keys) return s_keys.TryGetValue(key, out var k) && k.down;
        }

        public static bool GetKeyDown(KeyCode key)
        {
            lock (s_keys) return s_keys.TryGetValue(key, out var k) && k.downFrame != int.MinValue && k.downFrame + 1 == Time.frameCount;
        }

        public static bool GetKeyUp(KeyCode key)
        {
            lock (s_keys) return s_keys.TryGetValue(key, out var k) && k.upFrame != int.MinValue && k.upFrame + 1 == Time.frameCount;
        }
    }

    // In memory only.
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();

        public static string GetString(string key, string defaultValue)
        {
            lock (s_values) return s_values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            lock (s_values) s_values[key] = value;
        }
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }
}
