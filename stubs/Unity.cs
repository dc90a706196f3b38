// Stand-in for the Unity engine (UnityEngine, UI, TMPro, Networking): the objects, components and
// assets that the mod calls, a scene and a frame loop. Nothing is drawn or heard.
// MonoBehaviour.StepFrame, which Unity itself doesn't have, runs one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine.Audio;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; } = "";

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (!(original is GameObject) && !(original is Component))
            {
                var asset = (T)original.MemberwiseClone();
                asset.name = original.name + "(Clone)";
                return asset;
            }
            var map = new Dictionary<Object, Object>();
            GameObject copy = GameObject.Clone((original as GameObject) ?? (original as Component).gameObject, map);
            copy.name += "(Clone)";
            foreach (var component in map.Values.OfType<Component>())
            {
                for (Type type = component.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(component) is Object value && map.TryGetValue(value, out Object mapped))
                            field.SetValue(component, mapped);
                    }
                }
            }
            copy.transform.SetParent(parent);
            GameObject.Wake(copy);
            return (T)map[original];
        }

        /// <summary>
        /// This stub destroys at once and calls OnDestroy on every component immediately, while
        /// Unity delays destruction until after the current frame's Update loop. A component passed
        /// here is only marked destroyed and stays in its object's component list.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject && !obj.destroyed)
            {
                foreach (Transform child in gameObject.transform)
                    Destroy(child.gameObject);
                foreach (var component in gameObject.components)
                {
                    GameObject.Call(component, "OnDestroy");
                    component.destroyed = true;
                }
                gameObject.transform.SetParent(null);
                GameObject.scene.Remove(gameObject);
            }
            obj.destroyed = true;
        }

        /// <summary>
        /// This does nothing here, whereas Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            GameObject.scene.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal static List<GameObject> scene = new List<GameObject>();
        internal static bool loadingAssets;
        internal readonly bool asset;
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public string tag = "Untagged";
        public int layer;
        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            asset = loadingAssets;
            if (!asset)
                scene.Add(this);
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            components.Add(component);
            Wake(this);
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() =>
            activeInHierarchy ? components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray() : new T[0];

        public void SetActive(bool value)
        {
            active = value;
            Wake(this);
        }

        internal static void Wake(GameObject gameObject)
        {
            if (gameObject.asset || !gameObject.activeInHierarchy)
                return;
            foreach (var component in gameObject.components.Where(c => !c.awoken).ToList())
            {
                component.awoken = true;
                Call(component, "Awake");
            }
            foreach (Transform child in gameObject.transform)
                Wake(child.gameObject);
        }

        internal static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { tag = source.tag, layer = source.layer, active = source.active };
            copy.transform.localScale = source.transform.localScale;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var component in source.components.Skip(1))
            {
                var clone = component.Copy();
                clone.gameObject = copy;
                clone.awoken = clone.started = false;
                clone.OnClone();
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in source.transform)
                Clone(child.gameObject, map).transform.SetParent(copy.transform);
            return copy;
        }

        internal static void Call(object target, string message)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(target, null);
                    return;
                }
            }
        }
    }

    public class Component : Object
    {
        internal bool awoken, started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        internal Component Copy() => (Component)MemberwiseClone();
        internal virtual void OnClone() { }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localScale = Vector3.one;
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
        public Transform GetChild(int index) => children[index];
        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string part in path.Split('/'))
                found = found?.children.FirstOrDefault(c => c.name == part);
            return found;
        }
        /// <summary>
        /// This throws for an object with no parent, while Unity also reorders root objects.
        /// </summary>
        public void SetAsLastSibling()
        {
            parent.children.Remove(this);
            parent.children.Add(this);
        }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<Coroutine> running = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = this, routine = routine };
            if (routine.MoveNext())
                running.Add(coroutine);
            return coroutine;
        }

        /// <summary>
        /// Every yield waits exactly one frame whatever value it returns, and coroutines are
        /// resumed before Update, while Unity resumes a null yield after Update and honours wait
        /// objects.
        /// </summary>
        public static void StepFrame()
        {
            var behaviours = GameObject.scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();
            foreach (var behaviour in behaviours.Where(b => !b.started))
            {
                behaviour.started = true;
                GameObject.Call(behaviour, "Start");
            }
            foreach (var coroutine in running.ToList())
            {
                if (!coroutine.owner || !coroutine.owner.gameObject.activeInHierarchy || !coroutine.routine.MoveNext())
                    running.Remove(coroutine);
            }
            foreach (var behaviour in behaviours.Where(b => b))
                GameObject.Call(behaviour, "Update");
            foreach (var behaviour in behaviours.Where(b => b))
                GameObject.Call(behaviour, "LateUpdate");
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;

    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Awake is not called here, while Unity calls it when a ScriptableObject is created.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public class AssetBundle : Object
    {
        private readonly Dictionary<string, GameObject> assets = new Dictionary<string, GameObject>();

        /// <summary>
        /// Reads a text outline rather than a binary bundle: each line is one object, indented two
        /// spaces per level under the line above it, with a leading '!' marking it inactive and
        /// component type names listed after a colon.
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            var bundle = new AssetBundle();
            var parents = new List<GameObject>();
            GameObject.loadingAssets = true;
            foreach (string line in File.ReadLines(path).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
            {
                int depth = (line.Length - line.TrimStart().Length) / 2;
                string[] parts = line.Trim().Split(':');
                var gameObject = new GameObject(parts[0].TrimStart('!'));
                gameObject.SetActive(!parts[0].StartsWith("!"));
                foreach (string typeName in parts.Skip(1).SelectMany(p => p.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)))
                {
                    gameObject.AddComponent(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a => a.GetTypes())
                        .First(t => t.Name == typeName && typeof(Component).IsAssignableFrom(t)));
                }
                if (depth == 0)
                    bundle.assets[gameObject.name] = gameObject;
                else
                    gameObject.transform.SetParent(parents[depth - 1].transform);
                parents = parents.Take(depth).Append(gameObject).ToList();
            }
            GameObject.loadingAssets = false;
            return bundle;
        }
        /// <summary>
        /// An unknown name throws KeyNotFoundException here; Unity returns null.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object => assets[name] as T;
    }

    // Values

    public struct Color
    {
        public float r, g, b, a;
        public static Color white => new Color(1f, 1f, 1f);
        public Color(float r, float g, float b, float a = 1f) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
    }

    public static class ColorUtility
    {
        /// <summary>
        /// Only the #RRGGBB form is accepted here, while Unity also accepts #RGB, #RGBA, #RRGGBBAA
        /// and colour names.
        /// </summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            if (htmlString.Length != 7 || htmlString[0] != '#' || !int.TryParse(htmlString.Substring(1), NumberStyles.HexNumber, null, out int rgb))
                return false;
            color = new Color((rgb >> 16) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);
            return true;
        }
    }

    public struct Vector2
    {
        /// <summary>
        /// The arguments are dropped; this stub's Vector2 holds no values.
        /// </summary>
        public Vector2(float x, float y) { }
    }

    public struct Vector3
    {
        public float x, y, z;
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    }

    public struct Rect
    {
        /// <summary>
        /// The arguments are dropped; this stub's Rect holds no values.
        /// </summary>
        public Rect(float x, float y, float width, float height) { }
    }

    public class AnimationCurve { }

    // Assets

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) => (this.width, this.height) = (width, height);
    }

    public static class ImageConversion
    {
        // Takes a PNG's or JPEG's size from its header; nothing draws the pixels.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            int Read16(int i) => data[i] << 8 | data[i + 1];
            if (data.Length > 24 && Encoding.ASCII.GetString(data, 1, 3) == "PNG")
            {
                tex.width = Read16(18);
                tex.height = Read16(22);
                return true;
            }
            for (int i = 2; data.Length > 3 && Read16(0) == 0xFFD8 && i + 8 < data.Length && data[i] == 0xFF; i += 2 + Read16(i + 2))
            {
                if (data[i + 1] >= 0xC0 && data[i + 1] <= 0xC3)
                {
                    tex.height = Read16(i + 5);
                    tex.width = Read16(i + 7);
                    return true;
                }
            }
            return false;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public class Mesh : Object { }

    public class Shader : Object
    {
        /// <summary>
        /// Any name yields a new shader here, while Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader();
    }

    public class Material : Object
    {
        internal Renderer owner;
        public Color color = Color.white;
        public Texture mainTexture;
        /// <summary>
        /// The shader is ignored.
        /// </summary>
        public Material(Shader shader) { }
        public Material(Material source) => (color, mainTexture) = (source.color, source.mainTexture);
    }

    public class MeshFilter : Component
    {
        public Mesh mesh;
    }

    public class Renderer : Component
    {
        private Material[] shared = { new Material(Shader.Find("Standard")) };

        // Hands out this renderer's own copies of its materials.
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < shared.Length; i++)
                {
                    if (shared[i].owner != this)
                        shared[i] = new Material(shared[i]) { owner = this };
                }
                return (Material[])shared.Clone();
            }
            set => shared = (Material[])value.Clone();
        }
        public Material material { get => materials[0]; set => shared[0] = value; }
        internal override void OnClone() => shared = (Material[])shared.Clone();
    }

    public class MeshRenderer : Renderer { }

    public class Canvas : Component
    {
        public int sortingOrder;
    }

    // Audio

    public enum AudioType { UNKNOWN, MPEG, OGGVORBIS, WAV }

    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public class AudioClip : Object { }

    public class AudioSource : Component
    {
        private AnimationCurve[] curves = new AnimationCurve[4];
        public float volume = 1f;
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying stays true until Stop is called, while in Unity it turns false once the clip
        /// ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[(int)type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => curves[(int)type];
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private UnityAction calls;
        public void AddListener(UnityAction call) => calls += call;
        public void RemoveAllListeners() => calls = null;
        public void Invoke() => calls?.Invoke();
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Image : MonoBehaviour
    {
        public Sprite sprite;
    }

    public class RawImage : MonoBehaviour
    {
        public Texture texture;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text = "";
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal string uri;
        internal AudioType audioType;
        internal AudioClip clip;
        public Result result { get; private set; }
        public string error { get; private set; }

        // Reads a local file as audio of the requested type, at once.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = uri.StartsWith("file://") ? uri.Substring(7) : uri;
            byte[] data = File.Exists(path) ? File.ReadAllBytes(path) : null;
            string head = Encoding.ASCII.GetString(data?.Take(12).ToArray() ?? new byte[0]);
            bool matches = audioType == AudioType.WAV ? head.StartsWith("RIFF") && head.EndsWith("WAVE")
                : audioType == AudioType.OGGVORBIS ? head.StartsWith("OggS")
                : audioType == AudioType.MPEG && (head.StartsWith("ID3") || (head.Length > 1 && data[0] == 0xFF && (data[1] & 0xE0) == 0xE0));
            if (data == null)
                (result, error) = (Result.ConnectionError, "Cannot connect to destination host");
            else if (!matches)
                (result, error) = (Result.DataProcessingError, "Unable to decode " + audioType + " audio");
            else
                (result, clip) = (Result.Success, new AudioClip { name = Path.GetFileNameWithoutExtension(path) });
            return new UnityWebRequestAsyncOperation { isDone = true };
        }
        /// <summary>
        /// Nothing is released here.
        /// </summary>
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest { uri = uri, audioType = audioType };
    }

    public class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
