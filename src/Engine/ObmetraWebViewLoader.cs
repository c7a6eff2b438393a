using System;
using System.IO;
using Eto.Forms;

namespace TelleBex.Engine {
    /// <summary>
    /// Loads pages into an Eto WebView the same way on every host: a local page by its
    /// file:// URL, a web address as given, inline HTML against a folder so relative links
    /// still resolve there.
    /// </summary>
    internal static class ObmetraWebViewLoader {
        /// <summary>Navigate to a local file path or an absolute URL. Returns the mode used ("url" / "file").</summary>
        internal static string LoadLocalPage(WebView webView, string path) {
            string p = ObmetraPlatform.NormalizeUserPath(path);
            // Only an absolute URI that is not file: is navigated as given. When parsing fails,
            // uri is left null and the text is treated as a path.
            if (Uri.TryCreate(p, UriKind.Absolute, out var uri) && !uri.IsFile) {
                webView.Url = uri;
                return "url";
            }
            webView.Url = new Uri(Path.GetFullPath(uri != null ? uri.LocalPath : p));
            return "file";
        }

        /// <summary>Load inline HTML (the idle watermark); a known folder stays its base.</summary>
        internal static void LoadInlineHtml(WebView webView, string html, string folder) {
            webView.LoadHtml(html, ObmetraPlatform.DirectoryUri(folder));
        }

        internal static void Execute(WebView webView, string script) {
            webView.ExecuteScript(script);
        }
    }
}
