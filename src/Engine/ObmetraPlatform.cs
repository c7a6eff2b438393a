using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Grasshopper;
using Rhino;

namespace TelleBex.Engine {
    /// <summary>
    /// OS-level helpers shared by the component and the WebSocket bridge:
    ///  - platform detection (IsWindows / IsMac),
    ///  - file logging plus a guarded write to Rhino's command line,
    ///  - macOS app-window launch (Chrome / Edge / Chromium / Brave / Safari / default browser),
    ///  - case-insensitive asset lookup and URL-safe /Obmetra_Assets/ references.
    /// </summary>
    internal static class ObmetraPlatform {
        /// <summary>
        /// These are evaluated once at type load, and every OS-specific branch below keys off them.
        /// </summary>
        internal static readonly bool IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        internal static readonly bool IsMac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        /// <summary>A user-entered folder/file path containing a path separator.</summary>
        internal static bool LooksLikePath(string s) {
            if (string.IsNullOrEmpty(s)) return false;
            return s.IndexOf('/') >= 0 || (s.IndexOf('\\') >= 0);
        }

        /// <summary>Slash-normalise a USER-ENTERED path/URI. On Windows the input is returned
        /// unchanged; on macOS/Linux backslashes become forward slashes.</summary>
        internal static string NormalizeUserPath(string s) {
            if (string.IsNullOrEmpty(s)) return s;
            if (IsWindows) return s;
            return s.Replace('\\', '/');
        }

        // ---------------- Filenames, URIs, files ----------------

        // Characters never allowed in a Windows file name.
        private static readonly char[] InvalidNameChars = { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };

        /// <summary>Make a page/panel name safe as a file- and folder-name COMPONENT on every OS:
        /// control characters and characters invalid on Windows become '_'.</summary>
        internal static string SanitizeFileName(string name) {
            if (string.IsNullOrEmpty(name)) return name;
            var sb = new System.Text.StringBuilder(name.Length);
            foreach (var c in name)
                sb.Append(c < 0x20 || System.Array.IndexOf(InvalidNameChars, c) >= 0 ? '_' : c);
            return sb.ToString();
        }

        /// <summary>
        /// Holds folders that passed the write probe, keyed by the exact path string, so two
        /// spellings of one folder are probed separately.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _probedDirs =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

        /// <summary>Dotfiles that Finder / SMB / network shares scatter through a folder.</summary>
        internal static bool IsNoiseFile(string pathOrName) {
            // Null or empty counts as noise so callers drop it. '._' marks the companion files
            // macOS writes on non-Mac volumes.
            if (string.IsNullOrEmpty(pathOrName)) return true;
            string n = Path.GetFileName(pathOrName);
            if (string.IsNullOrEmpty(n)) return true;
            if (n.StartsWith("._", StringComparison.Ordinal)) return true;
            return n.Equals(".DS_Store", StringComparison.OrdinalIgnoreCase)
                || n.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)
                || n.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A file:// URI for the folder ITSELF (with a trailing slash), built from the
        /// full path with forward slashes. Returns null on an empty or invalid path.</summary>
        internal static Uri DirectoryUri(string dir) {
            if (string.IsNullOrEmpty(dir)) return null;
            try {
                string fullPath = Path.GetFullPath(dir).Replace('\\', '/');
                if (fullPath.Length == 0) return null;
                // The trailing slash makes relative URIs resolve inside the folder rather than
                // against its parent.
                if (fullPath[fullPath.Length - 1] != '/') fullPath += "/";
                var ub = new UriBuilder {
                    Scheme = Uri.UriSchemeFile,
                    Host = string.Empty,
                    Path = fullPath,
                };
                return ub.Uri;
            } catch { return null; }
        }

        /// <summary>URL of a file inside the asset folder: the escaped file name appended to
        /// <paramref name="folderUrl"/>, or the escaped file name alone when no folder URL is given.</summary>
        internal static string AssetUrl(string folderUrl, string fileName) {
            if (string.IsNullOrEmpty(fileName)) return null;
            string name = Path.GetFileName(fileName.Replace('\\', '/'));
            if (string.IsNullOrEmpty(name)) return null; // nothing attached / subfolder-only entry
            return (string.IsNullOrEmpty(folderUrl) ? "" : folderUrl.TrimEnd('/') + "/") + Uri.EscapeDataString(name);
        }

        // ---------------- Logging ----------------

