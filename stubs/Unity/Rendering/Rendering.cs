// Unity engine stand-in for BrasaVia: render-pipeline volumes (URP Volume with its overrides, post-processing v2).
// They hold the values the scripts set and render nothing.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;
        public VolumeParameter(T value = default) { this.value = value; }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.Find(c => c is T) as T;
            return component != null;
        }

        /// <summary>
        /// Ignores overrides and accepts a type already in the list; Unity throws on a type already
        /// added and, with overrides true, sets each parameter's overrideState.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var c = CreateInstance<T>();
            components.Add(c);
            return c;
        }
    }

    public class Volume : Behaviour
    {
        public VolumeProfile sharedProfile;
        private VolumeProfile _profile;
        /// <summary>
        /// Returns sharedProfile itself until a profile is set, unlike Unity, which on first read
        /// makes and keeps a copy of sharedProfile.
        /// </summary>
        public VolumeProfile profile { get => _profile ?? sharedProfile; set => _profile = value; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum DepthOfFieldMode { Off, Gaussian, Bokeh }

    public sealed class MotionBlur : VolumeComponent { public VolumeParameter<float> intensity = new VolumeParameter<float>(); }
    public sealed class ChromaticAberration : VolumeComponent { public VolumeParameter<float> intensity = new VolumeParameter<float>(); }
    public sealed class ColorAdjustments : VolumeComponent { public VolumeParameter<float> postExposure = new VolumeParameter<float>(); }

    public sealed class DepthOfField : VolumeComponent
    {
        public VolumeParameter<DepthOfFieldMode> mode = new VolumeParameter<DepthOfFieldMode>();
        public VolumeParameter<float> gaussianStart = new VolumeParameter<float>(10f);
        public VolumeParameter<float> gaussianEnd = new VolumeParameter<float>(30f);
        public VolumeParameter<float> gaussianMaxRadius = new VolumeParameter<float>(1f);
        public VolumeParameter<float> focalLength = new VolumeParameter<float>(50f);
        public VolumeParameter<float> aperture = new VolumeParameter<float>(5.6f);
        public VolumeParameter<int> bladeCount = new VolumeParameter<int>(5);
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public class ParameterOverride<T>
    {
        public T value;
        public bool overrideState;
    }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public ParameterOverride<bool> enabled = new ParameterOverride<bool> { value = true };
    }

    public sealed class Bloom : PostProcessEffectSettings
    {
        public ParameterOverride<float> intensity = new ParameterOverride<float>();
        public ParameterOverride<float> threshold = new ParameterOverride<float> { value = 1f };
        public ParameterOverride<Color> color = new ParameterOverride<Color> { value = Color.white };
    }

    public sealed class Vignette : PostProcessEffectSettings { public ParameterOverride<float> intensity = new ParameterOverride<float>(); }
    public sealed class ColorGrading : PostProcessEffectSettings { public ParameterOverride<float> temperature = new ParameterOverride<float>(); }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
        {
            outSetting = settings.Find(s => s is T) as T;
            return outSetting != null;
        }

        /// <summary>
        /// Accepts a type already in the list, where the package throws.
        /// </summary>
        public T AddSettings<T>() where T : PostProcessEffectSettings
        {
            var s = CreateInstance<T>();
            settings.Add(s);
            return s;
        }
    }

    public sealed class PostProcessVolume : Behaviour
    {
        public PostProcessProfile sharedProfile;
        private PostProcessProfile _profile;
        /// <summary>
        /// As with Volume.profile, no copy of sharedProfile is made here.
        /// </summary>
        public PostProcessProfile profile { get => _profile ?? sharedProfile; set => _profile = value; }
    }
}
