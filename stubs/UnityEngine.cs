// Stand-in for the Unity engine: a plain object model with only what ZeldaSkin's Core.cs and the example call.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// Only a null check here; Unity's conversion is also false for a destroyed object.
        /// </summary>
        public static implicit operator bool(Object obj) => !(obj is null);

        internal static void SendMessage(object target, string methodName)
        {
            target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            // Start runs at once in this stub; Unity delays it until before the component's first
            // frame update.
            SendMessage(component, "Awake");
            SendMessage(component, "Start");
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// The old parent keeps this child in this stub; Unity moves it.
        /// </summary>
        public void SetParent(Transform parent) => parent.children.Add(this);
    }

    public class Renderer : Component { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            T instance = new T();
            SendMessage(instance, "Awake");
            return instance;
        }
    }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Shader : Object { }

    public class Sprite : Object { }

    public class Mesh : Object { }

    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>
        /// This stub takes each line of the stream as an asset path; Unity reads a binary bundle.
        /// </summary>
        public static AssetBundle LoadFromStream(Stream stream)
        {
            AssetBundle bundle = new AssetBundle();
            using (StreamReader reader = new StreamReader(stream))
            {
                for (string path = reader.ReadLine(); path != null; path = reader.ReadLine())
                {
                    bundle.assets[path] = null;
                }
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object, new()
        {
            if (!assets.TryGetValue(name, out Object asset))
            {
                return null;
            }
            return (asset ?? (assets[name] = new T { name = name })) as T;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static readonly Dictionary<object, Object> registered = new Dictionary<object, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object =>
            new AsyncOperationHandle<T>(registered.TryGetValue(key, out Object asset) ? asset as T : null);
    }

    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result) { this.result = result; }

        public T WaitForCompletion() => result;
    }
}
