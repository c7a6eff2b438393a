using System.Collections.Generic;
using Newtonsoft.Json;
using Rhino;

namespace TelleBex
{
    /// <summary>Full window state: position/size + the UI content (active tab, open
    /// sections, theme/zoom/language). So the dock reopens exactly as you left it, in any
    /// window.</summary>
    public class WindowPosition
    {
        public int x, y, w, h;
        /// <summary>
        /// Still read from JSON but not used for restoring the window here.
        /// </summary>
        public bool isDocked;                  // legacy — kept so old JSON still deserialises
        public string activeTab;
        /// <summary>
        /// Null when the saved state has no section map, so callers must handle a missing
        /// dictionary.
        /// </summary>
        public Dictionary<string, bool> sections;   // subGroup header → open(true)/closed(false)
        /// <summary>
        /// Newtonsoft keeps these initial values for members absent from older saved JSON.
        /// </summary>
        public double zoom = 0.7;
        public string theme = "auto";          // "auto" | "dark" | "light"
        public string language = "EN";
        // NOTE: the accent colour is NOT saved here on purpose — a user decision in
        // Settings always wins, so a dock restore must never overwrite it.
    }
}
