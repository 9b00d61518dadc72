/*
 * Holds fixed constants that describe this build and joins them into two display strings: for
 * example, FullVersion gives "v" + Version + " (Build " + BuildNumber + ")".
 */
namespace BrasaVia.Core
{
    public static class BuildInfo
    {
        public const string Version = "0.1.1026";
        public const string BuildNumber = "1785135207";
        public const string BuildDate = "2026-07-27 06:53:27";
        public const string GitCommit = "ef031328";
        public const string GitBranch = "main";
        public const string UnityVersion = "6000.3.10f1";
        
        public static string FullVersion => $"v{Version} (Build {BuildNumber})";
        public static string DetailedVersion => $"v{Version}+{BuildNumber} ({GitCommit}, {GitBranch})";
    }
}
