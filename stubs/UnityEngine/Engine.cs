// Stand-in for Unity's engine services and plain-state components (Time, Resources, scenes, meshes, renderers, materials, camera, rect transform utility, screen, cursor, application, debug, layers, inspector attributes).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        internal static double now, fixedNow;
        internal static bool inFixedStep;
        static float frameDelta;

        public static float deltaTime { get => inFixedStep ? fixedDeltaTime : frameDelta; internal set => frameDelta = value; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time => (float)(inFixedStep ? fixedNow : now);
        public static float fixedTime => (float)fixedNow;
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }

        internal static void Reset()
        {
            now = fixedNow = 0;
            inFixedStep = false;
            frameDelta = unscaledDeltaTime = 0;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            frameCount = 0;
        }
    }

    public static class Resources
    {
        static string[] folders;

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type systemTypeInstance)
        {
            // Unity loads imported assets from Resources folders. This stub knows only assets
            // registered with Host and meshes it parses from .obj files in Resources folders below
            // the program's directory.
            if (!Host.assets.TryGetValue(path, out Object asset) && systemTypeInstance.IsAssignableFrom(typeof(Mesh)))
            {
                folders ??= Directory.GetDirectories(AppContext.BaseDirectory, "Resources", SearchOption.AllDirectories);
                string file = folders.Select(f => Path.Combine(f, path + ".obj")).FirstOrDefault(File.Exists);
                if (file != null) Host.assets[path] = asset = ReadObj(file);
            }
            return systemTypeInstance.IsInstanceOfType(asset) ? asset : null;
        }

        static Mesh ReadObj(string file)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            foreach (string line in File.ReadLines(file))
            {
                string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 3 && parts[0] == "v")
                {
                    vertices.Add(new Vector3(Number(parts[1]), Number(parts[2]), Number(parts[3])));
                }
                else if (parts.Length > 3 && parts[0] == "f")
                {
                    int[] face = parts.Skip(1).Select(p => int.Parse(p.Split('/')[0], CultureInfo.InvariantCulture)).Select(i => i < 0 ? vertices.Count + i : i - 1).ToArray();
                    for (int k = 1; k + 1 < face.Length; k++) triangles.AddRange(new[] { face[0], face[k], face[k + 1] });
                }
            }
            Mesh mesh = new Mesh { name = Path.GetFileNameWithoutExtension(file), vertices = vertices.ToArray(), triangles = triangles.ToArray() };
            mesh.RecalculateNormals();
            return mesh;
        }

        static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    }

    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0], normalArray = new Vector3[0];
        int[] triangleArray = new int[0];
        Color[] colorArray = new Color[0];

        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set => vertexArray = (Vector3[])value.Clone(); }
        public int[] triangles { get => (int[])triangleArray.Clone(); set => triangleArray = (int[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = (Vector3[])value.Clone(); }
        public Color[] colors { get => (Color[])colorArray.Clone(); set => colorArray = (Color[])value.Clone(); }
        public Color32[] colors32 { get => colorArray.Select(c => (Color32)c).ToArray(); set => colorArray = value.Select(c => (Color)c).ToArray(); }
        public int vertexCount => vertexArray.Length;

        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[vertexArray.Length];
            for (int i = 0; i + 2 < triangleArray.Length; i += 3)
            {
                int a = triangleArray[i], b = triangleArray[i + 1], c = triangleArray[i + 2];
                Vector3 face = Vector3.Cross(vertexArray[b] - vertexArray[a], vertexArray[c] - vertexArray[a]);
                n[a] += face;
                n[b] += face;
                n[c] += face;
            }
            normalArray = n.Select(v => v.normalized).ToArray();
        }

        /// <summary>
        /// Both are empty in this stub, whereas Unity's versions recompute the mesh bounds and
        /// tangents.
        /// </summary>
        public void RecalculateBounds() { }
        public void RecalculateTangents() { }
    }

    public class MeshFilter : Component
    {
        public Mesh mesh;
    }

    public class Shader : Object
    {
        /// <summary>
        /// This stub always gives a new shader, whereas Unity returns null for a name it can't
        /// find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        internal Renderer owner;
        readonly Dictionary<string, Color> colorValues = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floatValues = new Dictionary<string, float>();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            colorValues = new Dictionary<string, Color>(source.colorValues);
            floatValues = new Dictionary<string, float>(source.floatValues);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetColor(string name, Color value) => colorValues[name] = value;
        public Color GetColor(string name) => colorValues.TryGetValue(name, out Color c) ? c : default;
        public void SetFloat(string name, float value) => floatValues[name] = value;
    }

    public class Renderer : Component
    {
        Material[] slots = new Material[0];
        public bool enabled = true;

        public Material sharedMaterial
        {
            get => slots.Length > 0 ? slots[0] : null;
            set
            {
                if (slots.Length == 0) slots = new Material[1];
                slots[0] = value;
            }
        }

        public Material material
        {
            get => slots.Length > 0 ? Own(0) : null;
            set => sharedMaterial = value;
        }

        public Material[] sharedMaterials => (Material[])slots.Clone();

        public Material[] materials
        {
            get => Enumerable.Range(0, slots.Length).Select(Own).ToArray();
            set => slots = (Material[])value.Clone();
        }

        Material Own(int i)
        {
            Material m = slots[i];
            if (m != null && !ReferenceEquals(m.owner, this)) slots[i] = m = new Material(m) { name = m.name + " (Instance)", owner = this };
            return m;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];
        public float startWidth = 1f, endWidth = 1f;

        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, value);
        }

        public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, depth;
        public Rect rect = new Rect(0f, 0f, 1f, 1f);

        public float aspect => rect.width * Screen.width / (rect.height * Screen.height);

        public Ray ScreenPointToRay(Vector3 position)
        {
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float u = (position.x - rect.x * Screen.width) / (rect.width * Screen.width) * 2f - 1f;
            float v = (position.y - rect.y * Screen.height) / (rect.height * Screen.height) * 2f - 1f;
            Vector3 direction = transform.rotation * new Vector3(u * tan * aspect, v * tan, 1f);
            return new Ray(transform.position + direction * nearClipPlane, direction);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float u = local.x / (local.z * tan * aspect), v = local.y / (local.z * tan);
            return new Vector3((rect.x + (u + 1f) * 0.5f * rect.width) * Screen.width, (rect.y + (v + 1f) * 0.5f * rect.height) * Screen.height, local.z);
        }
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Behaviour
    {
        public Camera worldCamera;

        // An overlay canvas lies on the screen, whatever its parents (the scene sets the mode; a canvas without it is placed by its parents, as a world-space one).
        public RenderMode renderMode { set => transform.onScreen = value == RenderMode.ScreenSpaceOverlay; }
    }

    public static class RectTransformUtility
    {
        // The screen point's ray through the camera (straight into the screen without one, as for an overlay canvas) meets the rect's plane inside the rect.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Ray ray = cam != null ? cam.ScreenPointToRay(screenPoint) : new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward);
            Vector3 normal = rect.rotation * Vector3.back;
            float distance = Vector3.Dot(rect.position - ray.origin, normal) / Vector3.Dot(ray.direction, normal);
            Vector3 local = rect.InverseTransformPoint(ray.origin + ray.direction * distance);
            Rect r = rect.rect;
            return distance > 0f && local.x >= r.x && local.x <= r.xMax && local.y >= r.y && local.y <= r.yMax;
        }
    }

    public class AudioListener : Behaviour
    {
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct Resolution
    {
        public int width, height;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        // The display's own resolution.
        public static Resolution currentResolution => new Resolution { width = 2560, height = 1440 };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // This takes effect at once in this stub; in Unity, Screen.width and height show the
            // new size only after the current frame.
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }

        internal static void Reset() => SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Application
    {
        public static event Action quitting;

        /// <summary>
        /// This stub only raises the quitting event and the program runs on, whereas Unity ends the
        /// player (and ignores the call in the editor).
        /// </summary>
        public static void Quit() => quitting?.Invoke();
        internal static void Reset() => quitting = null;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
        /// <summary>
        /// This stub knows only Unity's built-in layer names, so a project's own layers give -1
        /// where Unity gives their index.
        /// </summary>
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class SpaceAttribute : Attribute
    {
        public SpaceAttribute(float height) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MinAttribute : Attribute
    {
        public MinAttribute(float min) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ColorUsageAttribute : Attribute
    {
        public ColorUsageAttribute(bool showAlpha, bool hdr) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ContextMenu : Attribute
    {
        public ContextMenu(string itemName) { }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene active;

        /// <summary>
        /// This stub only records the build index, whereas Unity loads the scene's objects and
        /// completes the load in the next frame.
        /// </summary>
        public static void LoadScene(int sceneBuildIndex) => active = new Scene { buildIndex = sceneBuildIndex };
        public static Scene GetActiveScene() => active;
        internal static void Reset() => active = default;
    }
}