        /// <summary>File-only log in the temp folder, never touching Rhino's command line.</summary>
        internal static void LogQuiet(string msg) {
            try {
                var dir = Path.Combine(Path.GetTempPath(), "TelleBex");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Logging must never throw into the caller, so every failure is swallowed.
                File.AppendAllText(Path.Combine(dir, "bridge.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + Environment.NewLine);
            } catch { }
        }

        internal static void Log(string msg) {
            LogQuiet(msg);
            // The file entry is written first, so it survives even if the command-line write
            // throws.
            try { RhinoApp.WriteLine("TelleBex: " + msg); } catch { }
        }

        /// <summary>One-shot environment record appended to bridge.log on the first call
        /// per session.</summary>
        private static bool _bannerWritten;
        internal static void LogStartupBanner() {
            // The static flag limits the banner to once per process.
            if (_bannerWritten) return; _bannerWritten = true;
            try {
                // Only read which Eto backend is live; fall back to a marker on failure.
                string etoId;
                // The Eto lookup can throw, in which case the exception type name is logged in its
                // place.
                try { etoId = Eto.Forms.Application.Instance?.Platform?.ID ?? "null"; }
                catch (Exception ex) { etoId = "err:" + ex.GetType().Name; }
                LogQuiet("startup: os=" + RuntimeInformation.OSDescription + " arch=" + RuntimeInformation.OSArchitecture
                    + " fx=" + RuntimeInformation.FrameworkDescription + " eto=" + etoId
                    + " isWindows=" + IsWindows + " isMac=" + IsMac
                    + " docs=" + SafeFolder(Environment.SpecialFolder.MyDocuments)
                    + " appdata=" + SafeFolder(Environment.SpecialFolder.ApplicationData)
                    + " tmp=" + Path.GetTempPath());
            } catch { }
        }
        private static string SafeFolder(Environment.SpecialFolder f) { try { return Environment.GetFolderPath(f); } catch { return "<err>"; } }

        // ---------------- Writable-folder preflight (surfaces permission blocks as a visible error) ----------------

        internal static bool TryEnsureDirectory(string dir, out string error) {
            error = null;
            try {
                if (string.IsNullOrEmpty(dir)) { error = "empty path"; return false; }
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // macOS/Linux only: one real write probe per folder; on Windows existence/creation is the check.
                if (!IsWindows && !_probedDirs.Contains(dir)) {
                    string probe = Path.Combine(dir, ".obmetra_write_probe");
                    // A real write and delete exposes permission blocks, such as macOS folder
                    // privacy, that Directory.Exists does not show. A folder is recorded only
                    // after the probe succeeds, so a failing folder is probed again on the next
                    // call.
                    File.WriteAllText(probe, "ok"); File.Delete(probe);
                    _probedDirs.Add(dir);
                }
                return true;
            } catch (Exception ex) { error = ex.Message; return false; }
        }

        // ---------------- macOS app-window launch ----------------

        private static bool MacAppExists(string app) {
            try {
                if (Directory.Exists("/Applications/" + app + ".app")) return true;
                string home = Environment.GetEnvironmentVariable("HOME");
                return !string.IsNullOrEmpty(home) && Directory.Exists(Path.Combine(home, "Applications", app + ".app"));
            } catch { return false; }
        }

        /// <summary>Launch an app window for <paramref name="url"/> on macOS.
        /// Priority: Chrome → Edge → Chromium → Brave → Safari → default browser.
        /// Returns the name of the browser that was started.</summary>
        internal static string LaunchMacAppWindow(string url, int x, int y, int w, int h, string profileDir, string extraArgs = "") {
            // Quotes are percent-encoded so the URL stays inside the quoted --app argument.
            string safeUrl = url?.Replace("\"", "%22");
            string[] apps = { "Google Chrome", "Microsoft Edge", "Chromium", "Brave Browser" };
            foreach (var app in apps) {
                if (!MacAppExists(app)) continue;
                try {
                    if (!string.IsNullOrEmpty(profileDir)) Directory.CreateDirectory(profileDir);
                    // 'open -na' starts a new instance even when the browser is already running,
                    // and everything after '--args' goes to the browser. extraArgs is appended
                    // as-is, so it must begin with a space.
                    string args = "-na \"" + app + "\" --args --app=\"" + safeUrl + "\" --window-position=" + x + "," + y + " --window-size=" + w + "," + h
                                + (string.IsNullOrEmpty(profileDir) ? "" : " --user-data-dir=\"" + profileDir + "\"")
                                + extraArgs;
                    // The method returns after the first browser whose launch succeeds; a failure
                    // is logged and the next browser is tried. Disposing the Process object does
                    // not stop the browser.
                    using var p = Process.Start(new ProcessStartInfo { FileName = "/usr/bin/open", Arguments = args, UseShellExecute = false });
                    return app;
                } catch (Exception ex) { LogQuiet("launch " + app + " failed: " + ex.Message); }
            }
            // Safari as an in-between — `open -a Safari` works but has no app-window mode.
            try {
                if (MacAppExists("Safari")) {
                    using var p = Process.Start(new ProcessStartInfo { FileName = "/usr/bin/open", Arguments = "-a Safari \"" + safeUrl + "\"", UseShellExecute = false });
                    return "Safari";
                }
            } catch (Exception ex) { LogQuiet("launch Safari failed: " + ex.Message); }
            // This last resort has no try, so a failure here propagates to the caller.
            using var d = Process.Start(new ProcessStartInfo { FileName = "/usr/bin/open", Arguments = "\"" + safeUrl + "\"", UseShellExecute = false });
            return "default browser";
        }

        /// <summary>True for a socket client the bridge serves: a page opened from a local file (Origin
        /// "file://" or "null") or a client that sends no Origin. A page of a web site is refused.</summary>
        internal static bool IsLocalPageOrigin(string origin) {
            // 'null' is the literal Origin browsers send for pages loaded from files.
            return string.IsNullOrEmpty(origin) || origin == "null" || origin.StartsWith("file:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Message shown in the component when a folder isn't writable, with a platform-specific hint.</summary>
        internal static string WriteDeniedMessage(string dir, string error) {
            string hint = "TelleBex couldn't write UI files to '" + dir + "': " + error;
            if (IsMac) hint += " — on macOS give Rhino access to this folder (System Settings > Privacy & Security > Files and Folders), or set the component's Folder input to a writable location.";
            return hint;
        }

        // ---------------- folder discovery (case-insensitive off Windows) ----------------
        internal static string[] ListFiles(string dir, string pattern = null) {
            if (IsWindows) return pattern == null ? Directory.GetFiles(dir) : Directory.GetFiles(dir, pattern);
            // Matching is case-insensitive to mirror Windows. AttributesToSkip None keeps hidden
            // files, which IsNoiseFile then filters by name.
            var opts = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive, RecurseSubdirectories = false, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
            var all = Directory.GetFiles(dir, pattern ?? "*", opts);
            var list = new List<string>(all.Length);
            foreach (var p in all) { if (!IsNoiseFile(p)) list.Add(p); }
            list.Sort(StringComparer.OrdinalIgnoreCase); // stable, case-insensitive order
            return list.ToArray();
        }

        /// <summary>Find the on-disk spelling of an asset path the user typed in a possibly
        /// different case. Returns the normalised input if nothing matches.</summary>
        internal static string ResolveAssetCase(string baseDir, string relPath) {
            // Windows file lookup already ignores case, so the input is returned as given.
            if (IsWindows || string.IsNullOrEmpty(baseDir) || string.IsNullOrEmpty(relPath)) return relPath;
            try {
                string norm = relPath.Replace('\\', '/');
                if (File.Exists(Path.Combine(baseDir, norm))) return norm; // already exact
                // The walk goes one segment at a time, matching directories for all but the last
                // segment and files for the last. If those exist, 'img/Logo.PNG' finds
                // 'Img/logo.png'.
                string cur = baseDir; var seg = norm.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries); var outSeg = new string[seg.Length];
                for (int i = 0; i < seg.Length; i++) {
                    bool last = i == seg.Length - 1;
                    string hit = null;
                    foreach (var entryPath in last ? Directory.GetFiles(cur) : Directory.GetDirectories(cur)) {
                        string entryName = Path.GetFileName(entryPath);
                        if (string.Equals(entryName, seg[i], StringComparison.OrdinalIgnoreCase)) { hit = entryName; break; }
                    }
                    // Any unmatched segment returns the slash-normalised input, never a partial
                    // match.
                    if (hit == null) return norm;
                    outSeg[i] = hit; cur = Path.Combine(cur, hit);
                }
                return string.Join("/", outSeg);
            } catch { return relPath; }
        }

        /// <summary>"./Obmetra_Assets/&lt;logo&gt;" as an escaped URL path on the file's on-disk case
        /// (unchanged on Windows).</summary>
        internal static string LogoSrc(string assetFolder, string logo) {
            if (IsWindows) return "./Obmetra_Assets/" + logo;
            var rel = ResolveAssetCase(assetFolder, logo).Replace('\\', '/');
            var parts = rel.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Each segment is escaped separately so '/' stays a separator: 'My Logos/a b.png'
            // becomes 'My%20Logos/a%20b.png'.
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            return "./Obmetra_Assets/" + string.Join("/", parts);
        }
    }
}
