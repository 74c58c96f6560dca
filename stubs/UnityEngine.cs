// Stand-in for the Unity engine (UnityEngine), which is not to be had here: only the members this project
// calls. The scene is a plain list of GameObjects; the example and the tests play the engine's part by
// calling SendMessage("Start") and SendMessage("Update"). There is no rotation or scale.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<GameObject> scene = new();

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return scene.SelectMany(gameObject => gameObject.components).OfType<T>().ToArray();
        }

        public static void Destroy(Object obj)
        {
            // Destroying a component does nothing here, while Unity removes it; a GameObject
            // leaves the scene at once, where Unity waits until the end of the frame.
            if (obj is GameObject gameObject) scene.Remove(gameObject);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public int layer;
        public Transform transform { get; }

        public GameObject()
        {
            transform = AddComponent<Transform>();
            scene.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            // Unlike Unity, adding a component calls no Awake or OnEnable.
            T component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        // This GameObject's components, then its children's, depth first.
        public T[] GetComponentsInChildren<T>()
        {
            return components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>())).ToArray();
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        // Calls the method of that name, public or not, on every component that has one.
        public void SendMessage(string methodName)
        {
            foreach (Component component in components.ToArray())
            {
                // A method with parameters is not found, and a GameObject with no receiver is
                // skipped silently, where Unity by default logs an error that the message has no
                // receiver.
                component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(component, null);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    }

    public class MonoBehaviour : Component
    {
        public static void print(object message) => Debug.Log(message);
    }

    public class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new();

        // The world position; a child does not move with its parent.
        public Vector3 position;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public Vector3 TransformPoint(Vector3 point) => position + point;
    }

    public class Terrain : Component
    {
        public TerrainData terrainData;
    }

    // Heights are fractions of size.y, indexed [row = y, column = x].
    public class TerrainData : Object
    {
        internal float[,] heights = new float[1, 1];
        public Vector3 size = new Vector3(1, 1, 1);

        public int heightmapResolution
        {
            get => heights.GetLength(0);
            // Any value is taken and the old heights are dropped, while Unity clamps and rounds
            // the resolution to a supported size.
            set => heights = new float[value, value];
        }

        public Vector3 heightmapScale => new Vector3(size.x / (heightmapResolution - 1), size.y, size.z / (heightmapResolution - 1));

        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            float[,] result = new float[height, width];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    result[y, x] = heights[yBase + y, xBase + x];
                }
            }
            return result;
        }

        public void SetHeights(int xBase, int yBase, float[,] values)
        {
            for (int y = 0; y < values.GetLength(0); y++)
            {
                for (int x = 0; x < values.GetLength(1); x++)
                {
                    heights[yBase + y, xBase + x] = values[y, x];
                }
            }
        }

        public void SetHeightsDelayLOD(int xBase, int yBase, float[,] values) => SetHeights(xBase, yBase, values);
    }

    public class Collider : Component
    {
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1, 1, 1);
    }

    public class TerrainCollider : Collider
    {
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    // Layer names come from the project's ProjectSettings/TagManager.asset, in the order Unity writes them.
    public struct LayerMask
    {
        static readonly string[] layers = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "ProjectSettings", "TagManager.asset"))
            .SkipWhile(line => line.Trim() != "layers:").Skip(1).TakeWhile(line => line.TrimStart().StartsWith("-"))
            .Select(line => line.Trim().TrimStart('-').Trim()).ToArray();

        int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static int NameToLayer(string layerName) => Array.IndexOf(layers, layerName);

        public static int GetMask(params string[] layerNames)
        {
            return layerNames.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
    }

    public static class Physics
    {
        // Casts straight down, the only cast this project makes, onto the terrain colliders in the mask: a
        // terrain's surface under the origin is its height at the nearest heightmap cell.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            foreach (TerrainCollider collider in Object.FindObjectsOfType<TerrainCollider>())
            {
                TerrainData data = collider.GetComponent<Terrain>().terrainData;
                Vector3 local = origin + -collider.transform.position;
                int column = (int)Math.Round(local.x / data.heightmapScale.x);
                int row = (int)Math.Round(local.z / data.heightmapScale.z);
                if ((layerMask & 1 << collider.gameObject.layer) == 0 || column < 0 || row < 0 || column >= data.heightmapResolution || row >= data.heightmapResolution)
                {
                    continue;
                }
                float distance = local.y - data.heights[row, column] * data.size.y;
                if (distance >= 0 && distance <= maxDistance)
                {
                    maxDistance = distance;
                    hitInfo.collider = collider;
                }
            }
            return hitInfo.collider != null;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }
}
