/*
 * Checks the release manifest rules, how the update payload is found in an extracted folder, and
 * how the installed version is read. Each refusal case starts from one valid manifest and changes
 * one field. The folder cases build real files through TestFolder, and later asserts depend on the
 * earlier setup.
 */
using System;
using System.IO;
using Welretec.Launcher;
using Xunit;

namespace Welretec.Tests
{
    public class ManifestValidatorTests
    {
        /// <summary>
        /// These are 64 hex digits with one block in upper case, so the valid case also expects
        /// upper-case digits to pass.
        /// </summary>
        private const string Hash = "0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789abcdef";

        private static ReleaseManifest Manifest()
        {
            return new ReleaseManifest
            {
                Version = "1.2.3",
                Mandatory = true,
                PackageUrl = "https://www.updates.example/downloads/welretec-1.2.3.zip",
                Sha256 = Hash
            };
        }

        [Fact]
        public void ValidManifestGivesItsVersion()
        {
            // The version string is parsed, so "1.2.3" becomes Version(1, 2, 3).
            Assert.Equal(new Version(1, 2, 3), ManifestValidator.Validate(Manifest()));
        }

        /// <summary>
        /// The cases are an optional release, a version that does not parse, a 4-digit hash, a
        /// 64-character hash with a non-hex "g", and URLs that each differ from the valid one in
        /// one part: scheme, host, path folder or file extension.
        /// </summary>
        [Theory]
        [InlineData("mandatory", "false")]
        [InlineData("version", "1.x")]
        [InlineData("hash", "0123")]
        [InlineData("hash", "g123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef")]
        [InlineData("url", "http://www.updates.example/downloads/welretec.zip")]
        [InlineData("url", "https://www.elsewhere.example/downloads/welretec.zip")]
        [InlineData("url", "https://www.updates.example/other/welretec.zip")]
        [InlineData("url", "https://www.updates.example/downloads/welretec.exe")]
        public void EachRuleRefusesABadManifest(string field, string value)
        {
            ReleaseManifest manifest = Manifest();
            switch (field)
            {
                case "mandatory": manifest.Mandatory = false; break;
                case "version": manifest.Version = value; break;
                case "hash": manifest.Sha256 = value; break;
                // Any field name not matched above, here "url", sets the package URL.
                default: manifest.PackageUrl = value; break;
            }

            Assert.Throws<InvalidOperationException>(() => ManifestValidator.Validate(manifest));
        }

        [Fact]
        public void PayloadIsFoundAtTheRootOrInsideOneFolder()
        {
            string staging = TestFolder.Create();
            TestFolder.WritePayload(staging);
            // A payload at the root resolves to the staging folder itself.
            Assert.Equal(staging, ManifestValidator.ResolvePayloadDirectory(staging));

            string nested = TestFolder.Create();
            string inner = Path.Combine(nested, "Welretec");
            TestFolder.WritePayload(inner);
            // A root holding just one folder, with the payload inside it, resolves to that inner
            // folder.
            Assert.Equal(inner, ManifestValidator.ResolvePayloadDirectory(nested));

            Directory.CreateDirectory(Path.Combine(nested, "Second"));
            // A second folder beside Welretec leaves more than one candidate, so the nested layout
            // is refused.
            Assert.Throws<InvalidOperationException>(() => ManifestValidator.ResolvePayloadDirectory(nested));
            File.Delete(Path.Combine(staging, "Game", "WelretecGame.exe"));
            // Without the game exe, the root no longer counts as a payload.
            Assert.Throws<InvalidOperationException>(() => ManifestValidator.ResolvePayloadDirectory(staging));
        }

        [Fact]
        public void InstalledVersionIsReadAndAMissingFileIsZero()
        {
            string install = TestFolder.Create();
            // With no version.json yet, the version reads as 0.0.0.
            Assert.Equal(new Version(0, 0, 0), InstalledRelease.ReadVersion(install));
            File.WriteAllText(Path.Combine(install, "version.json"), "{\"Version\": \"2.5.1\"}");
            Assert.Equal(new Version(2, 5, 1), InstalledRelease.ReadVersion(install));
        }
    }
}
