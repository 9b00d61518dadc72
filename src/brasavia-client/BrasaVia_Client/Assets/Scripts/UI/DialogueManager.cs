/*
 * Loads a dialogue's nodes from a JSON file under StreamingAssets and plays them through a
 * coroutine that waits on the panel for each node in turn. IsBusy drops, rather than queues, a
 * request made while a dialogue runs. The static start and finish events bracket each played
 * dialogue.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace BrasaVia.Dialogue
{
    /// <summary>
    /// Spielt Dialoge Knoten für Knoten im DialoguePanel ab.
    /// Die Dialoge liegen als JSON in StreamingAssets/Dialogues/{key}.json:
    /// {"nodes":[{"speaker_name":…,"speaker_portrait":…,"text":…,"player_response":…}, …]}.
    /// "Überspringen" im Panel beendet den ganzen Dialog.
    /// </summary>
    public class DialogueManager : MonoBehaviour
    {
        public static DialogueManager Instance { get; private set; }

        /// <summary>Ein Dialog beginnt (Quest-Tracker ausblenden).</summary>
        public static event Action OnDialogueStarted;
        /// <summary>Ein Dialog ist zu Ende oder wurde übersprungen.</summary>
        public static event Action OnDialogueFinished;

        [Header("UI")]
        [Tooltip("Dialog-Panel (leer = DialoguePanel.Instance)")]
        [SerializeField] private DialoguePanel dialoguePanel;

        [Header("Daten")]
        [Tooltip("Ordner unter StreamingAssets mit den Dialog-Dateien ({key}.json)")]
        [SerializeField] private string dialogueFolder = "Dialogues";

        /// <summary>Ein Dialog läuft gerade.</summary>
        public bool IsBusy { get; private set; }

        [Serializable]
        private class DialogueFile
        {
            public DialogueNode[] nodes = Array.Empty<DialogueNode>();
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Lädt den Dialog mit diesem Schlüssel und spielt ihn im DialoguePanel ab.</summary>
        public void PlayDialogue(string dialogueKey)
        {
            if (IsBusy)
            {
                Debug.LogWarning($"[DialogueManager] Dialog '{dialogueKey}' ignoriert – es läuft bereits ein Dialog.");
                return;
            }

            // The inspector field wins, and the shared panel instance is only the fallback.
            DialoguePanel panel = dialoguePanel != null ? dialoguePanel : DialoguePanel.Instance;
            if (panel == null)
            {
                Debug.LogWarning($"[DialogueManager] Kein DialoguePanel vorhanden – Dialog '{dialogueKey}' wird nicht gezeigt.");
                return;
            }

            DialogueNode[] nodes = LoadDialogue(dialogueKey);
            // Missing, unparsable-to-nodes or empty dialogues return here without raising either
            // event.
            if (nodes == null || nodes.Length == 0)
                return;

            // IsBusy is set inside the coroutine, and StartCoroutine runs it up to its first yield
            // at once, so a second call in the same frame already sees it.
            StartCoroutine(PlayRoutine(dialogueKey, nodes, panel));
        }

        private IEnumerator PlayRoutine(string dialogueKey, DialogueNode[] nodes, DialoguePanel panel)
        {
            IsBusy = true;
            Debug.Log($"[DialogueManager] Dialog '{dialogueKey}' startet ({nodes.Length} Knoten).");
            OnDialogueStarted?.Invoke();

            foreach (DialogueNode node in nodes)
            {
                // Each node waits until the panel's ShowNode enumerator finishes, so the panel
                // decides the pacing.
                yield return panel.ShowNode(node);
                // Checked after each node, so a skip ends the dialogue without showing the
                // remaining nodes.
                if (panel.SkipAllRequested)
                {
                    Debug.Log($"[DialogueManager] Dialog '{dialogueKey}' übersprungen.");
                    break;
                }
            }

            // Runs after both a normal end and a skip. Resetting the skip flag keeps it from
            // cutting off the next dialogue after its first node.
            panel.Hide();
            panel.ResetSkip();
            IsBusy = false;
            Debug.Log($"[DialogueManager] Dialog '{dialogueKey}' beendet.");
            OnDialogueFinished?.Invoke();
        }

        private DialogueNode[] LoadDialogue(string dialogueKey)
        {
            // Example: key "intro" with the default folder reads
            // StreamingAssets/Dialogues/intro.json.
            string path = Path.Combine(Application.streamingAssetsPath, dialogueFolder, dialogueKey + ".json");
            if (!File.Exists(path))
            {
                Debug.LogWarning($"[DialogueManager] Dialog '{dialogueKey}' nicht gefunden ({path}).");
                return null;
            }

            // The file is read synchronously each time a dialogue plays, and nothing is cached.
            DialogueFile file = JsonUtility.FromJson<DialogueFile>(File.ReadAllText(path));
            return file?.nodes;
        }
    }
}
