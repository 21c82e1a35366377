/*
 * Base for borderless overlay forms that stay on top, never take focus and let the mouse pass
 * through to whatever lies beneath. CreateParams adds the transparent, tool-window, no-activate
 * and layered extended styles and removes the app-window style, so the window stays out of the
 * taskbar and Alt+Tab. Once the handle exists, the layered window is made fully opaque, optionally
 * with a colour key taken from TransparentColor, and is excluded from screen capture. Subclasses
 * show and move it with PlaceOverlay, hide it with HideOverlayWindow and change its opacity with
 * SetOverlayAlpha.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RotaDoTesouro {
    internal abstract class GameOverlayWindow : Form {
        private const int Transparent = 0x20, ToolWindow = 0x80, AppWindow = 0x40000, Layered = 0x80000, NoActivate = 0x8000000;
        private const int HitTest = 0x0084, MouseActivate = 0x0021;
        private const uint NoSize = 1, NoMove = 2, NoZOrder = 4, KeepFocus = 16, ShowWindow = 0x40, HideWindow = 0x80;
        private const uint ColorKey = 1, Alpha = 2;
        private const uint ExcludeFromCapture = 0x00000011;

        [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);
        [DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(IntPtr window, uint colorKey, byte alpha, uint flags);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

        protected GameOverlayWindow() {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            // A disabled form takes no keyboard or mouse input, which adds to the click-through
            // styles set in CreateParams.
            Enabled = false;
            DoubleBuffered = true;
        }

        /// <summary>
        /// Showing the form this way leaves focus with the window the user is working in.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        /// <summary>
        /// When a subclass returns a colour, SetOverlayAlpha turns every pixel of exactly that
        /// colour fully transparent.
        /// </summary>
        protected virtual Color? TransparentColor { get { return null; } }
        /// <summary>
        /// Checks IsHandleCreated first so reading this never creates a handle. It asks the OS
        /// rather than the Visible property, because PlaceOverlay and HideOverlayWindow show and
        /// hide the window through SetWindowPos.
        /// </summary>
        internal bool IsOpen { get { return IsHandleCreated && IsWindowVisible(Handle); } }

        protected override CreateParams CreateParams {
            get {
                CreateParams parameters = base.CreateParams;
                parameters.ExStyle |= Transparent | ToolWindow | NoActivate | Layered;
                parameters.ExStyle &= ~AppWindow;
                return parameters;
            }
        }

        protected override void OnHandleCreated(EventArgs args) {
            base.OnHandleCreated(args);
            // A layered window is not drawn until its attributes are set, so this gives full
            // opacity as the starting state.
            SetOverlayAlpha(255);
            // Exclude only overlays; game capture itself continues uninterrupted.
            SetWindowDisplayAffinity(Handle, ExcludeFromCapture);
        }

        protected void SetOverlayAlpha(byte opacity) {
            Color? key = TransparentColor;
            // Without a key, only the alpha flag is passed and the zero colour key is ignored.
            uint colorKey = key.HasValue ? (uint)ColorTranslator.ToWin32(key.Value) : 0;
            SetLayeredWindowAttributes(Handle, colorKey, opacity, key.HasValue ? Alpha | ColorKey : Alpha);
        }

        protected void PlaceOverlay(int x, int y) {
            // -1 is HWND_TOPMOST. The no-size flag keeps the current size, so the zero width and
            // height are ignored, and the window is shown without being activated.
            SetWindowPos(Handle, new IntPtr(-1), x, y, 0, 0, NoSize | KeepFocus | ShowWindow);
        }

        protected void HideOverlayWindow() {
            // Hides the window in place without moving it or changing its z-order, and does
            // nothing when it is already hidden.
            if (IsOpen) SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, NoSize | NoMove | NoZOrder | KeepFocus | HideWindow);
        }

        protected override void WndProc(ref Message message) {
            // Answering hit tests with -1 (HTTRANSPARENT) passes clicks to the window below.
            // Answering mouse activation with 3 (MA_NOACTIVATE) stops a click from activating the
            // overlay.
            if (message.Msg == HitTest || message.Msg == MouseActivate) {
                message.Result = new IntPtr(message.Msg == HitTest ? -1 : 3);
                return;
            }
            base.WndProc(ref message);
        }
    }
}
