using UnityEngine;

/// <summary>
/// Fades out the fracture debris shortly before it is destroyed.
/// The debris of the fractured asteroid disappears after a configurable lifetime.
/// </summary>
public class FractureDebris : MonoBehaviour
{
    [Tooltip("Zeit in Sekunden bis die Bruchteile verschwinden")]
    public float lifetime = 8f;

    [Tooltip("Wie lange das Ausblenden dauert (0 = sofortiges Verschwinden)")]
    public float fadeOutDuration = 1.5f;

    private Renderer[] _renderers;
    private float _fadeTimer = 0f;
    private bool _fading = false;

    void Start()
    {
        // With a fade duration of 0 no fade is ever scheduled, so _fading stays false and Update
        // never divides by zero.
        if (fadeOutDuration > 0f)
        {
            // Fading is timed to end together with destruction: lifetime 8 and fade 1.5 start it
            // at 6.5 s. If the fade is longer than the lifetime, it starts at once and the object
            // is destroyed part-way through.
            float disappearAt = Mathf.Max(0f, lifetime - fadeOutDuration);
            Invoke("StartFade", disappearAt);
        }

        Destroy(gameObject, lifetime);

        // Cache renderers for alpha fade
        _renderers = GetComponentsInChildren<Renderer>();
    }

    void Update()
    {
        if (!_fading) return;

        _fadeTimer += Time.deltaTime;
        float t = Mathf.Clamp01(_fadeTimer / fadeOutDuration);

        foreach (var r in _renderers)
        {
            // The renderer's materials property gives its own material instances, so changing
            // alpha does not alter shared assets.
            foreach (var mat in r.materials)
            {
                var col = mat.color;
                col.a = 1f - t;
                mat.color = col;
            }
        }
    }

    void StartFade()
    {
        _fading = true;
        _fadeTimer = 0f;

        // Switch all renderers to transparent material mode once fade starts
        foreach (var r in _renderers)
        {
            foreach (var mat in r.materials)
            {
                // Enable transparency at material level
                mat.SetFloat("_Mode", 2);
                mat.SetInt("_SrcBlend", 5);  // SrcAlpha
                mat.SetInt("_DstBlend", 10); // OneMinusSrcAlpha
                mat.SetInt("_ZWrite", 0);
                mat.DisableKeyword("_ALPHATEST_ON");
                mat.EnableKeyword("_ALPHABLEND_ON");
                mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                // Queue 3000 is the transparent queue, so the debris draws after opaque geometry
                // and its alpha blends.
                mat.renderQueue = 3000;
            }
        }
    }
}
