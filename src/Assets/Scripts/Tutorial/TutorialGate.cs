/*
 * When a player-tagged collider enters the trigger, the gate plays its warp effect and asks
 * GameSession for the sector linked to gateName. A positive result is stored as the target sector.
 * If there is no name, no session, or the result is zero or below, the fallback scene is loaded.
 */
using UnityEngine;
using BrasaVia.Core;

namespace BrasaVia.Tutorial
{
    public class TutorialGate : MonoBehaviour
    {
        [Header("Sprungziel")]
		[Tooltip("Gate-Name exakt wie in der DB (sector_connections.gate_name). Wird zur Laufzeit aufgelöst.")]
        [SerializeField] private string gateName = "";
		[Tooltip("Fallback: direkt eine Scene laden wenn kein DB-Eintrag gefunden (z.B. Hangar für Tutorial-Ende)")]
        [SerializeField] private string fallbackScene = "Hangar";
        [SerializeField] private ParticleSystem warpEffect;
        
        private void OnTriggerEnter(Collider other)
        {
            if (!other.CompareTag("Player"))
				return;
			
			warpEffect?.Play();
			
			GameSession session = GameSession.Instance;
			if (!string.IsNullOrEmpty(gateName) && session != null)
			{
				int targetSector = session.GetTargetSector(gateName);
				if (targetSector > 0)
				{
					// On this path the only effect is storing the sector id; no scene is loaded
					// here.
					session.TargetSectorId = targetSector;
					return;
				}
			}
			
			SceneLoader.Load(fallbackScene);
        }
        
        public void SetActive(bool active)
        {
            gameObject.SetActive(active);
        }
    }
}
