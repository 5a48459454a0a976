namespace Garvetix.Game.Gui;

/// <summary>
/// Whether the object indicators on screen take clicks while a selection state is active.
/// </summary>
internal enum IndicatorInteractionsMode
{
    None,
    All,
}
