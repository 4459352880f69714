/*
 * Creates empty, uniquely named folders under the temp path and fills them with the smallest
 * payload layout the tests accept.
 */
using System;
using System.IO;

namespace Welretec.Tests
{
    internal static class TestFolder
    {
        public static string Create()
        {
            // The "N" format writes the GUID as 32 hex digits with no hyphens.
            string path = Path.Combine(Path.GetTempPath(), "welretec-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Writes the three files that make a folder a valid update payload.</summary>
        public static void WritePayload(string directory, string version = "1.0.0")
        {
            // Each file's text carries the version, so a test can tell which copy ended up in a
            // folder.
            Directory.CreateDirectory(Path.Combine(directory, "Game"));
            File.WriteAllText(Path.Combine(directory, "Welretec.exe"), "launcher " + version);
            File.WriteAllText(Path.Combine(directory, "version.json"), "{\"Version\": \"" + version + "\"}");
            File.WriteAllText(Path.Combine(directory, "Game", "WelretecGame.exe"), "game " + version);
        }
    }
}
