using System;
using System.Text;

namespace TelleBex.Engine {
    /// <summary>In-process web view transport: JSON is pushed to the page as Base64 through
    /// a script call, inbound messages are raised from the page's callback.</summary>
    public sealed class EtoWebViewTransport : IObmetraTransport {
        private readonly Action<string> _executeScript;
        public EtoWebViewTransport(Action<string> executeScript) { _executeScript = executeScript; }
        public event Action<string> OnMessage;
        /// <summary>Inbound message from the web view.</summary>
        public void RaiseMessage(string raw) { OnMessage?.Invoke(raw); }
        public void PushJson(string json) {
            try {
                // Base64 has no quotes or backslashes, so any JSON fits inside the single-quoted
                // script literal.
                string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
                // The guard skips the call while the page has not yet defined updateFromGH.
                _executeScript("if(window.updateFromGH) window.updateFromGH('" + b64 + "');");
            } catch { }
        }
    }
}
