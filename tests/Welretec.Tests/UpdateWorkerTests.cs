/*
 * Tests the quoting of arguments that start the update worker, and the worker's Apply step. Apply
 * runs in this process against real temp folders and waits on a short-lived system process. The
 * install folder is then read back to see which files were replaced, added or left alone.
 */
using System.Diagnostics;
using System.IO;
using Welretec.Launcher;
using Xunit;

namespace Welretec.Tests
{
    public class UpdateWorkerTests
    {
        /// <summary>
        /// In the last case, the two backslashes before the quote become four, a fifth escapes the
        /// quote, and the single one after C: stays as it is.
        /// </summary>
        [Theory]
        [InlineData("plain", "plain")]
        [InlineData("", "\"\"")]
        [InlineData("say \"hi\"", "\"say \\\"hi\\\"\"")]
        [InlineData("C:\\Program Files\\Welretec\\", "\"C:\\Program Files\\Welretec\\\\\"")]
        [InlineData("C:\\a\\\\\"b", "\"C:\\a\\\\\\\\\\\"b\"")]
        public void JoinArgumentsQuotesByTheWindowsRules(string argument, string expected)
        {
            // The neighbouring arguments show that plain ones pass through unchanged and that
            // parts are joined with single spaces.
            Assert.Equal("--source " + expected + " --pid", CommandLine.JoinArguments(new[] { "--source", argument, "--pid" }));
        }

        [Fact]
        public void ApplyWaitsForTheLauncherThenCopiesThePayloadOverTheInstall()
        {
            string source = TestFolder.Create();
            TestFolder.WritePayload(source, "1.1.0");
            Directory.CreateDirectory(Path.Combine(source, "Game", "Data"));
            File.WriteAllText(Path.Combine(source, "Game", "Data", "level.dat"), "new");
            string target = TestFolder.Create();
            TestFolder.WritePayload(target, "1.0.0");
            File.WriteAllText(Path.Combine(target, "settings.ini"), "kept");

            // "sleep 1" runs for about a second, so Apply must poll until it ends; this needs a
            // sleep command on the path.
            using (Process launcher = Process.Start(new ProcessStartInfo("sleep", "1") { UseShellExecute = false }))
            {
                int result = UpdateWorker.Apply(new[]
                {
                    "--apply-update", "--source", source, "--target", target, "--pid", launcher.Id.ToString()
                });

                Assert.Equal(0, result);
                // This is checked while the handle is still open, to prove Apply returned only
                // after the process had ended.
                Assert.True(launcher.HasExited);
            }

            Assert.Equal(new System.Version(1, 1, 0), InstalledRelease.ReadVersion(target));
            Assert.Equal("game 1.1.0", File.ReadAllText(Path.Combine(target, "Game", "WelretecGame.exe")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "Game", "Data", "level.dat")));
            // settings.ini exists only in the target; the copy overwrites matching files and
            // leaves all others in place.
            Assert.Equal("kept", File.ReadAllText(Path.Combine(target, "settings.ini")));
        }

        [Theory]
        [InlineData("--source")]
        [InlineData("--target")]
        [InlineData("--pid")]
        public void ApplyWithAMissingArgumentFailsAndTouchesNothing(string missing)
        {
            string source = TestFolder.Create();
            TestFolder.WritePayload(source, "1.1.0");
            string target = TestFolder.Create();
            TestFolder.WritePayload(target, "1.0.0");
            string[] arguments = { "--apply-update", "--source", source, "--target", target, "--pid", "1" };
            int index = System.Array.IndexOf(arguments, missing);
            // The value stays in the array, but ReadArgument no longer finds its name.
            arguments[index] = "--other";

            // Apply returns before waiting, so pid 1 is never polled.
            Assert.NotEqual(0, UpdateWorker.Apply(arguments));
            // The target still reads 1.0.0, which shows nothing was copied.
            Assert.Equal(new System.Version(1, 0, 0), InstalledRelease.ReadVersion(target));
        }
    }
}
