using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Rects;

namespace Garvetix.Modes.Career.Missions
{
    partial class CareerLogWindow
    {
        /// <summary>
        /// Keeps the window within the parent it is shown in.
        /// </summary>
        private void OnParented(object? sender, ParentEventArgs e)
        {
            this.BoundsProvider = e.NewParent as IRectProvider;
        }
    }
}
