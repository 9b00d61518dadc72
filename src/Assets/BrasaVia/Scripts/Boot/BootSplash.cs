/*
 * Fades the splash's CanvasGroup from its current alpha to 0 over fadeDuration seconds, then
 * deactivates the object; Instance exposes the splash, and FadeOut is an iterator that only runs
 * when started as a coroutine.
 */
using System.Collections;
using UnityEngine;

namespace BrasaVia.Boot
{
    /// <summary>Splash der Boot-Szene; der BootController blendet ihn am Ende des Boots aus.</summary>
    [RequireComponent(typeof(CanvasGroup))]
    public class BootSplash : MonoBehaviour
    {
        public static BootSplash Instance { get; private set; }

        [Tooltip("Dauer des Ausblendens in Sekunden")]
        [SerializeField] private float fadeDuration = 0.5f;

        private void Awake()
        {
            Instance = this;
        }

        public IEnumerator FadeOut()
        {
            var group = GetComponent<CanvasGroup>();
            float start = group.alpha;
            // Unscaled time keeps the fade going when Time.timeScale is 0; a fadeDuration of 0 or
            // less skips the loop and hides the splash at once.
            for (float t = 0f; t < fadeDuration; t += Time.unscaledDeltaTime)
            {
                group.alpha = Mathf.Lerp(start, 0f, t / fadeDuration);
                yield return null;
            }
            group.alpha = 0f;
            gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
