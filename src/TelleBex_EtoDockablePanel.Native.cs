using System;

namespace TelleBex
{
    public abstract partial class ObmetraDockablePanelBase
    {
        /// <summary>Native window handle of the hosted web view; IntPtr.Zero where there is none.</summary>
        private IntPtr GetWebViewHwnd()
        {
            try { return _webView?.NativeHandle ?? IntPtr.Zero; }
            catch { return IntPtr.Zero; }
        }
    }
}
