using System;
using Garvetix.Game;
using Garvetix.Localization;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Quick;

namespace Garvetix.Modes.Creative.Gui;

internal partial class CameraHelper
{
    public CameraHelper(GameRoot game)
        : base((QuickGuiCallback)null)
    {
        _game = game ?? throw new ArgumentNullException(nameof(game));
        TitleTextProvider = Strings.KeyString("CreativeMode/CameraHelper/Title");
        BoundsProvider = game.Gui.RootWidget;
        QuickWidgetManager.Callback += OnEditorGui;
        // The camera is driven every frame with the game's GUI, so a run goes on while the window
        // is closed.
        game.Gui.RootWidget.BeforeFrameInput += OnUpdateCamera;
        game.SwitchingSimulation += OnSwitchingSimulation;
        game.SwitchedSimulation += OnSwitchedSimulation;
        game.Sim.Unpaused += OnUnpaused;
    }

    /// <summary>
    /// While a run is active, moves the camera toward the center of the framed ships that still
    /// exist and zooms it to fit them with the buffer around each, easing by the pan and zoom
    /// speeds (per second); the run goes on until stopped.
    /// </summary>
    private void OnFrameShips()
    {
        if (_startTime == null) return;

        Rect? bound = null;
        foreach (var id in Config.FramedShipIDs)
        {
            var ship = _game.Sim.Ships[id];
            if (ship == null) continue;
            Rect shipRect = ship.WorldBoundingCircle.Inflate(Config.Buffer).BoundingRect;
            bound = bound.HasValue ? Rect.BoundRects(bound.Value, shipRect) : shipRect;
        }
        if (!bound.HasValue) return;

        var camera = _game.Sim.Camera;
        // Drops any focus target so the controller doesn't pull the camera away from the frame.
        camera.ViewController.ClearFocus(true);
        float dt = App.Clock.DeltaTime;
        float panFactor = 1f - MathF.Exp(-Config.PanSpeed * dt);
        float zoomFactor = 1f - MathF.Exp(-Config.ZoomSpeed * dt);
        camera.Location = Vector2.Lerp(camera.Location, bound.Value.Center, panFactor);
        float fitScale = camera.ViewController.GetZoomToFitFRScale(bound.Value.Size);
        camera.UniformScale = camera.UniformScale.Lerp(fitScale, zoomFactor);
        camera.ViewController.FRTargetRotation = camera.Rotation;
        camera.ViewController.FRTargetZoomScale = camera.UniformScale;
    }
}
