// Unity engine stand-in for BrasaVia: CanvasGroup holds alpha and interaction flags for its children.
namespace UnityEngine
{
    /// <summary>
    /// Only holds the values; in Unity they fade and block the child UI.
    /// </summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
        public bool ignoreParentGroups;
    }
}
