// Stand-in for UnityEngine.Debug: log lines printed to the console (warnings and errors to the
// error stream); drawing calls do nothing.
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static partial class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context is ignored here; Unity links the entry to that object in the Editor console.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);

        /// <summary>
        /// Draws nothing here; Unity draws the line in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f, bool depthTest = true) { }

        static void Write(LogType type, object message)
        {
            string text = message is Exception e ? $"{e.GetType().Name}: {e.Message}" : message?.ToString() ?? "Null";
            string stack = message is Exception ex ? ex.StackTrace ?? "" : "";
            switch (type)
            {
                case LogType.Log: Console.Out.WriteLine(text); break;
                case LogType.Warning: Console.Error.WriteLine("Warning: " + text); break;
                default: Console.Error.WriteLine((type == LogType.Exception ? "" : "Error: ") + text + (stack.Length > 0 ? "\n" + stack : "")); break;
            }
        }
    }
}
