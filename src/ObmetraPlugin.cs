using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using Rhino;
using Rhino.UI;
using System.Runtime.InteropServices;

namespace TelleBex {
    /// <summary>
    /// The GUID identifies the plug-in to Rhino, so it must stay the same across builds.
    /// </summary>
    [Guid("C3D4E5F6-A7B8-9012-CDEF-123456789012")]
    public class ObmetraPlugin : Rhino.PlugIns.PlugIn {
        public static ObmetraPlugin Instance { get; private set; }

        protected override Rhino.PlugIns.LoadReturnCode OnLoad(ref string errorMessage) {
            // Instance is set before the panels are registered, so anything reached during
            // registration already sees it.
            Instance = this;
            ObmetraPanelRegistrar.RegisterPanels(this);
            return Rhino.PlugIns.LoadReturnCode.Success;
        }
    }

    internal static class ObmetraPanelRegistrar {
        private static bool _registered;
        private static readonly HashSet<Type> _registeredPanelTypes = new HashSet<Type>();

        /// <summary>
        /// Panel icon for Rhino's panel tabs.
        /// Built lazily at registration time so a missing / unreadable icon file
        /// degrades to a plain panel rather than a hard plugin-load failure.
        /// </summary>
        private static object _panelIcon; // System.Drawing.Icon (Windows only)
        internal const string PanelIconResource = "TelleBex.PanelIcon.png";

        internal static void RegisterPanels(Rhino.PlugIns.PlugIn plugin) {
            // Once every panel has registered, later calls return at once. After a partial
            // failure, a later call tries again.
            if (_registered || plugin == null) return;

            TelleBex.Engine.ObmetraPlatform.LogStartupBanner();

            // Build the icon once per plugin load and hand the same instance to
            // every panel registered by this load. A build failure is logged and
            // panels register without an icon rather than the plugin failing to load.
            if (_panelIcon == null) {
                // ICO build only on Windows. BuildPanelIcon references WinForms (Icon/
                // Bitmap.Save(Stream,ImageFormat)), which are not available on Mac/GTK.
                if (TelleBex.Engine.ObmetraPlatform.IsWindows) {
                    try {
                        _panelIcon = BuildPanelIcon();
                    }
                    catch (Exception ex) {
                        _panelIcon = null;
                        TelleBex.Engine.ObmetraPlatform.Log("panel icon build failed: " + ex.Message);
                    }
                }
            }

            // The non-short-circuit & makes all three registrations run even if an earlier one
            // fails. _registered becomes true only when all three succeed.
            _registered = TryRegister(plugin, typeof(ObmetraDockablePanel_M), "TelleBex Main")
                        & TryRegister(plugin, typeof(ObmetraDockablePanel_I), "TelleBex Info")
                        & TryRegister(plugin, typeof(ObmetraWebGenericPanel), "TelleBex Web");
        }

        private static bool TryRegister(Rhino.PlugIns.PlugIn plugin, Type panelType, string caption) {
            // A type that registered on an earlier call is skipped. This keeps a retry from
            // registering the same panel twice.
            if (_registeredPanelTypes.Contains(panelType)) return true;
            string mode = "icon";
            string firstError = null;

            // 1st: registration with the prebuilt ICO icon.
            try {
                // With no prebuilt icon, the method falls through to the resource attempt and
                // firstError stays null.
                if (_panelIcon != null) {
                    RegisterWithIco(plugin, panelType, caption, _panelIcon);
                    _registeredPanelTypes.Add(panelType);
                    TelleBex.Engine.ObmetraPlatform.LogQuiet("panel registered: " + caption + " (icon=ico)");
                    return true;
                }
            }
            catch (Exception ex) {
                firstError = ex.Message;
            }

            // 2nd: resource-string registration with the panel icon.
            mode = "resource";
            try {
                RegisterWithResourceIcon(plugin, panelType, caption);
                _registeredPanelTypes.Add(panelType);
                TelleBex.Engine.ObmetraPlatform.Log("panel registered: " + caption + " (icon=resource)");
                return true;
            }
            catch (Exception ex) {
                // The first failure is kept, so the final log reports the earliest cause.
                firstError = firstError ?? ex.Message;
            }

            // 3rd: plain no-icon registration so the panel always exists.
            mode = "noicon";
            try {
                // The same overload with a null icon gives a panel with no icon.
                RegisterWithIco(plugin, panelType, caption, null);
                _registeredPanelTypes.Add(panelType);
                TelleBex.Engine.ObmetraPlatform.Log("panel registered: " + caption + " (icon=none) after: " + firstError);
                return true;
            }
            catch (Exception ex) {
                RhinoApp.OutputDebugString("TelleBex panel registration failed: " + ex.Message + "\n");
                TelleBex.Engine.ObmetraPlatform.Log("panel registration failed @ " + caption + "/" + mode + ": " + ex.Message + " (first error: " + firstError + ")");
                return false;
            }
        }

        // NOINLINING keeps the icon/panel types from being needed at class-load time.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterWithResourceIcon(Rhino.PlugIns.PlugIn plugin, Type panelType, string caption) {
            Panels.RegisterPanel(plugin, panelType, caption,
                typeof(ObmetraPlugin).Assembly, PanelIconResource, PanelType.System);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterWithIco(Rhino.PlugIns.PlugIn plugin, Type panelType, string caption, object icon) {
            Panels.RegisterPanel(plugin, panelType, caption, (System.Drawing.Icon)icon, PanelType.System);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static object BuildPanelIcon() {
            // Reuse the Obmetra main icon bitmap (so the panel tab and the TelleBex button
            // show the same icon), converted to a WinForms Icon.
            // Mac never reaches this (guarded by IsWindows).
            return IconFromBitmap(TelleBex.Properties.Resources.ObmetraMainIcon);
        }

        // WinForms-only (System.Drawing.Icon/ImageFormat).
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static System.Drawing.Icon IconFromBitmap(Bitmap bmp) {
            // The bitmap is saved as PNG, and those bytes become the single image of the icon.
            using (var pngStream = new MemoryStream()) {
                bmp.Save(pngStream, ImageFormat.Png);
                byte[] pngBytes = pngStream.ToArray();

                using (var ms = new MemoryStream())
                using (var bw = new BinaryWriter(ms)) {
                    // ICONDIR header: reserved 0, type 1 (icon), image count 1.
                    bw.Write((short)0);
                    bw.Write((short)1);
                    bw.Write((short)1);
                    // The ICO width and height fields are one byte each, and 0 means 256. A 48 px
                    // bitmap is written as 48, and anything 256 or wider is written as 0.
                    bw.Write((byte)(bmp.Width >= 256 ? 0 : bmp.Width));
                    bw.Write((byte)(bmp.Height >= 256 ? 0 : bmp.Height));
                    // Colour count 0 (no palette), then a reserved byte of 0.
                    bw.Write((byte)0);
                    bw.Write((byte)0);
                    // One colour plane, 32 bits per pixel.
                    bw.Write((short)1);
                    bw.Write((short)32);
                    bw.Write(pngBytes.Length);
                    // The image data starts at offset 22, which is the 6-byte header plus one
                    // 16-byte directory entry.
                    bw.Write(22);
                    bw.Write(pngBytes);
                    // The stream is rewound so Icon reads from the header rather than from the
                    // end.
                    ms.Position = 0;
                    return new System.Drawing.Icon(ms);
                }
            }
        }
    }
}
