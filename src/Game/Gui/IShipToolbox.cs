/*
 * Interface for ship tool panels, whose default members show no ship card, allow closing at once
 * and leave the viewing rectangle unchanged.
 */
using Garvetix.Input;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using System.Threading.Tasks;
using Halfling.Geometry;
using Halfling.Gui;

namespace Garvetix.Game.Gui
{
    interface IShipToolbox
    {
        bool IsActive { get; }
        bool SelfActive { get; set; }

        Widget.WidgetRenderSettings RenderSettings { get; }
        Widget PrimaryWidget { get; }

        bool ShowShipCardWhenVisible => false;

        Task<bool> RequestClose() => Task.FromResult(true);
        void AdjustViewingRect(ref Rect viewRect) { }
    }
}
