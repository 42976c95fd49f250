// Stand-in for the game engine's API (UnityEngine, UnityEngine.UI, UnityEngine.SceneManagement):
// a plain scene of objects and components that a host program builds and runs frame by frame.
// Nothing is rendered, simulated or played; only the members that the game's code calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        public static GameObject Instantiate(GameObject original)
        {
            return original.Copy();
        }

        /// <summary>
        /// A component throws on this cast here; Unity accepts a component and keeps its whole
        /// object.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            ((GameObject)target).dontDestroy = true;
        }
    }

    public class GameObject : Object
    {
        internal static List<GameObject> scene = new List<GameObject>();
        internal List<Component> components = new List<Component>();
        internal bool dontDestroy;
        public string tag = "Untagged";
        public Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            scene.Add(this);
        }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// This only sets the flag; Unity also calls OnEnable or OnDisable on the components.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        /// <summary>
        /// Unity runs a new MonoBehaviour's Awake at once on an active object; here nothing runs
        /// until a message is sent.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentsInChildren<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return Tree().Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();
        }

        internal IEnumerable<GameObject> Tree()
        {
            return new[] { this }.Concat(transform.children.SelectMany(child => child.gameObject.Tree()));
        }

        internal GameObject Copy()
        {
            var copy = new GameObject(name) { tag = tag, activeSelf = activeSelf };
            copy.transform.position = transform.position;
            copy.transform.rotation = transform.rotation;
            foreach (var component in components.Skip(1))
            {
                var clone = component.Clone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            foreach (Transform child in transform)
            {
                child.gameObject.Copy().transform.parent = copy.transform;
            }
            return copy;
        }

        /// <summary>
        /// A tag that is not defined gives null here, unlike Unity, which throws.
        /// </summary>
        public static GameObject FindWithTag(string tag)
        {
            return scene.FirstOrDefault(o => o.tag == tag && o.activeInHierarchy);
        }

        /// <summary>
        /// A missing method is skipped silently here; by default Unity logs an error when no
        /// component has the method.
        /// </summary>
        public void SendMessage(string methodName, object value = null)
        {
            foreach (var component in components.ToArray())
            {
                var method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var arguments = method?.GetParameters().Length == 1 ? new[] { value } : null;
                method?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, arguments, null);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public bool CompareTag(string tag)
        {
            return gameObject.tag == tag;
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        internal Component Clone()
        {
            return (Component)MemberwiseClone();
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component, IEnumerable
    {
        internal List<Transform> children = new List<Transform>();
        Transform parentTransform;
        /// <summary>
        /// This is a plain field, not tied to the parent; in Unity, position is in world space and
        /// moves with the parent.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation;

        public Transform parent
        {
            get { return parentTransform; }
            // Here the old parent keeps this child and null throws; Unity moves the child to the
            // new parent and treats null as making it a root.
            set
            {
                parentTransform = value;
                value.children.Add(this);
            }
        }

        /// <summary>
        /// This finds only direct children by exact name; Unity also accepts a path such as a/b.
        /// </summary>
        public Transform Find(string name)
        {
            return children.FirstOrDefault(child => child.gameObject.name == name);
        }

        public IEnumerator GetEnumerator()
        {
            return children.GetEnumerator();
        }

        public void LookAt(Transform target)
        {
            Vector3 forward = target.position - position;
            float pitch = -(float)Math.Asin(forward.y / forward.magnitude) * Mathf.Rad2Deg;
            rotation = Quaternion.Euler(pitch, (float)Math.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 0);
        }
    }

    public class Collider : Component
    {
        public PhysicMaterial material;
        public Bounds bounds;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
    }

    public class Camera : Behaviour
    {
        public static Camera main
        {
            // Throws when no object has the MainCamera tag; Unity returns null.
            get { return GameObject.FindWithTag("MainCamera").GetComponent<Camera>(); }
        }
    }

    public class MeshRenderer : Component
    {
        public Material material;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public float volume = 1.0f;
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }

    public class Material : Object
    {
    }

    public class PhysicMaterial : Object
    {
    }

    public class AudioClip : Object
    {
    }

    public class Font : Object
    {
    }

    public class TextAsset : Object
    {
        public string text;
    }

    public record struct Vector3(float x, float y, float z)
    {
        public float magnitude
        {
            get { return (float)Math.Sqrt(x * x + y * y + z * z); }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            return a + (b - a) * t;
        }
    }

    public record struct Quaternion(Vector3 eulerAngles)
    {
        public static Quaternion Euler(float x, float y, float z)
        {
            return new Quaternion(new Vector3(x, y, z));
        }
    }

    public record struct Bounds(Vector3 center, Vector3 size)
    {
        public bool Contains(Vector3 point)
        {
            Vector3 d = point - center;
            return Math.Abs(d.x) <= size.x / 2 && Math.Abs(d.y) <= size.y / 2 && Math.Abs(d.z) <= size.z / 2;
        }
    }

    public static class Mathf
    {
        public const float Rad2Deg = 57.29578f;

        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static int Min(int a, int b) { return Math.Min(a, b); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Clamp01(float value) { return Math.Clamp(value, 0f, 1f); }
    }

    public static class Random
    {
        public static int Range(int min, int max)
        {
            return System.Random.Shared.Next(min, max);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public static class Time
    {
        /// <summary>
        /// Set by the host each frame here; it is read-only in Unity.
        /// </summary>
        public static float deltaTime;
        public static float fixedDeltaTime = 0.02f;
    }

    public enum SystemLanguage
    {
        English
    }

    public static class Application
    {
        public static int targetFrameRate;

        public static string identifier
        {
            get { return "stand-in.identifier"; }
        }

        public static string persistentDataPath
        {
            get { return Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), identifier)).FullName; }
        }

        public static SystemLanguage systemLanguage
        {
            get { return SystemLanguage.English; }
        }

        public static void Quit()
        {
            Console.WriteLine("Application.Quit: the program quits");
            Environment.Exit(0);
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount;
    }

    public static class Screen
    {
        public static int sleepTimeout;
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class RenderSettings
    {
        public static Material skybox;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        public static bool autoSimulation = true;
    }

    public enum KeyCode
    {
        None,
        Escape
    }

    public static class Input
    {
        public static KeyCode pressedKey;
        public static Vector3 acceleration = new Vector3(0, 0, -1);

        /// <summary>
        /// True for as long as pressedKey holds the key; Unity gives true only in the frame the key
        /// is pressed.
        /// </summary>
        public static bool GetKeyDown(KeyCode key)
        {
            return pressedKey == key;
        }
    }

    public static class Handheld
    {
        public static void Vibrate()
        {
            Debug.Log("Handheld.Vibrate");
        }
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        public static string ToJson(object obj)
        {
            return JsonSerializer.Serialize(obj, obj.GetType(), options);
        }

        public static T FromJson<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, options);
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static void Register(string path, GameObject prefab)
        {
            GameObject.scene.RemoveAll(prefab.Tree().Contains);
            loaded[path] = prefab;
        }

        public static Object Load(string path)
        {
            if (!loaded.ContainsKey(path))
            {
                // A missing folder throws DirectoryNotFoundException here, where Unity returns
                // null.
                string file = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path)), Path.GetFileName(path) + ".*").FirstOrDefault();
                if (file == null)
                {
                    return null;
                }
                switch (Path.GetExtension(file))
                {
                    case ".mat": loaded[path] = new Material(); break;
                    case ".physicMaterial": loaded[path] = new PhysicMaterial(); break;
                    case ".ttf": loaded[path] = new Font(); break;
                    default: loaded[path] = new TextAsset { text = File.ReadAllText(file) }; break;
                }
                loaded[path].name = Path.GetFileNameWithoutExtension(file);
            }
            return loaded[path];
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public string text;
        public Font font;
    }

    public class Image : Behaviour
    {
        public float fillAmount = 1.0f;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
        public int buildIndex;

        public GameObject[] GetRootGameObjects()
        {
            // This includes DontDestroyOnLoad objects, which Unity keeps in a separate scene.
            return GameObject.scene.Where(o => o.transform.parent == null).ToArray();
        }
    }

    public static class SceneManager
    {
        public static string[] scenesInBuild = { };
        /// <summary>
        /// Takes only the scene; Unity's event also passes a LoadSceneMode.
        /// </summary>
        public static event Action<Scene> sceneLoaded;
        static Scene active;

        public static Scene GetActiveScene()
        {
            return active;
        }

        public static void LoadScene(string sceneName)
        {
            // Unity completes the load on the next frame; here it is done before LoadScene
            // returns.
            foreach (var o in GameObject.scene.Where(o => !o.dontDestroy).ToArray())
            {
                o.SendMessage("OnDestroy");
                GameObject.scene.Remove(o);
            }
            active.name = sceneName.Split('/').Last();
            active.buildIndex = Array.IndexOf(scenesInBuild, active.name);
            sceneLoaded?.Invoke(active);
        }

        public static void LoadScene(int sceneBuildIndex)
        {
            LoadScene(scenesInBuild[sceneBuildIndex]);
        }
    }
}
