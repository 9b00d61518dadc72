// Part of the Unity engine stand-in for BrasaVia: Canvas, RenderMode and Sprite (the UI root and its images; nothing is drawn).
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
        public float planeDistance = 100f;
        public int sortingOrder;
        public bool overrideSorting;

        /// <summary>Layout is not computed by the stand-in, so there is nothing to bring up to date.</summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class Sprite : Object { }
}
