// Unity engine stand-in for BrasaVia: render-pipeline namespaces (URP volumes, post-processing v2).
// They hold settings and render nothing.
namespace UnityEngine.Rendering
{
    public class Volume : Behaviour { }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalCameraData : Behaviour { }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class PostProcessVolume : Behaviour { }
}
