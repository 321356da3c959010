/*
 * Tests check that InstallerEngine rejects bad install folders with specific user-facing messages,
 * normalises good ones to full paths, accepts only folders that hold no files, and hashes a stream
 * to lowercase hex.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace NorleNix.Setup.Tests {
    public class InstallerEngineTests {
        /// <summary>
        /// Assert.Throws requires exactly ArgumentException, not a derived type, so each test pins
        /// both the exception type and its message text.
        /// </summary>
        static string Message(Action action) => Assert.Throws<ArgumentException>(action).Message;

        [Fact]
        public void ValidateDirectoryRejectsBlankQuotedRelativeAndRootPaths() {
            Assert.Equal("Укажите папку установки.", Message(() => InstallerEngine.ValidateDirectory("  ")));
            // A path containing a double quote gets the same message as a blank one.
            Assert.Equal("Укажите папку установки.", Message(() => InstallerEngine.ValidateDirectory(Path.Combine(Path.GetTempPath(), "a\"b"))));
            Assert.Equal("Выберите папку на этом компьютере.", Message(() => InstallerEngine.ValidateDirectory("NorleNix")));
            // A bare drive root fails like a relative path.
            Assert.Equal("Выберите папку на этом компьютере.", Message(() => InstallerEngine.ValidateDirectory(Path.GetPathRoot(Path.GetTempPath()))));
        }

        [Fact]
        public void ValidateDirectoryReturnsFullPathOfRootedFolder() {
            // The folder need not exist; the ".." segment is collapsed by GetFullPath.
            string folder = Path.Combine(Path.GetTempPath(), "NorleNix", "..", "EvbeRia");
            Assert.Equal(Path.GetFullPath(folder), InstallerEngine.ValidateDirectory(folder));
        }

        [Fact]
        public void ValidateFreshDirectoryAcceptsOnlyFoldersWithoutFiles() {
            // A unique name keeps runs apart, and the first call shows that a folder that does not
            // exist yet is accepted.
            string folder = Path.Combine(Path.GetTempPath(), "NorleNix.Tests." + Guid.NewGuid().ToString("N"));
            try {
                InstallerEngine.ValidateFreshDirectory(folder);
                // Empty nested directories still count as fresh.
                string nested = Directory.CreateDirectory(Path.Combine(folder, "a", "b")).FullName;
                InstallerEngine.ValidateFreshDirectory(folder);
                string file = Path.Combine(nested, "NorleNix.exe");
                // A zero-byte file two levels down is enough to reject the folder, so the check
                // looks recursively.
                File.WriteAllText(file, "");
                Assert.Equal("В этой папке уже есть файлы. Выберите другую папку для ПалКонт.", Message(() => InstallerEngine.ValidateFreshDirectory(folder)));
                // A path to a file rather than a folder gets its own message.
                Assert.Equal("Выберите папку для ПалКонт.", Message(() => InstallerEngine.ValidateFreshDirectory(file)));
            } finally {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void DigestIsLowerCaseSha256() {
            // The expected value is the 64-character lowercase hex SHA-256 digest of the ASCII
            // bytes of "abc".
            using (var input = new MemoryStream(Encoding.ASCII.GetBytes("abc")))
                Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", InstallerEngine.Digest(input));
        }
    }
}
