/*
 * Bridges a WebSocketSharp server to an ObmetraWebComponent: each client connection gets one
 * instance bound to the component, which is told of opens and closes with the instance itself so
 * it can reply later via SendMessage. Incoming text goes to the component's Transport.
 */
using Grasshopper.Kernel;
using Fleck;
using Grasshopper.GUI.Canvas;
using static TelleBex.Properties.Resources;
using WebSocketSharp;
using WebSocketSharp.Server;
using Rhino.Display;
using Rhino.Geometry;
using Rhino;
using Eto.Forms;


using System.Windows.Forms;
using System.Drawing.Text;
using Rhino.ApplicationSettings;
using System.Drawing.Imaging;















using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Parameters.Hints;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Data;


using TelleBex.Engine;
using System.IO.Compression;
using Rhino.PlugIns;

namespace TelleBex
{
    /// <summary>
    /// WebSocket service — lets pages and programs on this machine connect to a running TelleBex web canvas.
    /// </summary>
    public class ObmetraWebSocketService : WebSocketBehavior
    {
        /// <summary>
        /// May be null; the handlers below use ?. so events are then dropped.
        /// </summary>
        private readonly ObmetraWebComponent _component;

        public ObmetraWebSocketService(ObmetraWebComponent component)
        {
            _component = component;
            // WebSocketSharp passes the request's Origin header here during the handshake and
            // refuses the connection when this returns false.
            OriginValidator = ObmetraPlatform.IsLocalPageOrigin;
        }

        public void SendMessage(string message)
        {
            // Reaches only this session's client, not every client of the service.
            Send(message);
        }

        protected override void OnOpen()
        {
            _component?.OnSharpSocketOpen(this);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            _component?.OnSharpSocketClose(this);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            _component?.Transport.RaiseMessage(e.Data);
        }
    }
}
