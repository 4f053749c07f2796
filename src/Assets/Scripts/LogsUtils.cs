/*
 * Logs a message with its stack trace at the matching Unity level. On first use of the class, it
 * turns off the stack traces Unity itself would attach to log, warning, error and exception
 * output.
 */
using UnityEngine;

namespace Assets.Scripts
{
    public class LogsUtils
    {
        static LogsUtils()
        {
            Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
            Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
            Application.SetStackTraceLogType(LogType.Error, StackTraceLogType.None);
            Application.SetStackTraceLogType(LogType.Exception, StackTraceLogType.None);
        }

        public static void Log(LogType logType, string message, string stackTrace = "")
        {
            // The stack trace follows on its own line, so with the default empty trace the message
            // just ends in a newline. Exceptions are logged as errors.
            string messageToLog = message + System.Environment.NewLine + stackTrace;
            switch (logType)
            {
                case LogType.Log:
                    Debug.Log(messageToLog);
                    break;

                case LogType.Warning:
                    Debug.LogWarning(messageToLog);
                    break;

                case LogType.Exception:
                    Debug.LogError(messageToLog);
                    break;

                case LogType.Error:
                    Debug.LogError(messageToLog);
                    break;
            }
        }
    }
}
