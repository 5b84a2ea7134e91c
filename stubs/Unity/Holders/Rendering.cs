// Stand-in for Unity's renderer-side types: cameras, lights, renderers, materials, textures,
// sprites and particles are plain holders of what the game sets; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        [SerializeField] private float _fieldOfView = 60f;

        public float fieldOfView { get => _fieldOfView; set => _fieldOfView = value; }

        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera c in EngineHost.Live<Camera>())
                {
                    if (c.enabled && c.CompareTag("MainCamera"))
                    {
                        return c;
                    }
                }
                return null;
            }
        }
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
        Hard,
        Soft
    }

    public sealed class Light : Behaviour
    {
        [SerializeField] private LightType _type = LightType.Point;
        [SerializeField] private Color _color = Color.white;
        [SerializeField] private float _intensity = 1f;
        [SerializeField] private float _range = 10f;
        [SerializeField] private float _spotAngle = 30f;
        [SerializeField] private float _innerSpotAngle = 21.8f;
        [SerializeField] private LightShadows _shadows = LightShadows.None;
        [SerializeField] private float _shadowStrength = 1f;

        public LightType type { get => _type; set => _type = value; }
        public Color color { get => _color; set => _color = value; }
        public float intensity { get => _intensity; set => _intensity = value; }
        public float range { get => _range; set => _range = value; }
        public float spotAngle { get => _spotAngle; set => _spotAngle = value; }
        public float innerSpotAngle { get => _innerSpotAngle; set => _innerSpotAngle = value; }
        public LightShadows shadows { get => _shadows; set => _shadows = value; }
        public float shadowStrength { get => _shadowStrength; set => _shadowStrength = Mathf.Clamp01(value); }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool _enabled = true;
        [SerializeField] private Material _material;
        [SerializeField] private bool _receiveShadows = true;
        [SerializeField] private ShadowCastingMode _shadowCastingMode = ShadowCastingMode.On;
        [SerializeField] private int _sortingLayerID;
        [SerializeField] private int _sortingOrder;

        public bool enabled { get => _enabled; set => _enabled = value; }
        public Material material { get => _material; set => _material = value; }
        public bool receiveShadows { get => _receiveShadows; set => _receiveShadows = value; }
        public ShadowCastingMode shadowCastingMode { get => _shadowCastingMode; set => _shadowCastingMode = value; }
        public int sortingLayerID { get => _sortingLayerID; set => _sortingLayerID = value; }
        public int sortingOrder { get => _sortingOrder; set => _sortingOrder = value; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        [SerializeField] private Sprite _sprite;
        [SerializeField] private Color _color = Color.white;
        [SerializeField] private bool _flipX;

        public Sprite sprite { get => _sprite; set => _sprite = value; }
        public Color color { get => _color; set => _color = value; }
        public bool flipX { get => _flipX; set => _flipX = value; }
    }

    public sealed class TrailRenderer : Renderer
    {
        [SerializeField] private float _time = 5f;
        [SerializeField] private float _startWidth = 1f;
        [SerializeField] private float _endWidth = 1f;
        [SerializeField] private float _minVertexDistance = 0.1f;
        [SerializeField] private bool _autodestruct;
        [SerializeField] private Gradient _colorGradient = new Gradient();

        public float time { get => _time; set => _time = value; }
        public float startWidth { get => _startWidth; set => _startWidth = value; }
        public float endWidth { get => _endWidth; set => _endWidth = value; }
        public float minVertexDistance { get => _minVertexDistance; set => _minVertexDistance = value; }
        public Gradient colorGradient { get => _colorGradient; set => _colorGradient = value; }

        // The object goes once its trail has faded: here, `time` seconds after this is set,
        // since nothing draws the trail's points.
        public bool autodestruct
        {
            get => _autodestruct;
            set
            {
                if (value && !_autodestruct && gameObject != null && gameObject.activeInHierarchy)
                {
                    Destroy(gameObject, _time);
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
        public Material(Shader shader)
        {
        }
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public class Texture : Object
    {
        internal int Width;
        internal int Height;

        public int width => Width;
        public int height => Height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    // Pixels are taken and checked, not kept: nothing reads them back.
    public class Texture2D : Texture
    {
        private static Texture2D _white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Width = width;
            Height = height;
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (!_white)
                {
                    _white = new Texture2D(4, 4) { name = "UnityWhite" };
                }
                return _white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < Width * Height)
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
        private Texture2D _texture;
        private Rect _rect;
        private Vector2 _pivot;
        private float _pixelsPerUnit;

        private Sprite()
        {
        }

        public Texture2D texture => _texture;
        public Rect textureRect => _rect;

        // In world units: the rect over pixelsPerUnit, centred against the pivot.
        public Bounds bounds
        {
            get
            {
                float w = _rect.width / _pixelsPerUnit;
                float h = _rect.height / _pixelsPerUnit;
                return new Bounds(new Vector3((0.5f - _pivot.x) * w, (0.5f - _pivot.y) * h, 0f), new Vector3(w, h, 0f));
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null)
            {
                Debug.LogError("Sprite.Create: texture is null");
                return null;
            }
            return new Sprite { _texture = texture, _rect = rect, _pivot = pivot, _pixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f };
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

            internal MainModule(ParticleSystem system)
            {
                _system = system;
            }

            public MinMaxGradient startColor { get => _system._startColor; set => _system._startColor = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _system;

            internal ColorOverLifetimeModule(ParticleSystem system)
            {
                _system = system;
            }

            public MinMaxGradient color { get => _system._colorOverLifetime; set => _system._colorOverLifetime = value; }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            private Color _color;
            private Gradient _gradient;

            public MinMaxGradient(Color color)
            {
                _color = color;
                _gradient = null;
            }

            public Color color => _color;
            public Gradient gradient => _gradient;

            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient { _color = Color.white, _gradient = gradient };
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }
}
