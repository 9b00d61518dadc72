using UnityEngine;

/// <summary>
/// Bricht ein Objekt (Asteroid) auseinander: setzt an seiner Stelle die Bruchstücke ein
/// (Prefab mit FractureDebris, das sie ausblendet) und entfernt das Objekt.
/// </summary>
public class Fracture : MonoBehaviour
{
    [Tooltip("Bruchstücke des Objekts (mit FractureDebris)")]
    [SerializeField] private GameObject fracturedPrefab;

    public void FractureObject()
    {
        if (fracturedPrefab != null)
        {
            GameObject debris = Instantiate(fracturedPrefab, transform.position, transform.rotation);
            debris.transform.localScale = transform.lossyScale;
            if (debris.GetComponent<FractureDebris>() == null) debris.AddComponent<FractureDebris>();
        }
        Destroy(gameObject);
    }
}
