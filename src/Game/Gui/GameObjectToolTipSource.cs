/*
 * Keeps one tooltip source pointed at the current game object. UpdateGameObject receives an
 * object, or null, and the viewport it is shown in, then refreshes the text and rect providers
 * that the attached label reads through IToolTipSource. Objects that are not valid, or have no
 * tooltip text, count as null. When the object changes, the source is detached from both GameGui
 * labels and re-attached to the above label for the map viewport, or to the left label otherwise.
 */
using System;
using Halfling.Geometry;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Scene2D;

namespace Garvetix.Game.Gui;

internal class GameObjectToolTipSource : IToolTipSource
{
    private readonly GameGui _gui;
    private IGameObjectToolTip _gameObject;
    private readonly SimpleTextProvider _textProvider = new("");
    private readonly SimpleRectProvider _rectProvider = new(Rect.Zero);

    ITextProvider IToolTipSource.TextProvider => _textProvider;
    IRectProvider IToolTipSource.RectProvider => _rectProvider;

    public GameObjectToolTipSource(GameGui gui)
    {
        if (gui == null) throw new ArgumentNullException("gui");
        _gui = gui;
    }

    public void UpdateGameObject(IGameObjectToolTip gameObject, SceneViewport shownInViewport)
    {
        if (gameObject != null && !gameObject.IsValid)
            gameObject = null;

        ITextProvider tooltipText = null;
        ITextProvider objTooltipText = (gameObject == null) ? null : gameObject.ToolTipText;
        if (objTooltipText != null)
            tooltipText = objTooltipText;
        else
            gameObject = null;

        // The label is chosen only when the object changes, so a later call with the same object
        // but another viewport keeps the earlier label.
        if (gameObject != _gameObject)
        {
            _gameObject = gameObject;
            _gui.ToolTipLabelLeft.ClearToolTipSource(this);
            _gui.ToolTipLabelAbove.ClearToolTipSource(this);
            if (_gameObject != null)
            {
                if (shownInViewport == _gui.Game.Map.Viewport)
                    _gui.ToolTipLabelAbove.SetToolTipSource(this);
                else
                    _gui.ToolTipLabelLeft.SetToolTipSource(this);
            }
        }

        if (_gameObject != null)
        {
            // tooltipText is non-null here, because a non-null _gameObject means this call found
            // tooltip text. A null viewport falls back to the sim viewport.
            _textProvider.Text = tooltipText.Text;
            RotRect worldRect = _gameObject.WorldRect;
            SceneViewport viewport = shownInViewport ?? _gui.Sim.Viewport;
            // The rotated world rect is mapped to screen space, boxed to its axis-aligned bounds,
            // truncated to integers and converted to UI coordinates.
            Rect screenRect = (Rect)viewport.TransformScreenShapeFromWorld(worldRect).BoundingRect;
            IntRect intRect = (IntRect)screenRect;
            _rectProvider.ScreenRect = _gui.TransformToUI(intRect);
        }
        else
        {
            // Clearing both providers leaves no stale text or position for the detached label.
            _textProvider.Text = "";
            _rectProvider.ScreenRect = Rect.Zero;
        }
    }

    void IToolTipSource.OnAboutToBeDisplayed() { }
}
