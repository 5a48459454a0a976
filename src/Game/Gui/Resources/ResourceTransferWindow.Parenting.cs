using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Rects;

namespace Garvetix.Game.Gui.Resources;

partial class ResourceTransferWindow
{
    /// <summary>
    /// Keeps the window within the parent it is shown in; OnUnparenting clears the bounds again.
    /// </summary>
    void OnParented(object? sender, ParentEventArgs e)
    {
        BoundsProvider = e.NewParent as IRectProvider;
    }
}
