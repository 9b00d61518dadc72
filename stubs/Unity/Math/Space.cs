// Part of the Unity engine stand-in for BrasaVia: UnityEngine.Space, the frame a Transform.Rotate works in.
namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1
    }
}
