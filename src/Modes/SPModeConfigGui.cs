using Garvetix.Game;
using Halfling.Gui;
using Halfling.Gui.Components.Text;

namespace Garvetix.Modes;

/// <summary>
/// Base class for GUIs that configure and start single player game modes.
/// </summary>
internal abstract class SPModeConfigGui : LayoutBox
{
    /// <summary>
    /// Creates the game and returns it.
    /// </summary>
    public abstract GameRoot CreateGame();
    /// <summary>
    /// Indicates whether a new game can be started.
    /// </summary>
    public virtual bool CanStartNewGame => true;

    public event EventHandler<EventArgs>? CanStartNewGameRefreshed;

    protected SPModeConfigGui()
    {
        // Clearing the nine-slice flags and sizing the height to the content lets the GUI take the
        // height of its children.
        NineSlice.Flags = 0;
        AutoSize.AutoHeightMode = AutoSizeMode.Content;
    }

    protected static LayoutBox WrapInLabeledBox(Widget toWrap, LayoutBox<Widget, Widget> parent, ITextProvider label,
        float labelWidthPercent)
    {
        // The row height is fixed at 32, and its children stretch from left to right.
        var box = new LayoutBox { Height = 32, NineSlice = { Flags = 0 }, Children = { LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight } };
        parent.AddChild(box);

        var labelControl = new Label { PercentileWidth = labelWidthPercent, TextProvider = label };
        box.AddChild(labelControl);

        // The label and the wrapped widget split the row. For example, labelWidthPercent 30 gives
        // the widget 70.
        toWrap.PercentileWidth = 100f - labelWidthPercent;
        box.AddChild(toWrap);
        return box;
    }

    /// <summary>
    /// Subclasses must call this whenever CanStartNewGame may have changed, so listeners can
    /// refresh their state.
    /// </summary>
    protected void InvokeCanStartNewGameRefreshed()
    {
        this.CanStartNewGameRefreshed?.Invoke(this, EventArgs.Empty);
    }
}
