// Stand-in for UnityEngine.Application: the platform (desktop unless the host says otherwise),
// persistentDataPath (a settable folder, by default UNITY_PERSISTENT_DATA_PATH or a folder under
// the system temp folder), version, frame-rate and quit requests, deep links.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8,
        Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17,
    }

    public static partial class Application
    {
        static string s_PersistentDataPath;

        /// <summary>Where saves go; the host may set it (tests point it at a fresh folder).</summary>
        public static string persistentDataPath
        {
            get
            {
                s_PersistentDataPath ??= Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH") is { Length: > 0 } env
                    ? env : Path.Combine(Path.GetTempPath(), "unity-standin", "persistent");
                Directory.CreateDirectory(s_PersistentDataPath);
                return s_PersistentDataPath;
            }
            set => s_PersistentDataPath = value;
        }

        /// <summary>The running OS's player; the host may set it (Android to try the phone paths).</summary>
        public static RuntimePlatform platform { get; set; } =
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isBatchMode => Array.IndexOf(Environment.GetCommandLineArgs(), "-batchmode") >= 0;
        public static string version { get; set; } = "1.0";
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>The link the app was opened with (WebGL / deep links): none here unless set.</summary>
        public static string absoluteURL { get; set; } = "";
        public static event Action<string> deepLinkActivated;
        /// <summary>Stand-in: lets the host deliver a deep link while running.</summary>
        public static void ActivateDeepLink(string url)
        {
            absoluteURL = url;
            deepLinkActivated?.Invoke(url);
        }

        public static event Action quitting;
        /// <summary>Stand-in: set once Quit was called; the player program stops on it.</summary>
        public static bool quitRequested { get; private set; }
        public static int exitCode { get; private set; }

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (quitRequested) return;
            quitRequested = true;
            Application.exitCode = exitCode;
            quitting?.Invoke();
            PlayerPrefs.Save();
        }

        internal static void Reset()
        {
            quitRequested = false;
            exitCode = 0;
        }
    }
}
