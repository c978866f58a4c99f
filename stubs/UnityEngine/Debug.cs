// Stand-in for UnityEngine.Debug: logs to the console (warnings and errors with a prefix) and raises Logged so the
// start and tests can listen; the Draw calls draw nothing.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public class Debug
    {
        private static readonly object s_Lock = new object();

        // Raised for every message with its text (no prefix) and kind.
        public static event Action<string, LogType> Logged;

        // Whether messages are also written to the console (tests may turn it off).
        public static bool WriteToConsole { get; set; } = true;

        public static void Log(object message)
        {
            Write(LogType.Log, message);
        }

        /// <summary>
        /// Like every overload here that takes a context, this one ignores it, while Unity uses the
        /// context to link the message to that object in the Console.
        /// </summary>
        public static void Log(object message, Object context)
        {
            Write(LogType.Log, message);
        }

        public static void LogWarning(object message)
        {
            Write(LogType.Warning, message);
        }

        public static void LogWarning(object message, Object context)
        {
            Write(LogType.Warning, message);
        }

        public static void LogError(object message)
        {
            Write(LogType.Error, message);
        }

        public static void LogError(object message, Object context)
        {
            Write(LogType.Error, message);
        }

        public static void LogException(Exception exception)
        {
            Write(LogType.Exception, exception);
        }

        public static void LogException(Exception exception, Object context)
        {
            Write(LogType.Exception, exception);
        }

        /// <summary>
        /// These DrawLine and DrawRay overloads draw nothing, while Unity draws the line in the
        /// Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration)
        {
        }

        private static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            if (WriteToConsole)
            {
                string prefix;
                switch (type)
                {
                    case LogType.Warning:
                        prefix = "Warning: ";
                        break;
                    case LogType.Error:
                    case LogType.Assert:
                        prefix = "Error: ";
                        break;
                    case LogType.Exception:
                        prefix = "Exception: ";
                        break;
                    default:
                        prefix = string.Empty;
                        break;
                }
                lock (s_Lock)
                {
                    Console.Out.WriteLine(prefix + text);
                }
            }
            Action<string, LogType> handlers = Logged;
            if (handlers != null)
            {
                handlers(text, type);
            }
        }
    }
}
