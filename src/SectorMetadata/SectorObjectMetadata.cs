/*
 * Turns backend JSON strings into typed metadata objects and checks them through the shared
 * Validate contract. ParseByType picks the concrete class from the object type string and hands
 * the JSON to Parse. Parse never returns null: empty input, a null parse result, a failed Validate
 * and an exception each log and yield a freshly constructed instance. Only ParseByType can throw,
 * and it does so for unknown types.
 */
using UnityEngine;

namespace SpaceCluster.Core
{
    /// <summary>
    /// Basis-Interface für alle Sektor-Objekt-Metadata.
    /// </summary>
    public interface ISectorObjectMetadata
    {
        /// <summary>
        /// Validiert die Metadata
        /// </summary>
        bool Validate(out string error);
    }

    /// <summary>
    /// Factory zum Parsen von Metadata aus JSON
    /// </summary>
    public static class MetadataFactory
    {
        /// <summary>
        /// Parst JSON in typisierte Metadata-Klasse.
        /// JsonUtility limitiert: nutze [Serializable] und public fields.
        /// </summary>
        public static T Parse<T>(string json) where T : class, ISectorObjectMetadata, new()
        {
            // Empty or null JSON only logs a warning, unlike the other failure paths, which log
            // errors.
            if (string.IsNullOrEmpty(json))
            {
                Debug.LogWarning($"[MetadataFactory] Leerer JSON für Typ {typeof(T).Name}");
                return new T();
            }

            try
            {
                // JsonUtility matches JSON keys to public field names, so backend keys must equal
                // the field names exactly, for example 'respawn_sec'.
                T result = JsonUtility.FromJson<T>(json);
                if (result == null)
                {
                    Debug.LogError($"[MetadataFactory] Parse failed für {typeof(T).Name}: {json}");
                    return new T();
                }

                // Validierung
                if (!result.Validate(out string error))
                {
                    Debug.LogError($"[MetadataFactory] Validation failed für {typeof(T).Name}: {error}");
                    // An object that fails Validate is discarded whole, so the caller receives a
                    // new instance instead of the partly parsed values.
                    return new T();
                }

                return result;
            }
            catch (System.Exception e)
            {
                // Malformed JSON makes JsonUtility throw, and that case ends here. The JSON text
                // is logged along with the message.
                Debug.LogError($"[MetadataFactory] Exception beim Parsen von {typeof(T).Name}: {e.Message}\nJSON: {json}");
                return new T();
            }
        }

        /// <summary>
        /// Parst Metadata anhand des Object-Types (für Generic-Fallback)
        /// </summary>
        public static ISectorObjectMetadata ParseByType(string objectType, string json)
        {
            // Unknown types, including null, throw ArgumentException instead of returning a
            // default, so callers must handle it. The match is case-sensitive, so 'Station' does
            // not select StationMetadata.
            return objectType switch
            {
                "asteroid_field" => Parse<AsteroidFieldMetadata>(json),
                "station" => Parse<StationMetadata>(json),
                "jump_gate" => Parse<JumpGateMetadata>(json),
                "wreck" => Parse<WreckMetadata>(json),
                "resource_node" => Parse<ResourceNodeMetadata>(json),
                "poi" => Parse<POIMetadata>(json),
                _ => throw new System.ArgumentException($"Unbekannter object_type: {objectType}")
            };
        }
    }
}
