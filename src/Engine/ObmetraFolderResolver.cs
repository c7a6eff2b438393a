using System;
using System.IO;

namespace TelleBex.Engine {
    /// <summary>
    /// Resolves the user's "Folder" input (where the UI and Obmetra_Assets live) into an
    /// absolute path for the current OS. On macOS/Linux a Windows path like C:\Users\x\MyUI
    /// can't be used, so it is replaced by the folder of the same name next to the .gh file
    /// when that exists, otherwise by the default folder.
    /// </summary>
    internal static class ObmetraFolderResolver {
        /// <param name="folderInput">The raw Folder string from the component (may be null/empty).</param>
        /// <param name="root">The folder containing the .gh file — base for relative inputs.</param>
        /// <param name="defaultName">The group folder name inside root.</param>
        /// <param name="isWindows">True on Windows (which takes the input as given; relative names go under root).</param>
        /// <param name="home">Home directory — used to expand "~".</param>
        /// <param name="warning">Out: a user-facing message when the input was a Windows-only path that can't be used here; null otherwise.</param>
        internal static string Resolve(string folderInput, string root, string defaultName, bool isWindows, string home, out string warning) {
            // Empty or whitespace input always resolves to root/defaultName.
            warning = null;
            string defaultUi = Path.Combine(root, defaultName);
            if (string.IsNullOrWhiteSpace(folderInput)) return defaultUi;
            if (isWindows) {
                bool slashed = folderInput.IndexOf('/') >= 0 || (folderInput.IndexOf('\\') >= 0);
                // Path.Combine returns a rooted input unchanged, so absolute paths survive and
                // only relative ones land under root. GetFullPath then collapses '..' segments.
                if (Path.IsPathRooted(folderInput) || slashed) return Path.GetFullPath(Path.Combine(root, folderInput));
                // A bare folder name goes under root as given, without normalisation.
                return Path.Combine(root, folderInput);
            }
            // macOS / Linux
            string s = folderInput.Trim();
            // This is the only branch that sets the warning.
            if (IsWindowsOnlyPath(s)) {
                string leaf = LastSegment(s);
                string cand = string.IsNullOrEmpty(leaf) ? null : Path.Combine(root, leaf);
                string use = (cand != null && Directory.Exists(cand)) ? cand : defaultUi;
                warning = "Folder \"" + folderInput + "\" is a Windows path and can't be used on this computer. " +
                          "Using \"" + use + "\" instead. Set Folder to a path on this computer " +
                          "(e.g. ~/Documents/MyUI, or a folder name to create it next to the .gh file), or leave it empty.";
                return use;
            }
            // Backslashes become separators before '~' expansion, so '~\Docs' expands like
            // '~/Docs'.
            s = s.Replace('\\', '/');
            // When home is unknown, '~/x' stays relative and resolves to root/~/x.
            if (s == "~") s = home;
            else if (s.StartsWith("~/", StringComparison.Ordinal) && !string.IsNullOrEmpty(home)) s = Path.Combine(home, s.Substring(2));
            if (!Path.IsPathRooted(s)) s = Path.Combine(root, s);
            return Path.GetFullPath(s);
        }

        /// <summary>True for a Windows-style absolute path (C:\..., C:/..., or UNC \\server\share) — not usable on macOS/Linux.</summary>
        internal static bool IsWindowsOnlyPath(string s) {
            if (string.IsNullOrEmpty(s)) return false;
            // Only the colon in second place is checked, so 'C:' alone or 'c:relative' also
            // counts.
            if (s.Length >= 2 && s[1] == ':' && IsAsciiLetter(s[0])) return true;           // C:\ or C:/
            if (s.StartsWith(@"\\", StringComparison.Ordinal)) return true;                 // UNC
            return false;
        }

        private static bool IsAsciiLetter(char c) => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');

        /// <summary>Last path segment with any "C:" / "C:\" / "C:/" prefix stripped — the folder name to look for under root.</summary>
        private static string LastSegment(string s) {
            string t = s.Replace('\\', '/').TrimEnd('/');
            // 'C:\Users\x\MyUI\' becomes 'C:/Users/x/MyUI', then '/Users/x/MyUI', giving the leaf
            // 'MyUI'. A bare 'C:\' leaves nothing and returns null.
            if (t.Length >= 2 && t[1] == ':') t = t.Substring(2);            // C:/Users/x/Documents/MyUI -> /Users/x/Documents/MyUI
            int i = t.LastIndexOf('/');
            var leaf = i >= 0 ? t.Substring(i + 1) : t;
            return leaf.Length > 0 ? leaf : null;
        }
    }
}
