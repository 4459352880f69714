using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Welretec.Launcher
{
    internal static class UpdateWorker
    {
        /// <summary>
        /// Runs in the copy of the launcher that was started with --apply-update: waits until the
        /// launcher given by --pid has exited, then copies the extracted payload in --source over
        /// the install folder in --target. A missing argument returns 1 and touches nothing.
        /// </summary>
        public static int Apply(string[] arguments)
        {
            string source = ReadArgument(arguments, "--source");
            string target = ReadArgument(arguments, "--target");
            int processId;
            if (source == null || target == null
                || !int.TryParse(ReadArgument(arguments, "--pid"), NumberStyles.Integer, CultureInfo.InvariantCulture, out processId))
            {
                return 1;
            }

            WaitForExit(processId);
            CopyDirectory(source, target);
            return 0;
        }

        private static string ReadArgument(string[] arguments, string name)
        {
            int index = Array.FindIndex(arguments, argument => string.Equals(argument, name, StringComparison.OrdinalIgnoreCase));
            return index >= 0 && index + 1 < arguments.Length ? arguments[index + 1] : null;
        }

        /// <summary>
        /// Polls HasExited because under Mono WaitForExit returns at once for a process that is
        /// not a child of this one; an id that no longer runs counts as exited.
        /// </summary>
        private static void WaitForExit(int processId)
        {
            try
            {
                using (Process launcher = Process.GetProcessById(processId))
                {
                    while (!launcher.HasExited)
                    {
                        Thread.Sleep(200);
                    }
                }
            }
            catch (ArgumentException)
            {
            }
        }

        private static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }

            foreach (string directory in Directory.GetDirectories(source))
            {
                CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
            }
        }
    }
}
