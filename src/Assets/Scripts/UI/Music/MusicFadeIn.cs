/*
 * Starts the attached AudioSource at zero volume and raises its volume linearly to targetVolume
 * over fadeInDuration seconds.
 */
using System.Collections;
using UnityEngine;

namespace BrasaVia.UI
{
    [RequireComponent(typeof(AudioSource))]
    public class MusicFadeIn : MonoBehaviour
    {
        [Tooltip("Dauer des Fade-ins in Sekunden")]
        public float fadeInDuration = 2f;
        
        [Tooltip("Ziellautstärke (0-1)")]
        [Range(0f, 1f)]
        public float targetVolume = 0.6f;
        
        private AudioSource _audio;
        
        void Start()
        {
            _audio = GetComponent<AudioSource>();
            _audio.volume = 0f;
            _audio.Play();
            
            StartCoroutine(FadeIn());
        }
        
        IEnumerator FadeIn()
        {
            float elapsed = 0f;
            while (elapsed < fadeInDuration)
            {
                elapsed += Time.deltaTime;
                // For example, with a duration of 2 and a target of 0.6, the volume is 0.3 after 1
                // s; Time.deltaTime stops advancing when timeScale is 0.
                _audio.volume = Mathf.Lerp(0f, targetVolume, elapsed / fadeInDuration);
                yield return null;
            }
            // Sets the exact target even when fadeInDuration is 0 or less, in which case the loop
            // never runs.
            _audio.volume = targetVolume;
        }
    }
}
