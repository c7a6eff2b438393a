using System;
using System.Collections.Generic;

using Grasshopper.Kernel;


namespace TelleBex.Engine {
    /// <summary>
    /// Container for the lookup tables collected during a document scan.
    /// </summary>
    public class ScanContext {
        /// <summary>Component GUID → IGH_DocumentObject for every linked GH object.</summary>
        public Dictionary<Guid, IGH_DocumentObject> ObjectMap;

        /// <summary>Component GUID → IGH_DocumentObject for every live linked GH object.</summary>
        public Dictionary<Guid, IGH_DocumentObject> LiveObjectMap;

        /// <summary>GH component GUID → zone ID.</summary>
        public Dictionary<Guid, string> LiveObjectZoneMap;

        /// <summary>GUIDs of live components tagged as table properties.</summary>
        public HashSet<Guid> LiveTableGuids;

        /// <summary>Component GUID → zone ID for Value List components.</summary>
        public Dictionary<Guid, string> ValueListZoneMap;

        /// <summary>Component GUID → isActive state for Value List switch components.</summary>
        public Dictionary<Guid, bool> ValueListSwitchMap;

        /// <summary>Component GUID → group ID for ValueList subgroup.</summary>
        public Dictionary<Guid, string> SubGroupMap;

        /// <summary>Component GUID → group ID for radio group.</summary>
        public Dictionary<Guid, string> RadioGroupMap;

        /// <summary>
        /// Window and content declarations that the scanner fills from the [CONFIG][WEB] panel.
        /// Each content's WindowName is checked against the WebWindows keys, and a miss is only
        /// reported as a solve warning.
        /// </summary>
        public Dictionary<string, WebWindowDecl> WebWindows;
        public Dictionary<string, WebContentDecl> WebContents;

        /// <summary>
        /// Button or toggle GUID → the key from its own [WEB:key] tag. The context group's tag is
        /// used when the element has none.
        /// </summary>
        public Dictionary<Guid, string> WebButtonContentKey;

        /// <summary>Solve warnings collected during the scan.</summary>
        public List<string> SolveWarnings;

        // ─── Interactive links ──────────────────────
        /// <summary>WebTab.ID → list of target section IDs clicked on the tab header.</summary>
        public Dictionary<string, List<string>> TabLinks;
        /// <summary>Zone.ID → list of target section IDs clicked on the section card.</summary>
        public Dictionary<string, List<string>> SectionLinks;
        /// <summary>GH component GUID → list of target section IDs clicked on a single element.</summary>
        public Dictionary<Guid, List<string>> ElementLinks;
        /// <summary>Sub-zone ID → list of target section IDs clicked on the visible sub-zone card.</summary>
        public Dictionary<string, List<string>> SubCardLinks;
        /// <summary>
        /// Object GUID → "M" or "I", the zone of the card or toolbar that claimed the object. The
        /// scanner accepts null here and then skips this map.
        /// </summary>
        public Dictionary<Guid, string> ObjectZoneMap;
    }
}
