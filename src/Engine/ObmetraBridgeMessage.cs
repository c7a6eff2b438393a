/*
 * Turns a URL query string into one flat object whose fields are filled per key, leaving a field
 * null when its key is absent; Parse is the only entry point and keeps no state between calls.
 */
using System;

namespace TelleBex.Engine {
    /// <summary>
    /// แยก query string ของ eto-wv://message?... → ข้อมูลตาม type
    /// </summary>
    public sealed class ObmetraBridgeMessage {
        public string Type;
        public string Id;
        public string Val;
        public string ActiveTab;
        public string Sections;
        public string Zoom;
        public string Theme;
        public string Language;
        public string AttrObjId;
        public string AttrKey;
        public string AttrVal;
        public string LinkTarget;
        public bool   LinkDeactivate;
        public string MinId;
        public string MaxId;
        public string MinVal;
        public string MaxVal;
        public string OwnerId;
        public string Msg;

        public static ObmetraBridgeMessage Parse(string query) {
            var r = new ObmetraBridgeMessage();
            // Null or empty input yields an instance with every string field null and
            // LinkDeactivate false.
            if (string.IsNullOrEmpty(query)) return r;
            // TrimStart removes every leading '?', so "?a=1" and "a=1" parse alike.
            var q = query.TrimStart('?');
            foreach (var pair in q.Split('&')) {
                // Splitting only at the first '=' keeps later ones in the value: "val=a=b" gives
                // "a=b". Pairs with no '=' are dropped, while "key=" gives an empty value.
                var kv = pair.Split(new[] { '=' }, 2);
                if (kv.Length != 2) continue;
                // Keys match case-sensitively, unknown keys are ignored, and a repeated key
                // overwrites the earlier one.
                switch (kv[0]) {
                    case "type":        r.Type       = kv[1]; break;
                    case "id":          r.Id         = kv[1]; break;
                    // Only some values are percent-decoded; type, ids, zoom, theme and language
                    // stay raw. UnescapeDataString leaves '+' unchanged.
                    case "val":         r.Val        = Uri.UnescapeDataString(kv[1]); break;
                    case "activeTab":   r.ActiveTab  = Uri.UnescapeDataString(kv[1]); break;
                    case "sections":    r.Sections   = Uri.UnescapeDataString(kv[1]); break;
                    case "zoom":        r.Zoom       = kv[1]; break;
                    case "theme":       r.Theme       = kv[1]; break;
                    case "language":    r.Language    = kv[1]; break;
                    // "language" and "lang" both fill Language, so whichever comes later wins.
                    case "lang":        r.Language    = kv[1]; break;
                    case "objId":       r.AttrObjId       = kv[1]; break;
                    case "key":         r.AttrKey         = Uri.UnescapeDataString(kv[1]); break;
                    case "attrVal":     r.AttrVal         = Uri.UnescapeDataString(kv[1]); break;
                    case "linkTarget":    r.LinkTarget   = Uri.UnescapeDataString(kv[1]); break;
                    // Only the exact, lowercase "true" sets this.
                    case "linkDeactivate": r.LinkDeactivate = kv[1] == "true"; break;
                    case "minId":       r.MinId      = kv[1]; break;
                    case "maxId":       r.MaxId      = kv[1]; break;
                    case "minVal":      r.MinVal     = Uri.UnescapeDataString(kv[1]); break;
                    case "maxVal":      r.MaxVal     = Uri.UnescapeDataString(kv[1]); break;
                    case "ownerId":     r.OwnerId    = kv[1]; break;
                    case "msg":         r.Msg        = Uri.UnescapeDataString(kv[1]); break;
                }
            }
            return r;
        }
    }
}
