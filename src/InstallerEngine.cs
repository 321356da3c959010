/*
 * Installs the embedded Windows Installer package and reports its progress. FindInstalled lists
 * related installed products, newest first. ValidateDirectory and ValidateFreshDirectory normalise
 * and check a target folder. ExtractPackage caches the embedded package under a per-user folder,
 * verifies its SHA-256, and returns its resolved path for Install. During the install, OnMessage
 * updates tick counters that EmitProgress turns into percentages, and CancelRequested is polled
 * both there and during extraction.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace NorleNix.Setup {
    internal sealed class InstalledProduct { internal string Code, Version, Directory; }
    internal sealed class InstallerEngine {
        /// <summary>
        /// Volatile, so a write from another thread is seen by the copy loop and the message
        /// callback.
        /// </summary>
        internal volatile bool CancelRequested;
        internal bool FilesInUse;
        /// <summary>
        /// Progress tick counters, changed only by OnMessage.
        /// </summary>
        private long total, position, step;
        private bool backwards, actionTicks;
        internal static List<InstalledProduct> FindInstalled() {
            var results = new List<InstalledProduct>();
            // Enumeration index; the 39-char buffer holds a braced GUID plus its terminator, and
            // result 259 ends the loop.
            for (uint i = 0; ; i++) {
                var code = new StringBuilder(39);
                uint result = Native.MsiEnumRelatedProducts("{5F1E8B6C-D4A7-4C23-A1B0-79E642C9F520}", 0, i, code);
                if (result == 259) break;
                if (result != 0) throw new InvalidOperationException("Cannot inspect installed product");
                // A related product is kept only when its queried state is 5.
                if (Native.MsiQueryProductState(code.ToString()) == 5)
                    results.Add(new InstalledProduct {
                        Code = code.ToString(),
                        Version = ProductInfo(code.ToString(), "VersionString"),
                        Directory = ProductInfo(code.ToString(), "InstallLocation")
                    });
            }
            // Compares b to a, so the newest version comes first; a version string that Version
            // cannot parse, such as an empty one, makes the sort throw.
            results.Sort(delegate(InstalledProduct a, InstalledProduct b) {
                return new Version(b.Version).CompareTo(new Version(a.Version));
            });
            return results;
        }
        private static string ProductInfo(string product, string property) {
            // Length goes in as the buffer size; any nonzero result gives an empty string instead
            // of an exception.
            uint length = 32767; var value = new StringBuilder((int)length);
            return Native.MsiGetProductInfo(product, property, value, ref length) == 0 ? value.ToString() : "";
        }
        internal static string ValidateDirectory(string value) {
            // Quotes and line breaks are refused because Install puts the path inside a quoted
            // INSTALLDIR value.
            if (string.IsNullOrWhiteSpace(value) || value.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0)
                throw new ArgumentException("Укажите папку установки.");
            string path;
            try { path = Path.GetFullPath(value.Trim()); } catch { throw new ArgumentException("Проверьте путь к папке."); }
            // The input must be rooted and the result must be neither UNC nor a drive root: D:\
            // trims to D:, equal to its root, so it is refused, while D:\Apps\ returns D:\Apps.
            if (!Path.IsPathRooted(value) ||
                path.StartsWith(@"\\", StringComparison.Ordinal) ||
                path.TrimEnd('\\').Equals(Path.GetPathRoot(path).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Выберите папку на этом компьютере.");
            return path.TrimEnd('\\');
        }
        /// <summary>
        /// A missing folder passes. An existing one passes only if its whole tree holds nothing but
        /// plain subfolders, so a file or reparse point anywhere is refused, as are access and I/O
        /// errors.
        /// </summary>
        internal static void ValidateFreshDirectory(string directory) {
            directory = ValidateDirectory(directory);
            if (File.Exists(directory)) throw new ArgumentException("Выберите папку для ПалКонт.");
            if (!Directory.Exists(directory)) return;
            var folders = new Stack<string>();
            folders.Push(directory);
            try {
                while (folders.Count != 0) {
                    string folder = folders.Pop();
                    // Also applies to the starting folder, so a redirected target is refused
                    // before its contents are read.
                    if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                        throw new ArgumentException("Выберите папку без перенаправления.");
                    foreach (string item in Directory.EnumerateFileSystemEntries(folder)) {
                        FileAttributes attrs = File.GetAttributes(item);
                        if ((attrs & FileAttributes.ReparsePoint) != 0 ||
                            (attrs & FileAttributes.Directory) == 0)
                            throw new ArgumentException("В этой папке уже есть файлы. Выберите другую папку для ПалКонт.");
                        folders.Push(item);
                    }
                }
            } catch (UnauthorizedAccessException) {
                throw new ArgumentException("Не удалось проверить папку. Выберите другую папку для ПалКонт.");
            } catch (IOException) {
                throw new ArgumentException("Не удалось проверить папку. Выберите другую папку для ПалКонт.");
            }
        }
        /// <summary>
        /// Hashes from the stream's current position to its end, as lowercase hex without
        /// separators.
        /// </summary>
        internal static string Digest(Stream input) {
            using (var sha256 = SHA256.Create()) return BitConverter.ToString(sha256.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
        }
        internal string ExtractPackage() {
            Phase("Подготовка установки…");
            // The cache folder is keyed by version and the first 16 hex characters of the expected
            // hash.
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorleNixSetup", "Packages", "0.3.128", "7cb9c895c60d08d4b5390dc27e65e25a8ea24e7b97773b0dd985d5908364d1a9".Substring(0,16));
            Directory.CreateDirectory(root);
            string result = Path.Combine(root, "NorleNix.msi");
            // A cached copy is reused only when its full hash matches.
            if (File.Exists(result)) using (var input = File.OpenRead(result)) if (Digest(input) == "7cb9c895c60d08d4b5390dc27e65e25a8ea24e7b97773b0dd985d5908364d1a9") return PackagePathForService(input);
            // Copying to a fresh CreateNew file means the cached package is replaced only by a
            // complete, verified copy. The finally block deletes the temporary file after a
            // failure or cancellation.
            string temporary = Path.Combine(root, Guid.NewGuid().ToString("N") + ".tmp");
            try {
                using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("NorleNix.Package"))
                using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    if (source == null) throw new InvalidDataException("Missing installer package");
                    var buffer = new byte[1024 * 1024]; int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) != 0) {
                        // Cancellation is checked once per 1 MiB chunk.
                        if (CancelRequested) throw new OperationCanceledException();
                        target.Write(buffer, 0, read);
                    }
                }
                using (var check = File.OpenRead(temporary)) if (Digest(check) != "7cb9c895c60d08d4b5390dc27e65e25a8ea24e7b97773b0dd985d5908364d1a9") throw new InvalidDataException("Installer integrity check failed");
                if (File.Exists(result)) File.Delete(result);
                File.Move(temporary, result);
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
            using (var input = File.OpenRead(result)) return PackagePathForService(input);
        }
        /// <summary>
        /// Resolves the open handle's final path and strips the long-path prefix:
        /// \\?\C:\Cache\x.msi becomes C:\Cache\x.msi, and \\?\UNC\srv\share\x.msi becomes
        /// \\srv\share\x.msi.
        /// </summary>
        private static string PackagePathForService(FileStream input) {
            var builder = new StringBuilder(32768);
            uint length = Native.GetFinalPathNameByHandle(input.SafeFileHandle, builder, (uint)builder.Capacity, 0);
            // Zero means failure; a length at or above capacity means the path did not fit.
            if (length == 0 || length >= builder.Capacity) throw new IOException("Cannot resolve installer package path");
            string value = builder.ToString();
            const string UncPrefix = @"\\?\UNC\";
            if (value.StartsWith(UncPrefix, StringComparison.OrdinalIgnoreCase)) return @"\\" + value.Substring(UncPrefix.Length);
            const string FilePrefix = @"\\?\";
            return value.StartsWith(FilePrefix, StringComparison.Ordinal) ? value.Substring(FilePrefix.Length) : value;
        }
        internal uint Install(string package, string directory, bool repair) {
            directory = ValidateDirectory(directory);
            string properties = "REBOOT=ReallySuppress MSIRESTARTMANAGERCONTROL=Disable INSTALLDIR=\"" + directory + "\"";
            if (repair) properties += " REINSTALL=ALL REINSTALLMODE=vomus";
            var callback = new Native.UiHandler(OnMessage);
            IntPtr previousHandler;
            const uint UiModeNone = 2;
            const uint UiUacOnly = 0x200;
            const uint LogMessages = 0x1 | 0x2 | 0x4 | 0x20 | 0x100 | 0x200 | 0x400 | 0x800 | 0x2000000;
            uint previousUi = Native.MsiSetInternalUI(UiModeNone | UiUacOnly, IntPtr.Zero);
            uint setup = Native.MsiSetExternalUIRecord(callback, LogMessages, IntPtr.Zero, out previousHandler);
            // If registering the handler fails, the earlier UI level is restored and that error
            // code is returned without installing.
            if (setup != 0) { Native.MsiSetInternalUI(previousUi, IntPtr.Zero); return setup; }
            IntPtr ignoredHandler;
            try { return Native.MsiInstallProduct(package, properties); }
            finally {
                // KeepAlive keeps the delegate reachable until the handler is removed, since
                // native code holds only a function pointer to it.
                Native.MsiSetExternalUIRecord(null, 0, IntPtr.Zero, out ignoredHandler);
                Native.MsiSetInternalUI(previousUi, IntPtr.Zero);
                GC.KeepAlive(callback);
            }
        }
        private int OnMessage(IntPtr context, uint message, uint record) {
            const int IdCancel = 2;
            const int IdOk = 1;
            // Any exception becomes a cancel, so none crosses back into native code.
            try {
                // The top byte selects the message kind; returning 2 cancels and 1 continues.
                uint kind = message & 0xff000000;
                if (kind == 0x05000000 || kind == 0x19000000) { FilesInUse = true; return IdCancel; }
                if (CancelRequested && (kind == 0xa000000 || kind == 0x9000000)) return IdCancel;
                if (kind == 0xa000000) {
                    // Field 1 selects the case: 0 resets the total and direction, with position at
                    // the start (total when backwards); 1 sets the step and whether 0x9000000
                    // messages advance by it; 2 moves by field 2; 3 grows the total.
                    int phase = Native.MsiRecordGetInteger(record, 1), value = Native.MsiRecordGetInteger(record, 2);
                    if (phase == 0) { total = Math.Max(0, value); backwards = Native.MsiRecordGetInteger(record, 3) == 1; position = backwards ? total : 0; actionTicks = false; }
                    else if (phase == 1) { step = Math.Max(0, value); actionTicks = Native.MsiRecordGetInteger(record, 3) == 1; }
                    else if (phase == 2) position += backwards ? -value : value;
                    else if (phase == 3) total += Math.Max(0, value);
                    EmitProgress();
                } else if (kind == 0x9000000 && actionTicks) { position += backwards ? -step : step; EmitProgress(); }
                return kind == 0x00000000 || kind == 0x01000000 ? IdCancel : IdOk;
            } catch { return IdCancel; }
        }
        private void EmitProgress() {
            // Skipped while total is 0; the result is clamped to 0..99, so 250 of 1000 reports 25.
            if (total > 0) Progress((int)Math.Max(0, Math.Min(99, 100 * position / total)));
        }
        /// <summary>
        /// Empty default delegates let calls skip null checks.
        /// </summary>
        internal Action<int> Progress = delegate { };
        internal Action<string> Phase = delegate { };
    }
}
