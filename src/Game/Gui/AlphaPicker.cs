/*
 * Lets the player drag on the widget to set an alpha value: the mouse's vertical position inside
 * the nine-slice's inner rect is mapped onto AlphaRange. A press of the UI click button records
 * the starting alpha, raises the start event and hooks OnSelectingAlpha to both the
 * after-frame-input pass and deactivation. While the button stays held and the widget stays
 * active, each frame recomputes Alpha and raises the change event when it differs. When the button
 * is released or the widget goes inactive, camera mouse panning is restored, the commit event
 * fires with the start and final values, and the handler unhooks itself.
 */
using System;
using Garvetix.Input;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;

namespace Garvetix.Game.Gui
{
    partial class AlphaPicker : StaticWidget
    {
        /// <summary>
        /// Raised at the start of each drag with InitAlpha and NewAlpha both equal to the current
        /// Alpha; a handler may overwrite InitAlpha to change the start value later events report.
        /// </summary>
        public event EventHandler<AlphaEventArgs> AlphaChangeStarted;
        /// <summary>
        /// Raised during a drag only on frames where the mapped value differs from the previous
        /// frame's Alpha.
        /// </summary>
        public event EventHandler<AlphaEventArgs> AlphaChanged;
        /// <summary>
        /// Raised once when the drag ends, by release or deactivation, with the drag's start value
        /// and the final Alpha.
        /// </summary>
        public event EventHandler<AlphaEventArgs> AlphaChangeCommitted;

        private GameRoot Game { get; }
        public Garvetix.Simulation.SimRoot Sim => Game.Sim;

        /// <summary>
        /// Start value of the current drag, reported as InitAlpha in every event;
        /// AlphaChangeStarted and AlphaChanged handlers can replace it through their args.
        /// </summary>
        private float _initAlpha;

        private float p_alpha;
        public float Alpha
        {
            get => p_alpha;
            set
            {
                // Bounds are inclusive, so 0 and 1 are accepted; the constructor and the drag
                // mapping both assign through this check.
                if (value < 0.0f || value > 1.0f)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }
                p_alpha = value;
            }
        }

        /// <summary>
        /// During a drag the inner rect's Bottom maps to Min and its Top to Max; with the default,
        /// Bottom gives 0 and Top gives 1.
        /// </summary>
        public Range<float> AlphaRange { get; set; } = new Range<float>(0.0f, 1.0f);

        public AlphaPicker(GameRoot game, float alpha)
        {
            if (game == null)
            {
                throw new ArgumentNullException(nameof(game));
            }

            Game = game;
            // Assigned through the property, so an initial value outside [0, 1] throws here.
            Alpha = alpha;

            Components.Add(
                new WidgetDelegatedRenderer(OnRender, NineSlice));

            RegisterMouseButtonPressed(Garvetix.Input.Inputs.General.UIClick, OnMousePressed);
        }

        private void OnMousePressed(object sender, InputButtonEventArgs e)
        {
            _initAlpha = Alpha;

            if (AlphaChangeStarted != null)
            {
                AlphaEventArgs args = new AlphaEventArgs(_initAlpha, _initAlpha);
                AlphaChangeStarted(this, args);
                // Reads the value back so a handler's change to InitAlpha becomes the start value
                // for later change and commit events.
                _initAlpha = args.InitAlpha;
            }

            // Both hooks share one handler, so whichever comes first, a frame with the button up
            // or deactivation, ends the drag.
            AfterFrameInput += OnSelectingAlpha;
            Deactivated += OnSelectingAlpha;
            // Keeps the camera from panning while the mouse drags the picker; the end of the drag
            // turns panning back on.
            Sim.Camera.ViewController.DisablePanByMouse = true;
        }

        private void OnSelectingAlpha(object sender, EventArgs e)
        {
            if (!Inputs.General.UIClick || !IsActive)
            {
                Sim.Camera.ViewController.DisablePanByMouse = false;
                if (AlphaChangeCommitted != null)
                {
                    AlphaEventArgs args = new AlphaEventArgs(_initAlpha, Alpha);
                    AlphaChangeCommitted(this, args);
                }
                // Unhooking stops per-frame updates until the next press subscribes again.
                AfterFrameInput -= OnSelectingAlpha;
                Deactivated -= OnSelectingAlpha;
                return;
            }
            Rect size = NineSlice.InnerScreenRect;
            float prevAlpha = Alpha;
            // Example: a mouse halfway between Bottom and Top gives 0.5, so with AlphaRange 0.2 to
            // 0.6 Alpha becomes 0.4; the result still passes through the setter's [0, 1] check.
            Alpha = Mathx.Lerp(AlphaRange.Min, AlphaRange.Max, Mathx.InverseLerp(size.Bottom, size.Top, Root.UIMouseLocation.Y));
            // Exact float comparison, so any movement that changes the value at all raises
            // AlphaChanged.
            if (!prevAlpha.Equals(Alpha) && AlphaChanged != null)
            {
                AlphaEventArgs args = new AlphaEventArgs(_initAlpha, Alpha);
                AlphaChanged(this, args);
                _initAlpha = args.InitAlpha;
            }

        }
    }

    /// <summary>
    /// Event data with a writable start value, which handlers can use to report back, and a
    /// read-only new value set at construction.
    /// </summary>
    class AlphaEventArgs : EventArgs
    {
        private float _initAlpha;
        private float _newAlpha;

        public float InitAlpha
        { 
            get
            {
                return _initAlpha;
            }
            set
            {
                _initAlpha = value;
            }
        }
        public float NewAlpha
        {
            get
            {
                return _newAlpha;
            }
        }

        public AlphaEventArgs(float initAlpha, float newAlpha)
        {
            InitAlpha = initAlpha;
            _newAlpha = newAlpha;
        }
    }

}
