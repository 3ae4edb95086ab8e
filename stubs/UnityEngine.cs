// Stands in for the Unity engine, with no frames and no art: an asset is a blank object named
// after its path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public string name;

        /// <summary>
        /// Unity's bool conversion is also false for an object that has been destroyed, but here it
        /// only tests for null.
        /// </summary>
        public static implicit operator bool(Object exists) => exists != null;

        // The first load of a path is kept, so each load of it gives the same object.
        internal static T LoadBlank<T>(string path) where T : Object, new()
        {
            assets.TryAdd(path, new T { name = Path.GetFileNameWithoutExtension(path.Replace('\\', '/')) });
            return (T)assets[path];
        }

        // Unity sends messages such as Awake by name, whatever their access.
        internal void SendMessage(string message) => GetType().GetMethod(message, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(this, null);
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
            // Unity calls Start later, before the component's first frame update, but this stub
            // calls it at once, right after Awake.
            component.SendMessage("Awake");
            component.SendMessage("Start");
            return component;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) => components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// Unity's SetParent also detaches the transform from its old parent and takes null to mean
        /// the scene root, but here it only appends to the new parent's child list, and a null
        /// parent throws.
        /// </summary>
        public void SetParent(Transform parent) => parent.children.Add(this);
    }

    public class MonoBehaviour : Component { }

    public class Renderer : Component { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            T instance = new T();
            instance.SendMessage("Awake");
            return instance;
        }
    }

    public class Shader : Object { }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Sprite : Object { }

    public class Mesh : Object { }

    // The bundle's placeholder lists its asset paths, one a line.
    public class AssetBundle : Object
    {
        private string[] paths;

        public static AssetBundle LoadFromStream(Stream stream) => new AssetBundle { paths = new StreamReader(stream).ReadToEnd().Split('\n') };

        public T LoadAsset<T>(string path) where T : Object, new() => paths.Contains(path) ? LoadBlank<T>(path) : null;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new() => new AsyncOperationHandle<T>(Object.LoadBlank<T>((string)key));
    }

    // Loads finish at once here.
    public record struct AsyncOperationHandle<T>(T Result)
    {
        public T WaitForCompletion() => Result;
    }
}
