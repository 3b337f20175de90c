/*
 * Locates installed vendor tuning software and holds the native glue used to call it. Amd.Resolve
 * scans both Program Files roots, and one named subfolder of each, for a folder matched by RmName
 * whose Platform.dll passes XtuInstall.SignatureValid and whose signer subject matches AmdSigner.
 * It records Folder and Version, or throws RmException when the version is too old or nothing
 * qualifies. XtuInstall.Resolve takes the first folder from Candidates() holding a signed SDK DLL
 * and records it in Folder, Version and sdkDir; it throws nothing when none qualifies. Method and
 * Session are the pieces used to call a native object's interface table between an init call and
 * an uninit call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

internal static partial class CpuTuningHook {
    //  Reached by both Amd and XtuInstall.
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern bool SetDllDirectory(string path);

    internal static partial class Amd {
        /// <summary>
        /// Written only by a successful Resolve, and assigned directly by the tests; a Resolve that
        /// throws leaves any earlier value in place.
        /// </summary>
        internal static string Folder;
        /// <summary>
        /// The text of the folder name after the fixed prefix, or Platform.dll's file version when
        /// that text is empty.
        /// </summary>
        internal static string Version;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryExW(string path, IntPtr file, uint flags);
        /// <summary>
        /// GetProcAddress has only an ANSI form, so the export name is marshalled as ANSI, while
        /// LoadLibraryExW takes a wide path.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern IntPtr GetProcAddress(IntPtr module, string name);

        //  The first Ryzen Master folder under Program Files (or its
        //  AMD folder) whose Platform.dll carries AMD's signature.
        internal static void Resolve() {
            // In a 32-bit process both special folders can name the same path, so a folder may be
            // scanned twice; the first match returns, so this does no harm.
            foreach (var specialFolder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }) {
                var program = Environment.GetFolderPath(specialFolder);
                // GetFolderPath gives an empty string for a folder the system does not define.
                if (string.IsNullOrEmpty(program)) continue;
                foreach (var root in new[] { program, Path.Combine(program, "AMD") }) {
                    if (!Directory.Exists(root)) continue;
                    // Directory.GetDirectories does not promise any order, so when several folders
                    // qualify, which one counts as first depends on the file system.
                    foreach (var dir in Directory.GetDirectories(root).Where(x => RmName.IsMatch(Path.GetFileName(x)))) {
                        var platform = Path.Combine(dir, "Platform.dll");
                        // CreateFromSignedFile below only reads the signer certificate out of the
                        // file, so SignatureValid runs first, and the subject test is a second
                        // condition on top of it.
                        if (!File.Exists(platform) || !XtuInstall.SignatureValid(platform)) continue;
                        try {
                            // A file with no readable signature makes CreateFromSignedFile throw;
                            // that folder is skipped rather than failing the search.
                            if (!AmdSigner.IsMatch(X509Certificate.CreateFromSignedFile(platform).Subject)) continue;
                        } catch { continue; }
                        // For a folder named with the prefix and then " 2.14.0.3205", Trim leaves
                        // "2.14.0.3205"; a folder named with the bare prefix gives "", and the
                        // DLL's FileVersion is used instead.
                        var name = Path.GetFileName(dir).Substring("AMD Ryzen Master".Length).Trim();
                        var version = name.Length > 0 ? name : FileVersionInfo.GetVersionInfo(platform).FileVersion;
                        // An old install stops the search at once with its own code; later folders
                        // that might hold a newer version are not tried.
                        if (Older(version)) {
                            throw new RmException("CPU_AMD_RM_UNSUPPORTED_VERSION",
                                "AMD Ryzen Master " + version + " is too old. Install Ryzen Master " + string.Join(".", MinVersion) + " or newer from AMD.");
                        }
                        Folder = dir;
                        Version = version;
                        return;
                    }
                }
            }
            // Reached only when no folder under any of the roots passed every check.
            throw new RmException("CPU_AMD_RM_NOT_INSTALLED", "AMD Ryzen Master is not installed.");
        }

        //  True when a dotted version is below MinVersion.
        static bool Older(string version) {
            int part;
            // Each dotted part that does not parse counts as 0, and a null version becomes [0]. If
            // the minimum were 2.14, then "2.13.9" differs at the second part and 13 < 14 gives
            // true, while "2.14" matches every compared part and gives false.
            var parts = (version ?? "").Split('.').Select(x => int.TryParse(x, out part) ? part : 0).ToArray();
            // Only MinVersion's length is compared: missing parts of the version count as 0, and
            // extra trailing parts are ignored.
            for (int i = 0; i < MinVersion.Length; i++) {
                int have = i < parts.Length ? parts[i] : 0;
                if (have != MinVersion[i]) return have < MinVersion[i];
            }
            return false;
        }

        //  The method at a byte offset of the instance's interface table.
        static T Method<T>(IntPtr instance, int slot) {
            // The first pointer-sized field of the instance points to its function table, and slot
            // is a byte offset into that table, not an index, so entry k is at k * IntPtr.Size.
            return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(instance), slot));
        }

        /// <summary>
        /// If init returns false, the method throws and uninit is never called. Once init succeeds,
        /// uninit runs even when body throws, and its return value is ignored.
        /// </summary>
        static object Session(Func<bool> init, Func<bool> uninit, Func<object> body) {
            if (!init()) throw new RmException("CPU_AMD_RM_INIT_FAILED", "AMD Ryzen Master could not connect to its driver. Run setup, then check again.");
            try { return body(); } finally { uninit(); }
        }
    }

    internal static partial class XtuInstall {
        //  The first candidate folder whose signed SDK is present.
        internal static void Resolve(string family) {
            // Unlike Amd.Resolve, this returns quietly when no candidate qualifies, leaving
            // Folder, Version and sdkDir unchanged.
            foreach (var folder in Candidates()) {
                var sdk = Path.Combine(folder, "IntelOverclockingSDK.dll");
                if (!File.Exists(sdk) || !SignatureValid(sdk)) continue;
                Folder = folder;
                Version = FileVersionInfo.GetVersionInfo(sdk).FileVersion;
                sdkDir = folder;
                return;
            }
        }

        /// <summary>
        /// Mirrors the native WINTRUST_FILE_INFO layout field by field, so the field order must not
        /// change; the Unicode char set marshals path as a wide string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WinTrustFileInfo {
            public uint cbStruct;
            public string path;
            public IntPtr file;
            public IntPtr knownSubject;
        }

        /// <summary>
        /// Mirrors the native WINTRUST_DATA layout. The native side reads cbStruct as the size of
        /// the struct, and file carries the pointer for the chosen union member, so neither fields
        /// nor their order may change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WinTrustData {
            public uint cbStruct;
            public IntPtr policyCallbackData;
            public IntPtr sipClientData;
            public uint ui;
            public uint revocation;
            public uint choice;
            public IntPtr file;
            public uint state;
            public IntPtr stateData;
            public IntPtr urlReference;
            public uint provFlags;
            public uint uiContext;
            public IntPtr signatureSettings;
        }
    }
}

internal class XtuException : Exception {
    /// <summary>
    /// A machine-readable code kept next to the message; callers and tests compare this string
    /// rather than the message text.
    /// </summary>
    public readonly string Code;
    public XtuException(string code, string message) : base(message) { Code = code; }
}

/// <summary>
/// Derives from XtuException, so a handler for XtuException also catches the AMD errors, with their
/// codes kept.
/// </summary>
internal class RmException : XtuException {
    public RmException(string code, string message) : base(code, message) { }
}
