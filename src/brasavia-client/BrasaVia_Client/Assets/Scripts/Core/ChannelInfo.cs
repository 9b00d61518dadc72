using System;
using System.IO;
using UnityEngine;

namespace BrasaVia.Core
{
    /// <summary>
    /// Liest den Release-Kanal aus der Kommandozeile und die Version aus dem Spielverzeichnis.
    /// Ohne -channel Argument wird "stable" verwendet, ohne version.txt die Application.version.
    /// </summary>
    public static class ChannelInfo
    {
        private static string _channel;
        private static string _version;

        /// <summary>Kanal aus -channel Argument (stable/beta/alpha).</summary>
        public static string Channel
        {
            get
            {
                // Detected on first access only and then cached for the rest of the run.
                if (_channel == null) _channel = DetectChannel();
                return _channel;
            }
        }

        /// <summary>Versionsnummer aus version.txt (z.B. "3.13_b89" oder "3.13").</summary>
        public static string Version
        {
            get
            {
                // Cached after the first read, so version.txt is read at most once per run.
                if (_version != null) return _version;
                // The parent of Application.dataPath is the game directory that holds the data
                // folder.
                string path = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(Application.dataPath), "version.txt");
                _version = System.IO.File.Exists(path)
                    ? System.IO.File.ReadAllText(path).Trim()
                    : Application.version;
                return _version;
            }
        }

        /// <summary>True wenn stable Kanal.</summary>
        public static bool IsStable => Channel == "stable";
        /// <summary>True wenn beta Kanal (Vorabversion).</summary>
        public static bool IsBeta => Channel == "beta";
        /// <summary>True wenn alpha Kanal (Entwicklungsversion).</summary>
        public static bool IsAlpha => Channel == "alpha";

        /// <summary>Anzeigestring für die UI ("BETA", "ALPHA" oder "")</summary>
        public static string ChannelLabel => Channel switch
        {
            "beta"  => "BETA",
            "alpha" => "ALPHA",
            _       => ""
        };

        private static string DetectChannel()
        {
            // Command-line: BrasaVia.exe -channel beta
            var args = System.Environment.GetCommandLineArgs();
            // Stops one short of the end so args[i + 1] always exists. A trailing "-channel"
            // without a value falls back to stable.
            for (int i = 0; i < args.Length - 1; i++)
            {
                // The flag name must match exactly, but the value is lowercased, so "-channel
                // Beta" gives "beta". Unknown values are returned as given, and ChannelLabel then
                // shows "".
                if (args[i] == "-channel")
                    return args[i + 1].ToLowerInvariant();
            }

            return "stable";
        }
    }
}
