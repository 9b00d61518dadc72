using System.Collections.Generic;
using UnityEngine;

namespace BrasaVia.UI
{
    /// <summary>
    /// Navigations-Stapel für NavigablePanels: PushPanel zeigt ein Panel und legt es oben auf,
    /// PopPanel schließt das oberste wieder.
    /// </summary>
    public class UINavigationStack : MonoBehaviour
    {
        public static UINavigationStack Instance { get; private set; }

        private readonly Stack<GameObject> _panels = new Stack<GameObject>();

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Panel anzeigen und oben auf den Stapel legen.</summary>
        public void PushPanel(GameObject panel)
        {
            if (panel == null) return;
            _panels.Push(panel);
            panel.SetActive(true);
            Debug.Log($"[UINavigationStack] '{panel.name}' geöffnet (Tiefe {_panels.Count}).");
        }

        /// <summary>Oberstes Panel schließen und vom Stapel nehmen.</summary>
        public void PopPanel()
        {
            while (_panels.Count > 0)
            {
                GameObject panel = _panels.Pop();
                if (panel == null) continue; // inzwischen zerstört
                panel.SetActive(false);
                Debug.Log($"[UINavigationStack] '{panel.name}' geschlossen (Tiefe {_panels.Count}).");
                return;
            }
        }
    }
}
