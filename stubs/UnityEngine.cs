// Stand-in for the Unity engine: a plain object tree (GameObject, Transform, components) that lets the
// plug-in run outside the game. What only draws (materials, particles, meshes, texture pixels) just
// holds its values; nothing is rendered.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;
        private string ownName = "";

        public virtual string name { get => ownName; set => ownName = value; }

        /// <summary>False for null and for a destroyed object, as the engine answers.</summary>
        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

        public static void DestroyImmediate(Object obj)
        {
            if (obj) obj.Destroy();
        }

        /// <summary>Host side: a copy of a GameObject with its children and components, or of an asset.</summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy();

        /// <summary>
        /// Unity's Instantiate appends "(Clone)" to the copy's name, but this stub keeps the name.
        /// MemberwiseClone also leaves reference fields such as lists shared with the original,
        /// where Unity gives the copy its own serialized lists.
        /// </summary>
        internal virtual Object Copy() => (Object)MemberwiseClone();

        internal virtual void Destroy() => destroyed = true;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();

        /// <summary>
        /// Unity names a GameObject made without a name "New Game Object"; this stub uses
        /// "GameObject".
        /// </summary>
        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// This only sets the flag; Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Adds first what a [RequireComponent] on T names, then runs the new component's Awake.</summary>
        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        /// <summary>
        /// Of the messages Unity sends a new behaviour, only Awake runs here; OnEnable and Start
        /// never run in this stub.
        /// </summary>
        private Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes<RequireComponent>(true))
                if (!components.Exists(required.Type.IsInstanceOfType)) AddComponent(required.Type);
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeSelf) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>
        /// The copied components get no Awake, unlike Unity's Instantiate of an active object. A
        /// component field that points into the original hierarchy still points there, where Unity
        /// would point it at the matching copy.
        /// </summary>
        internal override Object Copy()
        {
            var copy = new GameObject(name) { activeSelf = activeSelf };
            copy.transform.localPosition = transform.localPosition;
            foreach (Component component in components.Where(c => c != transform)) {
                var added = (Component)component.Copy();
                added.gameObject = copy;
                copy.components.Add(added);
            }
            foreach (Transform child in transform.children) ((GameObject)child.gameObject.Copy()).transform.SetParent(copy.transform, false);
            return copy;
        }

        /// <summary>Leaves its parent and takes its children and components with it.</summary>
        internal override void Destroy()
        {
            transform.SetParent(null, false);
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Destroy();
            foreach (Component component in components.ToArray()) component.Destroy();
            base.Destroy();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal override void Destroy()
        {
            gameObject.components.Remove(this);
            base.Destroy();
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);

        /// <summary>
        /// OnDestroy runs after the object is marked destroyed, so inside OnDestroy this tests
        /// false; in Unity the object still tests true during OnDestroy.
        /// </summary>
        internal override void Destroy()
        {
            base.Destroy();
            Send("OnDestroy");
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Vector3 localPosition;

        public Transform parent { get; private set; }
        /// <summary>
        /// Adds the local positions up the parent chain only; Unity also applies each parent's
        /// rotation and scale, which this stub does not have.
        /// </summary>
        public Vector3 position => parent ? parent.position + localPosition : localPosition;
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored and localPosition always stays the same, where Unity,
        /// given true, changes localPosition to keep the world position.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type type) => Type = type;
        public Type Type { get; }
    }

    public class Collider : Component { }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        public LightProbeUsage lightProbeUsage;
        public ReflectionProbeUsage reflectionProbeUsage;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float maxParticleSize;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public MainModule main { get; } = new();
        public EmissionModule emission { get; } = new();
        public ShapeModule shape { get; } = new();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new();

        public sealed class MainModule
        {
            public bool loop, playOnAwake;
            public float duration;
            public MinMaxCurve startLifetime, startSpeed, startSize, startRotation;
            public MinMaxGradient startColor;
            public int maxParticles;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemCullingMode cullingMode;
        }

        public sealed class EmissionModule { public MinMaxCurve rateOverTime; }

        public sealed class ShapeModule
        {
            public ParticleSystemShapeType shapeType;
            public float radius, radiusThickness;
            public Vector3 rotation;
        }

        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x, y, z;
        }

        public sealed class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }

        public sealed class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float min, float max) : this() => (constantMin, constantMax) = (min, max);
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() => (curveMultiplier, this.curve) = (multiplier, curve);

            public static implicit operator MinMaxCurve(float constant) => new(constant, constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;

            public static implicit operator MinMaxGradient(Color color) => new() { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new() { gradient = gradient };
        }
    }

    public sealed class Mesh : Object
    {
        public IndexFormat indexFormat;
        public Vector3[] vertices, normals;
        public int[] triangles;

        /// <summary>Bounds and the upload only draw: the stand-in keeps neither.</summary>
        public void RecalculateBounds() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public sealed class Shader : Object
    {
        /// <summary>The stand-in has every shader that is asked for.</summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public sealed class Material : Object
    {
        public readonly Dictionary<string, object> properties = new();
        public readonly HashSet<string> keywords = new();
        public Color color;
        public Texture2D mainTexture;
        public int renderQueue;

        public Material(Shader shader) => this.shader = shader;

        public Shader shader { get; }

        /// <summary>The stand-in's shaders take every property.</summary>
        public bool HasProperty(string property) => true;
        public void SetFloat(string property, float value) => properties[property] = value;
        public void SetInt(string property, int value) => properties[property] = value;
        public void SetColor(string property, Color value) => properties[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public sealed class Texture2D : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public Color32[] pixels;

        public Texture2D(int width, int height) => (this.width, this.height) = (width, height);
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }

        public void SetPixels32(Color32[] colors) => pixels = colors;
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        // The PNG signature, then the first chunk's length (13) and type (IHDR).
        private static readonly byte[] PngHeader = { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 };

        /// <summary>Takes the PNG's width and height from its IHDR chunk; false for data that is not a PNG.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable = false)
        {
            // Unity also decodes JPG and fills the texture's pixels; this stub reads only a PNG's
            // size and leaves the pixels as they were.
            if (data.Length < 24 || !data.AsSpan(0, 16).SequenceEqual(PngHeader)) return false;
            texture.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            texture.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public float pixelsPerUnit;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new() { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public record struct Vector2(float x, float y);

    /// <summary>
    /// Record equality here is exact, while Unity's == on Vector3 treats nearly equal vectors as
    /// equal.
    /// </summary>
    public record struct Vector3(float x, float y, float z)
    {
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1E-05f ? new Vector3(x / magnitude, y / magnitude, z / magnitude) : default;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public record struct Rect(float x, float y, float width, float height);

    public record struct Color(float r, float g, float b, float a = 1f)
    {
        public static Color white => new(1f, 1f, 1f);

        public static Color operator *(Color c, float f) => new(c.r * f, c.g * f, c.b * f, c.a * f);
    }

    public record struct Color32(byte r, byte g, byte b, byte a);

    public record struct GradientColorKey(Color color, float time);
    public record struct GradientAlphaKey(float alpha, float time);

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys = Array.Empty<GradientColorKey>();
        public GradientAlphaKey[] alphaKeys = Array.Empty<GradientAlphaKey>();

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) => (this.colorKeys, this.alphaKeys) = (colorKeys, alphaKeys);
    }

    public sealed class AnimationCurve
    {
        /// <summary>Each key is (time, value).</summary>
        public Vector2[] keys = Array.Empty<Vector2>();

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new() { keys = new[] { new Vector2(timeStart, valueStart), new Vector2(timeEnd, valueEnd) } };
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;

        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum TextureFormat { RGBA32 }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup }
    public enum ParticleSystemShapeType { Sphere, Circle }
    public enum ParticleSystemRenderMode { Billboard }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum BlendMode { SrcAlpha, OneMinusSrcAlpha }
}
