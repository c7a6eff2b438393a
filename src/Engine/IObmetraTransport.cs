using System;

namespace TelleBex.Engine {
    /// <summary>The seam between a component and its page: JSON goes out through PushJson,
    /// messages from the page come back through RaiseMessage as OnMessage.</summary>
    public interface IObmetraTransport {
        /// <summary>
        /// Raised with the raw inbound string; the interface fixes no message format and no
        /// delivery thread.
        /// </summary>
        event Action<string> OnMessage;
        /// <summary>Inbound message from the page.</summary>
        void RaiseMessage(string raw);
        /// <summary>Outbound JSON to the page.</summary>
        void PushJson(string json);
    }
}
