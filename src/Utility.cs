namespace InstallDBHelper
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;

    using Microsoft.Win32;

    /// <summary>
    /// Logging, operating system, registry and process helpers
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Writes a message to the log.
        /// </summary>
        /// <param name="message">The message.</param>
        public static void LogMsg(string message)
        {
            Console.Out.WriteLine(message);
        }

        /// <summary>
        /// Determines whether the operating system is 64-bit.
        /// </summary>
        /// <returns><c>true</c> if the operating system is 64-bit; otherwise, <c>false</c>.</returns>
        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// Determines whether a local machine registry key exists.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns><c>true</c> if the key exists; otherwise, <c>false</c>.</returns>
        public static bool HasLocalMachineRegistryKey(string key)
        {
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(key))
            {
                return registryKey != null;
            }
        }

        /// <summary>
        /// Gets the folder that holds the InstallDBHelper assembly, where it was loaded from even when shadow-copied.
        /// </summary>
        /// <returns>the folder of the executing assembly</returns>
        public static string GetExecutingApplicationPath()
        {
            return Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
        }

        /// <summary>
        /// Starts a process and waits for it to exit.
        /// </summary>
        /// <param name="fileName">The program to start.</param>
        /// <param name="arguments">The command line arguments.</param>
        /// <returns>if the process exited with code 0</returns>
        public static bool StartProcessAndWait(string fileName, string arguments)
        {
            try
            {
                using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }))
                {
                    process.WaitForExit();
                    LogMsg(string.Format("Process [{0}] exited with code [{1}]", fileName, process.ExitCode));
                    return process.ExitCode == 0;
                }
            }
            catch (Exception exception)
            {
                LogMsg(string.Format("Exception [{0}] while starting process [{1}]", exception.Message, fileName));
                return false;
            }
        }
    }
}
