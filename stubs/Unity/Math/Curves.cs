// Stand-in for Unity's AnimationCurve, Keyframe and Gradient (UnityEngine): plain C#, no engine.
// Both evaluate linearly between keys and hold the end values outside them.
using System;

namespace UnityEngine
{
    public struct Keyframe
    {
        private float _time;
        private float _value;

        public Keyframe(float time, float value)
        {
            _time = time;
            _value = value;
        }

        public float time { get => _time; set => _time = value; }
        public float value { get => _value; set => _value = value; }
    }

    [Serializable]
    public class AnimationCurve
    {
        private Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        // Copies in and out, kept sorted by time.
        public Keyframe[] keys
        {
            get => (Keyframe[])_keys.Clone();
            set
            {
                _keys = value == null ? new Keyframe[0] : (Keyframe[])value.Clone();
                Array.Sort(_keys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public int length => _keys.Length;

        /// <summary>
        /// Unity interpolates between keys using each key's tangents, so results here match it only
        /// where those tangents would give straight segments; this Keyframe has no tangents at all.
        /// </summary>
        public float Evaluate(float time)
        {
            int n = _keys.Length;
            if (n == 0)
            {
                return 0f;
            }
            if (time <= _keys[0].time)
            {
                return _keys[0].value;
            }
            for (int i = 1; i < n; i++)
            {
                if (time <= _keys[i].time)
                {
                    Keyframe a = _keys[i - 1];
                    Keyframe b = _keys[i];
                    float span = b.time - a.time;
                    return span > 0f ? a.value + (b.value - a.value) * ((time - a.time) / span) : b.value;
                }
            }
            return _keys[n - 1].value;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] _colorKeys;
        private GradientAlphaKey[] _alphaKeys;

        // Opaque white, as a new Unity gradient.
        public Gradient()
        {
            SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
        }

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])_colorKeys.Clone();
            set
            {
                _colorKeys = value == null ? new GradientColorKey[0] : (GradientColorKey[])value.Clone();
                Array.Sort(_colorKeys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])_alphaKeys.Clone();
            set
            {
                _alphaKeys = value == null ? new GradientAlphaKey[0] : (GradientAlphaKey[])value.Clone();
                Array.Sort(_alphaKeys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        /// <summary>
        /// Unity caps a gradient at eight color keys and eight alpha keys; this stub keeps any
        /// number of either.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            int n = _colorKeys.Length;
            if (n > 0)
            {
                int i = 0;
                while (i < n && _colorKeys[i].time < time)
                {
                    i++;
                }
                if (i == 0 || i == n)
                {
                    c = _colorKeys[i == 0 ? 0 : n - 1].color;
                }
                else
                {
                    GradientColorKey a = _colorKeys[i - 1];
                    GradientColorKey b = _colorKeys[i];
                    float span = b.time - a.time;
                    c = span > 0f ? Color.Lerp(a.color, b.color, (time - a.time) / span) : b.color;
                }
            }
            c.a = EvaluateAlpha(time);
            return c;
        }

        private float EvaluateAlpha(float time)
        {
            int n = _alphaKeys.Length;
            if (n == 0)
            {
                return 1f;
            }
            int i = 0;
            while (i < n && _alphaKeys[i].time < time)
            {
                i++;
            }
            if (i == 0 || i == n)
            {
                return _alphaKeys[i == 0 ? 0 : n - 1].alpha;
            }
            GradientAlphaKey a = _alphaKeys[i - 1];
            GradientAlphaKey b = _alphaKeys[i];
            float span = b.time - a.time;
            return span > 0f ? a.alpha + (b.alpha - a.alpha) * ((time - a.time) / span) : b.alpha;
        }
    }
}
