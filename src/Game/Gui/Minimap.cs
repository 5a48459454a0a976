/*
 * Draws a square minimap in the bottom-right corner and turns pointer input on it into camera
 * focus and command targets. GetMinimapWorldRect sizes the shown world area from the camera view,
 * indicator sources and mode-supplied rects, and GetWorldPoint maps a UI point in the children's
 * screen rect onto that area; both are recomputed on each use. A full-size click catcher drives
 * camera focusing, per-source MinimapWidget children handle clicks on single indicators, and
 * GetCommandContext targets either a hovered indicator or the world point under the cursor.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Halfling.Gui;
using Halfling.Input;
using Garvetix.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Graphics;
using Halfling;
using static Halfling.Logging.Logger;

namespace Garvetix.Game.Gui
{
    using Halfling.Events;
    using Halfling.Geometry;
    using Simulation;
    using Simulation.Cameras;
    using Ships.Commands;

    partial class Minimap : SimpleBox
    {
        public GameRoot Game { get; }
        public SimRoot Sim => Game.Sim;
        public MinimapRules Rules => Game.Rules.GameGui.Minimap;

        public Vector2? WorldMouseLoc
        {
            get
            {
                if (!IsMouseOver)
                    return null;
                return GetWorldPoint(Root.UIMouseLocation, GetMinimapWorldRect(), this.Children.RectProvider.ScreenRect);
            }
        }

        public Minimap(GameRoot game, GameGui gui)
            : base(WidgetRules.Instance.MaskedSimpleBox)
        {
            Game = game ?? throw new ArgumentNullException(nameof(game));

            AnchorRect = AnchorPresets.BottomRight;
            // A 174-unit square whose far corner sits 10 units in from the bottom-right anchor,
            // since -184 + 174 = -10.
            Rect = new Rect(-184, -184, 174, 174);
            Children.ClipChildren = true;
            // The background renderer is inserted just ahead of the children component so it runs
            // before them, over the same rect the children use.
            Components.Insert(Components.IndexOf(Children), new WidgetDelegatedRenderer(OnRenderBackground, Children.RectProvider));

            Components.Add(WidgetFader.ShowWhenMapHidden(game, false, true, new Vector2(0, 200)));

            gui.IndicatorBlockers.Add(this);

            var clickCatcher = new DynamicWidget
            {
                AnchorRect = AnchorPresets.Fill,
                StateNormalNineSlice = { Flags = NineSliceFlags.None },
                StateHighlightedNineSlice = { Flags = NineSliceFlags.None },
                StatePressedNineSlice = { Flags = NineSliceFlags.None },
                StateDisabledNineSlice = { Flags = NineSliceFlags.None },
                InputStateController =
                {
                    MouseButton = new MultiInputButton(App.Input, ButtonCombineMode.Or,
                    Input.Inputs.General.UIClick, Input.Inputs.Game.Command, Input.Inputs.View.DragFocus),
                },
            };
            clickCatcher.InputStateController.InputStateChanged += OnClickCatcherStateChanged;
            AddChild(clickCatcher);

            _northArrowButton = new ImageButton(Rules.NorthArrowSprite)
            {
                StateNormalNineSlice = { Flags = NineSliceFlags.None },
                StateHighlightedNineSlice = { Flags = NineSliceFlags.None },
                StatePressedNineSlice = { Flags = NineSliceFlags.None },
                StateDisabledNineSlice = { Flags = NineSliceFlags.None },
            };
            _northArrowButton.Clicked += OnNorthArrowClicked;
            AddChild(_northArrowButton);

            Components.Add(new WidgetSingleChild<StaticWidget>(NineSlice, new(WidgetRules.Instance.BoxInnerShadow)));

            this.BeforeInputWhileActive(OnBeforeInput);

            this.BeforeDrawWhileActive(OnUpdateMinimap);

            WidgetRules.AddBlur(this);
        }


        private readonly Dictionary<ObjectIndicatorSource, MinimapWidget> _widgets = new();
        private ImageButton _northArrowButton;

        public CommandContext GetCommandContext()
        {
            if (!IsMouseOver)
                return null;
            // Children are checked from the last back to the first; a hovered indicator without a
            // command context is skipped, and if none has one the world point under the cursor is
            // used.
            for (int childIndex = Children.Count - 1; childIndex >= 0; childIndex--)
            {
                if (Children[childIndex] is MinimapWidget widget && widget.IsMouseOver)
                {
                    if (widget.Source.CommandContext is { } context)
                        return context;
                }
            }

            return new CommandContext.PointContext(GetWorldPoint(Root.UIMouseLocation, GetMinimapWorldRect(), Children.RectProvider.ScreenRect));
        }


        static Vector2 GetWorldPoint(Vector2 uiPoint, RotRect minimapWorldRect, Rect uiScreenRect)
        {
            var original = uiPoint;

            // The point is normalised to 0..1 across the UI rect, placed at the same fraction of
            // the unrotated world rect, then rotated about its centre; the UI centre thus always
            // maps to the world rect's centre.
            uiPoint.X = Mathx.InverseLerp(uiScreenRect.Left, uiScreenRect.Right, uiPoint.X);
            uiPoint.Y = Mathx.InverseLerp(uiScreenRect.Top, uiScreenRect.Bottom, uiPoint.Y);

            uiPoint.X = Mathx.Lerp(minimapWorldRect.Left, minimapWorldRect.Right, uiPoint.X);
            uiPoint.Y = Mathx.Lerp(minimapWorldRect.Top, minimapWorldRect.Bottom, uiPoint.Y);

            var minimapWorldRectCenter = minimapWorldRect.Center;
            uiPoint = uiPoint.RotateAround(ref minimapWorldRectCenter, minimapWorldRect.Rotation);

            // NaN results, such as from a degenerate rect, are logged with all inputs and thrown
            // rather than returned.
            if (float.IsNaN(uiPoint.X) || float.IsNaN(uiPoint.Y))
            {
                Log($"uiPoint: {uiPoint}");
                Log($"original: {original}");
                Log($"minimapWorldRect: {minimapWorldRect}");
                Log($"uiScreenRect: {uiScreenRect}");

                throw new Exception($"GetWorldPoint returned NaN");
            }

            return uiPoint;
        }

        void OnBeforeInput(object sender, EventArgs e)
        {
            // The minimap takes input and blocks everything beneath it while a focus click or UI
            // click is held or just released; a plain UI click is excluded when the selection
            // state disables minimap clicking, a focus click is not.
            SelfInputActive = Input.Inputs.General.UIFocusClick ||
                Input.Inputs.General.UIFocusClick.WasReleased ||
                ((Input.Inputs.General.UIClick || Input.Inputs.General.UIClick.WasReleased) &&
                !(Game.Gui.GetSelectionState()?.DisableMinimapClicking == true));
            InputBlockMode = SelfInputActive ? InputBlockMode.All : InputBlockMode.None;
        }

        private RotRect GetMinimapWorldRect()
        {
            // With RotateMinimap on, rects are turned into the camera-aligned frame by rotating by
            // -minimapRot around the origin, bounded there, and the final square is turned back.
            var minimapRot = Settings.RotateMinimap ? Sim.Camera.Rotation : Direction.Zero;
            Rect? rect = null;
            foreach (var rectToShow in GetRectsToShow(minimapRot))
            {
                var rotRect = rectToShow.RotateAroundOrigin(-minimapRot);
                var boundingRect = rotRect.BoundingRect;
                if (rect is null)
                    rect = boundingRect;
                else
                {
                    var r = rect.Value;
                    rect = Rect.BoundRects(ref r, ref boundingRect);
                }
            }

            var rectToUse = rect ?? Rect.Zero;

            // The union is squared on its longer side and padded by 20%: bounds of 100 by 50 give
            // a 120 by 120 square on the same centre.
            var squaredMax = Mathx.Max(rectToUse.Width, rectToUse.Height) * 1.2f;
            var squareRect = Rect.CenteredOn(rectToUse.Center, new Vector2(squaredMax, squaredMax));

            return squareRect.RotateAroundOrigin(minimapRot);
        }

        IEnumerable<RotRect> GetRectsToShow(Direction minimapRot)
        {
            yield return Sim.WorldViewRect;

            foreach (var source in ObjectIndicatorSource.GetAllInScene(Sim))
            {
                // Sources hidden from the minimap or without a radius add nothing; others add the
                // bounding square of their radius circle.
                if (!source.ShowOnMinimap)
                    continue;

                if (source.MinimapRadius is not { } minimapRadius)
                    continue;

                var rect = new Circle(source.WorldLocation, minimapRadius).BoundingRect;

                yield return rect.RotateAroundCenter(minimapRot);
            }

            foreach (var rect in Sim.Mode.GetMinimapViewRects(minimapRot))
            {
                yield return rect;
            }
        }

        void OnClickCatcherStateChanged(object sender, ValueChangedEventArgs<InputState> e)
        {
            if (e.NewValue == InputState.Depressed)
            {
                // Focusing continues frame by frame after the press, which lets a held click drag
                // the camera across the minimap.
                AfterFrameInput += OnClickingCatcher;
            }
        }

        void OnClickingCatcher(object sender, EventArgs e)
        {
            var uiPoint = Root.UIMouseLocation;
            var worldPoint = GetWorldPoint(uiPoint, GetMinimapWorldRect(), Children.RectProvider.ScreenRect);
            // Once neither UI click nor drag-focus is held the handler unsubscribes itself, so a
            // press with only the command button unsubscribes without moving the camera.
            if (Input.Inputs.General.UIClick || Input.Inputs.View.DragFocus)
            {
                Sim.Camera.ViewController.FocusOn(new FixedPointFocusTarget(worldPoint));
            }
            else AfterFrameInput -= OnClickingCatcher;
        }

        void OnNorthArrowClicked(object sender, EventArgs e)
        {
            // The frame of rotation is cleared while keeping the current world rotation, then the
            // target rotation is set to zero to turn the view back to north.
            Sim.Camera.ViewController.SetFrameOfRotation(null, keepWorldRotation: true);
            Sim.Camera.ViewController.FRTargetRotation = Direction.Zero;
        }


        partial class MinimapWidget : Image
        {
            public ObjectIndicatorSource Source { get; }

            Halfling.Graphics.ISprite _curSprite;

            public MinimapWidget(ObjectIndicatorSource source)
            {
                Source = source ?? throw new ArgumentNullException(nameof(source));
                NineSlice.Flags = NineSliceFlags.None;
                // Each indicator blocks all input, and both UI click and focus click route to
                // OnFocusClicked.
                InputBlockMode = InputBlockMode.All;
                ConfigureAltClick(Input.Inputs.General.UIClick, OnFocusClicked);
                ConfigureAltClick(Input.Inputs.General.UIFocusClick, OnFocusClicked);
            }

            void OnFocusClicked(object sender, EventArgs e)
            {
                // A source with no Sim ignores the click.
                if (Source.Sim is not null)
                    Source.OnFocusClicked();
            }
        }
    }
}
