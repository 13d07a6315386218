/*
 * Formats each message as one line with its time and level, then writes it to the console and
 * appends it to the log file while holding a single lock, so that lines from different threads
 * don't interleave. When the file can't be written for an I/O or access reason, the error is
 * dropped and the console line is the only record.
 */
using System;
using System.IO;

namespace UpdateService
{
    /// <summary>
    /// The service's log: one line a message, with its time and level, in a file of the log
    /// folder (GET api/status/log reads it) and on the console.
    /// </summary>
    public static class Log
    {
        private static readonly object fileLock = new object();

        public static string FilePath
        {
            // The path is built again from the log folder on every read.
            get { return Path.Combine(LLEAPSimulatorUpdateService.FolderManager.GetLogFolder(), "LLEAPSimulatorUpdateService.log"); }
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Info(Exception exception, string message)
        {
            // Concatenating the exception uses its ToString, which gives its type, message and
            // stack trace.
            Write("INFO", message + ": " + exception);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Error(Exception exception, string message)
        {
            Write("ERROR", message + ": " + exception);
        }

        private static void Write(string level, string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message;
            lock (fileLock)
            {
                Console.WriteLine(line);
                try
                {
                    // Creating the folder first means the first write also works when the folder
                    // is missing; the call does nothing when it already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.AppendAllText(FilePath, line + Environment.NewLine);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
