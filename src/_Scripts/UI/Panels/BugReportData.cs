/*
 * Serializable record of one bug report: sender, severity, text, reproduction steps, and build and
 * system details.
 */
using System;

namespace BrasaVia.API
{
    [Serializable]
    public class BugReportData
    {
        public int user_id;
        public string username;
        public string severity;
        public string title;
        public string description;
        public string steps_to_reproduce;
        public string game_version;
        public string unity_version;
        public string os;
    }
}
