using System;
using Halfling;
using Halfling.Geometry;

namespace Garvetix.Gui.SettingsConfig {
    internal partial class SettingsDialog {
        /// <summary>
        /// A new window size (or display mode) can leave the screen smaller than the dialog: its
        /// minimum size then shrinks to the screen's size and the window is made to fit, so the
        /// buttons at its bottom stay on screen. A larger screen gives back the default minimum.
        /// </summary>
        void OnScreenResized(object? sender, EventArgs e) {
            var screen = ScreenBounds;
            var minSize = new Vector2(Mathx.Min(DEFAULT_WIDTH, screen.Width), Mathx.Min(DEFAULT_HEIGHT, screen.Height));
            _window.ResizeController.MinSize = minSize;
            var size = _window.Size;
            _window.Size = new Vector2(Mathx.Clamp(size.X, minSize.X, screen.Width), Mathx.Clamp(size.Y, minSize.Y, screen.Height));
        }
    }
}
