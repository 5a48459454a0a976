using System;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;

namespace Garvetix.Game.Gui
{
    using Simulation;

    partial class Minimap
    {
        /// <summary>
        /// Keeps one widget for each indicator source shown on the minimap, placed over the
        /// source's world location, and turns the north arrow toward north. Widgets of sources
        /// that are no longer shown are removed. New widgets go below the north arrow.
        /// </summary>
        void OnUpdateMinimap(object sender, EventArgs e)
        {
            var minimapWorldRect = GetMinimapWorldRect();
            var uiScreenRect = Children.RectProvider.ScreenRect;
            var minimapRot = Settings.RotateMinimap ? Sim.Camera.Rotation : Direction.Zero;

            using var shown = TempHashSet<ObjectIndicatorSource>.Alloc();
            foreach (var source in ObjectIndicatorSource.GetAllInScene(Sim))
            {
                if (!source.ShowOnMinimap)
                    continue;
                shown.Add(source);

                if (!_widgets.TryGetValue(source, out var widget))
                {
                    widget = new MinimapWidget(source);
                    _widgets.Add(source, widget);
                    Children.InsertBelow(_northArrowButton, widget);
                }
                widget.Follow(GetUIPoint(source.WorldLocation, minimapWorldRect, uiScreenRect) - uiScreenRect.Location, minimapRot);
            }

            using var gone = TempList<ObjectIndicatorSource>.Alloc();
            foreach (var source in _widgets.Keys)
            {
                if (!shown.Contains(source))
                    gone.Add(source);
            }
            foreach (var source in gone)
            {
                Children.Remove(_widgets[source]);
                _widgets.Remove(source);
            }

            // The arrow shows only while the minimap is turned away from north, in the top right
            // corner, pointing north.
            var arrowSize = Rules.NorthArrowSprite.Size;
            _northArrowButton.SelfActive = minimapRot != Direction.Zero;
            _northArrowButton.Rect = new Rect(uiScreenRect.Width - arrowSize.X, 0, arrowSize.X, arrowSize.Y);
            _northArrowButton.RenderSettings.Rotation = -minimapRot.Radians;
        }

        /// <summary>
        /// The inverse of GetWorldPoint: turns the world point back about the world rect's center,
        /// then maps its fraction of the unrotated world rect onto the UI rect.
        /// </summary>
        static Vector2 GetUIPoint(Vector2 worldPoint, RotRect minimapWorldRect, Rect uiScreenRect)
        {
            var minimapWorldRectCenter = minimapWorldRect.Center;
            worldPoint = worldPoint.RotateAround(ref minimapWorldRectCenter, -minimapWorldRect.Rotation);

            return new Vector2(
                Mathx.UnclampedLerp(uiScreenRect.Left, uiScreenRect.Right, Mathx.UnclampedInverseLerp(minimapWorldRect.Left, minimapWorldRect.Right, worldPoint.X)),
                Mathx.UnclampedLerp(uiScreenRect.Top, uiScreenRect.Bottom, Mathx.UnclampedInverseLerp(minimapWorldRect.Top, minimapWorldRect.Bottom, worldPoint.Y)));
        }

        partial class MinimapWidget
        {
            /// <summary>
            /// Shows the source's minimap sprite in its color, turned by the source's rotation
            /// relative to the minimap's, centered on the given point of the minimap.
            /// </summary>
            public void Follow(Vector2 localPoint, Direction minimapRot)
            {
                var sprite = Source.MinimapSprite;
                if (!ReferenceEquals(sprite, _curSprite))
                {
                    _curSprite = sprite;
                    SpriteAsset = sprite;
                }
                Sprite.Color = Source.MinimapSpriteColor;
                RenderSettings.Rotation = (Source.MinimapSpriteRot - minimapRot).Radians;
                Rect = Rect.CenteredOn(localPoint, sprite?.Size ?? Vector2.Zero);
            }
        }
    }
}
