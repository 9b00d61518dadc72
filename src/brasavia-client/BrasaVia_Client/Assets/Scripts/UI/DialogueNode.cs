using System;

namespace BrasaVia.Dialogue
{
    /// <summary>
    /// Ein Knoten eines Dialogs (eine Sprechblase im DialoguePanel).
    /// Felder wie im JSON der Dialog-Dateien (StreamingAssets/Dialogues/{key}.json).
    /// </summary>
    [Serializable]
    public class DialogueNode
    {
        /// <summary>Angezeigter Name des Sprechers (leer = ausgeblendet).</summary>
        public string speaker_name;

        /// <summary>Portrait-Sprite unter Resources/Portraits/ (leer = kein Portrait).</summary>
        public string speaker_portrait;

        /// <summary>Gesprochener Text (Schreibmaschinen-Effekt).</summary>
        public string text;

        /// <summary>Beschriftung des Weiter-Buttons (leer = "Weiter").</summary>
        public string player_response;
    }
}
