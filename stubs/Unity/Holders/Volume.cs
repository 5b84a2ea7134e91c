// Stand-in for the render pipeline side (UnityEngine.Rendering and URP): the pipeline asset,
// post-processing volumes, their profiles and overrides hold what the game sets; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public static class GraphicsSettings
    {
        // Host-settable: the pipeline in use (null is the built-in renderer).
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;

        [field: SerializeField] public float priority { get; set; }
        [field: SerializeField] public VolumeProfile profile { get; set; }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        // Creates a T, with every parameter's override set to `overrides`, and keeps it.
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (TryGet(out T _))
            {
                throw new InvalidOperationException("Component already exists in the volume");
            }
            T added = CreateInstance<T>();
            added.SetAllOverridesTo(overrides);
            components.Add(added);
            return added;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault(c => c.GetType() == typeof(T));
            return component != null;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        internal void SetAllOverridesTo(bool state)
        {
            foreach (FieldInfo f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (f.GetValue(this) is VolumeParameter p)
                {
                    p.overrideState = state;
                }
            }
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    // A value and whether this volume overrides it; Override(x) sets both.
    public class VolumeParameter<T> : VolumeParameter
    {
        private T _value;

        protected VolumeParameter(T value, bool overrideState)
        {
            _value = value;
            this.overrideState = overrideState;
        }

        public virtual T value { get => _value; set => _value = value; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min;
        public float max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override float value { get => base.value; set => base.value = Mathf.Clamp(value, min, max); }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class Vector4Parameter : VolumeParameter<Vector4>
    {
        public Vector4Parameter(Vector4 value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum UpscalingFilterSelection
    {
        Auto,
        Linear,
        FSR
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        private float _renderScale = 1f;

        public float renderScale { get => _renderScale; set => _renderScale = Mathf.Clamp(value, 0.1f, 2f); }
        public UpscalingFilterSelection upscalingFilter { get; set; } = UpscalingFilterSelection.Auto;
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(Camera))]
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        [field: SerializeField] public bool renderPostProcessing { get; set; }
    }

    public enum FilmGrainLookup
    {
        Thin1,
        Medium1 = 2
    }

    public sealed class FilmGrainLookupParameter : VolumeParameter<FilmGrainLookup>
    {
        public FilmGrainLookupParameter(FilmGrainLookup value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class FilmGrain : VolumeComponent
    {
        public FilmGrainLookupParameter type = new FilmGrainLookupParameter(FilmGrainLookup.Thin1);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class LiftGammaGain : VolumeComponent
    {
        public Vector4Parameter lift = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
        public Vector4Parameter gamma = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
        public Vector4Parameter gain = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
    }

    public sealed class LensDistortion : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, -1f, 1f);
        public ClampedFloatParameter scale = new ClampedFloatParameter(1f, 0.01f, 5f);
    }
}
