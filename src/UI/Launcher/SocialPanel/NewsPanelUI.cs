/*
 * Builds the news tab once in Start: sets the title, then adds one entry per item under
 * contentParent. Each entry's first and second TMP_Text are filled, inactive ones included.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace BrasaVia.UI
{
    /// <summary>News-Tab: Titel und eine Liste von Einträgen (Überschrift + Text), je ein Eintrag aus entryPrefab.</summary>
    public class NewsPanelUI : MonoBehaviour
    {
        [Header("UI")]
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private Transform contentParent;
        [Tooltip("Eintrag mit zwei TMP-Texten: Überschrift und Text")]
        [SerializeField] private GameObject entryPrefab;

        public string panelTitle = "News";
        public List<NewsItemData> items = new List<NewsItemData>();

        protected virtual void Start()
        {
            if (titleText != null) titleText.text = panelTitle;
            // Without a parent or prefab only the title is set, and nothing here rebuilds entries
            // later.
            if (contentParent == null || entryPrefab == null) return;
            foreach (var item in items)
            {
                var texts = Instantiate(entryPrefab, contentParent).GetComponentsInChildren<TMP_Text>(true);
                if (texts.Length > 0) texts[0].text = item.headline;
                if (texts.Length > 1) texts[1].text = item.body;
            }
        }
    }
}
