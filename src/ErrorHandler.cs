/*
 * Formats a message with the current date, time and the calling type and method, then handles it
 * according to the shared static LoggingMode: dropped, printed to the console, or appended to the
 * file named by LogFilePath. Callers set LoggingMode and LogFilePath before logging. If a file
 * write fails with an I/O, disposal, access or security error, the mode is switched to Console for
 * every later call and the failure itself is logged there. System mode throws
 * NotSupportedException.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.IO;
using System.Security;

namespace WelviLor
{
    [SuppressMessage("Microsoft.Design", "CA1052:StaticHolderTypesShouldBeSealed", Justification="Not supported in CF")]
    static class ErrorHandler
    {
        /// <summary>
        /// With the default None, every message is discarded until a caller chooses another mode.
        /// </summary>
        internal static ErrorLoggingModes LoggingMode = ErrorLoggingModes.None;

        internal static string LogFilePath = string.Empty;

        internal static void LogMessage(string Message, bool AddLineBreak)
        {
            // Callers pass exception messages here; an empty one throws before anything is
            // formatted or written.
            if (String.IsNullOrEmpty(Message))
            {
                throw new ArgumentException(Resources.LogMessageEmptyOrNull);
            }

            string methodName = "";
            string typeName = "";

            try
            {
                // Frame 1 skips this method, naming its direct caller; with a shallower stack it
                // falls back to the unknown names.
                StackFrame frame = new StackFrame(1, true);
                methodName = frame.GetMethod().Name;
                typeName = frame.GetMethod().DeclaringType.FullName;
            }
            catch (ArgumentOutOfRangeException)
            {
                methodName = Resources.UnknownMethodName;
                typeName = Resources.UnknownTypeName;
            }

            // The result has the shape short date, a dash, long time, " - ", full type name, ".",
            // method name, ": ", then the message.
            string finalMessage = DateTime.Now.ToShortDateString() + @"-"
                + DateTime.Now.ToLongTimeString() + " - " + typeName + "." + methodName + ": "
                + Message;

            switch (LoggingMode)
            {
                case ErrorLoggingModes.None:
                    break;
                case ErrorLoggingModes.Console:
                    Console.WriteLine(finalMessage);
                    if (AddLineBreak) { Console.WriteLine(); }
                    break;
                case ErrorLoggingModes.System:
                    throw new NotSupportedException(Resources.LogTargetNotSupported);
                case ErrorLoggingModes.File:

                    try
                    {
                        // An empty path raises ArgumentException, which none of the catch clauses
                        // below handle, so it reaches the caller instead of falling back to the
                        // console.
                        if (String.IsNullOrEmpty(LogFilePath))
                        {
                            throw new ArgumentException(Resources.LogFilePathNotSet);
                        }
                        else
                        {
                            // Passing true appends to an existing file. The file is opened on each
                            // call and closed when the using block ends.
                            using (StreamWriter logWriter = new StreamWriter(LogFilePath, true))
                            {
                                logWriter.WriteLine(finalMessage);
                                if (AddLineBreak) { logWriter.WriteLine(); }
                            }
                        }
                    }
                    catch (ObjectDisposedException e)
                    {
                        // The mode is switched before the recursive call so that the failure
                        // report goes to the console instead of back into this file branch; it is
                        // followed by a blank line.
                        LoggingMode = ErrorLoggingModes.Console;
                        LogMessage(Resources.WriteToLogFileFailed + e.Message, true);
                        break;
                    }
                    catch (IOException e)
                    {
                        LoggingMode = ErrorLoggingModes.Console;
                        LogMessage(Resources.WriteToLogFileFailed + e.Message, true);
                        break;
                    }
                    catch (SecurityException e)
                    {
                        LoggingMode = ErrorLoggingModes.Console;
                        LogMessage(Resources.WriteToLogFileFailed + e.Message, true);
                        break;
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        LoggingMode = ErrorLoggingModes.Console;
                        LogMessage(Resources.WriteToLogFileFailed + e.Message, true);
                        break;
                    }
                    break;
            }
        }
    }
}
