/*
 * Forwards outbound JSON unchanged through the broadcast delegate, dropping any exception it
 * throws, and raises OnMessage with each inbound string passed to RaiseMessage.
 */
using System;

namespace TelleBex.Engine {
    public sealed class WebSocketTransport : IObmetraTransport {
        private readonly Action<string> _broadcast;
        public WebSocketTransport(Action<string> broadcast) { _broadcast = broadcast; }
        public event Action<string> OnMessage;
        /// <summary>Inbound message from the bridge.</summary>
        public void RaiseMessage(string raw) { OnMessage?.Invoke(raw); }
        public void PushJson(string json) { try { _broadcast(json); } catch { } }
    }
}
