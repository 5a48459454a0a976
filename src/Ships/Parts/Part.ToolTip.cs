using Garvetix.Game.Gui;
using Halfling.Geometry;
using Halfling.Gui.Components.Text;

namespace Garvetix.Ships.Parts;

/// <summary>
/// A part shows its rules' tooltip while the mouse is over it, placed beside the part as it lies
/// in the world.
/// </summary>
partial class Part : IGameObjectToolTip
{
    ITextProvider IGameObjectToolTip.ToolTipText => Rules.GetTooltipText();

    RotRect IGameObjectToolTip.WorldRect => RotRect.CenteredOn(WorldCenter, WorldSize, Ship!.Rotation);

    /// <summary>
    /// Only a part still standing on a ship in a simulation has a tooltip.
    /// </summary>
    bool IGameObjectToolTip.IsValid => Ship?.Sim != null && !IsDestroyed;
}
