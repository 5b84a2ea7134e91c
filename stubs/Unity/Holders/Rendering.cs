// Stand-in for Unity's renderer-side types: cameras, lights, renderers, materials, textures,
// sprites and particles are plain holders of what the game sets; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        [field: SerializeField] public float fieldOfView { get; set; } = 60f;

        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main => EngineHost.Live<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point
    }

    public enum LightShadows
    {
        None,
        Soft
    }

    public sealed class Light : Behaviour
    {
        [SerializeField] private float _shadowStrength = 1f;

        [field: SerializeField] public LightType type { get; set; } = LightType.Point;
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public float intensity { get; set; } = 1f;
        [field: SerializeField] public float range { get; set; } = 10f;
        [field: SerializeField] public float spotAngle { get; set; } = 30f;
        [field: SerializeField] public float innerSpotAngle { get; set; } = 21.8f;
        [field: SerializeField] public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get => _shadowStrength; set => _shadowStrength = Mathf.Clamp01(value); }
    }

    public class Renderer : Component
    {

        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public Material material { get; set; }
        [field: SerializeField] public bool receiveShadows { get; set; } = true;
        [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        [field: SerializeField] public int sortingLayerID { get; set; }
        [field: SerializeField] public int sortingOrder { get; set; }
    }

    public sealed class SpriteRenderer : Renderer
    {

        [field: SerializeField] public Sprite sprite { get; set; }
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public bool flipX { get; set; }
    }

    public sealed class TrailRenderer : Renderer
    {
        [SerializeField] private bool _autodestruct;

        [field: SerializeField] public float time { get; set; } = 5f;
        [field: SerializeField] public float startWidth { get; set; } = 1f;
        [field: SerializeField] public float endWidth { get; set; } = 1f;
        [field: SerializeField] public float minVertexDistance { get; set; } = 0.1f;
        [field: SerializeField] public Gradient colorGradient { get; set; } = new Gradient();

        // The object goes once its trail has faded: here, `time` seconds after this is set,
        // since nothing draws the trail's points.
        public bool autodestruct
        {
            get => _autodestruct;
            set
            {
                if (value && !_autodestruct && gameObject != null && gameObject.activeInHierarchy)
                {
                    Destroy(gameObject, time);
                }
                _autodestruct = value;
            }
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _found = new Dictionary<string, Shader>();

        private Shader()
        {
        }

        // Every shader is found here: one Shader per name.
        public static Shader Find(string name)
        {
            // Any name gives a Shader here. It is made on first use and kept by name, and a
            // destroyed one is replaced. Unity's Shader.Find returns null for a shader it does not
            // have.
            if (!_found.TryGetValue(name, out Shader s) || !s)
            {
                s = new Shader { name = name };
                _found[name] = s;
            }
            return s;
        }
    }

    public class Material : Object
    {
        /// <summary>
        /// The shader argument is dropped, so the material keeps nothing of it; Unity's
        /// Material(Shader) uses it as the material's shader.
        /// </summary>
        public Material(Shader shader)
        {
        }
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    // Pixels are taken and checked, not kept: nothing reads them back.
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// The format and mip chain arguments are ignored and only width and height are kept,
        /// whereas Unity's texture records both.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4) { name = "UnityWhite" };

        public void SetPixel(int x, int y, Color color)
        {
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < width * height)
            {
                throw new ArgumentException("SetPixels called with invalid number of pixels in the array");
            }
        }

        public void Apply()
        {
        }
    }

    public sealed class Sprite : Object
    {
        private Vector2 _pivot;
        private float _pixelsPerUnit;

        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        // In world units: the rect over pixelsPerUnit, centred against the pivot.
        public Bounds bounds
        {
            get
            {
                float w = textureRect.width / _pixelsPerUnit;
                float h = textureRect.height / _pixelsPerUnit;
                return new Bounds(new Vector3((0.5f - _pivot.x) * w, (0.5f - _pivot.y) * h, 0f), new Vector3(w, h, 0f));
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null)
            {
                Debug.LogError("Sprite.Create: texture is null");
                return null;
            }
            return new Sprite { texture = texture, textureRect = rect, _pivot = pivot, _pixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f };
        }
    }

    public sealed class ParticleSystem : Component
    {
        [SerializeField] private MinMaxGradient _startColor = new MinMaxGradient(Color.white);
        [SerializeField] private MinMaxGradient _colorOverLifetime = new MinMaxGradient(Color.white);

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        // A module is a view: setting its members sets them on the system, as in Unity.
        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system) => _system = system;

            public MinMaxGradient startColor { get => _system._startColor; set => _system._startColor = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _system;

            internal ColorOverLifetimeModule(ParticleSystem system) => _system = system;

            public MinMaxGradient color { get => _system._colorOverLifetime; set => _system._colorOverLifetime = value; }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                this.color = color;
                gradient = null;
            }

            public Color color { get; private set; }
            public Gradient gradient { get; private set; }

            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient(Color.white) { gradient = gradient };
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}
