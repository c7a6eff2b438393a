// Stand-in for Fleck (Fleck.dll, not served here): a small working WebSocket server with the
// members the plug-in calls. The socket work is handed on to WebSocketSharp-netstandard.
using System;
using WebSocketSharp.Server;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        void Send(string message);
        void Close();
    }

    public interface IWebSocketConnectionInfo
    {
        string Origin { get; }
    }

    public class WebSocketServer : IDisposable
    {
        readonly string _location;
        WebSocketSharp.Server.WebSocketServer _server;

        /// <summary>location: ws://host:port</summary>
        public WebSocketServer(string location) { _location = location; }

        /// <summary>
        /// Stored but never read in this stub, so no restart follows a listen error, unlike Fleck,
        /// which restarts listening when this is true.
        /// </summary>
        public bool RestartAfterListenError { get; set; }

        /// <summary>Starts listening on the location's address; config is called once per new connection to set its handlers.</summary>
        public void Start(Action<IWebSocketConnection> config)
        {
            var uri = new Uri(_location);
            var address = uri.IsLoopback ? System.Net.IPAddress.Loopback : System.Net.IPAddress.Parse(uri.Host);
            _server = new WebSocketSharp.Server.WebSocketServer(address, uri.Port);
            _server.AddWebSocketService<Connection>("/", () => { var c = new Connection(); config(c); return c; });
            _server.Start();
        }

        public void Dispose()
        {
            try { _server?.Stop(); } catch { }
            _server = null;
        }

        class Connection : WebSocketBehavior, IWebSocketConnection, IWebSocketConnectionInfo
        {
            Action _open, _close;
            Action<string> _message;
            Action IWebSocketConnection.OnOpen { get => _open; set => _open = value; }
            Action IWebSocketConnection.OnClose { get => _close; set => _close = value; }
            Action<string> IWebSocketConnection.OnMessage { get => _message; set => _message = value; }

            IWebSocketConnectionInfo IWebSocketConnection.ConnectionInfo => this;
            string IWebSocketConnectionInfo.Origin => Context.Origin;

            void IWebSocketConnection.Send(string message) { Send(message); }
            void IWebSocketConnection.Close() { Sessions.CloseSession(ID); }

            protected override void OnOpen() { _open?.Invoke(); }
            protected override void OnClose(WebSocketSharp.CloseEventArgs e) { _close?.Invoke(); }
            protected override void OnMessage(WebSocketSharp.MessageEventArgs e) { _message?.Invoke(e.Data); }
        }
    }
}
