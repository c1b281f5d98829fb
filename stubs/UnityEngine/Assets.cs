// Stand-in for UnityEngine's rendering-side objects and assets (the engine and a GPU are not available here):
// Canvas, CanvasGroup, textures/sprites/materials/shaders/fonts, Camera, Light, RenderSettings,
// Animator, renderers, Rigidbody, ScriptableObject and small utilities. They hold data; nothing is drawn.
// A Camera "renders" by clearing its target texture to its background colour (no scene geometry is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] m_pixels;
        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            m_pixels = new Color32[width * height];
        }

        private Color32[] Readable => m_pixels ?? throw new InvalidOperationException($"Texture '{name}' is not readable.");
        public void SetPixel(int x, int y, Color color) => Readable[y * width + x] = color;
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, Readable, Math.Min(colors.Length, m_pixels.Length));
        public Color32[] GetPixels32() => (Color32[])Readable.Clone();
        /// <summary>
        /// Apply uploads nothing in this stub, because SetPixel and SetPixels32 already write
        /// straight into the readable array. Apply only drops that array when makeNoLongerReadable
        /// is true, so later pixel reads throw.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) m_pixels = null; }

        // Copies from RenderTexture.active (the pixels its camera last wrote).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active render texture, this stub fills the copied area with zeroed pixels,
            // whereas Unity reads from the screen. Pixels beyond the active texture's size are
            // zeroed too.
            var rt = RenderTexture.active;
            var dst = Readable;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (dx >= width || dy >= height) continue;
                    dst[dy * width + dx] = rt != null && sx < rt.width && sy < rt.height ? rt.m_pixels[sy * rt.width + sx] : default;
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        internal Color32[] m_pixels;
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
            m_pixels = new Color32[width * height];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, float> s_globalFloats = new Dictionary<int, float>();

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }
        public static void SetGlobalFloat(int nameID, float value) => s_globalFloats[nameID] = value;
        public static float GetGlobalFloat(int nameID) => s_globalFloats.TryGetValue(nameID, out var v) ? v : 0f;
    }

    public class Material : Object
    {
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredShading = 3 }

    public sealed class Camera : Behaviour
    {
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }

        // No scene is drawn; the target gets the clear colour, which is what an empty view shows.
        public void Render()
        {
            // Only the SolidColor clear is imitated, so with the default Skybox flags, or with
            // Depth or Nothing, the target is left untouched. With no target texture nothing
            // happens, whereas Unity draws to the screen.
            if (targetTexture == null || clearFlags != CameraClearFlags.SolidColor) return;
            Color32 c = backgroundColor;
            for (int i = 0; i < targetTexture.m_pixels.Length; i++) targetTexture.m_pixels[i] = c;
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
    }

    public static class SystemInfo
    {
        public static bool supportsAsyncGPUReadback { get; set; } = true;
    }

    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum HumanBodyBones { Hips = 0, Spine = 7, Chest = 8, Neck = 9, Head = 10 }

    public sealed class Animator : Behaviour
    {
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        /// <summary>
        /// Play and Update have empty bodies in this stub, so no state or clip is ever evaluated
        /// and bone transforms keep whatever values the code sets on them, unlike Unity.
        /// </summary>
        public void Play(string stateName) { }
        public void Update(float deltaTime) { }
        // Bones are found by name under the animator's object (no avatar data exists here).
        public Transform GetBoneTransform(HumanBodyBones bone) => FindDeep(transform, bone.ToString());
        private static Transform FindDeep(Transform t, string n)
        {
            if (t.name == n) return t;
            for (int i = 0; i < t.childCount; i++) { var r = FindDeep(t.GetChild(i), n); if (r != null) return r; }
            return null;
        }
    }

    public class Renderer : Component
    {
    }
    public class SkinnedMeshRenderer : Renderer { public bool updateWhenOffscreen { get; set; } }

    public sealed class Rigidbody : Component
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            // Only Awake is sent here, whereas Unity also sends OnEnable to a newly created
            // ScriptableObject.
            Messages.Send(so, "Awake");
            return so;
        }
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Vector3 p)
        {
            var lo = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
            var hi = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            center = (lo + hi) * 0.5f; extents = (hi - lo) * 0.5f;
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c)
        {
            Color32 c32 = c;
            return $"{c32.r:X2}{c32.g:X2}{c32.b:X2}";
        }
    }

    public static class RectTransformUtility
    {
        // The bounds of child's rect, in root's local space.
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var corners = new Vector3[4];
            var rts = child.GetComponentsInChildren<RectTransform>(false);
            if (rts.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            Bounds b = default;
            bool first = true;
            foreach (var rt in rts)
            {
                rt.GetWorldCorners(corners);
                foreach (var c in corners)
                {
                    var p = root.InverseTransformPoint(c);
                    if (first) { b = new Bounds(p, Vector3.zero); first = false; }
                    else b.Encapsulate(p);
                }
            }
            return b;
        }
        // The bounds of rt's own rect (children left out), in root's local space.
        internal static Bounds RectBounds(Transform root, RectTransform rt)
        {
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            var b = new Bounds(root.InverseTransformPoint(corners[0]), Vector3.zero);
            for (int i = 1; i < 4; i++) b.Encapsulate(root.InverseTransformPoint(corners[i]));
            return b;
        }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public struct AsyncGPUReadbackRequest
    {
        internal Color32[] m_data;
        public bool hasError => m_data == null;
        public int width { get; internal set; }
        public int height { get; internal set; }
        public Unity.Collections.NativeArray<T> GetData<T>() where T : struct
        {
            if (typeof(T) != typeof(Color32)) throw new NotSupportedException("Only Color32 read-backs are supported here.");
            return new Unity.Collections.NativeArray<T>((T[])(object)m_data);
        }
    }

    // Completes at once: the data is what the source render texture holds (see Camera.Render).
    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            var req = new AsyncGPUReadbackRequest { width = src.width, height = src.height };
            // Only a RenderTexture source yields data. Any other texture leaves m_data null, so
            // hasError is true, although Unity can read back a Texture2D as well. The callback
            // runs before Request returns, and mipIndex and dstFormat are ignored.
            if (src is RenderTexture rt) req.m_data = (Color32[])rt.m_pixels.Clone();
            callback?.Invoke(req);
            return req;
        }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] m_array;
        internal NativeArray(T[] array) { m_array = array; }
        public void CopyTo(T[] array) => Array.Copy(m_array, array, Math.Min(m_array.Length, array.Length));
    }
}
