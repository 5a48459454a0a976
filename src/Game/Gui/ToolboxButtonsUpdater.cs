using Garvetix.Ships;

namespace Garvetix.Game.Gui;

/// <summary>
/// Raised by ShipGui each frame, after it has set its own toolbox buttons, so that other toolbox
/// buttons can follow the same rules: the single selected ship (null when none or several are
/// selected) and whether the ship tool buttons are shown at all.
/// </summary>
internal delegate void ToolboxButtonsUpdater(Ship singleSelectedShip, bool hasPartButtons);
