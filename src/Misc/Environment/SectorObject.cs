/*
 * Holds a sector object's identity and a JSON-like metadata string, set through Init, and reads
 * single values from it by text search instead of a JSON parser. The target sector key, mineral ID
 * and market flag are parsed on first access and then cached. Keys must be written as "key": with
 * the colon right after them; values end at the next quote, comma or closing brace.
 */
using System.Globalization;
using UnityEngine;

namespace BrasaVia.Environment
{
    public class SectorObject : MonoBehaviour
    {
        private int    _dbId;
        private string _objectType = "";
        private string _objectKey  = "";
        private string _displayName = "";
        private string _metadata    = "{}";
        private int    _mineralId   = -1;

        // ── Guards für einmalige Metadata-Extraktion ──────────────────
        private string _targetSectorKey;
        /// <summary>
        /// Nullable, so "not parsed yet" differs from a parsed false.
        /// </summary>
        private bool?  _hasMarket;

        public int    DbId        => _dbId;
        public string ObjectType  => _objectType;
        public string ObjectKey   => _objectKey;
        public string DisplayName => _displayName;
        public string Metadata => _metadata;

        public string TargetSectorKey
        {
            get
            {
                if (_targetSectorKey != null) return _targetSectorKey;
                _targetSectorKey = ParseMetaString("target_sector_key");
                return _targetSectorKey;
            }
        }

        // mineral_id kann direkt über ParseMetaInt gelesen werden (gecacht per _mineralId)
        public int MineralId
        {
            get
            {
                // Only non-negative IDs are cached; a missing or unparsable value gives -1, so the
                // search runs again on the next access.
                if (_mineralId >= 0) return _mineralId;
                _mineralId = ParseMetaInt("mineral_id");
                return _mineralId;
            }
        }

        public bool HasMarket
        {
            get
            {
                _hasMarket ??= ParseMetaBool("has_market");
                return _hasMarket.Value;
            }
        }

        public void Init(int dbId, string objectType, string objectKey, string displayName, string metadata)
        {
            Debug.Log($"[SectorObject] Init() aufgerufen für '{objectKey}' - metadata='{metadata}' (Länge: {metadata?.Length ?? 0})");
            
            _dbId        = dbId;
            _objectType  = objectType;
            _objectKey   = objectKey;
            _displayName = displayName;
            // Null metadata becomes "{}", so the parse methods below find no keys and return their
            // defaults.
            _metadata    = metadata ?? "{}";
            
            Debug.Log($"[SectorObject] Init() abgeschlossen - Metadata Property gesetzt: '{Metadata}'");
        }

        public string ParseMetaString(string key)
        {
            if (string.IsNullOrEmpty(_metadata)) return string.Empty;
            // The needle includes the value's opening quote, so only string values match:
            // {"target_sector_key":"void-nexus"} yields void-nexus.
            string needle = "\"" + key + "\":\"";
            int idx = Metadata.IndexOf(needle, System.StringComparison.Ordinal);
            if (idx < 0) return "";
            idx += needle.Length;
            int end = Metadata.IndexOf('"', idx);
            return end < 0 ? "" : Metadata[idx..end];
        }

        public int ParseMetaInt(string key)
        {
            string needle = "\"" + key + "\":";
            int idx = Metadata.IndexOf(needle, System.StringComparison.Ordinal);
            if (idx < 0) return -1;
            idx += needle.Length;
            // The value runs to the next comma or closing brace and is trimmed: {"mineral_id":
            // 7,…} gives 7, while a quoted "7" fails to parse and gives -1.
            int end = Metadata.IndexOfAny(new[] { ',', '}' }, idx);
            if (end < 0) return -1;
            return int.TryParse(Metadata[idx..end].Trim(), out int val) ? val : -1;
        }

        public float ParseMetaFloat(string key, float fallback = 0f)
        {
            string needle = "\"" + key + "\":";
            int idx = Metadata.IndexOf(needle, System.StringComparison.Ordinal);
            if (idx < 0) return fallback;
            idx += needle.Length;
            int end = Metadata.IndexOfAny(new[] { ',', '}' }, idx);
            if (end < 0) return fallback;
            // The invariant culture makes "2.5" parse as 2.5 whatever the system locale.
            return float.TryParse(Metadata[idx..end].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float val) ? val : fallback;
        }

        public bool ParseMetaBool(string key)
        {
            string needle = "\"" + key + "\":";
            int idx = Metadata.IndexOf(needle, System.StringComparison.Ordinal);
            if (idx < 0) return false;
            idx += needle.Length;
            // Checks at most five characters right after the colon, ignoring case, and is true
            // only when "true" begins exactly there; a leading space or a missing key gives false.
            return Metadata.IndexOf("true", idx, Mathf.Min(5, Metadata.Length - idx), System.StringComparison.OrdinalIgnoreCase) == idx;
        }
    }
}
