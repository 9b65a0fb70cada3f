// Stand-in for Unity's platform services: SystemInfo (this machine's memory; a graphics device
// unless the player runs with -nographics, as Unity's), the clipboard (GUIUtility.systemCopyBuffer,
// kept in the process), the phone's on-screen keyboard (TouchScreenKeyboard, on mobile platforms
// only, answered by the host with TouchScreenKeyboard.Answer) and the Android Java bridge, which
// is not available off Android and throws, as Unity's does.
using System;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, OpenGLCore = 17 }
}

namespace UnityEngine
{
    public static partial class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-nographics") >= 0
                ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.OpenGLCore;

        /// <summary>Megabytes of memory.</summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    }

    public partial class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public enum TouchScreenKeyboardType { Default = 0, EmailAddress = 7 }

    /// <summary>The phone's keyboard over a text field; the host types into the last one opened
    /// and closes it through Answer.</summary>
    public partial class TouchScreenKeyboard
    {
        public enum Status { Visible, Done, Canceled, LostFocus }

        static TouchScreenKeyboard s_Open;

        public static bool isSupported => Application.isMobilePlatform;

        public string text { get; set; }
        public Status status { get; private set; }
        public bool active { get => status == Status.Visible; set { if (!value && status == Status.Visible) status = Status.LostFocus; } }

        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType = TouchScreenKeyboardType.Default,
            bool autocorrection = true, bool multiline = false, bool secure = false, bool alert = false, string textPlaceholder = "")
        {
            return s_Open = new TouchScreenKeyboard { text = text, status = Status.Visible };
        }

        /// <summary>For the host: the text in the open keyboard, and how it closed (Visible keeps it open).</summary>
        public static void Answer(string text, Status status)
        {
            if (s_Open == null) return;
            s_Open.text = text;
            s_Open.status = status;
        }
    }

    /// <summary>An object of the Android Java runtime; there is none here.</summary>
    public partial class AndroidJavaObject : IDisposable
    {
        public AndroidJavaObject(string className, params object[] args) => throw Unavailable();
        protected AndroidJavaObject() { }

        public void Call(string methodName, params object[] args) => throw Unavailable();
        public ReturnType Call<ReturnType>(string methodName, params object[] args) => throw Unavailable();
        public ReturnType CallStatic<ReturnType>(string methodName, params object[] args) => throw Unavailable();
        public FieldType GetStatic<FieldType>(string fieldName) => throw Unavailable();
        public void Dispose() { }

        protected static Exception Unavailable() => new Exception("AndroidJavaObject is only available on Android");
    }

    public partial class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) => throw Unavailable();
    }
}
