/*
 * Drives the creative-mode camera in one of two ways: it tweens between two saved camera
 * transforms, or it frames a chosen set of ships. It also draws the window that edits those
 * settings. The settings live in a ConfigState held by the current simulation's
 * CreativeSimModeManager, not by this window. OnEditorGui builds the panel, and OnUpdateCamera
 * runs each camera update and dispatches on Config.Mode. _startTime is the shared run flag: the
 * Start button or an unpause sets it, and the Stop button or a finished tween clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Input;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Modes.Creative.Gui;

internal partial class CameraHelper : QuickWindowBox
{
    /// <summary>
    /// Created on first access and stored on the mode manager; the cast throws if the simulation's
    /// mode is not a CreativeSimModeManager.
    /// </summary>
    public ConfigState Config =>
        ((CreativeSimModeManager)_game.Sim.Mode).CameraHelperConfig ??=
            new ConfigState();

    /// <summary>
    /// When a framed ship splits, its pieces join the framed set and the old ID stays in the list.
    /// If the old ship was significant, only significant pieces are added; if it was not, every
    /// piece is added.
    /// </summary>
    public void OnShipSplit(Ship oldShip, List<Ship> newShips)
    {
        if (Config.FramedShipIDs.Contains(oldShip.UniqueID))
        {
            foreach (var newShip in newShips)
            {
                if (!oldShip.IsSignificant || newShip.IsSignificant)
                {
                    Config.FramedShipIDs.Add(newShip.UniqueID);
                }
            }
        }
    }

    /// <summary>
    /// Draws the mode selector, the panel for the current mode, the unpause option, and either
    /// Start or Stop depending on whether _startTime is set.
    /// </summary>
    private void OnEditorGui(QuickGui gui)
    {
        gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

        using (gui.InlineLabelLayout(Strings.GetText("CreativeMode/CameraHelper/Mode")))
        {
            gui.EnumDropList(
                ref Config.Mode, m => Strings.GetText($"CreativeMode/CameraHelper/{m}")
            );
        }

        gui.MenuSeparator();

        // This switch and the ones in OnUpdateCamera and CanGo each throw for any CameraMode they
        // do not handle, so a new mode must be added to all three.
        switch (Config.Mode)
        {
            case CameraMode.PanAndZoom:
                OnEditorGuiPanAndZoom(gui);
                break;
            case CameraMode.FrameShips:
                OnEditorGuiFrameShips(gui);
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        gui.MenuSeparator();

        gui.ToggleButton(
            ToggleButton.Style.Check, Strings.GetText("CreativeMode/CameraHelper/GoWhenUnpaused"),
            ref Config.GoWhenUnpaused
        );

        if (_startTime == null)
        {
            // Start is disabled while CanGo reports the current mode's settings incomplete;
            // pressing it records the current clock time as the run's start.
            if (gui.Button(
                    Strings.GetText("CreativeMode/CameraHelper/Start"),
                    QuickWidgetModifiers.Height(50),
                    CanGo() ? null : QuickWidgetModifiers.InputDisabled
                ))
            {
                _startTime = App.Clock.Time;
            }
        }
        else if (gui.Button(
                Strings.GetText("CreativeMode/CameraHelper/Stop"),
                QuickWidgetModifiers.Height(50)
            ))
        {
            _startTime = null;
        }
    }

    private void OnEditorGuiPanAndZoom(QuickGui gui)
    {
        // Draws one row for Start or End. ct is passed by ref so the Set button writes straight
        // into the Config field. The two buttons dock right in call order, and the label fills the
        // space that remains.
        void cameraEditButtons(string keyPrefix, ref CameraTransform? ct)
        {
            using (gui.LayoutRegion(modifiers: QuickWidgetModifiers.MinAutoHeight(28)))
            {
                var text = ct is { } value
                    ? Strings.FormatText($"CreativeMode/CameraHelper/{keyPrefix}Fmt",
                        value.Location.X, value.Location.Y, value.Rotation, value.UniformScale
                    )
                    : Strings.GetText($"CreativeMode/CameraHelper/{keyPrefix}None");

                // View is disabled while ct is null, which keeps ct.Value below from throwing.
                if (gui.Button(
                        Strings.GetText("CreativeMode/CameraHelper/View"),
                        QuickWidgetModifiers.Dock(DockMode.Right),
                        QuickWidgetModifiers.Width(75),
                        ct == null ? QuickWidgetModifiers.InputDisabled : null
                    ))
                {
                    _game.Sim.Camera.Location = ct.Value.Location;
                    _game.Sim.Camera.Rotation = ct.Value.Rotation;
                    _game.Sim.Camera.UniformScale = ct.Value.UniformScale;
                    // The view controller's target rotation and zoom are set to the applied values
                    // too, as OnPanAndZoom does after each tween step.
                    _game.Sim.Camera.ViewController.FRTargetRotation =
                        _game.Sim.Camera.Rotation;
                    _game.Sim.Camera.ViewController.FRTargetZoomScale =
                        _game.Sim.Camera.UniformScale;
                }

                if (gui.Button(
                        Strings.GetText("CreativeMode/CameraHelper/Set"),
                        QuickWidgetModifiers.Dock(DockMode.Right), QuickWidgetModifiers.Width(75)
                    ))
                {
                    ct = new CameraTransform
                    {
                        Location = _game.Sim.Camera.Location,
                        Rotation = _game.Sim.Camera.Rotation,
                        UniformScale = _game.Sim.Camera.UniformScale
                    };
                }

                gui.Label(text,
                    QuickWidgetModifiers.TextAlignLeft, QuickWidgetModifiers.WrapText,
                    QuickWidgetModifiers.Dock(DockMode.Fill), QuickWidgetModifiers.AutoHeight
                );
            }
        }

        cameraEditButtons("Start", ref Config.Start);
        cameraEditButtons("End", ref Config.End);

        using (gui.InlineLabelLayout(Strings.GetText("CreativeMode/CameraHelper/Delay")))
        {
            Config.Delay = (Time)gui.DoubleEditField(
                (double)Config.Delay
            );
        }

        using (gui.InlineLabelLayout(Strings.GetText("CreativeMode/CameraHelper/Duration")))
        {
            Config.Duration = (Time)gui.DoubleEditField(
                (double)Config.Duration
            );
        }

        // ToggleInteriorDelay is measured from _startTime, not from the end of Delay, and zero
        // turns the toggle off.
        using (gui.InlineLabelLayout(Strings.GetText("CreativeMode/CameraHelper/ToggleInteriorDelay")))
        {
            Config.ToggleInteriorDelay = (Time)gui.DoubleEditField(
                (double)Config.ToggleInteriorDelay
            );
        }

        using (gui.InlineLabelLayout(Strings.GetText("CreativeMode/CameraHelper/Tween")))
        {
            gui.EnumDropList(
                ref Config.TweenMode,
                tm => Strings.GetText($"CreativeMode/CameraHelper/TweenMode/{tm}")
            );
        }
    }

    private void OnEditorGuiFrameShips(QuickGui gui)
    {
        using (gui.InlineLabelLayout(
                Strings.FormatText(
                    "CreativeMode/CameraHelper/FramedShipsFmt", Config.FramedShipIDs.Count
                )
            ))
        {
            // Replaces the framed set with the current selection rather than adding to it; an
            // empty selection leaves the set empty, which makes CanGo false in this mode.
            if (gui.Button(Strings.GetText("CreativeMode/CameraHelper/FrameSelectedShips")))
            {
                Config.FramedShipIDs.Clear();
                Config.FramedShipIDs.AddRange(
                    _game.Sim.PlayerInput.SelectedShips.Select(s => s.UniqueID)
                );
            }
        }

        using (gui.InlineLabelLayout(Strings.GetText("CreativeMode/CameraHelper/Buffer")))
        {
            Config.Buffer = gui.SingleEditField(Config.Buffer);
        }

        using (gui.InlineLabelLayout(Strings.GetText("CreativeMode/CameraHelper/PanSpeed")))
        {
            Config.PanSpeed = gui.SingleEditField(Config.PanSpeed);
        }

        using (gui.InlineLabelLayout(Strings.GetText("CreativeMode/CameraHelper/ZoomSpeed")))
        {
            Config.ZoomSpeed = gui.SingleEditField(Config.ZoomSpeed);
        }
    }

    /// <summary>
    /// Sends one camera update to the handler for the current mode.
    /// </summary>
    private void OnUpdateCamera(object sender, EventArgs e)
    {
        switch (Config.Mode)
        {
            case CameraMode.PanAndZoom:
                OnPanAndZoom();
                break;
            case CameraMode.FrameShips:
                OnFrameShips();
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    private void OnPanAndZoom()
    {
        // Nothing moves until a run has been started.
        if (_startTime == null) return;

        if (Config.ToggleInteriorDelay > (Time)0f)
        {
            var time = _startTime.Value + Config.ToggleInteriorDelay;
            // Fires once per run, only on the frame whose span from previous time to current time
            // crosses the target. Example: a start of 10 and a delay of 2 give 12. A frame at
            // 12.01 with DeltaTime 0.02 began at 11.99, so it toggles; the next frame at 12.03
            // began at 12.01, so it does not.
            if (App.Clock.Time >= time && App.Clock.Time - App.Clock.DeltaTime < time)
            {
                Settings.ShowInteriors = !Settings.ShowInteriors;
            }
        }

        // The interior toggle above still runs when no transforms are set; only the tween needs
        // both.
        if (Config.Start == null || Config.End == null) return;

        // Subtracting Delay shifts the tween so it spans Delay to Delay + Duration after
        // _startTime. Example: start 10, Delay 2, Duration 4 and now 13 sample 11, which gives
        // progress 0.25; at now 16 progress reaches 1.
        var progress = Mathx.InverseLerp(
            (float)_startTime.Value, (float)(_startTime.Value + Config.Duration),
            (float)(App.Clock.Time - Config.Delay)
        );
        var camera = _game.Sim.Camera;
        camera.ViewController.ClearFocus(true);
        // Each tween mode applies the same easing to location, rotation and scale, so all three
        // reach End together.
        switch (Config.TweenMode)
        {
            case TweenMode.Linear:
                camera.Location = Vector2.Lerp(
                    Config.Start.Value.Location, Config.End.Value.Location, progress
                );
                camera.Rotation = Direction.Lerp(
                    Config.Start.Value.Rotation, Config.End.Value.Rotation, progress
                );
                camera.UniformScale = ((float)Config.Start.Value.UniformScale).Lerp(
                    Config.End.Value.UniformScale, progress
                );
                break;
            case TweenMode.EaseIn:
                camera.Location = Vector2.EaseIn(
                    Config.Start.Value.Location, Config.End.Value.Location, progress
                );
                camera.Rotation = Direction.EaseIn(
                    Config.Start.Value.Rotation, Config.End.Value.Rotation, progress
                );
                camera.UniformScale = ((float)Config.Start.Value.UniformScale).EaseIn(
                    Config.End.Value.UniformScale, progress
                );
                break;
            case TweenMode.EaseOut:
                camera.Location = Vector2.EaseOut(
                    Config.Start.Value.Location, Config.End.Value.Location, progress
                );
                camera.Rotation = Direction.EaseOut(
                    Config.Start.Value.Rotation, Config.End.Value.Rotation, progress
                );
                camera.UniformScale = ((float)Config.Start.Value.UniformScale).EaseOut(
                    Config.End.Value.UniformScale, progress
                );
                break;
            case TweenMode.EaseInOut:
                camera.Location = Vector2.EaseInOut(
                    Config.Start.Value.Location, Config.End.Value.Location, progress
                );
                camera.Rotation = Direction.EaseInOut(
                    Config.Start.Value.Rotation, Config.End.Value.Rotation, progress
                );
                camera.UniformScale = ((float)Config.Start.Value.UniformScale).EaseInOut(
                    Config.End.Value.UniformScale, progress
                );
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        // Keeps the view controller's targets equal to the values just written.
        camera.ViewController.FRTargetRotation = camera.Rotation;
        camera.ViewController.FRTargetZoomScale = camera.UniformScale;

        // Ending the run clears _startTime, so the camera stays at End until a new run starts.
        if (progress >= 1)
        {
            _startTime = null;
        }
    }

    /// <summary>
    /// Moves the Unpaused subscription from the outgoing simulation to the incoming one, so only
    /// the current simulation's unpause can start a run.
    /// </summary>
    private void OnSwitchingSimulation(object sender, EventArgs e)
    {
        _game.Sim.Unpaused -= OnUnpaused;
    }

    private void OnSwitchedSimulation(object sender, EventArgs e)
    {
        _game.Sim.Unpaused += OnUnpaused;
    }

    private void OnUnpaused(object sender, EventArgs e)
    {
        // Each unpause restarts the run from the current time when the settings allow it, even if
        // a run is already in progress.
        if (Config.GoWhenUnpaused && CanGo())
        {
            _startTime = App.Clock.Time;
        }
    }

    /// <summary>
    /// Pan and zoom needs both transforms and a positive Duration; framing needs at least one
    /// framed ship.
    /// </summary>
    private bool CanGo()
    {
        return Config.Mode switch
        {
            CameraMode.PanAndZoom => Config.Start != null && Config.End != null &&
                                     Config.Duration > (Time)0f,
            CameraMode.FrameShips => Config.FramedShipIDs.Count > 0,
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    private readonly GameRoot _game;
    /// <summary>
    /// Clock time at which the current run began; null while idle.
    /// </summary>
    private Time? _startTime;

    public enum CameraMode
    {
        PanAndZoom,
        FrameShips,
    }

    public enum TweenMode
    {
        Linear,
        EaseIn,
        EaseOut,
        EaseInOut,
    }

    /// <summary>
    /// Snapshot of the camera's location, rotation and scale, saved by Set and applied by View or
    /// by the tween.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    public struct CameraTransform
    {
        [Serialize]
        public Vector2 Location;

        [Serialize]
        public Direction Rotation;

        [Serialize]
        public float UniformScale;
    }

    /// <summary>
    /// Every field is marked optional. Duration starts at 1, so once both transforms are set,
    /// CanGo's positive-duration check already passes.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    public class ConfigState
    {
        [Serialize(Optional = true)]
        public CameraMode Mode;

        [Serialize(Optional = true)]
        public CameraTransform? Start;

        [Serialize(Optional = true)]
        public CameraTransform? End;

        [Serialize(Optional = true)]
        public TweenMode TweenMode;

        [Serialize(Optional = true)]
        public Time Delay = (Time)0f;

        [Serialize(Optional = true)]
        public Time Duration = (Time)1f;

        [Serialize(Optional = true)]
        public Time ToggleInteriorDelay = (Time)0f;

        [Serialize(Optional = true)]
        public bool GoWhenUnpaused;

        [Serialize(Optional = true, ReadContentOnly = true)]
        public List<ObjectID> FramedShipIDs = new List<ObjectID>();

        [Serialize(Optional = true)]
        public float Buffer = 10;

        [Serialize(Optional = true)]
        public float PanSpeed = 3;

        [Serialize(Optional = true)]
        public float ZoomSpeed = 3;
    }
}
