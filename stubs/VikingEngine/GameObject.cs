// A plain stand-in for the VikingEngine engine: scenes, game objects, components and coroutines.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace VikingEngine
{
    public class Scene
    {
        internal static readonly List<Scene> all = new List<Scene>();
        readonly List<GameObject> objects = new List<GameObject>();

        public Scene()
        {
            all.Add(this);
        }

        /// <summary>A copy: the scene may change while the caller walks it.</summary>
        public IEnumerable<GameObject> GameObjects => objects.ToArray();

        public void AddGameObject(GameObject go)
        {
            go.Scene = this;
            objects.Add(go);
        }

        internal void Remove(GameObject go)
        {
            foreach (var component in go.AllComponents) component.BeforeRemoved();
            objects.Remove(go);
            go.Scene = null;
        }

        public IEnumerable<GameObject> FindObjectsByTag(string tag)
        {
            return objects.Where(go => go.HasTag(tag)).ToArray();
        }

        /// <summary>Active or not, the transform's own object included.</summary>
        public IEnumerable<GameObject> FindGameObjectsWithinDistance(Transform transform, float distance, string tag)
        {
            return objects.Where(go => go.HasTag(tag) && Vector2.DistanceSqr(go.Transform.Position, transform.Position) <= distance * distance).ToArray();
        }

        internal void Tick(float now)
        {
            foreach (var go in objects.ToArray())
                foreach (var component in go.AllComponents.ToArray())
                    if (go.Scene == this) component.Tick(now);
        }
    }

    public class GameObject
    {
        static int lastId;
        public readonly int id = ++lastId;
        public string Name;
        public readonly Transform Transform = new Transform();
        public bool Active = true;
        public Scene Scene { get; internal set; }

        readonly List<string> tags = new List<string>();
        readonly List<Component> components = new List<Component>();

        public IEnumerable<Component> AllComponents => components;

        public void AddTag(string tag)
        {
            tags.Add(tag);
        }

        public bool HasTag(string tag) => tags.Contains(tag);

        public T AddComponent<T>(T component) where T : Component
        {
            component.GameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Transform
    {
        public Vector2 Position;
        public Vector2 Size = Vector2.One;
    }

    public abstract class GameObjectBuilder
    {
        public abstract GameObject Build();
    }

    public class WaitSeconds
    {
        public readonly float seconds;

        public WaitSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class Component
    {
        public GameObject GameObject { get; internal set; }

        bool started;
        readonly List<(IEnumerator routine, float due)> coroutines = new List<(IEnumerator routine, float due)>();

        public virtual void Start() { }
        public virtual void BeforeRemoved() { }

        public void StartCoroutine(IEnumerator routine)
        {
            coroutines.Add((routine, 0));
        }

        internal void Tick(float now)
        {
            if (!started)
            {
                started = true;
                Start();
            }
            for (int i = 0; i < coroutines.Count && GameObject.Scene != null; i++)
            {
                var (routine, due) = coroutines[i];
                if (due > now) continue;
                if (routine.MoveNext()) coroutines[i] = (routine, now + ((routine.Current as WaitSeconds)?.seconds ?? 0));
                else coroutines.RemoveAt(i--);
            }
        }
    }

    public struct Vector2
    {
        public float X, Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static Vector2 One => new Vector2(1, 1);
        public static Vector2 operator *(Vector2 v, float f) => new Vector2(v.X * f, v.Y * f);
        public static float DistanceSqr(Vector2 a, Vector2 b) => (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);
    }

    public struct Color
    {
        public byte R, G, B, A;

        public Color(byte r, byte g, byte b, byte a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public static Color White => new Color(255, 255, 255, 255);
        public static Color Transparent => new Color(0, 0, 0, 0);
    }

    public class SpriteRenderer : Component
    {
        public string Sprite;
        public Color Color;
        public float Layer;
    }

    public class RectCollider : Component
    {
        public bool isSolid = true;
    }

    public class Physics : Component
    {
        readonly List<string> tagMask = new List<string>();

        public void AddTagMask(string tag)
        {
            tagMask.Add(tag);
        }
    }
}
