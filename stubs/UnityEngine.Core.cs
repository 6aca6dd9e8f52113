// Stands in for UnityEngine's scene objects (UnityEngine.CoreModule and PhysicsModule): game objects, their
// components and the cameras; nothing is rendered.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// No == overload here, so a destroyed object is not equal to null, unlike Unity.
    /// </summary>
    public class Object
    {
        public string name { get; set; }

        public static void Destroy(Object obj)
        {
            (obj as GameObject)?.Remove();
        }

        // Scenes are never unloaded here, so every object already outlives the load.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();
        private bool _destroyed;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Scene.Add(this);
        }

        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && !_destroyed;

        internal IEnumerable<MonoBehaviour> Behaviours => _components.OfType<MonoBehaviour>();

        public static GameObject Find(string name) => Scene.FirstOrDefault(obj => obj.activeInHierarchy && obj.name == name);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            (component as MonoBehaviour)?.SendMessage("Awake");
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public Component GetComponent(string type) => _components.FirstOrDefault(component => component.GetType().Name == type);

        internal void Remove()
        {
            foreach (MonoBehaviour behaviour in Behaviours.ToList()) behaviour.SendMessage("OnDestroy");
            _destroyed = true;
            Scene.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(string type) => gameObject.GetComponent(type);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;

        // Unity calls a behaviour's message methods by name, private ones included.
        internal void SendMessage(string methodName)
        {
            GetType()
                .GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null)
                ?.Invoke(this, null);
        }
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Vector3 forward { get; private set; } = new Vector3(0f, 0f, 1f);

        public void LookAt(Vector3 worldPosition)
        {
            Vector3 direction = worldPosition - position;
            if (direction.magnitude > 0f) forward = direction.normalized;
        }
    }

    public class Camera : Behaviour
    {
        public static Camera main => GameObject.Scene
            .Where(obj => obj.activeInHierarchy && obj.tag == "MainCamera")
            .Select(obj => obj.GetComponent<Camera>())
            .FirstOrDefault(camera => camera != null && camera.enabled);

        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public float farClipPlane { get; set; } = 1000f;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public RenderTexture targetTexture { get; set; }

    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// The depth-buffer bits are ignored here.
        /// </summary>
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public int antiAliasing { get; set; } = 1;

        // No GPU memory stands behind the texture here.
        public void Release() { }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
    }

    public static class QualitySettings
    {
        public static int antiAliasing { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
