// Unity engine stand-in for BrasaVia: Application, Screen, Resolution, QualitySettings, AudioListener, Cursor.
// They hold what the scripts set; nothing is rendered or played.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsPlayer, OSXPlayer, LinuxPlayer, WindowsEditor, OSXEditor, LinuxEditor }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum CursorLockMode { None, Locked, Confined }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>Stand-in only: false keeps Debug output off the console (the event still fires).</summary>
        public static bool printLog = true;
        internal static void RaiseLog(string c, string s, LogType t) => logMessageReceived?.Invoke(c, s, t);

        /// <summary>
        /// Fixed strings in this stub. Unity reports the project's version setting and the running
        /// engine's version.
        /// </summary>
        public static string version => "0.1";
        public static string unityVersion => "stand-in";
        public static string productName => "BrasaVia";
        public static string companyName => "BrasaVia";
        /// <summary>
        /// Platform and the editor, play and focus flags are constants here. In Unity they follow
        /// the running build and window.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// These paths point at the host process's folders. Unity uses the player's data folder and
        /// a per-user, per-application folder.
        /// </summary>
        public static string dataPath => AppContext.BaseDirectory;
        public static string persistentDataPath => Environment.CurrentDirectory;
        public static string streamingAssetsPath => System.IO.Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        /// <summary>Set by Quit; the host ends its loop when it sees it.</summary>
        public static bool quitRequested { get; private set; }
        public static event Action quitting;
        public static void Quit() => Quit(0);
        /// <summary>
        /// Only sets a flag and raises the events here. Unity ends the player and ignores the call
        /// in the editor.
        /// </summary>
        public static void Quit(int exitCode)
        {
            quitRequested = true;
            EngineLoop.Broadcast("OnApplicationQuit");
            quitting?.Invoke();
        }

        static Application() => EngineLoop.ResetHooks += () => { quitRequested = false; targetFrameRate = -1; runInBackground = false; };
    }

    public static class SystemInfo
    {
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
    }

    public struct Resolution
    {
        public int width;
        public int height;
        public RefreshRate refreshRateRatio;
        public int refreshRate => (int)refreshRateRatio.value;
        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public static class Screen
    {
        private static Resolution Make(int w, int h) => new Resolution { width = w, height = h, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };

        /// <summary>The monitor's modes (a plain 16:9 desktop).</summary>
        public static Resolution[] resolutions => new[] { Make(1280, 720), Make(1600, 900), Make(1920, 1080) };
        public static Resolution currentResolution => Make(1920, 1080);
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static float dpi => 96f;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static bool fullScreen
        {
            get => fullScreenMode != FullScreenMode.Windowed;
            set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }

        public static void SetResolution(int w, int h, bool fullscreen) => SetResolution(w, h, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        public static void SetResolution(int w, int h, FullScreenMode mode)
        {
            width = w; height = h; fullScreenMode = mode;
        }
        /// <summary>
        /// The refresh rate is ignored in this stub, whereas Unity applies it.
        /// </summary>
        public static void SetResolution(int w, int h, FullScreenMode mode, RefreshRate rate) => SetResolution(w, h, mode);

        static Screen() => EngineLoop.ResetHooks += () => { width = 1920; height = 1080; fullScreenMode = FullScreenMode.FullScreenWindow; };
    }

    public static class QualitySettings
    {
        private static int _level = 2;
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int vSyncCount { get; set; }
        public static int antiAliasing { get; set; }
        public static int GetQualityLevel() => _level;
        public static void SetQualityLevel(int index) => SetQualityLevel(index, true);
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => _level = Mathf.Clamp(index, 0, names.Length - 1);

        static QualitySettings() => EngineLoop.ResetHooks += () => { _level = 2; vSyncCount = 0; antiAliasing = 0; };
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
        static AudioListener() => EngineLoop.ResetHooks += () => { volume = 1f; pause = false; };
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
        static Cursor() => EngineLoop.ResetHooks += () => { lockState = CursorLockMode.None; visible = true; };
    }
}
